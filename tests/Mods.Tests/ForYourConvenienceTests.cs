/*
 * Tests the ForYourConvenience mod's tab, map icons, car tags, station window and industry window.
 * Settings come either from clicks in the tab, saved on close and read by the next game over the
 * same copied mods folder, or from a JSON file that GameWith writes before the start.
 */
using System.Linq;
using Xunit;

namespace Mods.Tests
{
    public class ForYourConvenienceTests
    {
        [Fact]
        public void TabFlagsAreSavedOnCloseAndLoadedAtTheNextStart()
        {
            string mods = Start.CopyMods();
            using (var game = Start.Game(mods))
            {
                Assert.Contains("[Button] Inconveniently placed button", game.Execute("tab ForYourConvenience"));
                game.Execute("click Show mph");
                game.Execute("click Show Cabeese");
                game.Execute("close");
            }
            // The second game reuses the same mods copy, so it reads the flags the first game
            // saved.
            using var next = Start.Game(mods);
            string tab = next.Execute("tab ForYourConvenience");
            Assert.Contains("[Toggle] Show Cabeese = True", tab);
            Assert.Contains("[Toggle] Show mph = True", tab);
            Assert.Contains("[Toggle] Show loads = False", tab);
        }

        private static Host.Session GameWith(string settings)
        {
            string mods = Start.CopyMods();
            // The settings file goes beside the mods folder, in a folder named after it with
            // .Settings appended, not inside it.
            Start.WriteFile(mods + ".Settings/ForYourConvenience.json", settings);
            return Start.Game(mods);
        }

        [Fact]
        public void CabooseSetUpWithTheFlagGetsTheLocomotiveMapIconWithItsRoadNumber()
        {
            using var game = GameWith("{ \"CarIconMode\": 1 }");
            string map = game.Execute("map");
            // CarIconMode 1 gives the caboose an icon with its road number and leaves plain cars
            // such as box-1 off the map.
            Assert.Contains("car caboose-1: icon C9", map);
            Assert.Contains("car loco-diesel: icon 101", map);
            Assert.DoesNotContain("car box-1", map);
        }

        [Fact]
        public void TagShowsEachLoadSlotAndTheSpeed()
        {
            using var game = GameWith("{ \"CarTagMode\": 3 }");
            // CarTagMode 3 adds one line per load slot, giving percentage, amount and load, and
            // then a line for the speed.
            Assert.Equal("BRYS 20T\n25% 4000 Coal\n38% 3000 Water\n0.0 mph", game.Execute("tag tender-1"));
        }

        [Fact]
        public void FlagsOffLeaveCabooseWithoutIconAndTagsAsTheGameWritesThem()
        {
            using var game = Start.Game();
            Assert.DoesNotContain("caboose-1", game.Execute("map"));
            Assert.Equal("BRYS 20T", game.Execute("tag tender-1"));
        }

        [Fact]
        public void ClickedStationIconOpensItsStationRefreshedEveryFiveSecondsUntilClosed()
        {
            using var game = Start.Game();
            Assert.Contains("icon Alarka Station (clickable)", game.Execute("map"));
            Assert.Contains("[Window] Alarka\n[Label] SOU 3003", game.Execute("map Alarka Station"));
            var agent = UnityEngine.Object.FindObjectsOfType<Model.Ops.StationAgent>().Single(a => a.Area.name == "Alarka");
            game.Execute("frames 1");
            // The baseline is read after one frame, so the later count measures only the periodic
            // refreshes: one in the next 160 frames.
            int opened = agent.FreightCarListUpdates;
            game.Execute("frames 160");
            Assert.Equal(opened + 1, agent.FreightCarListUpdates);
            Assert.Equal("Closed.", game.Execute("close"));
            game.Execute("frames 400");
            // After the window is closed, 400 more frames add no refresh.
            Assert.Equal(opened + 1, agent.FreightCarListUpdates);
        }

        [Fact]
        public void IndustryWindowShowsPickedComponentsRatesStorageAndCars()
        {
            using var game = Start.Game();
            game.Execute("tab ForYourConvenience");
            Assert.Contains("[Item] whittier-sawmill = selected", game.Execute("click Inconveniently placed button"));
            string loader = game.Execute("click sawmill-loader");
            // The loader view shows the load, the rates and the storage, then one line per car
            // with its quantity, capacity and percentage.
            Assert.Contains("[Field] Load = Lumber\n[Field] Production Rate = 10.0/h\n[Field] Car Load Rate = 20.0/h\n[Field] Storage = 80.0/200.0", loader);
            Assert.Contains("[Field] SOU 3004 = 0.0/40.0 (0.0%; empty)", loader);
            game.Execute("click alarka-team-track");
            Assert.Contains("[Field] SOU 3003 = 40.0/40.0 (100.0%; no est.)", game.Execute("click alarka-unloader"));
        }
    }
}
