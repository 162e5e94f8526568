using System.Linq;
using HarmonyLib;
using UI;
using UI.EngineControls;
using Xunit;

namespace Mods.Tests
{
    public class RefuelWaypointTests
    {
        /// <summary>The selected car's place, speed, load slots and notices, from what `inspect` prints.</summary>
        private static string Place(Host.Session game) => string.Join("\n", game.Execute("inspect").Split('\n')
            .Where(line => line.Contains(" at ") || line.StartsWith("slot ") || line.StartsWith("notice ")));

        private static Host.Session Watching(string loco, string mph, string pick)
        {
            var game = Start.Game();
            game.Execute($"select {loco}");
            game.Execute($"ai waypoint {mph}");
            game.Execute($"pick {pick}");
            return game;
        }

        /// <summary>
        /// These are the two game methods the mod patches. A method with no patches adds nothing.
        /// </summary>
        private static string[] PatchOwners() => new[] { AccessTools.Method(typeof(AutoEngineerDestinationPicker), "HitLocation"),
                AccessTools.Method(typeof(AutoEngineerOrdersHelper), nameof(AutoEngineerOrdersHelper.SetWaypoint)) }
            .SelectMany(method => Harmony.GetPatchInfo(method)?.Owners ?? Enumerable.Empty<string>()).ToArray();

        /// <summary>
        /// The watcher is counted by its type name.
        /// </summary>
        private static int Watchers() => UnityEngine.Object.FindObjectsOfType<UnityEngine.MonoBehaviour>().Count(b => b.GetType().Name == "rwMB");

        [Fact]
        public void EnablingPatchesAndMakesTheWatcherDisablingUnpatches()
        {
            using var game = Start.Game();
            // Each of the two patched methods lists the mod once.
            Assert.Equal(new[] { "VELSANIA.RefuelWaypoint", "VELSANIA.RefuelWaypoint" }, PatchOwners());
            Assert.Equal(1, Watchers());

            Assert.Equal("RefuelWaypoint disabled.", game.Execute("disable RefuelWaypoint"));
            Assert.Empty(PatchOwners());
            // Disabling removes the patches, but the watcher object stays.
            Assert.Equal(1, Watchers());
            game.Execute("select rs3-1");
            // Without the patches a pick goes through unchanged: AI mode stays Off and the
            // waypoint is the picked spot.
            Assert.Equal("BRYS 201: Off, max 0 mph, waypoint west|201|A", game.Execute("pick west 201"));
        }

        [Fact]
        public void TrackNearALoaderBecomesTheLoaderCarsStayAsPicked()
        {
            using var game = Watching("rs3-1", "15", "west 201.5");
            // The pick at 201.5 lies near the loader and moves to 200. A pick at 202 is kept as
            // made.
            Assert.Equal("BRYS 201: Waypoint, max 15 mph, waypoint west|200|A", game.Execute("ai"));
            Assert.Equal("BRYS 201: Waypoint, max 15 mph, waypoint west|202|A", game.Execute("pick west 202"));
            // The tender stands at the water tower; a click on it is a car hit.
            Assert.Equal("BRYS 201: Waypoint, max 15 mph, waypoint east|180|B couple tender-1", game.Execute("pick tender-1"));
        }

        [Fact]
        public void SteamEngineDrivesToTheCoalDockCreepsTenderOverItAndFillsUp()
        {
            using var game = Watching("mogul-1", "15", "east 300");
            game.Execute("wait 16");
            // The engine slows to a creep at 5 mph before the dock.
            Assert.Equal("BRYS 20 at east|301.266|B, 5.0 mph", Place(game));
            game.Execute("wait 60");
            Assert.Equal("BRYS 20 at east|325|B, 0.0 mph\nnotice ai-stop: Filled up coal", Place(game));
            game.Execute("select tender-1");
            // The engine stops with the tender at 305, and the coal slot is full.
            Assert.Equal("BRYS 20T at east|305|B, 0.0 mph\nslot 0 coal: 16000/16000\nslot 1 water: 3000/8000", Place(game));

            // The water tower lies behind: the engine backs, tender first, until the water slot stands at it.
            game.Execute("select mogul-1");
            game.Execute("ai waypoint 15");
            game.Execute("pick east 427");
            game.Execute("wait 100");
            game.Execute("select tender-1");
            // Water is topped up from 3000 to 8000.
            Assert.Equal("BRYS 20T at east|183|B, 0.0 mph\nslot 0 coal: 16000/16000\nslot 1 water: 8000/8000", Place(game));
            Assert.Contains("notice ai-stop: Filled up water", game.Execute("inspect mogul-1"));
        }

        [Fact]
        public void TabListsWatchedEnginesAndAbortStopsWatchingOneThatHasChanged()
        {
            using var game = Watching("rs3-1", "15", "west 201");
            Assert.Equal("[Section] Locos being watched:\n[Button] BRYS 201 = Abort", game.Execute("tab RefuelWaypoint"));
            game.Execute("wait 3");
            // Abort drops the loco from the list. It still reaches 200 but is not refuelled.
            Assert.Equal("[Section] Locos being watched:", game.Execute("click BRYS 201"));
            game.Execute("wait 60");
            Assert.Equal("BRYS 201 at west|200|A, 0.0 mph\nslot 0 diesel-fuel: 300/1200", Place(game));
        }

        [Fact]
        public void LeavingWaypointModeEndsTheWatch()
        {
            using var game = Watching("rs3-1", "15", "west 201");
            game.Execute("wait 3");
            // Switching off and back to waypoint mode ends the watch, so the arrival refuels
            // nothing.
            game.Execute("ai off");
            game.Execute("wait 1");
            game.Execute("ai waypoint");
            game.Execute("wait 60");
            Assert.Equal("BRYS 201 at west|200|A, 0.0 mph\nslot 0 diesel-fuel: 300/1200", Place(game));
        }

        [Fact]
        public void LeavingWaypointModeBeforeArrivalLeavesALaterWaypointAlone()
        {
            using var game = Watching("rs3-1", "15", "west 201");
            game.Execute("wait 1");
            game.Execute("ai road");
            game.Execute("wait 2");
            Assert.Equal("[Section] Locos being watched:", game.Execute("tab RefuelWaypoint"));
            game.Execute("ai waypoint 20");
            // The watch ended at the switch to road, so this later pick at 250 is neither moved
            // nor refuelled.
            game.Execute("pick west 250");
            game.Execute("wait 30");
            Assert.Equal("BRYS 201 at west|250|A, 0.0 mph\nslot 0 diesel-fuel: 300/1200", Place(game));
        }

        [Fact]
        public void AWatchEndsAfter1200Seconds()
        {
            // At 0 mph the loco never arrives. It stays listed at 1199 s and is gone by 1201 s.
            using var game = Watching("rs3-1", "0", "west 201");
            game.Execute("wait 1199");
            Assert.Equal("[Section] Locos being watched:\n[Button] BRYS 201 = Abort", game.Execute("tab RefuelWaypoint"));
            game.Execute("wait 2");
            Assert.Equal("[Section] Locos being watched:", game.Execute("tab RefuelWaypoint"));
        }

        [Fact]
        public void AWaypointReachedBeforeTheFirstCheckDropsOnlyThatWatch()
        {
            using var game = Start.Game();
            game.Execute("disable RefuelWaypoint");
            game.Execute("select rs3-1");
            game.Execute("ai waypoint 15");
            game.Execute("pick west 200");
            game.Execute("wait 30");
            game.Execute("enable RefuelWaypoint");
            // The waypoint at 200 was reached while the mod was off, so this watch ends at its
            // first check.
            game.Execute("pick west 201.5");
            game.Execute("wait 1");
            Assert.Equal("[Section] Locos being watched:", game.Execute("tab RefuelWaypoint"));

            game.Execute("select mogul-1");
            game.Execute("ai waypoint 15");
            game.Execute("pick east 300");
            // The mogul's watch on the same start still runs through to the coal fill.
            game.Execute("wait 80");
            Assert.Equal("BRYS 20 at east|325|B, 0.0 mph\nnotice ai-stop: Filled up coal", Place(game));
        }
    }
}
