/*
 * Two plain data holders with public fields and no behaviour: a snapshot of pipeline timings,
 * counters, process and profile names, and last texts, and one subtitle update that carries
 * speaker, text, visibility and screen rectangles.
 */
using System.Drawing;

namespace Gatitles.Core
{
    public sealed class PipelineTelemetry
    {
        public bool IsRunning;
        public int OcrMs;
        public int TranslateMs;
        public int TotalLatencyMs;
        public int CacheCount;
        public long WorkingSetMb;
        public string ActiveProcess;
        public string ActiveProfileName;
        public string LastOriginal;
        public string LastTranslated;
        public string ProviderStatus;
    }

    public sealed class SubtitleUpdateEvent
    {
        public string Speaker;        // "" veya konuşmacı adı
        public string TranslatedBody;
        public string OriginalText;
        public bool Visible;
        public Rectangle MonitorBounds;
        public Rectangle CaptureRegion;
    }
}
