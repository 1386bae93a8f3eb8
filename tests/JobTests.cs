/*
 * Drives the plug-in through the example host's text commands and checks the results in chest and
 * bag contents, the written config file, the host's printed output and Harmony's patch registry.
 * Each test builds its scene with Run, which returns only the lines printed by that call, so
 * output assertions cover just those commands. Config has to come before the first use of Host,
 * because that first use creates the host and loads the plug-in from the test's folder. ItemGroups
 * and the Harmony patches are static, so one test's state can show up in the next if the host is
 * not disposed.
 */
using System.Linq;
using HarmonyLib;
using Xunit;

namespace SmartContainers.Tests
{
    /// <summary>One test a job of the plug-in, each through the example host.</summary>
    public class JobTests : HostTest
    {
        /// <summary>
        /// The two-argument overload of Inventory.MoveItemToThis, picked by its parameter types;
        /// Patched uses it as a probe for whether the plug-in's patches are in place.
        /// </summary>
        static readonly System.Reflection.MethodBase MoveStack =
            AccessTools.Method(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData) });

        /// <summary>
        /// GetPatchInfo gives null for a method nobody patched, and the comparison with true turns
        /// that null into false.
        /// </summary>
        static bool Patched() => Harmony.GetPatchInfo(MoveStack)?.Owners.Contains("ralnodex.SmartContainers") == true;

        [Fact]
        public void Start_WritesEverySetting_ParsesGroups_AndPatchesTheGame()
        {
            Assert.NotNull(Host);
            // Counts every "key = value" line in the written file, so adding or removing a setting
            // means changing 55 here and in the disabled test.
            Assert.Equal(55, Cfg.Split('\n').Count(l => l.Contains(" = ")));
            Assert.Equal("14", Setting(Cfg, "range"));
            Assert.Contains("finewood", ItemGroups.Groups["wood"]);
            Assert.True(Patched());
        }

        [Fact]
        public void Start_Disabled_BindsTheSettingsAndNothingElse()
        {
            // Written before Host is touched, so the plug-in reads enabled = false while it loads.
            Config("[General]", "enabled = false");
            Assert.NotNull(Host);
            Assert.Equal(55, Cfg.Split('\n').Count(l => l.Contains(" = ")));
            Assert.False(Patched());
            Assert.Empty(ItemGroups.Groups);
            // The same script that routes in the ctrl-click test; with the plug-in off, the move
            // is a plain one and all 20 wood lands in the open chest B.
            Run("chest A 3 0 Wood:5", "chest B 4 0", "give Wood 20", "open B", "hold LeftControl", "move Wood");
            Assert.Equal(20, InChest("B", "Wood"));
            Assert.DoesNotContain("[☼]", Show());
        }

        [Fact]
        public void Migration_MovesConcurrencyMode_MergesGroupLists_AndStampsTheVersion()
        {
            // An old mode value and a short rock list: the mode is rewritten to RequestOwnership,
            // and the list comes back merged with more entries and sorted alphabetically.
            Config("[General]", "concurrentChestModificationWorkaround = ExcludeContainersOpenedByOthers", "[ItemGroup]", "rock = stone,obsidian,marble");
            Assert.NotNull(Host);
            Assert.Equal("RequestOwnership", Setting(Cfg, "concurrentChestModificationWorkaround"));
            Assert.Equal("blackmarble,grausten,marble,obsidian,stone,sulfurstone", Setting(Cfg, "rock"));
            Assert.Equal("20", Setting(Cfg, "modVersion"));
        }

        [Fact]
        public void CtrlClick_RoutesToTheChestWithTheSameItem_WithHudSoundAndEffect()
        {
            // A at (3, 0) already holds wood, so ctrl-moving 20 wood out of the bag while B is
            // open sends it all to A: 5 + 20 = 25. The effect is printed at A's position.
            var output = Run("chest A 3 0 Wood:5", "chest B 4 0", "give Wood 20", "open B", "hold LeftControl", "move Wood");
            Assert.Equal(25, InChest("A", "Wood"));
            Assert.Equal(0, InChest("B", "Wood"));
            Assert.Contains("HUD: Wood Routed to another Chest", output);
            Assert.Contains("Sound: sfx_lootspawn", output);
            Assert.Contains("Effect: vfx_Potion_health_medium at (3, 0)", output);
        }

        [Fact]
        public void PadCombo_RoutesLikeCtrlClick()
        {
            // Same scene as the ctrl-click test, with the pad's trigger and X button held instead
            // of the control key.
            Run("chest A 3 0 Wood:5", "chest B 4 0", "give Wood 20", "open B", "hold JoyLTrigger JoyButtonX", "move Wood");
            Assert.Equal(25, InChest("A", "Wood"));
        }

        [Fact]
        public void GroupedRouting_UsesUserGroupsFromTheConfig()
        {
            // A user group "mine" of coal and stone: A holds coal, so the 7 stone is routed to A
            // even though A has no stone yet.
            Config("[ItemGroup]", "mine = coal,stone");
            var output = Run("chest A 3 0 Coal:5", "chest B 4 0", "give Stone 7", "open B", "hold LeftControl", "move Stone");
            Assert.Equal(7, InChest("A", "Stone"));
            Assert.Contains(output, l => l.Contains("routed because target container has item from group mine"));
        }

        [Fact]
        public void Drawers_TakeTheSameItem()
        {
            // The drawer with 5 wood takes the 10 from the bag, 5 + 10 = 15, and none of it stays
            // in the bag or goes to B.
            Run("set General drawersIntegrationEnabled true", "drawer Wood 3 0 5", "chest B 4 0", "give Wood 10", "open B", "hold LeftControl", "move Wood");
            Assert.Equal(15, ItemDrawers_API.Placed.Single().Amount);
            Assert.Equal(0, Count(Bag, "Wood"));
            Assert.Equal(0, InChest("B", "Wood"));
        }

        [Fact]
        public void UnloadAll_FromItsButton_AndFromPlaceStacksWithNativeButton()
        {
            // The ↓↓↓ button moves only the bag items that A already holds: wood becomes 1 + 10 =
            // 11, while the raspberries stay in the bag because no chest holds any.
            Run("set Unload enabled true", "chest A 3 0 Wood:1 TinOre:1", "chest B 4 0", "give Wood 10", "give Raspberry 4", "open B", "click ↓↓↓");
            Assert.Equal(11, InChest("A", "Wood"));
            Assert.Equal(4, Count(Bag, "Raspberry"));

            // With nativeButton on, the plug-in's button is hidden and the game's Place stacks
            // button unloads instead: A's tin ore goes from 1 to 4.
            Run("set Unload nativeButton true", "give TinOre 3");
            Assert.DoesNotContain("[↓↓↓]", Show());
            Run("click Place stacks");
            Assert.Equal(4, InChest("A", "TinOre"));
        }

        [Fact]
        public void UnloadFilters_TakeTheChestsItemsWithEachFilterKey()
        {
            // Shift-clicking ☼ writes the open chest's items, lowercased and in chest order, into
            // itemsList. Control-clicking writes them into itemsSkipList and reports the count of
            // 2.
            Run("chest A 3 0 Stone:5 Blueberries:3", "open A", "hold LeftShift", "click ☼", "release");
            Assert.Equal("stone,blueberries", Setting(Cfg, "itemsList"));
            Assert.Equal("", Setting(Cfg, "itemsSkipList"));
            var output = Run("hold LeftControl", "click ☼");
            Assert.Equal("stone,blueberries", Setting(Cfg, "itemsSkipList"));
            Assert.Contains("Center: Added 2 items to unload-skip-items list", output);
        }

        [Fact]
        public void GroupEditor_CreatesFillsSearchesAndDeletesGroups_SavingEachChange()
        {
            Run("chest A 3 0 Wood:5 FineWood:3 Stone:2", "open A", "click ☼");
            Assert.Contains("Group    wood    8 items    Built-in", Show());

            // The config list is saved in alphabetical order, which is why tin ore lands between
            // finewood and wood.
            Run("type New group name Mine", "click New", "click Add all", "click Items/Stone");
            Assert.Equal("finewood,wood", Setting(Cfg, "Mine"));
            Run("type Find an item to add tin", "click SearchHits/Tin ore");
            Assert.Equal("finewood,tinore,wood", Setting(Cfg, "Mine"));

            // The new group takes part in routing at once: A holds wood from Mine, so tin ore is
            // routed there.
            Run("close", "chest C 5 0", "give TinOre 3", "open C", "hold LeftControl", "move TinOre", "release", "close");
            Assert.Equal(3, InChest("A", "TinOre"));

            // The x is clicked twice before the group goes, and it leaves both the config file and
            // ItemGroups.Groups.
            Run("open A", "click ☼", "click Mine/x", "click Mine/x");
            Assert.DoesNotContain("Mine = ", Cfg);
            Assert.False(ItemGroups.Groups.ContainsKey("Mine"));
        }

        [Fact]
        public void PatternsTab_AddsRenamesAndDeletesTokens()
        {
            // The config key for the postfix list is spelled posfixes. The commas around deer show
            // it sits among other prefixes.
            Run("chest A 3 0 Wood:5", "open A", "click ☼", "click Patterns",
                "click Prefixes/+", "type Prefix deer", "submit Prefix",
                "click Postfixes/+", "type Postfix hide", "submit Postfix");
            Assert.Contains(",deer,", Setting(Cfg, "prefixes"));
            Assert.Equal("hide,seeds", Setting(Cfg, "posfixes"));
            Assert.Contains("[Deer hide]", Show());

            // Two clicks on a token, then typing and submitting, replace deer with hunt in the
            // list.
            Run("click deer", "click deer", "type Prefix hunt", "submit Prefix");
            Assert.Contains(",hunt,", Setting(Cfg, "prefixes"));
            Assert.DoesNotContain("deer", Setting(Cfg, "prefixes"));

            Run("click hide/x", "click hide/x");
            Assert.Equal("seeds", Setting(Cfg, "posfixes"));

            // A token left half typed is dropped, whether the tab changes or a delete is clicked.
            Run("click Prefixes/+", "type Prefix hun", "click Groups", "click Patterns",
                "click Postfixes/+", "type Postfix see", "click hunt/x", "click hunt/x");
            // Commas on both sides of the list make the check match hun only as a whole token,
            // since hunt also contains it.
            Assert.DoesNotContain(",hun,", "," + Setting(Cfg, "prefixes") + ",");
            Assert.DoesNotContain("hunt", Setting(Cfg, "prefixes"));
            Assert.Equal("seeds", Setting(Cfg, "posfixes"));
        }

        [Fact]
        public void EditorCloses_OnEscapeThenTheChestOnTheNext_AndOnClose()
        {
            // The first Escape closes only the editor and leaves the chest open. The second Escape
            // closes the chest.
            Run("chest A 3 0 Wood:5", "open A", "click ☼", "press Escape");
            Assert.DoesNotContain("Screen SmartContainersGroups", Show());
            Assert.NotNull(InventoryGui.instance.m_currentContainer);
            Run("press Escape");
            Assert.Null(InventoryGui.instance.m_currentContainer);
            Run("open A", "click ☼", "click Close");
            Assert.DoesNotContain("Screen SmartContainersGroups", Show());
        }

        [Fact]
        public void EditorPad_MovesFocusAndActsOnTheFocusedItem_WithItsTooltip()
        {
            // The ☼ button's own pad key opens the editor.
            Run("chest A 3 0 Wood:5 FineWood:2 Stone:1", "open A", "press JoyLStick",
                "press JoyButtonA", "press JoyTabRight", "press JoyDPadRight", "wait 0.1");
            // The tooltip is not shown 0.1 s after focus reaches the item, but it is shown once
            // 0.3 s have passed in total.
            Assert.DoesNotContain("In this group. Click to remove.", Show());
            Run("wait 0.2");
            string shown = Show();
            // Passing the whole printed screen as the message puts it in the report if the check
            // fails.
            Assert.True(shown.Contains("Flint In this group. Click to remove."), shown);
            Run("press JoyButtonA");
            // Pad A acts on the focused flint and removes it from the rock group in memory and in
            // the config file.
            Assert.DoesNotContain("flint", ItemGroups.Groups["rock"]);
            Assert.DoesNotContain("flint", Setting(Cfg, "rock"));
        }

        [Fact]
        public void UnsafeContainers_AreNoTargetsInMultiplayer_AndShowTheLabel()
        {
            // The server event makes the session multiplayer. C is a cart, and F at 30 is farther
            // from B than the range of 14. Both keep their single wood while A gets 1 + 10 = 11.
            Run("chest F 30 0 Wood:1", "chest C 5 0 cart Wood:1", "chest A 3 0 Wood:1", "event server",
                "chest B 4 0", "give Wood 10", "open B", "hold LeftControl", "move Wood");
            Assert.Equal(11, InChest("A", "Wood"));
            Assert.Equal(1, InChest("C", "Wood"));
            Assert.Equal(1, InChest("F", "Wood"));
            Assert.DoesNotContain("Routing disabled", Show());

            // Opening the cart itself shows the label, and a plain move into it still works: 1 + 5
            // = 6.
            Run("close", "give Wood 5", "open C");
            Assert.Contains("Routing disabled", Show());
            Run("move Wood");
            Assert.Equal(6, InChest("C", "Wood"));
        }

        [Fact]
        public void UnsafeContainers_AreTargetsInSinglePlayer()
        {
            // Without the server event, the cart counts as a target.
            Run("chest C 5 0 cart Wood:1", "chest B 4 0", "give Wood 10", "open B", "hold LeftControl", "move Wood");
            Assert.Equal(11, InChest("C", "Wood"));
        }

        [Fact]
        public void LiveSettings_RebuildButtonsGroupsAndFilters()
        {
            // Settings changed with set take effect at once: the ↓↓↓ button appears and then
            // disappears without reopening the chest.
            Run("set Unload enabled true", "chest A 3 0 Wood:1", "open A");
            Assert.Contains("[↓↓↓]", Show());
            Run("set Unload enabled false");
            Assert.DoesNotContain("[↓↓↓]", Show());

            // Once the wood group holds only wood, finewood no longer routes to A and stays in the
            // open chest B.
            Run("set ItemGroup wood wood", "chest B 4 0", "give FineWood 3", "open B", "hold LeftControl", "move FineWood");
            Assert.Equal(3, InChest("B", "FineWood"));

            // Wood is on the skip list, so unloading leaves all 4 wood in the bag.
            Run("set Unload enabled true", "set Unload itemsSkipList wood", "give Wood 4", "click ↓↓↓");
            Assert.Equal(4, Count(Bag, "Wood"));
        }

        [Fact]
        public void Unload_RestoresPendingPuts_RemovesPatchesAndButtons()
        {
            // Dan answers after 5 s, so the 7 stone has left the bag but is still pending when the
            // unload event fires and returns it.
            Run("peer Dan mod lag 5", "chest C 5 0 Stone:5", "owner C Dan", "inuse C", "chest B 4 0",
                "give Stone 7", "open B", "hold LeftControl", "move Stone");
            Assert.Equal(0, Count(Bag, "Stone"));
            Run("event unload");
            Assert.Equal(7, Count(Bag, "Stone"));
            Assert.False(Patched());
            Assert.DoesNotContain("[☼]", Show());
        }
    }
}
