/*
 * Five choices numbered from zero; GoogleFree is the default value.
 */
namespace Gatitles.Models
{
    public enum TranslationProviderType
    {
        GoogleFree,
        GoogleAlt,
        MyMemoryFree,
        DeepLApi,
        OpenAiCompatible
    }
}
