/*
 * Two plain data holders for recognition: a language choice whose ToString shows "DisplayName
 * (Tag)" in lists, and a result record with the recognized text, elapsed milliseconds, the
 * language used, the line count and rejection details.
 */
namespace Gatitles.Core
{
    public sealed class OcrLanguageOption
    {
        public string Tag { get; set; }
        public string DisplayName { get; set; }
        public override string ToString() { return DisplayName + " (" + Tag + ")"; }
    }

    public sealed class OcrOutput
    {
        public string Text;
        public int ElapsedMs;
        public string UsedLanguageTag; // actual OCR language tag used
        public bool UsedFallbackFilter;
        public int LinesFound;
        public string RejectedSummary;
    }
}
