using Gatitles.Core;
using Xunit;

namespace Gatitles.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Similarity() { Assert.Equal(80, OcrEngineService.ComputeSimilarityPct("hello", "hallo")); }
    }
}
