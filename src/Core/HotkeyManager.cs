/*
 * Turns the five configured key combinations into system-wide hotkeys bound to one window and
 * reports presses back as HotkeyAction values. RegisterAll needs a live window handle, and that
 * window must pass its messages to ProcessMessage, which raises HotkeyPressed for recognized ids.
 * Each action's integer value doubles as its hotkey id, and _registeredIds records which ones the
 * system accepted so UnregisterAll and Dispose release exactly those.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Gatitles.Models;
using Gatitles.Native;

namespace Gatitles.Core
{
    public sealed class HotkeyManager : IDisposable
    {
        private IntPtr _hwnd;

        public event Action<HotkeyAction> HotkeyPressed;

        public int RegisteredCount { get { return _registeredIds.Count; } }
        public bool IsEnabled { get { return _enabled; } }

        public void RegisterAll(IntPtr hwnd, AppSettings settings)
        {
            // Releasing against the previous handle before storing the new one lets RegisterAll be
            // called again after settings change without leaving stale hotkeys behind.
            UnregisterAll();
            _hwnd = hwnd;
            if (_hwnd == IntPtr.Zero || settings == null) return;

            _enabled = settings.HotkeysEnabled;
            if (!_enabled) return;

            TryRegister(HotkeyAction.ToggleActive,         (Keys)settings.HotkeyToggleActive);
            TryRegister(HotkeyAction.SelectRegion,         (Keys)settings.HotkeySelectRegion);
            TryRegister(HotkeyAction.ToggleVisibility,     (Keys)settings.HotkeyToggleVisibility);
            TryRegister(HotkeyAction.ToggleDragOverlay,    (Keys)settings.HotkeyToggleDragOverlay);
            TryRegister(HotkeyAction.InstantScan,          (Keys)settings.HotkeyInstantScan);
        }

        private void TryRegister(HotkeyAction action, Keys keyData)
        {
            if (keyData == Keys.None) return;

            // Modifier mask
            uint mods = Win32.MOD_NOREPEAT;
            if ((keyData & Keys.Control) == Keys.Control) mods |= Win32.MOD_CONTROL;
            if ((keyData & Keys.Alt)     == Keys.Alt)     mods |= Win32.MOD_ALT;
            if ((keyData & Keys.Shift)   == Keys.Shift)   mods |= Win32.MOD_SHIFT;

            // Keys keeps the key code in the low 16 bits and the modifiers above them. For
            // example, Ctrl+Shift+F8 yields mods MOD_NOREPEAT|MOD_CONTROL|MOD_SHIFT and vk 0x77,
            // while a modifier-only value leaves vk at 0 and is skipped.
            uint vk = (uint)keyData & 0xFFFF;
            if (vk == 0) return;

            int id = (int)action;
            bool ok = Win32.RegisterHotKey(_hwnd, id, mods, vk);
            // A failed registration, such as a combination already held by another program, is
            // dropped silently and never recorded.
            if (ok) _registeredIds.Add(id);
        }

        public bool ProcessMessage(ref Message m)
        {
            if (!_enabled) return false;

            if (m.Msg == Win32.WM_HOTKEY)
            {
                int id = m.WParam.ToInt32();
                // Ids outside HotkeyAction return false, so the window can still handle the
                // message itself.
                if (Enum.IsDefined(typeof(HotkeyAction), id))
                {
                    var handler = HotkeyPressed;
                    if (handler != null) handler((HotkeyAction)id);
                    return true;
                }
            }
            return false;
        }

        public static string FormatKey(int keyInt)
        {
            Keys k = (Keys)keyInt;
            if (k == Keys.None) return "Yok";

            // Modifiers are always written in the order Ctrl, Alt, Shift before the key name, so
            // Ctrl+Alt+F9 prints as "Ctrl+Alt+F9".
            string s = "";
            if ((k & Keys.Control) == Keys.Control) s += "Ctrl+";
            if ((k & Keys.Alt)     == Keys.Alt)     s += "Alt+";
            if ((k & Keys.Shift)   == Keys.Shift)   s += "Shift+";

            Keys core = k & Keys.KeyCode;
            s += core.ToString();
            return s;
        }

        public void UnregisterAll()
        {
            if (_hwnd != IntPtr.Zero)
            {
                for (int i = 0; i < _registeredIds.Count; i++)
                    Win32.UnregisterHotKey(_hwnd, _registeredIds[i]);
            }
            _registeredIds.Clear();
        }

        public void Dispose()
        {
            UnregisterAll();
        }

        private readonly List<int> _registeredIds = new List<int>();
        private bool _enabled = true;
    }
}
