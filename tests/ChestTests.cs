// Public chests change hands through the native open-inventory check (issue 9).
using TooManyLagsDedicatedAddon;
using Xunit;

namespace Tests
{
    public class ChestTests
    {
        const long Server = 1000;

        [Fact]
        public void OverlapTakesThePlayersChestThroughItsClientAndTheLastPlayerGetsIt()
        {
            using Host host = new Host();
            host.Run("spawn chest piece_chest_wood 2 2", "join 1 0 0 0 60", "wait 1");
            Assert.Equal(1, host.Owner("chest"));
            host.Run("join 2 6 2 0 60", "wait 2");
            // The server takes the chest by asking client 1 once through RPC_RequestOpen, then
            // hands it to player 2 after player 1 leaves.
            Assert.Equal(1, host.Count("client 1 <- RPC_RequestOpen from 1000 for chest"));
            Assert.Equal(Server, host.Owner("chest"));
            host.Run("leave 1", "wait 1");
            Assert.Equal(2, host.Owner("chest"));
        }

        /// <summary>A chest of player 1 that the controller leaves alone, so the hand-off under test is the only one.</summary>
        static (Host, NativeInventoryHandoff, ZDO, ZNetView, Container) Setup()
        {
            // Turning off the Containers category keeps the controller from moving this chest, so
            // only the hand-off built below acts on it.
            Host host = new Host("[10 - Object Categories]\nContainers = false\n");
            host.Run("join 1 0 0", "spawn chest piece_chest_wood 2 2 1", "wait .1");
            ZDO zdo = host.Server.Object("chest");
            ZNetView view = ZNetScene.instance.FindInstance(zdo);
            // Each call builds a fresh NativeInventoryHandoff for server 1000.
            return (host, new NativeInventoryHandoff(Server), zdo, view, view.GetComponent<Container>());
        }

        [Fact]
        public void DenialWaitsTwoSecondsSilenceTimesOutAfterFiveAndOtherPeersAreNotHeard()
        {
            var (host, handoff, zdo, view, chest) = Setup();
            using (host)
            {
                host.Run("set chest inUse int 1");
                // With the chest in use, the first Acquire sends a request and waits; a reply from
                // peer 2 is ignored, while one from player 1 counts as a denial.
                Assert.Equal(NativeInventoryHandoff.HandoffState.Awaiting, handoff.Acquire(zdo, view, chest));
                Assert.False(handoff.Response(chest, 2, false));
                Assert.True(handoff.Pending(zdo));
                Assert.True(handoff.Response(chest, 1, false));
                // After a denial, Acquire returns Refused for about two seconds and then asks
                // again, which sends the second RPC_RequestOpen.
                host.Run("wait 1.9");
                Assert.Equal(NativeInventoryHandoff.HandoffState.Refused, handoff.Acquire(zdo, view, chest));
                host.Run("wait .2");
                Assert.Equal(NativeInventoryHandoff.HandoffState.Awaiting, handoff.Acquire(zdo, view, chest));
                Assert.Equal(2, host.Count("client 1 <- RPC_RequestOpen"));
                // The new request is still pending 4.9s later and is gone at 5.1s, the silence
                // timeout.
                host.Run("wait 4.9");
                Assert.True(handoff.Pending(zdo));
                host.Run("wait .2");
                Assert.False(handoff.Pending(zdo));
            }
        }

        [Fact]
        public void HandedChestWaitsWhileInUseTakesALateGrantAndDropsAStaleRevision()
        {
            var (host, handoff, zdo, view, chest) = Setup();
            using (host)
            {
                // Acquire moves ownership to the server at once while it waits for the reply.
                Assert.Equal(NativeInventoryHandoff.HandoffState.Awaiting, handoff.Acquire(zdo, view, chest));
                Assert.Equal(Server, zdo.GetOwner());
                // After the timeout the in-use chest is refused; a late grant returns false but
                // still lets the next Acquire succeed.
                host.Run("wait 5.1", "set chest inUse int 1");
                Assert.False(handoff.Pending(zdo));
                Assert.Equal(NativeInventoryHandoff.HandoffState.Refused, handoff.Acquire(zdo, view, chest));
                Assert.False(handoff.Response(chest, 1, true));
                Assert.Equal(NativeInventoryHandoff.HandoffState.Acquired, handoff.Acquire(zdo, view, chest));
                // After player 1 takes the chest back, Received returns false and Acquire starts
                // over, sending a second request.
                zdo.SetOwner(1);
                Assert.False(handoff.Received(zdo));
                Assert.Equal(NativeInventoryHandoff.HandoffState.Awaiting, handoff.Acquire(zdo, view, chest));
                Assert.Equal(2, host.Count("client 1 <- RPC_RequestOpen"));
            }
        }
    }
}
