/*
 * Seven choice enums with implicit values from zero, so the first member of each is its default
 * value.
 */
namespace Gatitles.Models
{
    public enum AppThemeMode
    {
        /// <summary>
        /// As value 0 this is the default, and Theme.SetTheme maps every mode except FlatLight to
        /// the dark palette.
        /// </summary>
        FlatDark,
        FlatLight
    }

    public enum SubtitleAnimationType
    {
        None,
        Fade,
        SlideUp,
        SlideDown,
        SubtleScale,
        Typewriter
    }

    public enum CaptureRegionPreset
    {
        BottomCenter,
        BottomWide,
        TopCenter,
        Custom
    }

    public enum TextSwapMode
    {
        Instant,
        SmoothFade
    }

    public enum OcrFilterMode
    {
        Auto,
        RawFast,
        SoftWhiteYellow,
        WhiteOnly,
        HighContrastGray
    }

    public enum BackgroundBoxMode
    {
        FitText,
        FixedWidth,
        CoverCaptureRegion
    }

    public enum SubtitleAlignMode
    {
        Center,
        Left,
        Right
    }
}
