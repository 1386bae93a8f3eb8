/*
 * Tests that drive a scripted game host through text commands and config lines, then assert on
 * chest contents, bag contents, settings and printed output. They cover config migration, the
 * order in which route targets are chosen, item-group matching, unload filters and notices, puts
 * sent to a remote owner, ownership handoff, and the group editor. Most tests call Config first,
 * then Run with a list of steps in the order the host must carry them out. Several route tests use
 * Empty between moves so that each later move falls through to the next kind of match.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace SmartContainers.Tests
{
    /// <summary>The rules and branches that the jobs rest on.</summary>
    public class RuleTests : HostTest
    {
        /// <summary>An item that the item table lacks, put straight into a chest.</summary>
        ItemDrop.ItemData Odd(string chest, string name, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material)
        {
            // Builds an item outside the item table; its drop prefab takes the name without the
            // first six characters, so "$item_bolt_bone" gives "bolt_bone", and InChest can look
            // it up by that name.
            var item = new ItemDrop.ItemData
            {
                m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_itemType = type, m_maxStackSize = 50 },
                m_dropPrefab = new GameObject(name.Substring(6)),
            };
            // A null chest returns a loose item for the matcher calls. Otherwise the add must
            // succeed, or the test would check a chest that lacks the item.
            if (chest != null) Assert.True(Host.Chest(chest).GetInventory().AddItem(item));
            return item;
        }

        /// <summary>
        /// Clears the inventory list directly, so no move runs. The next move then cannot match the
        /// item that just landed here.
        /// </summary>
        void Empty(string chest) => Host.Chest(chest).GetInventory().m_inventory.Clear();

        // --- ConfigMigration ---

        [Fact]
        public void Migration_DropsAddedIdsOfOtherGroups_KeepsTheRest_AndKeepsRemovedDefaultsOut()
        {
            // valuables adds coal and trophyboar, which belong to other groups, and myring, which
            // belongs to none; prefixes leaves out crossbow and trophy.
            Config("[PrefixedItemGroups]", "prefixes = mead,arrow,armor,cape,helmet,atgeir,bow,battleaxe,knife,mace,shield,sledge,spear,sword,tankard,club,mushroom,deer",
                "[ItemGroup]", "valuables = ruby,coins,amber,amberpearl,coal,trophyboar,myring");
            Assert.NotNull(Host);
            // The result is the merged list in sorted order: coal and trophyboar are dropped,
            // myring stays, and the remaining default ids are filled in.
            Assert.Equal("amber,amberpearl,ancientcoin,ancientgemstoneblack,ancientgemstonegreen,ancientgemstoneorange,ancientgemstonepurple,coin,coins,dragontear,gemstoneblue,gemstonegreen,gemstonered,myring,ruby,silvernecklace,thunderstone",
                Setting(Cfg, "valuables"));
            string prefixes = Setting(Cfg, "prefixes");
            // A user-added prefix stays, a default the user removed stays out, and crossbow still
            // appears.
            Assert.Contains("deer", prefixes.Split(','));
            Assert.DoesNotContain("trophy", prefixes.Split(','));
            Assert.Contains("crossbow", prefixes.Split(','));
        }

        [Fact]
        public void Migration_SkipsAConfigAtTheCurrentVersion()
        {
            // At modVersion 20 both settings come back exactly as written, and the rock list gets
            // no added ids.
            Config("[General]", "modVersion = 20", "concurrentChestModificationWorkaround = ExcludeContainersOpenedByOthers", "[ItemGroup]", "rock = stone,obsidian,marble");
            Assert.NotNull(Host);
            Assert.Equal("ExcludeContainersOpenedByOthers", Setting(Cfg, "concurrentChestModificationWorkaround"));
            Assert.Equal("stone,obsidian,marble", Setting(Cfg, "rock"));
        }

        [Fact]
        public void Migration_MovesTheConcurrencyModeOnlyBeforeVersion19()
        {
            // At modVersion 19 the rock list gains the default ids and is sorted, the version is
            // raised to 20, and the concurrency mode keeps its value.
            Config("[General]", "modVersion = 19", "concurrentChestModificationWorkaround = ExcludeContainersOpenedByOthers", "[ItemGroup]", "rock = stone,obsidian,marble");
            Assert.NotNull(Host);
            Assert.Equal("ExcludeContainersOpenedByOthers", Setting(Cfg, "concurrentChestModificationWorkaround"));
            Assert.Equal("blackmarble,grausten,marble,obsidian,stone,sulfurstone", Setting(Cfg, "rock"));
            Assert.Equal("20", Setting(Cfg, "modVersion"));
        }

        // --- FindRouteTarget ---

        [Fact]
        public void RouteOrder_SameItemThenUserGroupThenBuiltInGroup()
        {
            Config("[ItemGroup]", "mine = wood,coal");
            // G holds FineWood (a built-in group with Wood), U holds Coal (the user group "mine"
            // with Wood), and S holds Wood itself. B is the open chest, and LeftControl triggers
            // group routing.
            Run("chest G 3 0 FineWood:1", "chest U 4 0 Coal:1", "chest S 5 0 Wood:1", "chest B 6 0", "open B", "hold LeftControl",
                "give Wood 2", "move Wood");
            // 1 + 2 = 3: the exact item wins while S still holds Wood.
            Assert.Equal(3, InChest("S", "Wood"));
            Empty("S");
            Run("give Wood 2", "move Wood");
            // Once S is empty, the user group comes next.
            Assert.Equal(2, InChest("U", "Wood"));
            Empty("U");
            Run("give Wood 2", "move Wood");
            // Once U is empty, the built-in group is the last choice.
            Assert.Equal(2, InChest("G", "Wood"));
        }

        [Fact]
        public void RouteOrder_PatternThenPostfixThenItemType()
        {
            Config("[PostfixedItemGroups]", "posfixes = wood,seeds");
            // P holds ArrowFlint (pattern match), X holds FineWood (same "wood" ending as
            // ArrowWood), and T holds only an ammo-type bolt, so it matches by item type alone.
            Run("chest T 3 0", "chest X 4 0 FineWood:1", "chest P 5 0 ArrowFlint:1", "chest B 6 0", "open B", "hold LeftControl");
            Odd("T", "$item_bolt_bone", ItemDrop.ItemData.ItemType.Ammo);
            Run("give ArrowWood 2", "move ArrowWood");
            // The pattern match is chosen first, then the postfix match, then the type match.
            Assert.Equal(2, InChest("P", "ArrowWood"));
            Empty("P");
            Run("give ArrowWood 2", "move ArrowWood");
            Assert.Equal(2, InChest("X", "ArrowWood"));
            Empty("X");
            Run("give ArrowWood 2", "move ArrowWood");
            Assert.Equal(2, InChest("T", "ArrowWood"));
        }

        [Fact]
        public void RouteOrder_FuzzyOnlyWhenEnabled()
        {
            // With fuzzy grouping off, Coal has no target and stays in the open chest B.
            Run("chest F 3 0 LeatherScraps:1", "chest B 6 0", "open B", "hold LeftControl", "give Coal 2", "move Coal");
            Assert.Equal(2, InChest("B", "Coal"));
            Empty("B");
            Run("set Grouping fuzzyGroupingEnabled true", "give Coal 2", "move Coal");
            // Once fuzzy grouping is on, F's LeatherScraps is enough to draw Coal there.
            Assert.Equal(2, InChest("F", "Coal"));
        }

        [Fact]
        public void RouteOrder_GroupsNeedTheGroupingKey()
        {
            // The grouping key is set to two keys, so holding LeftControl alone is not enough.
            Run("set Grouping groupingKeyModifier LeftControl + LeftShift", "chest A 3 0 Wood:1", "chest B 6 0", "open B",
                "hold LeftControl", "give FineWood 2", "move FineWood");
            // Without the full combination, FineWood goes to the open chest and not to A.
            Assert.Equal(2, InChest("B", "FineWood"));
            Empty("B");
            Run("hold LeftShift", "give FineWood 2", "move FineWood");
            // With Shift held on top of Control, the group match with A's Wood applies.
            Assert.Equal(2, InChest("A", "FineWood"));
        }

        [Fact]
        public void RouteOrder_SkipsTheOpenChestUnlessUnloading()
        {
            // Z is both the open chest and the only group target, so a control-move gives no
            // effect at Z's position.
            var output = Run("set Unload enabled true", "chest Z 3 0 FineWood:1", "open Z", "hold LeftControl", "give Wood 2", "move Wood");
            Assert.DoesNotContain("Effect: vfx_Potion_health_medium at (3, 0)", output);
            // Unloading with ↓↓↓ still counts Z as a target and shows the effect; 2 + 3 = 5 Wood
            // end up in Z.
            output = Run("release", "give Wood 3", "click ↓↓↓");
            Assert.Contains("Effect: vfx_Potion_health_medium at (3, 0)", output);
            Assert.Equal(5, InChest("Z", "Wood"));
        }

        // --- ItemGroups ---

        [Fact]
        public void Families_MatchOtherMembers_ButNotLookAlikes()
        {
            Assert.NotNull(Host);
            Run("chest A 3 0 Raspberry:1 RawMeat:1 CookedDeerMeat:1", "chest N 4 0");
            Container a = Host.Chest("A");
            // Sibling items match: Blueberries with Raspberry, DeerMeat with RawMeat, CookedMeat
            // with CookedDeerMeat.
            Assert.True(ItemGroups.ContainerHasSame_PatternItems(a, Example.Host.NewItem("Blueberries", 1)));
            Assert.True(ItemGroups.ContainerHasSame_PatternItems(a, Example.Host.NewItem("DeerMeat", 1)));
            Assert.True(ItemGroups.ContainerHasSame_PatternItems(a, Example.Host.NewItem("CookedMeat", 1)));
            // Look-alike names such as rotten meat and uncooked pie do not match.
            Assert.False(ItemGroups.ContainerHasSame_PatternItems(a, Odd(null, "$item_meat_rotten")));
            Assert.False(ItemGroups.ContainerHasSame_PatternItems(a, Odd(null, "$item_pie_uncooked")));
            // An identical item does not count as a pattern match; that case belongs to the
            // same-item rule.
            Assert.False(ItemGroups.ContainerHasSame_PatternItems(a, Example.Host.NewItem("Raspberry", 1)));
        }

        [Fact]
        public void Prefixes_LongestWins_WithTheShieldAndAxeExceptions()
        {
            // "swordiron" is longer than "sword", and "shield" and "axe" are prefixes of other
            // words in the item names below.
            Config("[PrefixedItemGroups]", "prefixes = sword,swordiron,shield,axe");
            Run("chest S 3 0", "chest I 4 0", "chest C 5 0", "chest H 6 0", "chest X 7 0", "chest K 8 0");
            Odd("S", "$item_sword_bronze");
            Odd("I", "$item_swordiron");
            Odd("C", "$item_shieldcore");
            Odd("H", "$item_shield_bronzebuckler");
            Odd("X", "$item_axehead_bronze");
            Odd("K", "$item_axe_stone");
            ItemDrop.ItemData fire = Odd(null, "$item_swordironfire"), shield = Odd(null, "$item_shield_wood"), axe = Odd(null, "$item_axe_bronze");
            // The longest prefix decides: swordironfire falls under swordiron, so it does not
            // match the plain-sword chest.
            Assert.False(ItemGroups.ContainerHasSame_PatternItems(Host.Chest("S"), fire));
            Assert.True(ItemGroups.ContainerHasSame_PatternItems(Host.Chest("I"), fire));
            // shieldcore does not count as a shield, but shield_bronzebuckler does.
            Assert.False(ItemGroups.ContainerHasSame_PatternItems(Host.Chest("C"), shield));
            Assert.True(ItemGroups.ContainerHasSame_PatternItems(Host.Chest("H"), shield));
            // axehead does not count as an axe, but axe_stone does.
            Assert.False(ItemGroups.ContainerHasSame_PatternItems(Host.Chest("X"), axe));
            Assert.True(ItemGroups.ContainerHasSame_PatternItems(Host.Chest("K"), axe));
        }

        [Fact]
        public void Postfixes_MatchAnotherItemWithTheSameEnding()
        {
            Run("chest A 3 0 TurnipSeeds:1", "chest B 4 0 CarrotSeeds:1");
            ItemDrop.ItemData carrot = Example.Host.NewItem("CarrotSeeds", 1);
            Assert.True(ItemGroups.ContainerHasSame_PostfixItems(Host.Chest("A"), carrot));
            // Postfix matching needs a different item with the same ending, so a chest holding
            // only CarrotSeeds does not match CarrotSeeds.
            Assert.False(ItemGroups.ContainerHasSame_PostfixItems(Host.Chest("B"), carrot));
        }

        // --- UnloadItems ---

        [Fact]
        public void UnloadFilters_LeaveEquippedAndSkippedItems_AndTakeEachIncludeRule()
        {
            // Material filtering is off, coal is on the include list, and finewood is on the skip
            // list. A holds one of everything as a target.
            Run("set Unload enabled true", "set Unload materialsFiltering false", "set Unload itemsList coal", "set Unload itemsSkipList finewood",
                "chest A 3 0 Wood:1 FineWood:1 Coal:1 TrophyDeer:1 CarrotSeeds:1 TinOre:1 Blueberries:1 LeatherScraps:1 TrophyBoar:1 CopperOre:1",
                "chest B 4 0", "give Wood 2", "give FineWood 2", "give Coal 2", "give TrophyBoar 2", "give CarrotSeeds 2", "give TinOre 2",
                "give Blueberries 2", "give LeatherScraps 2");
            // Marks Wood equipped after giving, so the unload must leave it.
            Bag.m_inventory.First(i => i.m_dropPrefab.name == "Wood").m_equipped = true;
            Run("open B", "click ↓↓↓");
            // What stays in the bag: equipped Wood, skipped FineWood, and two items whose one-of
            // match in A does not pull them out here.
            Assert.Equal(new[] { "Wood", "FineWood", "Blueberries", "LeatherScraps" }, Bag.m_inventory.Select(i => i.m_dropPrefab.name));
            // Each moved item reaches 1 + 2 = 3 in A.
            Assert.Equal(3, InChest("A", "Coal"));
            Assert.Equal(3, InChest("A", "TrophyBoar"));
            Assert.Equal(3, InChest("A", "CarrotSeeds"));
            Assert.Equal(3, InChest("A", "TinOre"));
        }

        // --- RouteNotice ---

        [Fact]
        public void RouteNotice_SaysSomeItemsWereNotMoved_WhenPartOfAnUnloadIsRefused()
        {
            // D is owned by a lagging peer and is marked in use only after the unload starts, so
            // its Flint put gets refused.
            Run("set Unload enabled true", "peer Cid lag 0.2", "chest A 3 0 Wood:1", "chest D 6 0 Flint:1", "owner D Cid", "chest B 4 0",
                "give Wood 2", "give Flint 3", "open B", "click ↓↓↓", "inuse D");
            // The wait lets the refusal come back before the output is checked.
            var output = Run("wait 0.5");
            Assert.Contains("Center: Some items were not moved", output);
            Assert.Equal(3, InChest("A", "Wood"));
            // The refused Flint returns to the bag while Wood still reaches A.
            Assert.Equal(3, Count(Bag, "Flint"));
        }

        // --- OwnerPut ---

        [Fact]
        public void OwnerPut_RetriesOnceAtTheNewOwnerAfterNotOwner()
        {
            // Ownership moves to Eve while Ann's reply is still on its way. The retry at the new
            // owner lands the stack: 5 + 7 = 12.
            Run("peer Ann mod lag 0.3", "peer Eve mod", "chest C 5 0 Stone:5", "owner C Ann", "inuse C", "chest B 4 0", "give Stone 7",
                "open B", "hold LeftControl", "move Stone", "owner C Eve", "wait 1.5");
            Assert.Equal(12, InChest("C", "Stone"));
            Assert.Equal(0, Count(Bag, "Stone"));
        }

        [Fact]
        public void OwnerPut_RestoresTheItemToItsOwnSlot()
        {
            // Dan's lag of 5 outlasts the 2.1 s wait. Stone was given third, so it sat in slot x =
            // 2.
            Run("peer Dan mod lag 5", "chest C 5 0 Stone:5", "owner C Dan", "inuse C", "chest B 4 0", "give Wood 5", "give Coal 5", "give Stone 7",
                "open B", "hold LeftControl", "move Stone", "move Wood", "wait 2.1");
            ItemDrop.ItemData stone = Bag.m_inventory.Single(i => i.m_dropPrefab.name == "Stone");
            Assert.Equal(7, stone.m_stack);
            // The stone comes back to its own slot and not to the first free one, even though Wood
            // left (0, 0) empty.
            Assert.Equal(2, stone.m_gridPos.x);
            Assert.Null(Bag.GetItemAt(0, 0));
        }

        [Fact]
        public void OwnerPut_APutHandedOnAfterARefusalDoesNotStallALaterUnload()
        {
            // The chest is marked in use only after the move is sent. The put still lands after
            // the refusal: 5 + 7 = 12.
            Run("peer Ann mod lag 0.2", "chest C 5 0 Stone:5", "owner C Ann", "chest B 4 0", "give Stone 7",
                "open B", "hold LeftControl", "move Stone", "inuse C", "wait 0.6");
            Assert.Equal(12, InChest("C", "Stone"));
            // A later unload must still run: 12 + 4 = 16, with nothing left in the bag.
            Run("release", "set Unload enabled true", "give Stone 4", "click ↓↓↓", "wait 1");
            Assert.Equal(16, InChest("C", "Stone"));
            Assert.Equal(0, Count(Bag, "Stone"));
        }

        [Fact]
        public void OwnerPut_LogoutRestoresThePutInFlight_AndStartsNoQueuedOne()
        {
            // Logout comes while Dan's reply is still pending. Stone and Flint both end up back in
            // the bag in full.
            Run("set Unload enabled true", "peer Dan mod lag 5", "chest C 5 0 Stone:5 Flint:1", "owner C Dan", "inuse C", "chest B 4 0",
                "give Stone 7", "give Flint 3", "open B", "click ↓↓↓", "event logout");
            Assert.Equal(7, Count(Bag, "Stone"));
            Assert.Equal(3, Count(Bag, "Flint"));
        }

        // --- OwnershipHandoff ---

        [Fact]
        public void Handoff_TimesOut_AndSwallowsTheLateGrant()
        {
            // Bob's lag of 2 s makes the handoff run past its timeout by 3.6 s, so the Wood stays
            // in the bag.
            Run("peer Bob lag 2", "chest A 3 0 Wood:5", "owner A Bob", "chest B 4 0", "give Wood 20", "open B", "hold LeftControl", "move Wood",
                "wait 3.6");
            Assert.Equal(20, Count(Bag, "Wood"));
            // The late grant still makes the host the owner, but it starts no put; the chest keeps
            // its 5.
            Run("wait 1");
            Assert.True(Host.Chest("A").IsOwner());
            Assert.Equal(20, Count(Bag, "Wood"));
            Assert.Equal(5, InChest("A", "Wood"));
        }

        [Fact]
        public void Handoff_PassesTheGamesOwnStackReplyOn()
        {
            Run("peer Bob", "chest A 3 0 Wood:5", "owner A Bob", "give Wood 20");
            // The game's own stack request is sent without any control-move. Its reply must be
            // passed on so that 5 + 20 = 25.
            Host.Chest("A").m_nview.InvokeRPC("RPC_RequestStack", 1L);
            Run("wait 0.3");
            Assert.Equal(25, InChest("A", "Wood"));
        }

        // --- GroupEditor ---

        [Fact]
        public void Editor_NameRules_AndTwoClickDelete()
        {
            // A name must start with a letter, and it cannot reuse an existing group name such as
            // wood.
            Run("chest A 3 0 Wood:5", "open A", "click ☼", "type New group name 9bad", "click New");
            Assert.Contains("Use a letter, then letters, digits, or underscore.", Show());
            Run("type New group name wood", "click New");
            Assert.Contains("That name is already used.", Show());
            // An empty name gets the generated name Group_1 with an empty item list.
            Run("type New group name", "click New");
            Assert.Contains("Created Group_1.", Show());
            Assert.Equal("", Setting(Cfg, "Group_1"));

            // The first x only asks for confirmation and leaves the group in place; the second x
            // deletes it.
            Run("click Group_1/x");
            Assert.Contains("Delete Group_1? Click x again.", Show());
            Assert.True(ItemGroups.Groups.ContainsKey("Group_1"));
            Run("click Group_1/x");
            Assert.False(ItemGroups.Groups.ContainsKey("Group_1"));
        }

        [Fact]
        public void GroupKeyPatch_BlocksGameKeysWhileTheEditorIsOpen_ButNotMouseKeys()
        {
            // While the editor is open, keyboard and joystick keys read as released, but the mouse
            // button still reads as held.
            Run("chest A 3 0 Wood:5", "open A", "click ☼", "hold LeftControl Mouse0 JoyUse");
            Assert.False(ZInput.GetKey(KeyCode.LeftControl));
            Assert.False(ZInput.GetButton("JoyUse"));
            Assert.True(ZInput.GetKey(KeyCode.Mouse0));
            // After Close and a short wait, the held keys read as pressed again.
            Run("click Close", "wait 0.1");
            Assert.True(ZInput.GetKey(KeyCode.LeftControl));
            Assert.True(ZInput.GetButton("JoyUse"));
        }
    }
}
