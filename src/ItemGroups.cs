/*
 * Decides whether an item should go into a container because of what that container already holds.
 * ParseConfig loads configured prefixes, postfixes and named item groups into static collections,
 * and Clear must empty them before a reload. Each ContainerHasSame_* test and
 * FindMatchingUserGroup scans the container through HaveMatchingItem, looking for a different item
 * (another short name) that shares a group, pattern family, postfix or item type. PatternOwner
 * assigns a raw name either to a built-in family or to its longest configured prefix. The internal
 * helpers list, replace and save the prefix and postfix sets and map item types to buckets for the
 * rest of the mod.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SmartContainers
{
	public static class ItemGroups
	{
		/// <summary>
		/// ParseConfig, SetPrefixes and SetPostfixes replace these two sets rather than editing
		/// them, so a reference kept from before goes stale.
		/// </summary>
		private static ICollection<string> prefixItemGroups = new HashSet<string>();
		private static ICollection<string> postfixItemGroups = new HashSet<string>();
		/// <summary>
		/// Keyed by the config key under "ItemGroup"; the values are normalized names, compared
		/// against each item's SCName.
		/// </summary>
		public static readonly IDictionary<string, ISet<string>> Groups = new Dictionary<string, ISet<string>>();

		/// <summary>
		/// Compared against the token with its underscores removed, while RawAliases and
		/// CookedAliases are compared against the token as it is.
		/// </summary>
		private static readonly HashSet<string> DrinkExtras = new HashSet<string>
		{
			"barleywine", "barleywinebase", "lingondricka", "oatmilk", "shocklatesmoothie", "sparklingshroomshake"
		};
		private static readonly HashSet<string> RawAliases = new HashSet<string>
		{
			"meat_raw", "fish_raw", "loxmeat", "serpentmeat", "bonemawmeat", "necktail", "blubber"
		};
		private static readonly HashSet<string> CookedAliases = new HashSet<string>
		{
			"necktailgrilled", "smokedfish", "smokedmoosemeat"
		};
		/// <summary>
		/// These arrays list exactly the names PatternOwner returns for built-in families and the
		/// names TypeBucket returns.
		/// </summary>
		internal static readonly string[] Families = new string[] { "berries", "rawMeat", "cookedMeat", "skins", "drinks" };
		internal static readonly string[] TypeBuckets = new string[] { "armor", "weapon", "tool", "trophy", "ammo", "ammoNonEquipable", "trinket" };

		/// <summary>
		/// Must run before ParseConfig is called again, because Groups.Add throws on a key that is
		/// already present.
		/// </summary>
		public static void Clear()
		{
			prefixItemGroups.Clear();
			postfixItemGroups.Clear();
			Groups.Clear();
		}

		public static void ParseConfig()
		{
			// ToList takes a snapshot before the loop binds anything. Orphaned "ItemGroup" entries
			// are bound, lowercased and with underscores removed, so that the key scan below sees
			// them.
			foreach (KeyValuePair<BepInEx.Configuration.ConfigDefinition, string> entry in Mod.ConfigOrphanedEntries().ToList())
			{
				if (entry.Key.Section.Equals("ItemGroup"))
				{
					Mod.config.Bind(entry.Key.Section, entry.Key.Key, entry.Value.ToLower().Replace("_", ""), Mod.groupDescr("user-added items-group based on item-names list"));
				}
			}

			// A missing or empty entry leaves the current prefix set as it is. "posfixes" is the
			// same key string that SaveTokens writes.
			if (Mod.config.TryGetEntry("PrefixedItemGroups", "prefixes", out BepInEx.Configuration.ConfigEntry<string> configEntriesPrefixGroups)
					&& configEntriesPrefixGroups.Value.Length > 0)
			{
				prefixItemGroups = ItemGroupUtils.ParseGroupConfigEntry(configEntriesPrefixGroups);
				Mod.log.LogInfo(string.Format("parsed PrefixedItemGroups : [{0}] ({1})"
						, string.Join(",", prefixItemGroups), prefixItemGroups.Count));
			}

			if (Mod.config.TryGetEntry("PostfixedItemGroups", "posfixes", out BepInEx.Configuration.ConfigEntry<string> configEntriesPostfixGroups)
					&& configEntriesPostfixGroups.Value.Length > 0)
			{
				postfixItemGroups = ItemGroupUtils.ParseGroupConfigEntry(configEntriesPostfixGroups);
				Mod.log.LogInfo(string.Format("parsed PostfixedItemGroups: [{0}] ({1})"
						, string.Join(",", postfixItemGroups), postfixItemGroups.Count));
			}

			//read item-names into groups
			foreach (BepInEx.Configuration.ConfigDefinition itemGrKey in Mod.config.Keys
					.Where(itemKey => itemKey.Section.Equals("ItemGroup")).OrderBy(a => a.Key))
			{
				// Keys are visited in sorted order. An empty value gives an empty set instead of
				// being parsed.
				if (Mod.config.TryGetEntry(itemGrKey.Section, itemGrKey.Key, out BepInEx.Configuration.ConfigEntry<string> entry))
				{
					ISet<string> itemNames = entry.Value.Length == 0 ? new HashSet<string>()
							: ItemGroupUtils.ParseGroupConfigEntry(entry);

					Groups.Add(itemGrKey.Key, itemNames);
					Mod.log.LogInfo(string.Format("parsed items group '{0}': [{1}] ({2})"
							, itemGrKey.Key, string.Join(",", itemNames), itemNames.Count));
				}
			}

		}

		/// <summary>
		/// Finds first matching group from user settings
		/// </summary>
		/// <param name="container">container to test for matching item</param>
		/// <param name="item">item to test</param>
		/// <returns>mathing group name in container, null if no mathing group found in current context</returns>
		public static string FindMatchingUserGroup(Container container, ItemDrop.ItemData item)
		{
			// Any name shorter than 7 characters is logged and treated as having no group.
			if (item.m_shared.m_name.Length < 7)
			{
				Mod.log.LogWarning("Cant process Unexpected Item " + item.m_shared.m_name);
				return null;
			}

			// Only user groups are tested here, because system keys are removed first. Every
			// matching group is collected, not just the first.
			ICollection<string> matching = FindMatchingGroups(container, item.SCName(), item, Groups.Keys.Except(Mod.systemGroupKeys).ToList());
			if (matching.Count > 1)
			{
				Mod.log.LogWarning("Ambiguous item-groups [" + string.Join(",", matching) + "] found for " + item.m_dropPrefab.name + " item in single container.");
			}

			// When several groups match, the greatest key by default string comparison wins; for
			// example, matches ["metals","ores"] return "ores".
			return matching.Any() ? matching.Max(a => a) : null;
		}

		/// <summary>
		/// Tests if target container has same items from system groups
		/// </summary>
		/// <param name="container">container to test for matching item</param>
		/// <param name="item">item to test</param>
		/// <returns>true if container has matching group</returns>
		public static bool ContainerHasSame_SystemGroupItems(Container container, ItemDrop.ItemData item)
		{
			if (item.m_shared.m_name.Length < 7)
			{
				Mod.log.LogWarning("Cant process Unexpected Item " + item.m_shared.m_name);
				return false;
			}

			// Only system groups are tested, and the first match in Mod.systemGroupKeys order
			// wins.
			return TestConfiguredGroups(container, item.SCName(), item, Mod.systemGroupKeys);
		}

		/// <summary>
		/// Tests the built-in catch-alls and user prefixes.
		/// </summary>
		public static bool ContainerHasSame_PatternItems(Container container, ItemDrop.ItemData item)
		{
			if (item.m_shared.m_name.Length < 7)
			{
				Mod.log.LogWarning("Cant process Unexpected Item " + item.m_shared.m_name);
				return false;
			}

			string owner = PatternOwner(item);
			if (owner == null)
			{
				return false;
			}

			string shortItemName = item.SCName();
			// The other item must have the same owner but a different short name, so a container
			// that holds only copies of this item is not a pattern match.
			bool match = HaveMatchingItem(container, (ItemDrop.ItemData other) =>
					!other.SCName().Equals(shortItemName) && PatternOwner(other) == owner);
			if (!match)
			{
				return false;
			}

			Console.instance.Print(Localization.instance.Localize(item.m_shared.m_name) + " routed because target container has item from pattern " + owner);
			return true;
		}

		/// <summary>
		/// similar item routing through Postfixes
		/// </summary>
		/// <param name="container">container to test for matching item</param>
		/// <param name="item">item to test</param>
		/// <returns>true if container has matching group</returns>
		public static bool ContainerHasSame_PostfixItems(Container container, ItemDrop.ItemData item)
		{
			if (item.m_shared.m_name.Length < 7)
			{
				Mod.log.LogWarning("Cant process Unexpected Item " + item.m_shared.m_name);
				return false;
			}
			return TestItemNamePostfix(container, item);
		}

		/// <summary>
		/// like ammo pulls ammo, similarly trophies pull trophies, weapon with weapon garbage
		/// </summary>
		/// <param name="container">container to test for matching item</param>
		/// <param name="item">item to test</param>
		/// <returns>true if container has matching group</returns>
		public static bool ContainerHasSameItemType(Container container, ItemDrop.ItemData item)
		{
			if (item.m_shared.m_name.Length < 7)
			{
				return false;
			}

			ItemDrop.ItemData.ItemType itemType = item.m_shared.m_itemType;
			string shortItemName = item.SCName();
			bool res = false;
			// The checks run in a fixed order and stop at the first category the item's type
			// belongs to. Fishing bait is left out of the ammo rule both as the incoming item and
			// as a container item.
			if (IsTrophie(itemType) && HaveMatchingItem(container, (ItemDrop.ItemData a) => IsTrophie(a.m_shared.m_itemType) && !a.SCName().Equals(shortItemName)))
			{
				res = true;
			}
			else if (IsTool(itemType) && HaveMatchingItem(container, (ItemDrop.ItemData a) => IsTool(a.m_shared.m_itemType) && !a.SCName().Equals(shortItemName)))
			{
				res = true;
			}
			else if (IsAmmo(itemType) && !IsFishingBait(item) && HaveMatchingItem(container, (ItemDrop.ItemData a) => IsAmmo(a.m_shared.m_itemType) && !IsFishingBait(a) && !a.SCName().Equals(shortItemName)))
			{
				res = true;
			}
			else if (IsAmmoNonEquipable(itemType) && HaveMatchingItem(container, (ItemDrop.ItemData a) => IsAmmoNonEquipable(a.m_shared.m_itemType) && !a.SCName().Equals(shortItemName)))
			{
				res = true;
			}
			else if (IsArmor(itemType) && HaveMatchingItem(container, (ItemDrop.ItemData a) => IsArmor(a.m_shared.m_itemType) && !a.SCName().Equals(shortItemName)))
			{
				res = true;
			}
			else if (IsWeapon(itemType) && HaveMatchingItem(container, (ItemDrop.ItemData a) => IsWeapon(a.m_shared.m_itemType) && !a.SCName().Equals(shortItemName)))
			{
				res = true;
			}
			else if (IsTrinket(itemType) && HaveMatchingItem(container, (ItemDrop.ItemData a) => IsTrinket(a.m_shared.m_itemType) && !a.SCName().Equals(shortItemName)))
			{
				res = true;
			}

			if (res)
			{
				Console.instance.Print(string.Format("{0} routed because target container has same item type {1}", Localization.instance.Localize(item.m_shared.m_name), item.m_shared.m_itemType));
			}

			return res;
		}


		/// <summary>
		/// Any item from container matching current ItemTypes group
		/// </summary>
		/// <param name="container"></param>
		/// <param name="item"></param>
		/// <returns></returns>
		public static bool ContainerHasSimilarGroupItems(Container container, ItemDrop.ItemData item)
		{
			if (item.m_shared.m_name.Length < 7)
			{
				return false;
			}

			string shortItemName = item.SCName();
			ItemDrop.ItemData.ItemType itemType = item.m_shared.m_itemType;
			// Item type None never matches. Unlike ContainerHasSameItemType, this needs exact type
			// equality, so a Helmet only pulls toward Helmets and fishing bait is not excluded.
			bool res = itemType != ItemDrop.ItemData.ItemType.None
					&& HaveMatchingItem(container, (ItemDrop.ItemData a) => a.m_shared.m_itemType == itemType && !a.SCName().Equals(shortItemName));
			if (res)
			{
				Console.instance.Print(string.Format("{0} routed because target container has same item type (fuzzy) {1}", Localization.instance.Localize(item.m_shared.m_name), item.m_shared.m_itemType));
			}

			return res;
		}

		/// <summary>
		/// The list holds the pattern owner first, then each postfix the token ends with, tagged
		/// "postfix:". A postfix equal to an owner already in the list is not added again; with
		/// postfixes {"berries"}, a berries-family token ending in "berries" gives just
		/// ["berries"].
		/// </summary>
		internal static List<string> MatchedPatterns(string rawName)
		{
			List<string> matched = new List<string>();
			if (string.IsNullOrEmpty(rawName))
			{
				return matched;
			}

			string family = PatternOwner(rawName);
			if (family != null)
			{
				matched.Add(family);
			}

			string token = rawName.ItemToken();
			foreach (string fix in postfixItemGroups)
			{
				if (token.EndsWith(fix) && !matched.Contains(fix) && !matched.Contains("postfix:" + fix))
				{
					matched.Add("postfix:" + fix);
				}
			}

			return matched;
		}


		private static string PatternOwner(ItemDrop.ItemData item)
		{
			return PatternOwner(item.m_shared.m_name);
		}

		/// <summary>
		/// Built-in families are checked before configured prefixes, so a prefix can never claim
		/// berries, meats, skins or DrinkExtras, and a winning "mead" prefix is folded into
		/// "drinks". The berries test uses the underscore-free form, so "blue_berries" becomes
		/// "blueberries" and matches.
		/// </summary>
		private static string PatternOwner(string rawName)
		{
			string token = rawName.ItemToken();
			string sc = token.Replace("_", "");
			if (sc.EndsWith("berries") || sc == "vineberry")
			{
				return "berries";
			}
			if (IsRaw(token))
			{
				return "rawMeat";
			}
			if (IsCooked(token))
			{
				return "cookedMeat";
			}
			if (IsSkin(token))
			{
				return "skins";
			}
			if (DrinkExtras.Contains(sc))
			{
				return "drinks";
			}
			string prefix = BestPrefix(token, sc);
			if (prefix == "mead")
			{
				return "drinks";
			}
			if (prefix != null)
			{
				return "prefix:" + prefix;
			}
			return null;
		}

		private static bool IsRaw(string token)
		{
			if (token == "meat_rotten")
			{
				return false;
			}
			return token.EndsWith("_meat") || RawAliases.Contains(token);
		}

		private static bool IsCooked(string token)
		{
			// "uncooked" is ruled out first, because a token such as "pie_uncooked" would
			// otherwise pass the EndsWith("cooked") test.
			if (token.Contains("uncooked"))
			{
				return false;
			}
			return token.Contains("_cooked") || token.EndsWith("cooked") || CookedAliases.Contains(token);
		}

		private static bool IsSkin(string token)
		{
			// Skins must be single-word tokens: "deerhide" matches, but any token with an
			// underscore does not.
			if (token.Contains("_"))
			{
				return false;
			}
			return token.EndsWith("hide") || token.EndsWith("pelt") || token.EndsWith("scale");
		}

		/// <summary>
		/// The longest matching prefix wins. With prefixes {"arrow","arrowfire"} and sc
		/// "arrowfire", both match and "arrowfire" is returned.
		/// </summary>
		private static string BestPrefix(string token, string sc)
		{
			string best = null;
			foreach (string fix in prefixItemGroups)
			{
				if (PrefixMatches(fix, token, sc))
				{
					if (best == null || fix.Length > best.Length)
					{
						best = fix;
					}
				}
			}
			return best;
		}

		private static bool PrefixMatches(string prefix, string token, string sc)
		{
			// "shield" is matched against the token with its underscores, so only "shield" or
			// "shield_…" count and "shieldwood" does not. "axe" never matches names that start
			// with "axehead".
			if (prefix == "shield")
			{
				return token == "shield" || token.StartsWith("shield_");
			}
			if (prefix == "axe" && sc.StartsWith("axehead"))
			{
				return false;
			}
			return sc.StartsWith(prefix);
		}

		private static bool TestItemNamePostfix(Container container, ItemDrop.ItemData item)
		{
			// The postfix is tested against the token with its underscores, while the same-item
			// exclusion compares underscore-free forms.
			string name = item.m_shared.m_name.ItemToken();
			string shortItemName = name.Replace("_", "");
			foreach (string postfix in postfixItemGroups)
			{
				// The first postfix, in set enumeration order, that the item ends with and that
				// finds a partner in the container decides the result.
				if (name.EndsWith(postfix) && HaveMatchingItem(container, (ItemDrop.ItemData other)
						=> {
							string n = other.m_shared.m_name.ItemToken();
							return n.EndsWith(postfix) && !n.Replace("_", "").Equals(shortItemName);
						}))
				{
					Console.instance.Print(Localization.instance.Localize(item.m_shared.m_name) + " routed because target container has item with Postfix " + postfix);
					return true;
				}
			}

			return false;
		}

		private static bool TestConfiguredGroups(Container container, string shortItemName, ItemDrop.ItemData item, ICollection<string> grKeys = null)
		{
			// A null grKeys means every group. Listed keys that are not in Groups are skipped.
			foreach (string groupKey in grKeys ?? Groups.Keys)
			{
				if (Groups.ContainsKey(groupKey))
				{
					ISet<string> group = Groups[groupKey];
					if (TestGroup(shortItemName, container, group))
					{
						Console.instance.Print(Localization.instance.Localize(item.m_shared.m_name) + " routed because target container has item from group " + groupKey + " : [" + string.Join(",", group) + "]");
						return true;
					}
				}
			}

			return false;
		}

		private static ICollection<string> FindMatchingGroups(Container container, string shortItemName, ItemDrop.ItemData item, ICollection<string> grKeys = null)
		{
			ICollection<string> keys = grKeys ?? Groups.Keys;

			List<string> matchedKeys = new List<string>();
			foreach (string groupKey in keys)
			{
				if (Groups.ContainsKey(groupKey))
				{
					ISet<string> group = Groups[groupKey];
					if (TestGroup(shortItemName, container, group))
					{
						matchedKeys.Add(groupKey);
					}
				}
			}

			return matchedKeys;
		}


		/// <summary>
		/// The item must itself be a member, and the container must hold a different member. With
		/// group {a,b}, item a routes only if the container has b, not just another a.
		/// </summary>
		private static bool TestGroup(string shortItemName, Container container, ICollection<string> group)
		{
			if (group.Contains(shortItemName))
			{
				foreach (string iname in group)
				{
					if (!iname.Equals(shortItemName) && HaveMatchingItem(container, (ItemDrop.ItemData a) => a.SCName().Equals(iname)))
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Stops at the first item that matches; an empty inventory gives false.
		/// </summary>
		private static bool HaveMatchingItem(Container container, Func<ItemDrop.ItemData, bool> predicate)
		{
			foreach (ItemDrop.ItemData itemData in container.GetInventory().m_inventory)
			{
				if (predicate(itemData))
				{
					return true;
				}
			}

			return false;
		}

		private static bool IsArmor(ItemDrop.ItemData.ItemType a)
		{
			// Utility items count as armor.
			return a == ItemDrop.ItemData.ItemType.Chest || a == ItemDrop.ItemData.ItemType.Shoulder
					|| a == ItemDrop.ItemData.ItemType.Legs || a == ItemDrop.ItemData.ItemType.Hands
					|| a == ItemDrop.ItemData.ItemType.Helmet || a == ItemDrop.ItemData.ItemType.Utility;
		}

		private static bool IsWeapon(ItemDrop.ItemData.ItemType a)
		{
			// Shields count as weapons.
			return a == ItemDrop.ItemData.ItemType.OneHandedWeapon || a == ItemDrop.ItemData.ItemType.TwoHandedWeapon
					|| a == ItemDrop.ItemData.ItemType.Bow || a == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
					|| a == ItemDrop.ItemData.ItemType.Shield;
		}

		private static bool IsTrophie(ItemDrop.ItemData.ItemType a)
		{
			return a == ItemDrop.ItemData.ItemType.Trophy;
		}

		private static bool IsTool(ItemDrop.ItemData.ItemType a)
		{
			return a == ItemDrop.ItemData.ItemType.Tool;
		}

		private static bool IsAmmo(ItemDrop.ItemData.ItemType a)
		{
			return a == ItemDrop.ItemData.ItemType.Ammo;
		}

		private static bool IsAmmoNonEquipable(ItemDrop.ItemData.ItemType a)
		{
			return a == ItemDrop.ItemData.ItemType.AmmoNonEquipable;
		}

		private static bool IsTrinket(ItemDrop.ItemData.ItemType a)
		{
			return a == ItemDrop.ItemData.ItemType.Trinket;
		}

		private static bool IsFishingBait(ItemDrop.ItemData item)
		{
			return item.SCName().StartsWith("fishingbait");
		}

		/// <summary>
		/// A null or empty name returns null instead of reaching PatternOwner.
		/// </summary>
		internal static string PatternKey(string rawName)
		{
			return string.IsNullOrEmpty(rawName) ? null : PatternOwner(rawName);
		}

		/// <summary>
		/// These return sorted copies, ignoring case, so callers cannot change the live sets.
		/// </summary>
		internal static List<string> PrefixNames()
		{
			List<string> list = new List<string>(prefixItemGroups);
			list.Sort(System.StringComparer.OrdinalIgnoreCase);
			return list;
		}

		internal static List<string> PostfixNames()
		{
			List<string> list = new List<string>(postfixItemGroups);
			list.Sort(System.StringComparer.OrdinalIgnoreCase);
			return list;
		}

		/// <summary>
		/// Returns the prefix that PatternOwner chose. For the "drinks" family it returns "mead"
		/// only when "mead" is the best prefix, so a mead folded into drinks still reports its
		/// prefix, while DrinkExtras names give null.
		/// </summary>
		internal static string ClaimedPrefix(string rawName)
		{
			if (string.IsNullOrEmpty(rawName))
			{
				return null;
			}
			string owner = PatternOwner(rawName);
			if (owner != null && owner.StartsWith("prefix:"))
			{
				return owner.Substring("prefix:".Length);
			}
			if (owner != "drinks")
			{
				return null;
			}
			string token = rawName.ItemToken();
			return BestPrefix(token, token.Replace("_", "")) == "mead" ? "mead" : null;
		}

		/// <summary>
		/// These change only the in-memory sets; SaveTokens must be called to write them to the
		/// config.
		/// </summary>
		internal static void SetPrefixes(IEnumerable<string> names)
		{
			prefixItemGroups = NormalizeTokens(names);
		}

		internal static void SetPostfixes(IEnumerable<string> names)
		{
			postfixItemGroups = NormalizeTokens(names);
		}

		/// <summary>
		/// WriteTokens skips a section or key that has no bound entry, and it assigns Value only
		/// when the text changes.
		/// </summary>
		internal static void SaveTokens()
		{
			Mod.SuppressConfigReload(() =>
			{
				WriteTokens("PrefixedItemGroups", "prefixes", prefixItemGroups);
				WriteTokens("PostfixedItemGroups", "posfixes", postfixItemGroups);
			});
		}

		/// <summary>
		/// Null lists, null or empty names, and names that end up empty after SCName and space
		/// removal are dropped.
		/// </summary>
		private static HashSet<string> NormalizeTokens(IEnumerable<string> names)
		{
			HashSet<string> set = new HashSet<string>();
			if (names != null)
			{
				foreach (string name in names)
				{
					if (string.IsNullOrEmpty(name))
					{
						continue;
					}
					string token = name.SCName().Replace(" ", "");
					if (token.Length > 0)
					{
						set.Add(token);
					}
				}
			}
			return set;
		}

		private static void WriteTokens(string section, string key, ICollection<string> values)
		{
			if (!Mod.config.TryGetEntry(section, key, out BepInEx.Configuration.ConfigEntry<string> entry))
			{
				return;
			}
			// The ordinal sort makes the text the same on every save whatever the set order is,
			// matching the format ItemGroupUtils.Join uses.
			string joined = string.Join(",", values.OrderBy(id => id, System.StringComparer.Ordinal));
			if (entry.Value != joined)
			{
				entry.Value = joined;
			}
		}

		/// <summary>
		/// Appends bare postfixes to the caller's list, with no "postfix:" tag and no removal of
		/// duplicates, unlike MatchedPatterns.
		/// </summary>
		internal static void MatchingPostfixes(string rawName, List<string> into)
		{
			if (string.IsNullOrEmpty(rawName))
			{
				return;
			}
			string token = rawName.ItemToken();
			foreach (string fix in postfixItemGroups)
			{
				if (token.EndsWith(fix))
				{
					into.Add(fix);
				}
			}
		}

		/// <summary>
		/// Follows the same category order as ContainerHasSameItemType. Fishing-bait ammo returns
		/// null instead of "ammo", and a type outside every category returns null.
		/// </summary>
		internal static string TypeBucket(ItemDrop.ItemData.ItemType type, string scName)
		{
			if (IsTrophie(type))
			{
				return "trophy";
			}
			if (IsTool(type))
			{
				return "tool";
			}
			if (IsAmmo(type))
			{
				return scName != null && scName.StartsWith("fishingbait") ? null : "ammo";
			}
			if (IsAmmoNonEquipable(type))
			{
				return "ammoNonEquipable";
			}
			if (IsArmor(type))
			{
				return "armor";
			}
			if (IsWeapon(type))
			{
				return "weapon";
			}
			if (IsTrinket(type))
			{
				return "trinket";
			}
			return null;
		}
	}
}
