using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SmartContainers
{
    /// <summary>
    /// Blocks game input while the group editor is open. ZInput.GetKey and ZInput.GetButton
    /// are postfixed and forced to false, so the game never sees the press.
    ///
    /// Mouse button keys (Mouse0..Mouse6) pass through; those belong to the UI.
    /// </summary>
    [HarmonyPatch]
    [HarmonyPriority(Priority.Last)]
    public static class GroupKeyPatch
    {
        /// <summary>
        /// KeyCode range kept open to the UI; Mouse0 through Mouse6 inclusive pass through
        /// unchanged.
        /// </summary>
        const KeyCode FirstMouseKey = KeyCode.Mouse0;
        const KeyCode LastMouseKey = KeyCode.Mouse6;

        /// <summary>
        /// Only overloads taking (KeyCode, bool) are patched; a name with no such overload is
        /// skipped rather than failing the patch.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            string[] names = { "GetKey", "GetKeyDown", "GetKeyUp" };
            for (int i = 0; i < names.Length; i++)
            {
                MethodInfo method = AccessTools.Method(
                    typeof(ZInput),
                    names[i],
                    new[] { typeof(KeyCode), typeof(bool) });
                if (method != null)
                {
                    yield return method;
                }
            }
        }

        /// <summary>
        /// Runs after the game's method and any other postfixes, because of the Last priority, so
        /// the forced false is the final result.
        /// </summary>
        static void Postfix(KeyCode key, ref bool __result)
        {
            if (!GroupEditor.BlockKeys)
            {
                return;
            }
            // Mouse keys keep their real result so clicks and the wheel still reach the window
            // while it is open.
            if (key >= FirstMouseKey && key <= LastMouseKey)
            {
                return;
            }
            __result = false;
        }
    }

    [HarmonyPatch]
    [HarmonyPriority(Priority.Last)]
    public static class GroupButtonPatch
    {
        /// <summary>
        /// Targets the string-named button overloads; any missing one is left out instead of
        /// breaking patching.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            string[] names = { "GetButton", "GetButtonDown", "GetButtonUp" };
            for (int i = 0; i < names.Length; i++)
            {
                MethodInfo method = AccessTools.Method(
                    typeof(ZInput),
                    names[i],
                    new[] { typeof(string) });
                if (method != null)
                {
                    yield return method;
                }
            }
        }

        /// <summary>
        /// Every named button reads false while blocked; unlike the key patch there is no
        /// pass-through range.
        /// </summary>
        static void Postfix(ref bool __result)
        {
            if (GroupEditor.BlockKeys)
            {
                __result = false;
            }
        }
    }
}
