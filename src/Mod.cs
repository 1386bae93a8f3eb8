/*
 * Sets up the mod as a BepInEx plugin. Start binds every setting into static ConfigEntry fields
 * that other classes read, and runs the ConfigMigration steps between the binds. If the mod is
 * enabled, it then parses the group and unload lists, calls ContainersTracker.Init and
 * Gui_Patch.Init, subscribes to setting changes, and applies all Harmony patches in the assembly.
 * Update ticks three helpers each frame, and OnDestroy undoes the startup work. Small extension
 * classes at the end read the concurrency option, treat an empty shortcut as pressed, normalise
 * item names, and give LINQ calls map/filter/reduce names.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace SmartContainers {

    /// <summary>
    /// The plugin GUID is the same string used as the Harmony instance id in the constructor.
    /// </summary>
    [BepInPlugin("ralnodex.SmartContainers", "Smart Containers Mod", "1.10.0")]
    public class Mod : BaseUnityPlugin
    {
        /// <summary>
        /// Created in the constructor. Patches are applied only at the end of Start when the mod is
        /// enabled, and removed in OnDestroy.
        /// </summary>
        internal readonly Harmony harmony;
        /// <summary>
        /// The executing assembly, which PatchAll scans for Harmony patch classes.
        /// </summary>
        internal readonly Assembly assembly;

        // --- config ---
        public static ManualLogSource log;
        /// <summary>
        /// Static copies of the instance Config and Logger, set in the constructor, so static
        /// helpers such as PlayEffect and ConfigOrphanedEntries can reach them.
        /// </summary>
        public static ConfigFile config;

        const string cat_general = "General";
        public static ConfigEntry<bool> modEnabled;
        public static ConfigEntry<bool> groupingEnabled;
        public static ConfigEntry<bool> unsafeSourceEnabled;
        public static ConfigEntry<bool> unsafeSourceLabelDisplayed;
        /// <summary>
        /// A computed property, not a config entry, so it is evaluated on every read. It is false
        /// until ZNet.instance exists, for example before a world is loaded, and in that case
        /// IsSinglePlayer is never read.
        /// </summary>
        public static bool unsafeTargetEnabled => ZNet.instance != null && ZNet.IsSinglePlayer;
        public static ConfigEntry<bool> itemTypeGroupsEnabled;
        public static ConfigEntry<bool> fuzzyGroupingEnabled;
        public static ConfigEntry<bool> onlyStackableItems;
        /// <summary>
        /// The four enum values are tested through the extension methods in
        /// ConcurrentChestModificationWorkaroundMethods.
        /// </summary>
        public static ConfigEntry<ConcurrentChestModificationWorkaround> concurrencyWorkaround;
        public static ConfigEntry<bool> hudMessageEnabled;
        public static ConfigEntry<bool> audioFeedbackEnabled;
        public static ConfigEntry<bool> effectFeedbackEnabled;
        public static ConfigEntry<bool> drawersIntegrationEnabled;
        public static ConfigEntry<string> hudMessageText;
        /// <summary>
        /// Bound in Start with an accepted range of 5..99.
        /// </summary>
        public static ConfigEntry<int> range;

        // --- input ---
        public static ConfigEntry<KeyboardShortcut> keyModifier;
        /// <summary>
        /// Held as a string, unlike gamepadKey2, which is bound as a GamepadButton value.
        /// </summary>
        public static ConfigEntry<string> gamepadKey1;
        public static ConfigEntry<GamepadButton> gamepadKey2;
        public static ConfigEntry<KeyboardShortcut> groupingKeyModifier;

        // --- createGroupBtn ---
        const string cat_grouping = "Grouping";
        public static ConfigEntry<bool> createGroupBtnEnabled;
        public static ConfigEntry<bool> mergePromptEnabled;
        public static ConfigEntry<Vector2> createGroupBtnPos;

        /// <summary>
        /// These 16 keys are the same keys bound under the ItemGroup section in Start.
        /// isSystemGroup tests membership with the HashSet's default comparer, which is
        /// case-sensitive, so "cookedmeat" does not match "cookedMeat".
        /// </summary>
        public static readonly ICollection<string> systemGroupKeys = new HashSet<string>()
        {
            "valuables", "ore", "rock", "ingots", "wood", "mushrooms",
            "berries", "vegetables", "cookedMeat", "uncooked", "soups", "food",
            "crops", "cones", "eggs", "fuel"
        };

        // --- unload-button ---
        const string cat_unload = "Unload";
        public static ConfigEntry<bool> unloadAllEnabled;
        public static ConfigEntry<bool> unloadAllInsteadStackBtn;
        public static ConfigEntry<Vector2> unloadAllBtnPos;
        public static ConfigEntry<KeyboardShortcut> unloadAllItemsGroupKeyModifier;
        public static ConfigEntry<KeyboardShortcut> unloadAllSkipItemsGroupKeyModifier;
        public static ConfigEntry<bool> unloadForceGrouping;
        public static ConfigEntry<string> unloadAllItemsList;
        public static ConfigEntry<string> unloadAllSkipList;
        public static ConfigEntry<string> unloadAllGroupsList;
        public static ConfigEntry<string> unloadAllPrefixItemGroups;
        public static ConfigEntry<string> unloadAllPostfixItemGroups;
        public static ConfigEntry<bool> unloadAllMaterialsFiltering;
        public static ConfigEntry<bool> unloadAllTrophiesFiltering;
        public static ConfigEntry<bool> unloadAllConsumableFiltering;


        /// <summary>
        /// A counter rather than a bool, so nested SuppressConfigReload calls work.
        /// HandleConfigUpdate returns early while it is above zero.
        /// </summary>
        internal static int suppressConfigReload;



        // --- methods ---
        public Mod()
        {
            // The constructor runs before Start, so the static log and config are already set when
            // Start and any later code need them.
            harmony = new Harmony("ralnodex.SmartContainers");
            assembly = Assembly.GetExecutingAssembly();
            config = Config;
            log = Logger;
        }
        public void Start()
        {
            // The returned entry is not stored, so this binding only puts the value into the
            // config file.
            Config.Bind<int>("General", "NexusID", 332, "Nexus mod ID");

            modEnabled = Config.Bind<bool>(cat_general, "enabled", true, "Enables this mod");
            onlyStackableItems = Config.Bind<bool>(cat_general, "onlyStackableItems", true, "Rearranges only stackable items");
            hudMessageEnabled = Config.Bind<bool>(cat_general, "hudMessageEnabled", true, "Enables hud message indicating that item was routed & placed to some other chest");
            hudMessageText = Config.Bind<string>(cat_general, "hudMessageText", "Routed to another Chest", "HUD message consists of Icon, item-name plus this text.");
            // AcceptableValueRange keeps the value within 5..99. A file value of 150 is brought
            // back into range rather than used as is.
            range = Config.Bind(
                cat_general, "range", 14,
                new ConfigDescription("Range within which containers will participate in resources arrangement.", new AcceptableValueRange<int>(5, 99)));
            // This default shortcut is plain LeftControl.
            keyModifier = Config.Bind(cat_general, "hkeyModifier", new KeyboardShortcut(KeyCode.LeftControl), "Change only if you wish to have even longer than ctrl+click combination (holding ctrl is mandatory since it's a 'move-stack' ingame key)");
            gamepadKey1 = Config.Bind(cat_general, "gamepadKey1", "JoyLTrigger", "first part of gamepads transfer-item key-combo");
            gamepadKey2 = Config.Bind(cat_general, "gamepadKey2", GamepadButton.JoyButtonX, "Second button of the gamepad transfer combo. Vanilla transfer is LT + X / L2 + Square.");
            drawersIntegrationEnabled = Config.Bind<bool>(cat_general, "drawersIntegrationEnabled", false, "Enables ItemDrawers mod integration");

            audioFeedbackEnabled = Config.Bind<bool>(cat_general, "audioFeedbackEnabled", true, "Enables playing of sound on successful items transfer");
            effectFeedbackEnabled = Config.Bind<bool>(cat_general, "effectFeedbackEnabled", true,  "Enables highlighting of end-target chests where items have been transferred.");
            // Defaults to RequestOwnership. DispName sets the label the configuration manager
            // shows instead of the key name.
            concurrencyWorkaround = Config.Bind(cat_general, "concurrentChestModificationWorkaround", ConcurrentChestModificationWorkaround.RequestOwnership,
                    new ConfigDescription(
                        "How to avoid possible item loss when two players modify the same chest.\n"
                      + "None: no precautions. Can lose items in co-op when two players route items to the same chest at the same time.\n"
                      + "RequestOwnership: Safest. Coordinate updates with other players. Can route to opened chests. Worst case, network lag, dupes items instead of losing them.\n"
                      + "ExcludeContainersOpenedByOthers: never route into a chest someone else has open. Safer than None, but rare item loss may still occur.\n"
                      + "BlockIfOtherContainersAreOpened: disable routing while any nearby player has a chest open.", null,
                        new ConfigurationManagerAttributes { DispName = "Multiplayer chest safeguards" }));

            // Must run after concurrencyWorkaround is bound, because the bound entry is passed in.
            // The returned oldConfigVersion is kept for MigrateGroups, which runs later, after the
            // ItemGroup entries exist.
            var oldConfigVersion = ConfigMigration.MigrateConcurrency(Config, concurrencyWorkaround);

            // Covers only routing from unsafe containers. Routing into them is governed by
            // unsafeTargetEnabled, which is computed from the single-player state.
            unsafeSourceEnabled = Config.Bind(
                cat_general,
                "unsafeSourceEnabled",
                false,
                "Allow routing items from ships, wagons, obliterator, tombstones, and other unsafe containers. "
              + "Routing to these containers remains disabled outside local single-player worlds.");

            unsafeSourceLabelDisplayed = Config.Bind(
                cat_general,
                "unsafeSourceLabelDisplayed",
                true,
                "Show 'Routing disabled' in the container UI when routing from that container is disabled.");

            // The section is written as the literal "Grouping", which equals cat_grouping.
            groupingEnabled = Config.Bind<bool>( "Grouping", "enabled", true, "Enables distributing items to containers with 'same-kinded' items (used if no nearby containers contain 'same item')");
            itemTypeGroupsEnabled = Config.Bind<bool>( "Grouping", "itemTypeGroupsEnabled", true, "Enable grouping by item-types (Trophie, Tool, Ammo, Armor, Weapon).");
            fuzzyGroupingEnabled = Config.Bind<bool>( "Grouping", "fuzzyGroupingEnabled", false, "Enable grouping by more broad criteria.");
            groupingKeyModifier = Config.Bind( "Grouping", "groupingKeyModifier", new KeyboardShortcut(KeyCode.LeftControl), " Change to 'LeftControl + LeftShift' if you want to trigger grouping with a separate hotkey (ctrl+shift+click)(holding ctrl is mandatory since it's a 'move-stack' ingame key)");
            createGroupBtnEnabled = Config.Bind<bool>( "Grouping", "createGroupBtnEnabled", true, "Adds the chest button [☼] which opens the group editor.");
            mergePromptEnabled = Config.Bind<bool>( "Grouping", "mergePromptEnabled", true, "Unused. Groups are edited from the chest panel.");
            // A Vector2 offset. Its description gives the corner values: (1.5, 10.7) is
            // bottom-left and (-10, 0.4) is top-right.
            createGroupBtnPos = Config.Bind<Vector2>( "Grouping", "createGroupBtnPos", new Vector2(1.5f, 10.7f), "Adjusts btn position on inventory ui. →x:1.5..-10 ↓y:0.4..10.7  bottom-left: (1.5f, 10.7f) top-right:(-10f, 0.4f) bottom-right:(-10f, 10.7f)");

            // Neither the prefix nor the postfix entry is stored in a field. Each value is one
            // comma-separated string of name prefixes, and groupDescr gives it a multi-line
            // editor.
            Config.Bind(
                "PrefixedItemGroups", "prefixes", "trophy,mead,arrow,cape,helmet,atgeir,bow,battleaxe,knife,mace,shield,sledge,spear,sword,tankard,axe,crossbow,bolt,turretbolt,feast,fishingbait,spice,asksvincarrion", 
                groupDescr("If both item names start with same 'prefix' - they are considered to have same group. I.e. arrowFire & arrowFlint"));
            // The key is spelled "posfixes" as written. Any code that reads this entry by key must
            // use that exact spelling.
            Config.Bind("PostfixedItemGroups", "posfixes", "seeds", groupDescr("If both item names end with same 'postfix' - they are considered to have same group. I.e. carrotSeeds & turnipSeeds"));

            // In each ItemGroup entry, the key is a group id and the value is a comma-separated
            // list of item names. The group ids match systemGroupKeys.
            Config.Bind(
                "ItemGroup", "valuables", "ruby,coins,coin,amber,amberpearl,ancientcoin,ancientgemstone_black,ancientgemstone_green,ancientgemstone_orange,ancientgemstone_purple,gemstone_blue,gemstone_green,gemstone_red,dragontear,thunderstone,silvernecklace", 
                groupDescr());
            Config.Bind("ItemGroup", "ore", "copperore,tinore,ironore,silverore,flametalore,flametalore_old,ironscrap,blackmetalscrap,copperscrap,bronzescrap", groupDescr());
            Config.Bind("ItemGroup", "rock", "stone,flint,obsidian,grausten,sulfurstone,blackmarble", groupDescr());
            Config.Bind("ItemGroup", "ingots", "copper,tin,bronze,iron,silver,blackmetal,flametal,flametal_old", groupDescr());
            Config.Bind("ItemGroup", "wood", "wood,finewood,roundlog,elderbark,yggdrasilwood,blackwood,frostwood,barkabranch", groupDescr());
            Config.Bind("ItemGroup", "mushrooms", "mushroomcommon,mushroomblue,mushroomyellow,mushroom_bzerker,magecap,jotunpuffs", groupDescr());
            Config.Bind("ItemGroup", "berries", "blueberries,raspberries,cloudberries,lingonberries,pukeberries,vineberry,honey", groupDescr());
            Config.Bind("ItemGroup", "vegetables", "carrot,turnip,onion,fiddleheadfern,kale", groupDescr());
            Config.Bind("ItemGroup", "cookedMeat", "meat_cooked,boar_meat_cooked,deer_meat_cooked,wolf_meat_cooked,necktailgrilled,fish_cooked,loxmeat_cooked,serpentmeatcooked,hare_meat_cooked,chicken_meat_cooked,asksvin_meat_cooked,volture_meat_cooked,bonemawmeat_cooked,bjorn_meat_cooked,bug_meat_cooked,moose_meat_cooked,blubber_cooked,egg_cooked,smokedfish,smokedmoosemeat", groupDescr());
            Config.Bind("ItemGroup", "uncooked", "bakedpoteitr_uncooked,breaddough,fishandbreaduncooked,honeyglazedchickenuncooked,kalechips_uncooked,loxpie_uncooked,magicallystuffedmushroomuncooked,meatplatteruncooked,mistharesupremeuncooked,ovenpancake_uncooked,piquantpie_uncooked,roastedcrustpie_uncooked,vikingcupcake_uncooked", groupDescr());
            Config.Bind("ItemGroup", "soups", "blacksoup,carrotsoup,deerstew,fierysvinstew,fishsoup,onionsoup,sealsoup,serpentstew,sizzlingberrybroth,turnipstew", groupDescr());
            Config.Bind("ItemGroup", "food", "Sausages,QueensJam,BloodPudding", groupDescr());
            Config.Bind("ItemGroup", "crops", "barley,flax,oat,barleyflour,oatflour", groupDescr());
            Config.Bind("ItemGroup", "cones", "pinecone,fircone,fircone_big", groupDescr());
            Config.Bind("ItemGroup", "eggs", "chicken_egg,voltureegg,asksvin_egg", groupDescr());
            Config.Bind("ItemGroup", "fuel", "coal,resin,tar", groupDescr());

            // Runs after every ItemGroup entry is bound, and uses the version that
            // MigrateConcurrency returned earlier, so it can rewrite group values that already
            // exist.
            ConfigMigration.MigrateGroups(Config, oldConfigVersion);

            // Unload-all is off by default. The entries below are bound whether or not it is
            // enabled.
            unloadAllEnabled = Config.Bind(cat_unload, "enabled", false, 
                "Enables Unload-all option & UI button [↓↓↓]. Allows to batch-unload all eligible items from players inventory to their corresponding stacks & groups in nearby chests.");
            unloadAllInsteadStackBtn = Config.Bind(cat_unload, "nativeButton", false, "Use existing 'place-stacks' UI button for unloading. If disabled - new UI button [↓↓↓] will be created.");
            unloadAllBtnPos = Config.Bind(cat_unload, "btnPos", new Vector2(1.5f, 8.15f));
            unloadAllItemsGroupKeyModifier = Config.Bind(cat_unload, "addToItemsFilterKeyModifier", new KeyboardShortcut(KeyCode.LeftShift), "If pressed - overrides createGroupBtn behaviour by passing item-names to unload 'itemsList' instead of creating new items group");
            unloadForceGrouping = Config.Bind(cat_unload, "alwaysGrouping", true, "If enabled - check for groupingKeyModifier pressed is ignored for 'unload' button");
            unloadAllSkipItemsGroupKeyModifier = Config.Bind(cat_unload, "addToSkipItemsFilterKeyModifier", new KeyboardShortcut(KeyCode.LeftControl), "If pressed - overrides createGroupBtn behaviour by passing item-names to unload 'itemsSkipList' instead of creating new items group");
            // Both item lists default to empty and use the text-area drawer, because they hold
            // comma-separated names.
            unloadAllItemsList = Config.Bind(cat_unload, "itemsList", "", groupDescr("List of item-names allowed to be 'unloaded'"));
            unloadAllSkipList = Config.Bind(cat_unload, "itemsSkipList", "", groupDescr("List of item-names to exclude from being 'unloaded'"));
            // The values must be keys from the ItemGroup section, such as the defaults valuables,
            // ore, wood and mushrooms.
            unloadAllGroupsList = Config.Bind(cat_unload, "groupsList", "valuables,ore,wood,mushrooms", "List of items group-ids from [ItemGroup] config section allowed to be 'unloaded'");
            unloadAllPrefixItemGroups = Config.Bind(cat_unload, "prefixItemGroups", "trophy");
            unloadAllPostfixItemGroups = Config.Bind(cat_unload, "postfixItemGroups", "seeds");
            unloadAllMaterialsFiltering = Config.Bind(cat_unload, "materialsFiltering", true, "allow all Materials to be 'unloaded'");
            unloadAllTrophiesFiltering = Config.Bind(cat_unload, "trophiesFiltering", true, "allow all Trophies to be 'unloaded'");
            unloadAllConsumableFiltering = Config.Bind(cat_unload, "consumableFiltering", false, "allow all Consumables to be 'unloaded'");


            // Every entry is bound before this check, so all settings exist in the file even when
            // the mod is disabled. When it is disabled, parsing, GUI init, the SettingChanged
            // subscription and the patches are all skipped for this session.
            if (!modEnabled.Value) return;


            // --- Parse config ---
            ItemGroups.ParseConfig();
            // The item groups are parsed first, then the unload lists. ContainersTracker.Init is
            // called before the GUI is initialised.
            UnloadItems.ParseConfig();
            ContainersTracker.Init();

            // --- UI init ---
            Gui_Patch.Init();

            // Subscribed only after the first parse and Gui_Patch.Init, so each Clean/Init pair in
            // the handler always follows an initial Init.
            Config.SettingChanged += HandleConfigUpdate;

            // --- apply runtime patches ---
            harmony.PatchAll(assembly);
        }

        /// <summary>
        /// Builds a description whose configuration-manager drawer is TextAreaDrawer, for long
        /// comma-separated list values. With no argument it uses the generic item-group text.
        /// </summary>
        public static ConfigDescription groupDescr(string descr = "Items-group based on item-names list")
        {
            return new ConfigDescription(descr, null, new ConfigurationManagerAttributes { CustomDrawer = TextAreaDrawer });
        }

        /// <summary>
        /// Runs on every GUI draw and assigns the TextArea result back to BoxedValue. When the text
        /// differs, BepInEx raises SettingChanged, so an edit can lead to a full HandleConfigUpdate
        /// rebuild.
        /// </summary>
        private static void TextAreaDrawer(ConfigEntryBase entry)
        {
            GUILayout.ExpandHeight(true);
            GUILayout.ExpandWidth(true);
            entry.BoxedValue = GUILayout.TextArea((string)entry.BoxedValue, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
        }

        /// <summary>
        /// Runs the action with the reload handler muted. The finally block lowers the counter even
        /// if the action throws. With nesting, the count goes 1 then 2, back to 1 when the inner
        /// call ends, and 0 after the outer one; reloads resume only at 0.
        /// </summary>
        internal static void SuppressConfigReload(System.Action action)
        {
            suppressConfigReload++;
            try
            {
                action();
            }
            finally
            {
                suppressConfigReload--;
            }
        }

        /// <summary>when config changed - ui needs to be updated</summary>
        private void HandleConfigUpdate(object sender, SettingChangedEventArgs e)
        {
            // Changes made inside SuppressConfigReload do not trigger the rebuild below.
            if (suppressConfigReload > 0)
                return;

            // Any setting change rebuilds everything, whatever key changed. The GUI is cleaned and
            // then re-initialised, and groups and unload lists are cleared before being parsed
            // again, so stale entries from the old values do not remain.
            Gui_Patch.Clean();
            Gui_Patch.Init();
            ItemGroups.Clear();
            ItemGroups.ParseConfig();
            UnloadItems.Clear();
            UnloadItems.ParseConfig();
        }

        /// <summary>
        /// Unity calls this every frame. It checks modEnabled again each frame and then ticks
        /// OwnerPut, OwnershipHandoff and GroupEditor in that order.
        /// </summary>
        private void Update()
        {
            if (!modEnabled.Value)
                return;

            OwnerPut.Tick();
            OwnershipHandoff.Tick();
            GroupEditor.Tick();
        }
        private void OnDestroy()
        {
            // Restores pending OwnerPut work and clears handoff state while the patches are still
            // in place, and only then unpatches.
            OwnerPut.RestoreAllPending();
            OwnershipHandoff.Clear();
            harmony.UnpatchSelf();
            // Reloading config to restore values from file, what if user hasn't saved his "last" changes?
            Config.Reload();
            Gui_Patch.Clean();
            ItemGroups.Clear();
            UnloadItems.Clear();
            // The tracker's list is cleared directly, since no teardown method is called on
            // ContainersTracker.
            ContainersTracker.containerList.Clear();
        }
        /// <summary>
        /// An exact, case-sensitive match against the 16 built-in group ids.
        /// </summary>
        public static bool isSystemGroup(string groupId)
        {
            return systemGroupKeys.Contains(groupId);
        }
        /// <summary>
        /// Does nothing when allowed is false, so callers can pass a feedback config value straight
        /// in. Needs ZNetScene.instance to exist. If the prefab name is unknown, GetPrefab returns
        /// null and a warning is logged instead of spawning anything.
        /// </summary>
        public static void PlayEffect(bool allowed, string prefabName, Vector3 pos)
        {
            if (allowed)
            {
                GameObject effectPrefab = ZNetScene.instance.GetPrefab(prefabName);
                if (effectPrefab != null) Object.Instantiate(effectPrefab, pos, Quaternion.identity);
                else log.LogWarning("Failed to locate FeedbackEffect " + prefabName + " prefab");
            }
        }

        /// <summary>
        /// Uses Harmony's Traverse to read ConfigFile's non-public OrphanedEntries property. It
        /// holds values that were present in the file but have no bound entry.
        /// </summary>
        public static Dictionary<ConfigDefinition, string> ConfigOrphanedEntries()
        {
            return Traverse.Create(config).Property("OrphanedEntries").GetValue<Dictionary<ConfigDefinition, string>>();
        }
    }

    /// <summary>
    /// Each method is true for exactly one enum value, so at most one of them is true for a given
    /// option.
    /// </summary>
    internal static class ConcurrentChestModificationWorkaroundMethods
    {
        public static bool SkipOpenedOthers(this ConcurrentChestModificationWorkaround option) =>
            option == ConcurrentChestModificationWorkaround.ExcludeContainersOpenedByOthers;

        public static bool Ignore(this ConcurrentChestModificationWorkaround option) =>
            option == ConcurrentChestModificationWorkaround.None;
        public static bool UsesRpc(this ConcurrentChestModificationWorkaround option) =>
            option == ConcurrentChestModificationWorkaround.RequestOwnership;

        public static bool BlockIfAnyOtherOpened(this ConcurrentChestModificationWorkaround option) =>
            option == ConcurrentChestModificationWorkaround.BlockIfOtherContainersAreOpened;
    }

    internal static class KeyboardShortcutMethods
    {
        /// <summary>
        /// A shortcut whose MainKey is None counts as pressed. Clearing a modifier setting
        /// therefore means no extra key needs to be held.
        /// </summary>
        public static bool IsPressedOrNone(this KeyboardShortcut shortcut) =>
            shortcut.IsPressed() || shortcut.MainKey == KeyCode.None;
    }
    internal static class ItemDataMethods
    {
        /// <summary>
        /// Lower-cases the name first, so the "$item_" prefix also matches in upper case, and then
        /// strips the prefix. For example, "$ITEM_Bone_Fragments" becomes "bone_fragments". Names
        /// without the prefix are only lower-cased.
        /// </summary>
        public static string ItemToken(this string itemName)
        {
            string token = itemName.ToLower();
            const string prefix = "$item_";
            if (token.StartsWith(prefix))
                token = token.Substring(prefix.Length);
            return token;
        }

        /// <summary>
        /// Removes every underscore from ItemToken's result. For example, "$item_meat_cooked" and
        /// "meatcooked" both give "meatcooked".
        /// </summary>
        public static string SCName(this string itemName)
        {
            return ItemToken(itemName).Replace("_", "");
        }
        /// <summary>
        /// Uses the item's shared m_name, so all items of the same type get the same SCName.
        /// </summary>
        public static string SCName(this ItemDrop.ItemData item)
        {
            return SCName(item.m_shared.m_name);
        }
    }
    /// <summary>
    /// Thin aliases over LINQ, so they are lazily evaluated like LINQ. The Reduce overload without
    /// a seed calls Aggregate, which throws InvalidOperationException on an empty sequence; the
    /// seeded overload returns the seed instead.
    /// </summary>
    internal static class EnumerableMethods
    {
        public static IEnumerable<R> Map<T, R>(this IEnumerable<T> self, System.Func<T, R> selector) => self.Select(selector);

        public static T Reduce<T>(this IEnumerable<T> self, System.Func<T, T, T> func) => self.Aggregate(func);

        public static T Reduce<T>(this IEnumerable<T> self, T seed, System.Func<T, T, T> func) => self.Aggregate(seed, func);

        public static IEnumerable<R> FlatMap<T, R>(this IEnumerable<T> self, System.Func<T, IEnumerable<R>> func) => self.SelectMany(func);

        public static IEnumerable<T> Filter<T>(this IEnumerable<T> self, System.Func<T, bool> predicate) => self.Where(predicate);
    }
}
