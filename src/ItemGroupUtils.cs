/*
 * Persists item-name groups and name lists in the BepInEx config and reads them back. SaveGroup
 * writes one group from ItemGroups.Groups under the "ItemGroup" section, and RemoveGroup drops a
 * group from both the dictionary and the config. AddToItemListConfig merges names into a set,
 * rewrites its entry and tells the player. ExtractUniqueItemNames and ParseGroupConfigEntry turn
 * inventories and comma-separated config values into name collections. Each config write is
 * wrapped in Mod.SuppressConfigReload.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SmartContainers
{
	public static class ItemGroupUtils
	{

		internal static void SaveGroup(string groupId)
		{
			// A group id that is not in ItemGroups.Groups writes nothing, so no config entry is
			// ever created for an unknown group.
			if (!ItemGroups.Groups.TryGetValue(groupId, out ISet<string> names))
			{
				return;
			}
			string joined = Join(names);
			BepInEx.Configuration.ConfigDefinition definition = new BepInEx.Configuration.ConfigDefinition("ItemGroup", groupId);
			Mod.SuppressConfigReload(() =>
			{
				// A new entry is bound only when none exists, and an existing one is assigned only
				// when the joined text differs, so saving an unchanged group leaves Value
				// untouched.
				if (!Mod.config.TryGetEntry(definition, out BepInEx.Configuration.ConfigEntry<string> existing))
				{
					Mod.config.Bind(definition, joined, Mod.groupDescr("user-added items-group based on item-names list"));
				}
				else if (existing.Value != joined)
				{
					existing.Value = joined;
				}
			});
		}

		internal static void RemoveGroup(string groupId)
		{
			ItemGroups.Groups.Remove(groupId);
			Mod.SuppressConfigReload(() =>
			{
				Mod.config.Remove(new BepInEx.Configuration.ConfigDefinition("ItemGroup", groupId));
			});
		}


		/// <summary>
		/// targetSet is changed in place, and the whole set is written back, not just the new
		/// names. The count shown is names.Count, which includes names already in the set.
		/// </summary>
		public static BepInEx.Configuration.ConfigEntry<string> AddToItemListConfig(ICollection<string> names
				, ISet<string> targetSet, BepInEx.Configuration.ConfigEntry<string> configEntry, string uiMessage)
		{

			foreach (string name in names)
			{
				targetSet.Add(name);
			}

			Mod.SuppressConfigReload(() =>
			{
				configEntry.Value = string.Join(",", targetSet);
			});

			NotifyPlayer(names.Count, uiMessage);
			return configEntry;
		}

		private static void NotifyPlayer(int count, string uiMessage)
		{
			// uiMessage is a format string whose {0} receives the count.
			Player.m_localPlayer.Message(MessageHud.MessageType.Center, string.Format(uiMessage, count), 0, null, false);
			if (Mod.effectFeedbackEnabled.Value)
			{
				// The effect is placed at the container open in InventoryGui, so this relies on
				// m_currentContainer being set.
				Vector3 pos = InventoryGui.instance.m_currentContainer.transform.position;
				Player.m_localPlayer.m_skillLevelupEffects.Create(pos, Quaternion.identity, null, 1.0f, -1, default(ZDOID));
			}
		}

		public static List<string> ExtractUniqueItemNames(Inventory inventory)
		{
			foreach (var name in inventory.m_inventory.Map(item => item.m_shared.m_name)
					.Filter(a => !IsItemSupported(a)).ToList())
			{
				Mod.log.LogWarning("Unsupported item name " + name);
			}

			// Distinct runs after shortening, so two raw names that shorten to the same value
			// stay in the list once.
			return inventory.m_inventory
					.Map(item => item.m_shared.m_name)
					.Filter(a => IsItemSupported(a))
					.Map(a => a.SCName())
					.Distinct()
					.ToList();
		}

		public static ISet<string> ParseGroupConfigEntry(BepInEx.Configuration.ConfigEntry<string> configEntry)
		{
			// Each comma-separated piece goes through SCName and has its spaces removed, and
			// duplicates collapse in the set; ParseConfig checks for an empty value before calling
			// this.
			return new HashSet<string>(configEntry.Value.Split(',').Map(a => a.SCName().Replace(" ", "")));
		}

		// sorted the same way every save, the saved files diff cleanly even though the sets are unsorted
		private static string Join(IEnumerable<string> items)
		{
			return string.Join(",", items.OrderBy(name => name, System.StringComparer.Ordinal));
		}

		/// <summary>
		/// Names starting with "$item_" or "$mod_" are supported; ExtractUniqueItemNames logs and
		/// drops every other name.
		/// </summary>
		private static readonly System.Predicate<string> IsItemSupported = (string itemName) => itemName.StartsWith("$item_") || itemName.StartsWith("$mod_");
	}
}
