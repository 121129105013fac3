// The solo mob ownership test: it alternates a nearby mob's owner until the console command stops it.
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs a host with the solo mob ownership test enabled, spawns a greydwarf beside one player
    /// and checks the logged selection and two completed hand-offs between owners 1 and 1000, then
    /// checks that the stop command ends the test without any further requests.
    /// </summary>
    public class MobTestCommandTests
    {
        [Fact]
        public void SoloTestAlternatesTheOwnerUntilTheStopCommand()
        {
            using Host host = new Host("[09 - Solo Mob Test]\nEnableMobOwnershipTest = true\n");
            host.Run("join 1 0 0", "spawn grey Greydwarf 0 10", "wait 4");
            Assert.Equal(1, host.Count("MOB TEST: selected one Hostile Mob"));
            Assert.Equal(1, host.Count("MOB TEST: completed 1: 1 -> 1000"));
            Assert.Equal(1, host.Count("MOB TEST: completed 2: 1000 -> 1"));

            host.Run("tml_mob_test_stop");
            // The request count taken right after the stop is the baseline; an equal count three
            // seconds later shows that no request was logged after the stop.
            int requests = host.Count("MOB TEST: request");
            host.Run("wait 3");
            Assert.Equal(1, host.Count("Solo mob test stopped for this server session."));
            Assert.Equal(1, host.Count("MOB TEST: stopped: server command"));
            Assert.Equal(requests, host.Count("MOB TEST: request"));
        }
    }
}
