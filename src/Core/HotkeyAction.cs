/*
 * Five actions numbered explicitly from 1, so 0 matches none of them.
 */
namespace Gatitles.Core
{
    public enum HotkeyAction
    {
        ToggleActive = 1,
        SelectRegion = 2,
        ToggleVisibility = 3,
        ToggleDragOverlay = 4,
        InstantScan = 5
    }
}
