/*
 * Runs routing against simulated peers under each concurrentChestModificationWorkaround value.
 * Tests that do not set a mode run under RequestOwnership. Under that mode a move waits for the
 * chest owner's reply, so the tests advance host time with wait before checking. Whether a peer
 * has the mod, how much lag it has and whether it has the chest open decide if the chest is handed
 * over, the items are put through the peer, the request is refused, or it times out.
 */
using Xunit;

namespace SmartContainers.Tests
{
    /// <summary>The concurrentChestModificationWorkaround modes, with other players in the host.</summary>
    public class MultiplayerTests : HostTest
    {
        /// <summary>
        /// Ends in a space so each test can append the mode's name.
        /// </summary>
        const string Mode = "set General concurrentChestModificationWorkaround ";

        [Fact]
        public void RequestOwnership_HandsAChestOverThenMovesTheItem()
        {
            // The wood waits for Bob's handover: A still has 5 right after the move, and 25 after
            // 0.3 s, with the local player now its owner.
            Run("peer Bob", "chest A 3 0 Wood:5", "owner A Bob", "chest B 4 0", "give Wood 20", "open B", "hold LeftControl", "move Wood");
            Assert.Equal(5, InChest("A", "Wood"));
            var output = Run("wait 0.3");
            Assert.Equal(25, InChest("A", "Wood"));
            Assert.Equal(0, Count(Bag, "Wood"));
            Assert.True(Host.Chest("A").IsOwner());
            Assert.Contains("HUD: Wood Routed to another Chest", output);
        }

        [Fact]
        public void RequestOwnership_PutsThroughAModdedOwnerThatHasTheChestOpen()
        {
            // Ann has the mod and keeps the chest open, so the stone goes in through her: 5 + 7 =
            // 12, and ownership stays with her.
            Run("peer Ann mod", "chest C 5 0 Stone:5", "owner C Ann", "inuse C", "chest B 4 0", "give Stone 7",
                "open B", "hold LeftControl", "move Stone", "wait 0.3");
            Assert.Equal(12, InChest("C", "Stone"));
            Assert.Equal(0, Count(Bag, "Stone"));
            Assert.False(Host.Chest("C").IsOwner());
        }

        [Fact]
        public void RequestOwnership_RoutesNothingWhenAnOwnerWithoutThePluginRefuses()
        {
            // Cid has no plug-in and marks D in use after the request is sent, so nothing moves:
            // the flint returns to the bag and the game's in-use message is shown.
            Run("peer Cid lag 0.2", "chest D 6 0 Flint:1", "owner D Cid", "chest B 4 0", "give Flint 3",
                "open B", "hold LeftControl", "move Flint", "inuse D");
            var output = Run("wait 0.5");
            Assert.Equal(3, Count(Bag, "Flint"));
            Assert.Equal(1, InChest("D", "Flint"));
            Assert.Equal(0, InChest("B", "Flint"));
            Assert.Contains("Center: $msg_inuse", output);
        }

        [Fact]
        public void RequestOwnership_RestoresOnTimeout_AndALateOkRemovesTheRestoredCopy()
        {
            // After 2.1 s the timeout has put the 7 stone back in the bag, even though C already
            // holds 12. Dan's late reply within the next 1.5 s removes the restored copy from the
            // bag.
            Run("peer Dan mod lag 1.5", "chest C 5 0 Stone:5", "owner C Dan", "inuse C", "chest B 4 0", "give Stone 7",
                "open B", "hold LeftControl", "move Stone", "wait 2.1");
            Assert.Equal(7, Count(Bag, "Stone"));
            Assert.Equal(12, InChest("C", "Stone"));
            Run("wait 1.5");
            Assert.Equal(0, Count(Bag, "Stone"));
            Assert.Equal(12, InChest("C", "Stone"));
        }

        [Theory]
        [InlineData("teleport")]
        [InlineData("death")]
        [InlineData("logout")]
        public void RequestOwnership_RestoresPendingItemsOnTheGamesEvents(string gameEvent)
        {
            // Each of these events returns the 7 pending stone to the bag before Dan's reply
            // arrives.
            Run("peer Dan mod lag 5", "chest C 5 0 Stone:5", "owner C Dan", "inuse C", "chest B 4 0", "give Stone 7",
                "open B", "hold LeftControl", "move Stone");
            Assert.Equal(0, Count(Bag, "Stone"));
            Run("event " + gameEvent);
            Assert.Equal(7, Count(Bag, "Stone"));
        }

        [Fact]
        public void ExcludeContainersOpenedByOthers_SkipsChestsInUseElsewhere()
        {
            // A is open on Bob's side and is skipped, so E takes it all: 1 + 20 = 21.
            Run(Mode + "ExcludeContainersOpenedByOthers", "peer Bob", "chest A 3 0 Wood:5", "owner A Bob", "inuse A",
                "chest E 5 0 Wood:1", "chest B 4 0", "give Wood 20", "open B", "hold LeftControl", "move Wood");
            Assert.Equal(5, InChest("A", "Wood"));
            Assert.Equal(21, InChest("E", "Wood"));
        }

        [Fact]
        public void BlockIfOtherContainersAreOpened_StopsRoutingWhileAnyOtherChestIsInUse()
        {
            // One chest in use nearby blocks all routing, so the move is a plain one into B.
            var output = Run(Mode + "BlockIfOtherContainersAreOpened", "peer Bob", "chest A 3 0 Wood:5", "chest D 6 0", "owner D Bob", "inuse D",
                "chest B 4 0", "give Wood 20", "open B", "hold LeftControl", "move Wood");
            Assert.Equal(5, InChest("A", "Wood"));
            Assert.Equal(20, InChest("B", "Wood"));
            Assert.Contains("Center: Cant distribute items: other Player is using containers nearby.", output);
        }

        [Fact]
        public void None_RoutesIntoEveryChest()
        {
            // Chest use by others is ignored, and A gets 5 + 20 = 25.
            Run(Mode + "None", "peer Bob", "chest A 3 0 Wood:5", "owner A Bob", "inuse A", "chest B 4 0", "give Wood 20",
                "open B", "hold LeftControl", "move Wood");
            Assert.Equal(25, InChest("A", "Wood"));
        }
    }
}
