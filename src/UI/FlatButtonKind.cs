/*
 * Four button styles numbered from zero; Default is the default value.
 */
namespace Gatitles.UI
{
    public enum FlatButtonKind
    {
        Default,
        Accent,
        Success,
        Danger
    }
}
