// The start: the config file, the missing fork, the status reports and a fault (the first hand-off
// to a player beside a door is GridJobTests' first step).
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using TooManyLagsDedicatedAddon;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Covers start-up: the config file written on first start, a disabled addon, fixed-up
    /// settings, the stop when the fork is absent, and status reports on command and on timers. It
    /// also checks that an exception inside a hook stops the addon and removes every Harmony patch
    /// owned by Plugin.Id. In all of these cases the door stays with the server.
    /// </summary>
    public class StartTests
    {
        /// <summary>
        /// Log lines counted to tell whether the addon started or stopped.
        /// </summary>
        const string Ready = "Server-only addon ready", Stopped = "Addon stopped; native simulation retained.";

        [Fact]
        public void ConfigFileIsWrittenOnFirstStartAndReadOnLaterStarts()
        {
            using (Host first = new Host())
            {
                string file = File.ReadAllText(first.ConfigPath);
                // Each setting in the written file has one "# Default value: " line, so the count
                // of 45 fixes the number of settings.
                Assert.Equal(45, Regex.Matches(file, "^# Default value: ", RegexOptions.Multiline).Count);
                Assert.Contains("[01 - Grid]", file);
                Assert.Contains("Four metres requires a rounded pattern.\n# Acceptable values: 4, 6.4, 8, 16\n# Setting type: Single\n# Default value: 4\nGridCellSizeMeters = 4\n", file);
                Assert.Equal(1, first.Count(Ready));
            }
            // With Enabled false, the ready line never appears and the door stays with the server.
            using (Host off = new Host("[00 - General]\nEnabled = false\n"))
            {
                off.Run("spawn door wood_door 2 2", "join 1 0 0", "wait 2");
                Assert.Equal(0, off.Count(Ready));
                Assert.Equal(off.Server.Server, off.Owner("door"));
            }
            // 5 m becomes 4 m, Square3x3 at 4 m runs as Rounded5x5 (two cells ahead, not three),
            // and a check interval of 60 s is clamped to 5 s (the 2 s full-grid delay ends at the 5 s tick).
            using Host fixedUp = new Host("[01 - Grid]\nGridCellSizeMeters = 5\nGridCoveragePattern = Square3x3\n" +
                "MovementRotationCheckIntervalSeconds = 60\n[02 - Direction and Delays]\nDirectionalGridMode = false\n");
            fixedUp.Run("spawn near wood_door 2 10", "spawn far wood_door 2 14", "join 1 2 2", "wait 4");
            Assert.Equal(fixedUp.Server.Server, fixedUp.Owner("near"));
            // The later checks show the near door, 8 m ahead and two cells away, joining the grid
            // while the far door, 12 m ahead, does not.
            fixedUp.Run("wait 2");
            Assert.Equal(1, fixedUp.Owner("near"));
            Assert.Equal(fixedUp.Server.Server, fixedUp.Owner("far"));
        }

        [Fact]
        public void WithoutTheForkTheAddonStops()
        {
            using Host host = new Host(fork: false);
            host.Run("spawn door wood_door 2 2", "join 1 0 0", "wait 2");
            // The stop line carries the NotSupportedException text, and the door is left under
            // native simulation with the server.
            Assert.Equal(1, host.Count(Stopped + " System.NotSupportedException: Dedicated Simulation is absent."));
            Assert.Equal(host.Server.Server, host.Owner("door"));
        }

        [Fact]
        public void StatusReportsOnCommandAndTenAndFortySecondsAfterArrival()
        {
            using Host host = new Host();
            // The console command writes one status block: a numbered header, runtime, peer, node
            // and six prefab lines.
            host.Run("spawn door wood_door 2 2", "join 1 0 0", "wait 1", "tml_grid_status");
            Assert.Equal(1, host.Count("GRID status 1: "));
            Assert.Equal(1, host.Count("GRID runtime: "));
            Assert.Equal(1, host.Count("GRID peer: uid=1"));
            Assert.Equal(1, host.Count("GRID node: "));
            Assert.Equal(6, host.Count("GRID prefab "));
            Assert.Equal(1, host.Count("console: GRID status written to the server BepInEx log."));
            // At 9.9 s after the join only the command's report exists; the automatic report
            // appears by 10.1 s.
            host.Run("wait 8.9");
            Assert.Equal(1, host.Count("] GRID status "));
            host.Run("wait 0.2");
            Assert.Equal(1, host.Count("GRID status 2: "));
            // The second automatic report appears between 39.9 s and 40.1 s, and no further report
            // appears in the next 60 s.
            host.Run("wait 29.8");
            Assert.Equal(2, host.Count("] GRID status "));
            host.Run("wait 0.2", "wait 60");
            Assert.Equal(1, host.Count("GRID status 3: "));
            Assert.Equal(3, host.Count("] GRID status "));
        }

        /// <summary>
        /// Prefix that throws on every call, used to make a patched engine method fail inside the
        /// addon's hooks.
        /// </summary>
        static bool Throw() => throw new InvalidOperationException("test fault");

        /// <summary>
        /// True while any patched method lists Plugin.Id among its patch owners.
        /// </summary>
        static bool AddonPatches() =>
            Harmony.GetAllPatchedMethods().Any(method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.Id));

        [Fact]
        public void FaultInAHookStopsTheAddonAndRemovesItsPatches()
        {
            using Host host = new Host();
            // A separate Harmony instance makes InverseTransformPoint throw, so the addon's own
            // hook fails at run time.
            Harmony thrower = new Harmony("tests.thrower");
            thrower.Patch(AccessTools.Method(typeof(Transform), nameof(Transform.InverseTransformPoint)),
                prefix: new HarmonyMethod(typeof(StartTests), nameof(Throw)));
            try
            {
                Assert.True(AddonPatches());
                // The add-on's AddInstance hook registers the boat and reads its helm position.
                host.Run("join 1 0 0", "wait 1", "spawn boat Karve 4 4", "wait 1", "spawn door wood_door 2 2", "wait 2");
                // The range of 1 to 3 allows the stop line to be logged more than once.
                Assert.InRange(host.Count(Stopped), 1, 3);
                Assert.Contains("test fault", host.Output);
                Assert.False(AddonPatches());
                Assert.Equal(host.Server.Server, host.Owner("door"));
            }
            finally { thrower.UnpatchAll(thrower.Id); }
        }
    }
}
