/*
 * Registers each container with ContainersTracker after its Awake, while the mod is enabled.
 */
using HarmonyLib;

namespace SmartContainers
{
	[HarmonyPatch(typeof(Container), "Awake")]
	static class Container_Awake_Patch
	{
		static void Postfix(Container __instance)
		{
			if (!Mod.modEnabled.Value) return;
			ContainersTracker.TryTrack(__instance);
		}
	}
}
