using HarmonyLib;
using UnityEngine;

namespace SmartContainers
{
	// When a teleport starts, restores pending puts and clears ownership handoffs,
	// once per teleport.
	[HarmonyPatch(typeof(Player), "UpdateTeleport")]
	public static class PlayerUpdateTeleport_RestorePending_Patch
	{
		public static void Prefix(float dt)
		{
			if (!Mod.modEnabled.Value) return;
			Player instance = Player.m_localPlayer;
			// The flag limits this to once per teleport, at its start. Only the postfix clears the
			// flag.
			if (instance != null && instance.m_teleporting && !ContainersTracker.teleportingInProgress)
			{
				OwnerPut.RestoreAllPending();
				OwnershipHandoff.Clear();
				ContainersTracker.teleportingInProgress = true;
			}
		}
	}

	// When the teleport has finished, cleans up the tracked containers list.
	[HarmonyPatch(typeof(Player), "UpdateTeleport")]
	public static class PlayerUpdateTeleport_CleanupContainers_Patch
	{
		public static void Postfix(float dt)
		{
			if (!Mod.modEnabled.Value) return;
			Player instance = Player.m_localPlayer;
			// Runs only after the prefix has seen this teleport start, once m_teleporting is
			// false. This can happen within the same call.
			if (instance != null && ContainersTracker.teleportingInProgress && !instance.m_teleporting)
			{
				ContainersTracker.CleanupContainersList();
				ContainersTracker.teleportingInProgress = false;
			}
		}
	}
}
