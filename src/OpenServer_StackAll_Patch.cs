/*
 * Hosts two Harmony postfixes. When this instance opens a server, unsafe routing targets are
 * removed from ContainersTracker. After Inventory.StackAll, when both unload-all options are on,
 * the local player's inventory is unloaded into containers.
 */
using HarmonyLib;

namespace SmartContainers
{
	[HarmonyPatch(typeof(ZNet), "OpenServer")]
	static class ZNet_OpenServer_Patch
	{
		static void Postfix()
		{
			if (Mod.modEnabled.Value) ContainersTracker.RemoveUnsafeRoutingTargets();
		}
	}

	// After a stack-all, unloads the player's inventory into containers.
	[HarmonyPatch(typeof(Inventory), "StackAll")]
	static class Inventory_StackAll_Patch
	{
		static void Postfix(Inventory __instance, Inventory fromInventory, bool message)
		{
			if (!Mod.unloadAllEnabled.Value || !Mod.unloadAllInsteadStackBtn.Value) return;

			InventoryGui instance = InventoryGui.instance;
			if (instance == null || instance.m_playerGrid == null || instance.m_containerGrid == null)
			{
				return;
			}

			// No unloading happens while the local player is teleporting.
			if (Player.m_localPlayer.IsTeleporting()) return;

			UnloadItems.UnloadAllItems(Player.m_localPlayer.GetInventory());
		}
	}
}
