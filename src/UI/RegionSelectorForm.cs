/*
 * Shows a dimmed, borderless, topmost overlay over one monitor and lets the user drag out a
 * rectangle, reporting it as a screen rectangle in SelectedScreenRect with DialogResult.OK. The
 * selection is kept in form-local coordinates in _currentRect while the mouse handlers update it
 * and OnPaint draws it. ConfirmSelection converts it back to screen coordinates by adding the
 * monitor origin. Esc and a right-click release cancel, and so does any confirmation of a
 * selection smaller than 60 by 24.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Gatitles.UI
{
    public sealed class RegionSelectorForm : Form
    {
        /// <summary>
        /// Monitor rectangle in screen coordinates; its origin converts between local and screen
        /// positions in both directions.
        /// </summary>
        private readonly Rectangle _monitorBounds;
        public Rectangle SelectedScreenRect { get; private set; }
        /// <summary>
        /// Selection relative to the form's top-left corner, not to the screen.
        /// </summary>
        private Rectangle _currentRect;
        private bool _selecting;
        private Point _startPoint;

        public RegionSelectorForm(Rectangle monitorBounds, Rectangle existingScreenRect)
        {
            _monitorBounds = monitorBounds;
            // For a monitor at (1920, 0) and an existing rectangle (2020, 900, 800, 120), the
            // local rectangle is (100, 900, 800, 120).
            _currentRect = new Rectangle(
                existingScreenRect.X - monitorBounds.X,
                existingScreenRect.Y - monitorBounds.Y,
                existingScreenRect.Width, existingScreenRect.Height);

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            // The form exactly covers the monitor, so form-local (0, 0) is the monitor origin,
            // which the subtraction above and the addition in ConfirmSelection rely on.
            Bounds = monitorBounds;
            TopMost = true;
            ShowInTaskbar = false;
            DoubleBuffered = true;
            Cursor = Cursors.Cross;
            BackColor = Color.FromArgb(14, 14, 14);
            Opacity = 0.58;
            // Lets the form receive Esc and Enter before any focused child control.
            KeyPreview = true;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Any exception from the native call is swallowed, so the overlay still opens if it
            // fails.
            try { Native.Win32.SetWindowDisplayAffinity(Handle, 0x00000011); } catch {}
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Enter confirms whatever rectangle is current, including the one carried over from
            // the constructor; a too-small one cancels instead.
            if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
            else if (e.KeyCode == Keys.Enter) { ConfirmSelection(); }
            base.OnKeyDown(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                _selecting = true;
                _startPoint = e.Location;
                // A new press discards the previous rectangle, so each drag starts fresh from the
                // press point.
                _currentRect = new Rectangle(e.X, e.Y, 1, 1);
                Invalidate();
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (_selecting)
            {
                // Normalises drags in any direction: start (300, 200) and pointer (100, 250) give
                // x 100, y 200, width 200, height 50.
                int x = Math.Min(_startPoint.X, e.X), y = Math.Min(_startPoint.Y, e.Y);
                int w = Math.Abs(e.X - _startPoint.X), h = Math.Abs(e.Y - _startPoint.Y);
                _currentRect = new Rectangle(x, y, w, h);
                Invalidate();
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Cancels on release: a window closed on the press never sees the release, and Mono then
            // keeps the right button down for the next selector.
            if (e.Button == MouseButtons.Right) { DialogResult = DialogResult.Cancel; Close(); return; }
            if (_selecting && e.Button == MouseButtons.Left)
            {
                _selecting = false;
                // A release below the minimum keeps the overlay open with the small rectangle
                // shown, so the user can drag again.
                if (_currentRect.Width >= 60 && _currentRect.Height >= 24) ConfirmSelection();
                else Invalidate();
            }
            base.OnMouseUp(e);
        }

        private void ConfirmSelection()
        {
            // Minimum accepted size is 60 by 24 pixels; anything smaller closes the dialog as
            // cancelled.
            if (_currentRect.Width < 60 || _currentRect.Height < 24) { DialogResult = DialogResult.Cancel; Close(); return; }
            SelectedScreenRect = new Rectangle(_monitorBounds.X + _currentRect.X, _monitorBounds.Y + _currentRect.Y, _currentRect.Width, _currentRect.Height);
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            var headerBar = new Rectangle(0, 0, Width, 38);
            using (var hBrush = new SolidBrush(Color.FromArgb(24, 24, 24))) g.FillRectangle(hBrush, headerBar);
            using (var linePen = new Pen(Color.FromArgb(72, 72, 72), 1f)) g.DrawLine(linePen, 0, 37, Width, 37);

            string helper = "gatitles  |  Oyun altyazılarının çıktığı bölgeyi sürükleyip seçin   •   Onayla: Bırak / Enter   •   İptal: Esc / Sağ Tık";
            TextRenderer.DrawText(g, helper, Theme.FontMedium, headerBar, Color.FromArgb(238, 238, 238), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

            // Rectangles of 4 pixels or less in either side, such as the 1 by 1 rectangle from a
            // fresh press, are not drawn.
            if (_currentRect.Width > 4 && _currentRect.Height > 4)
            {
                using (var fillBrush = new SolidBrush(Color.FromArgb(55, 255, 255, 255))) g.FillRectangle(fillBrush, _currentRect);
                using (var borderPen = new Pen(Color.FromArgb(245, 245, 245), 2f)) g.DrawRectangle(borderPen, _currentRect);

                int handleSize = 6;
                using (var dotBrush = new SolidBrush(Color.FromArgb(245, 245, 245)))
                {
                    g.FillRectangle(dotBrush, _currentRect.Left - handleSize / 2, _currentRect.Top - handleSize / 2, handleSize, handleSize);
                    g.FillRectangle(dotBrush, _currentRect.Right - handleSize / 2, _currentRect.Top - handleSize / 2, handleSize, handleSize);
                    g.FillRectangle(dotBrush, _currentRect.Left - handleSize / 2, _currentRect.Bottom - handleSize / 2, handleSize, handleSize);
                    g.FillRectangle(dotBrush, _currentRect.Right - handleSize / 2, _currentRect.Bottom - handleSize / 2, handleSize, handleSize);
                }

                // Yüzdesel Piksel Boyutu (%x%)
                int pctW = (int)Math.Round((_currentRect.Width * 100.0) / Math.Max(1, _monitorBounds.Width));
                // Max(1, ...) keeps the divisor nonzero; a 960-pixel-wide selection on a
                // 1920-pixel monitor shows 50.
                int pctH = (int)Math.Round((_currentRect.Height * 100.0) / Math.Max(1, _monitorBounds.Height));
                string boxText = $" {_currentRect.Width} x {_currentRect.Height} px  (%{pctW} x %{pctH}) ";
                // The label goes above the selection only when its top is below 64, keeping it
                // clear of the 38-pixel header; otherwise it goes 6 pixels below.
                int infoY = _currentRect.Top > 64 ? _currentRect.Top - 26 : _currentRect.Bottom + 6;
                var infoBox = new Rectangle(_currentRect.Left, infoY, 220, 22);
                using (var iBrush = new SolidBrush(Color.FromArgb(24, 24, 24))) g.FillRectangle(iBrush, infoBox);
                using (var iBorder = new Pen(Color.FromArgb(120, 120, 120), 1f)) g.DrawRectangle(iBorder, infoBox);
                TextRenderer.DrawText(g, boxText, Theme.FontMono, infoBox, Color.FromArgb(240, 240, 240), TextFormatFlags.VerticalCenter);
            }
        }
    }
}
