/*
 * Removes a container from ContainersTracker's list before its OnDestroyed runs, while the mod is
 * enabled.
 */
using HarmonyLib;

namespace SmartContainers
{
	[HarmonyPatch(typeof(Container), "OnDestroyed")]
	static class Container_OnDestroyed_Patch
	{
		static void Prefix(Container __instance)
		{
			if (!Mod.modEnabled.Value) return;
			ContainersTracker.containerList.Remove(__instance);
		}
	}
}
