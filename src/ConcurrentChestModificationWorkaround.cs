/*
 * Lists the ways of handling chests that other players may be changing at the same moment, each
 * value carrying a short Description text for its setting.
 */
using BepInEx.Configuration;
using System.ComponentModel;

namespace SmartContainers
{
    public enum ConcurrentChestModificationWorkaround
    {
        [Description("Safest. Coordinate updates with players.")]
        RequestOwnership,
        [Description("None. Items can be lost.")]
        None,
        [Description("Skip opened chests. Safer.")]
        ExcludeContainersOpenedByOthers,
        [Description("Block when unsafe. Inconvenient.")]
        BlockIfOtherContainersAreOpened,

    }
}
