using System;
using System.Threading;
using System.Threading.Tasks;
using Gatitles.Models;

namespace Gatitles.Core
{
    public sealed class TranslatorService
    {
        public int CacheCount { get { return 0; } }

        public Task<TranslationResult> TranslateAsync(string text, AppSettings settings, CancellationToken ct, string ocrLanguageTag)
        {
            throw new NotImplementedException();
        }

        public void SaveDiskCache(bool persist) { }
    }
}
