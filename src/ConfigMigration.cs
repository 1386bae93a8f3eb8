/*
 * Rewrites stored mod settings to the version 20 schema in two passes that share one version
 * entry. MigrateConcurrency binds that entry and remaps one concurrency choice. The entry it
 * returns must then be passed to MigrateGroups. MigrateGroups builds an item-to-group map from the
 * new default lists and merges each stored prefix, postfix and group list with its old and new
 * defaults. It writes the version last. In group lists, user-added ids that the map or the name
 * checks assign to a different group are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace SmartContainers
{
	// Migrates stored config to the current schema. Each id list becomes the new
	// defaults, minus old defaults the user removed, plus ids the user added.
	// No-op once the stored version reaches CurrentModVersion.
	internal static class ConfigMigration
	{
		/// <summary>
		/// Both methods return early once the stored value is at least this. Only MigrateGroups
		/// raises the stored value to it.
		/// </summary>
		private const int CurrentModVersion = 20;

		/// <summary>
		/// Besides being the new default prefix list, this is parsed into the prefix set that
		/// LongestPrefixSc matches against when judging a user-added id's group.
		/// </summary>
		public const string Prefixes =
			"trophy,mead,arrow,cape,helmet,atgeir,bow,battleaxe,knife,mace,shield,sledge,spear,sword,tankard,axe,crossbow,bolt,turretbolt,feast,fishingbait,spice,asksvincarrion";
		/// <summary>
		/// GroupOfItem uses this whole string as a suffix and as a group name, so it only works
		/// while it holds a single id.
		/// </summary>
		public const string Postfixes = "seeds";
		public const string Valuables = "ruby,coins,coin,amber,amberpearl,ancientcoin,ancientgemstone_black,ancientgemstone_green,ancientgemstone_orange,ancientgemstone_purple,gemstone_blue,gemstone_green,gemstone_red,dragontear,thunderstone,silvernecklace";
		public const string Ore = "copperore,tinore,ironore,silverore,flametalore,flametalore_old,ironscrap,blackmetalscrap,copperscrap,bronzescrap";
		public const string Rock = "stone,flint,obsidian,grausten,sulfurstone,blackmarble";
		public const string Ingots = "copper,tin,bronze,iron,silver,blackmetal,flametal,flametal_old";
		public const string Wood = "wood,finewood,roundlog,elderbark,yggdrasilwood,blackwood,frostwood,barkabranch";
		public const string Mushrooms = "mushroomcommon,mushroomblue,mushroomyellow,mushroom_bzerker,magecap,jotunpuffs";
		public const string Berries = "blueberries,raspberries,cloudberries,lingonberries,pukeberries,vineberry,honey";
		public const string Vegetables = "carrot,turnip,onion,fiddleheadfern,kale";
		public const string CookedMeat = "meat_cooked,boar_meat_cooked,deer_meat_cooked,wolf_meat_cooked,necktailgrilled,fish_cooked,loxmeat_cooked,serpentmeatcooked,hare_meat_cooked,chicken_meat_cooked,asksvin_meat_cooked,volture_meat_cooked,bonemawmeat_cooked,bjorn_meat_cooked,bug_meat_cooked,moose_meat_cooked,blubber_cooked,egg_cooked,smokedfish,smokedmoosemeat";
		public const string Crops = "barley,flax,oat,barleyflour,oatflour";
		public const string Cones = "pinecone,fircone,fircone_big";
		public const string Eggs = "chicken_egg,voltureegg,asksvin_egg";
		public const string Fuel = "coal,resin,tar";
		public const string Uncooked = "bakedpoteitr_uncooked,breaddough,fishandbreaduncooked,honeyglazedchickenuncooked,kalechips_uncooked,loxpie_uncooked,magicallystuffedmushroomuncooked,meatplatteruncooked,mistharesupremeuncooked,ovenpancake_uncooked,piquantpie_uncooked,roastedcrustpie_uncooked,vikingcupcake_uncooked";
		public const string Soups = "blacksoup,carrotsoup,deerstew,fierysvinstew,fishsoup,onionsoup,sealsoup,serpentstew,sizzlingberrybroth,turnipstew";
		/// <summary>
		/// All ids are compared after ParseIdSet normalisation, so the casing of these defaults
		/// matters only through what SCName does with it.
		/// </summary>
		public const string Food = "Sausages,QueensJam,BloodPudding";

		// Old defaults, for recognising what the user changed in stored lists.
		private const string OldPrefixes =
			"trophy,mead,arrow,armor,cape,helmet,atgeir,bow,battleaxe,knife,mace,shield,sledge,spear,sword,tankard,club,mushroom,arrow";
		private const string OldPostfixes = "cone,seeds,pelt,hide,berries";
		private const string OldValuables = "ruby,coins,amber,amberpearl";
		private const string OldOre = "copperore,flametalore,ironore,silverore,tinore,ironscrap,blackmetalscrap";
		private const string OldRock = "stone,flint,obsidian";
		private const string OldIngots = "copper,bronze,flametal,iron,silver,tin,blackmetal";
		private const string OldWood = "wood,finewood,corewood,elderbark,roundlog";
		private const string OldMushrooms = "Mushroom,MushroomBlue,MushroomYellow,mushroomcommon";
		private const string OldBerries = "Blueberries,raspberries,cloudberries,honey";
		private const string OldVegetables = "Carrot,Turnip";
		private const string OldCookedMeat = "CookedLoxMeat,NeckTailGrilled,MeatCooked,FishCooked,SerpentMeatCooked";
		private const string OldFood = "CarrotSoup,Sausages,QueensJam,SerpentStew,TurnipStew,BloodPudding";

		// Binds the stored modVersion and returns it for the group migration.
		// Before version 19, ExcludeContainersOpenedByOthers is moved to
		// RequestOwnership.
		public static ConfigEntry<int> MigrateConcurrency(ConfigFile config,
			ConfigEntry<ConcurrentChestModificationWorkaround> concurrency)
		{
			// A config without a stored version reads as 18, so it gets both the concurrency remap
			// and the group migration. Browsable = false hides the entry from the configuration
			// manager UI.
			var storedModVersion = config.Bind(
				"General",
				"modVersion",
				18,
				new ConfigDescription(
					"Stored config version.",
					null,
					new ConfigurationManagerAttributes { Browsable = false }
				)
			);
			if (storedModVersion.Value >= CurrentModVersion)
			{
				return storedModVersion;
			}

			// Only configs older than 19 are remapped. A config already at 19 keeps
			// ExcludeContainersOpenedByOthers.
			if (storedModVersion.Value < 19
				&& concurrency.Value == ConcurrentChestModificationWorkaround.ExcludeContainersOpenedByOthers)
			{
				concurrency.Value = ConcurrentChestModificationWorkaround.RequestOwnership;
			}
			// The version is not written here, so MigrateGroups still sees the old value and runs.
			return storedModVersion;
		}

		/// <summary>
		/// The group lists must already be bound in config, because MigrateIdList skips any entry
		/// it cannot find.
		/// </summary>
		public static void MigrateGroups(
			ConfigFile config,
			ConfigEntry<int> storedModVersion
		)
		{
			if (storedModVersion.Value >= CurrentModVersion)
			{
				return;
			}

			var defaultGroupByItem = new Dictionary<string, string>();
			// If an id appears in several lists, the later Add call overwrites it, so call order
			// decides its default group.
			void Add(string itemCsv, string group)
			{
				foreach (var id in ParseIdSet(itemCsv))
				{
					defaultGroupByItem[id] = group;
				}
			}
			// Uncooked, soups, crops, cones, eggs and fuel are mapped but never migrated below.
			// They exist only so that ids the user added elsewhere are recognised as belonging to
			// them.
			Add(Valuables, "valuables");
			Add(Ore, "ore");
			Add(Rock, "rock");
			Add(Ingots, "ingots");
			Add(Wood, "wood");
			Add(Mushrooms, "mushrooms");
			Add(Berries, "berries");
			Add(Vegetables, "vegetables");
			Add(CookedMeat, "cookedMeat");
			Add(Uncooked, "uncooked");
			Add(Soups, "soups");
			Add(Food, "food");
			Add(Crops, "crops");
			Add(Cones, "cones");
			Add(Eggs, "eggs");
			Add(Fuel, "fuel");

			var newPrefixSet = ParseIdSet(Prefixes);
			// Prefix and postfix lists get no filter, so every id the user added to them survives.
			MigrateIdList(config, "PrefixedItemGroups", "prefixes",
				OldPrefixes, Prefixes, null);
			MigrateIdList(config, "PostfixedItemGroups", "posfixes",
				OldPostfixes, Postfixes, null);

			// User-added ids that now belong to another group are dropped.
			MigrateIdList(config, "ItemGroup", "valuables",
				OldValuables, Valuables,
				(id) => BelongsToAnotherGroup(id, "valuables", defaultGroupByItem, newPrefixSet));
			MigrateIdList(config, "ItemGroup", "ore",
				OldOre, Ore,
				(id) => BelongsToAnotherGroup(id, "ore", defaultGroupByItem, newPrefixSet));
			MigrateIdList(config, "ItemGroup", "rock",
				OldRock, Rock,
				(id) => BelongsToAnotherGroup(id, "rock", defaultGroupByItem, newPrefixSet));
			MigrateIdList(config, "ItemGroup", "ingots",
				OldIngots, Ingots,
				(id) => BelongsToAnotherGroup(id, "ingots", defaultGroupByItem, newPrefixSet));
			MigrateIdList(config, "ItemGroup", "wood",
				OldWood, Wood,
				(id) => BelongsToAnotherGroup(id, "wood", defaultGroupByItem, newPrefixSet));
			MigrateIdList(config, "ItemGroup", "mushrooms",
				OldMushrooms, Mushrooms,
				(id) => BelongsToAnotherGroup(id, "mushrooms", defaultGroupByItem, newPrefixSet));
			MigrateIdList(config, "ItemGroup", "berries",
				OldBerries, Berries,
				(id) => BelongsToAnotherGroup(id, "berries", defaultGroupByItem, newPrefixSet));
			MigrateIdList(config, "ItemGroup", "vegetables",
				OldVegetables, Vegetables,
				(id) => BelongsToAnotherGroup(id, "vegetables", defaultGroupByItem, newPrefixSet));
			MigrateIdList(config, "ItemGroup", "cookedMeat",
				OldCookedMeat, CookedMeat,
				(id) => BelongsToAnotherGroup(id, "cookedMeat", defaultGroupByItem, newPrefixSet));
			MigrateIdList(config, "ItemGroup", "food",
				OldFood, Food,
				(id) => BelongsToAnotherGroup(id, "food", defaultGroupByItem, newPrefixSet));

			// This is written after all lists, so if anything above throws, the version stays old
			// and the whole migration runs again next time.
			storedModVersion.Value = CurrentModVersion;
		}

		// Normalised id set from a CSV list.
		private static HashSet<string> ParseIdSet(string csv)
		{
			var set = new HashSet<string>();
			// A null or empty stored value yields an empty set, which the merge treats as the user
			// having removed every old default.
			if (string.IsNullOrEmpty(csv)) return set;
			foreach (var id in csv.Split(','))
			{
				// Spaces are stripped after SCName, and pieces that end up empty are skipped. For
				// example, "a, ,b" yields {a, b}.
				var norm = id.SCName().Replace(" ", "");
				if (norm.Length != 0) set.Add(norm);
			}
			return set;
		}

		// New defaults, minus old defaults the user removed, plus ids the user
		// added. dropAdded filters out user-added ids that should not be kept.
		private static void MigrateIdList(
			ConfigFile config, string section, string key,
			string oldDefault, string newDefault,
			Func<string, bool> dropAdded)
		{
			// A missing entry leaves nothing to migrate, and the method returns without touching
			// config.
			if (!config.TryGetEntry<string>(section, key, out var entry)) return;

			var stored = ParseIdSet(entry.Value);
			var baseSet = ParseIdSet(oldDefault);
			var newDefaults = ParseIdSet(newDefault);

			// userRemoved holds old defaults missing from stored; userAdded holds stored ids that
			// are not old defaults.
			var userRemoved = new HashSet<string>(baseSet);
			userRemoved.ExceptWith(stored);
			var userAdded = new HashSet<string>(stored);
			userAdded.ExceptWith(baseSet);
			if (dropAdded != null)
			{
				// The filter applies only to user-added ids. New defaults are never filtered.
				userAdded.RemoveWhere(id => dropAdded(id));
			}

			// Example: old defaults stone,flint,obsidian and stored stone,obsidian,marble (as
			// normalised) give userRemoved {flint} and userAdded {marble}. The result is the new
			// Rock list without flint, plus marble.
			var result = new HashSet<string>(newDefaults);
			result.ExceptWith(userRemoved);
			result.UnionWith(userAdded);

			// The comparison is by set, so differences only in order, spacing or duplicates cause
			// no rewrite and no log line.
			if (result.SetEquals(stored)) return;

			// Sorting makes the written value the same however the hash set is ordered.
			var final = string.Join(",", result.OrderBy(id => id));
			Mod.log.LogInfo($"migrate {section}.{key} -> {final}");
			entry.Value = final;
		}

		// Whether the item has a known group other than the given one.
		private static bool BelongsToAnotherGroup(
			string itemId, string group,
			Dictionary<string, string> defaultGroupByItem,
			ISet<string> prefixes)
		{
			// Example: "trophydeer" is in no default list and passes none of the name checks. It
			// then matches the "trophy" prefix and gives "prefix:trophy", which differs from
			// "valuables", so it is reported as belonging elsewhere.
			var other = GroupOfItem(itemId, defaultGroupByItem, prefixes);
			return other != null && other != group;
		}

		private static string GroupOfItem(
			string itemId,
			Dictionary<string, string> defaultGroupByItem,
			ISet<string> prefixes)
		{
			// The checks run in priority order. An explicit default wins, so "honey" counts as
			// berries and "smokedfish" as cookedMeat before any name check runs.
			if (defaultGroupByItem.TryGetValue(itemId, out var defaultGroup))
			{
				return defaultGroup;
			}
			// "vineberry" is singular, so the "berries" suffix test alone would miss it.
			if (itemId.EndsWith("berries") || itemId == "vineberry") return "berries";
			// Cooked is tested before raw, so any id ScIsCooked accepts never reaches ScIsRaw.
			if (ScIsCooked(itemId)) return "cookedMeat";
			if (ScIsRaw(itemId)) return "rawMeat";
			if (ScIsSkin(itemId)) return "skins";
			if (DrinkExtraSc.Contains(itemId)) return "drinks";

			var prefix = LongestPrefixSc(itemId, prefixes);
			// Mead items count as drinks rather than as a prefix group, matching the drink group
			// used for DrinkExtraSc.
			if (prefix == "mead") return "drinks";
			if (prefix != null) return "prefix:" + prefix;

			if (itemId.EndsWith(Postfixes)) return Postfixes;
			return null;
		}

		private static bool ScIsRaw(string sc)
		{
			// "smokedmoosemeat" ends in "meat" but starts with "smoked", so it is excluded here
			// before the suffix rule could call it raw.
			if (sc == "meatrotten" || sc == "mashedmeat" || sc.StartsWith("smoked")) return false;
			if (sc == "meatraw" || sc == "fishraw" || sc == "loxmeat" || sc == "serpentmeat"
				|| sc == "bonemawmeat" || sc == "necktail" || sc == "blubber") return true;
			// For example, "deermeat" and "boar_meat" are raw, while "wolfmeat_cooked" fails the
			// suffix test anyway.
			return sc.EndsWith("meat") && !sc.Contains("cooked");
		}

		private static bool ScIsCooked(string sc)
		{
			// Without this guard, "breaddough"-style names ending in "uncooked", such as
			// "fishandbreaduncooked", would pass the "cooked" suffix test.
			if (sc.Contains("uncooked")) return false;
			if (sc == "necktailgrilled" || sc == "smokedfish" || sc == "smokedmoosemeat") return true;
			return sc.Contains("meatcooked") || sc.EndsWith("cooked");
		}

		private static bool ScIsSkin(string sc)
		{
			// Only hide, pelt or scale names qualify, and gear or trophies made from them are
			// excluded. So "wolfpelt" is a skin but "capewolf...pelt" or "trophy...hide" is not.
			if (!(sc.EndsWith("hide") || sc.EndsWith("pelt") || sc.EndsWith("scale"))) return false;
			return !(sc.StartsWith("cape") || sc.StartsWith("shield") || sc.StartsWith("helmet")
				|| sc.StartsWith("chest") || sc.StartsWith("legs") || sc.StartsWith("trophy")
				|| sc.StartsWith("spear"));
		}

		// Longest matching prefix per item; shield excludes shieldcore, axe
		// excludes axehead.
		private static string LongestPrefixSc(string sc, ISet<string> prefixes)
		{
			// Two distinct prefixes of equal length cannot both start the same id, so the
			// strictly-longer test makes the result independent of set order.
			string best = null;
			foreach (var p in prefixes)
			{
				bool hit;
				// For example, "shieldcore" and "axehead..." get no hit from these prefixes and
				// fall through to other prefixes or null.
				if (p == "shield") hit = sc.StartsWith("shield") && sc != "shieldcore";
				else if (p == "axe") hit = sc.StartsWith("axe") && !sc.StartsWith("axehead");
				else hit = sc.StartsWith(p);
				if (hit && (best == null || p.Length > best.Length)) best = p;
			}
			return best;
		}

		// Drinks that the mead prefix does not match.
		private static readonly HashSet<string> DrinkExtraSc = new HashSet<string> {
			"barleywine", "barleywinebase", "lingondricka", "oatmilk",
			"shocklatesmoothie", "sparklingshroomshake" };
	}
}
