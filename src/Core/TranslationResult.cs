namespace Gatitles.Core
{
    /// <summary>
    /// Fields have no initialisers: strings start null, numbers 0 and flags false until the caller
    /// fills them in.
    /// </summary>
    public sealed class TranslationResult
    {
        public string OriginalText;
        public string SpeakerPrefix;
        public string TranslatedBody;
        public string FullTranslatedText;
        public int ElapsedMs;
        public bool FromCache;
        public string ProviderUsed;
        public bool Success;
        public string ErrorMessage;
        /// <summary>0..100 sanity score from <see cref="TranslationValidator"/>.</summary>
        public int QualityScore;
        /// <summary>True when the score fell under the minimum.</summary>
        public bool RejectedByQualityCheck;
    }

    internal sealed class ProviderOutput
    {
        public string Text;
        public string DetectedLanguage;
    }
}
