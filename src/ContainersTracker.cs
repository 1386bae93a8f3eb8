using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SmartContainers
{
	// The containers in the world that routing may pick from, kept as they are created and
	// destroyed.
	public static class ContainersTracker
	{
		public static readonly List<Container> containerList = new List<Container>();
		// Set while routing adds items itself, so the inventory patches don't route them again.
		public static bool isRearrangingItem;
		// Set from the start of a teleport until its end.
		public static bool teleportingInProgress;

		// The plug-in may load after the world's containers woke up, so those are tracked here.
		public static void Init()
		{
			containerList.Clear();
			foreach (Container container in Object.FindObjectsOfType<Container>())
			{
				TryTrack(container);
			}
		}

		// Tracks a networked container once, with the plug-in's RPCs registered on its view.
		public static void TryTrack(Container container)
		{
			if (container == null || container.m_nview == null || !container.m_nview.IsValid()) return;
			if (containerList.Contains(container)) return;
			containerList.Add(container);
			OwnerPut.Register(container);
		}

		// Ship and cart holds, tombstones and the obliterator are unsafe: their items can vanish
		// with the object.
		public static bool IsReliableRoutingTarget(Container container)
		{
			return !(container.GetComponentInParent<Ship>() || container.GetComponentInParent<Vagon>()
				|| container.GetComponentInParent<TombStone>() || container.GetComponentInParent<Incinerator>());
		}

		// Tracked containers within range that still exist; unsafe ones only when asked for or
		// when routing into them is allowed.
		public static List<Container> GetNearbyContainers(Vector3 position, bool includeUnsafe)
		{
			return containerList
				.Where(IsLive)
				.Where(c => Vector3.Distance(c.transform.position, position) <= Mod.range.Value)
				.Where(c => includeUnsafe || Mod.unsafeTargetEnabled || IsReliableRoutingTarget(c))
				.ToList();
		}

		public static void RemoveUnsafeRoutingTargets()
		{
			if (Mod.unsafeTargetEnabled) return;
			containerList.RemoveAll(c => c == null || !IsReliableRoutingTarget(c));
		}

		public static void CleanupContainersList()
		{
			containerList.RemoveAll(c => !IsLive(c));
		}

		// Not destroyed, and its view still has a ZDO.
		private static bool IsLive(Container c)
		{
			return c != null && c.m_nview != null && c.m_nview.IsValid();
		}
	}
}
