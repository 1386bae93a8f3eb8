using HarmonyLib;

namespace SmartContainers
{
    /// <summary>
    /// Gives tooltips owned by the group editor a longer delay before they show.
    /// </summary>
    [HarmonyPatch(typeof(UITooltip), "OnHoverStart")]
    internal static class TooltipDelayPatch
    {
        /// <summary>
        /// Touches only tooltips the group editor owns; all other game tooltips keep their own
        /// timing.
        /// </summary>
        static void Postfix(UITooltip __instance)
        {
            if (!GroupEditor.OwnsTooltip(__instance))
            {
                return;
            }
            // Overwrites the timer the original OnHoverStart just set, so the change must happen
            // in a postfix.
            __instance.m_showTimer = 0.25f;
        }
    }
}
