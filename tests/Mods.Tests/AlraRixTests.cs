/*
 * Exercises the AlraRix mod, which adds a Cross Traffic and an Express Freight industry over the
 * Bryson and Whittier interchange tracks. Each test starts a game, sometimes after editing the
 * world or the mod files, and drives the settings and company windows through console commands. It
 * then lets time pass and reads the delivered cars, the waybills or the industries listing. DayTwo
 * sets the clock just before the 06:00 service, Company picks an industry and sets its controls,
 * and Delivered lists the cars the interchanges have produced.
 */
using System.IO;
using System.Linq;
using Game.State;
using Model;
using Newtonsoft.Json.Linq;
using UnityModManagerNet;
using Xunit;

namespace Mods.Tests
{
    public class AlraRixTests
    {
        /// <summary>Day 2 05:30 (a day since the interchanges last served), no cars ordered by the world itself.</summary>
        private static void DayTwo(JObject world, int multiplier = 60)
        {
            world["time"]!["hour"] = 29.5;
            world["time"]!["multiplier"] = multiplier;
            world["industries"]![0]!["components"]![0]!["orders"] = new JArray();
        }

        /// <summary>
        /// Matches by prefix: a car counts when its id starts with the interchange id and its
        /// definition identifier starts with definition. The default empty definition matches every
        /// car, since any string starts with the empty string.
        /// </summary>
        private static string[] Delivered(string interchange, string definition = "") => TrainController.Shared.Cars
            .Where(car => car.id.StartsWith(interchange) && car.DefinitionInfo.Identifier.StartsWith(definition)).Select(car => car.id).ToArray();

        /// <summary>In the company window, the player picks the industry and sets its contract and sliders.</summary>
        private static string Company(Host.Session game, string industry, params string[] settings)
        {
            game.Execute("company");
            string screen = game.Execute("click " + industry);
            foreach (string setting in settings)
            {
                screen = game.Execute("set " + setting);
            }
            // Returns the screen after the last setting, or the industry's own screen when no
            // settings are given, so callers can assert on what the window shows last.
            return screen;
        }

        [Fact]
        public void SettingsAreDrawnEditedAndSaved()
        {
            using var game = Start.Game();
            // The window draws one field per setting, and the labels differ from the stored names:
            // Express Delivery Hour Limit is saved as ExpressDeliveryTime below.
            Assert.Equal("[Field] Cars Per Day = 50\n[Field] Maximium Cut Of Cars = 8\n[Field] Express Cars Per Day = 20\n[Field] Express Pay Amount = 300\n" +
                         "[Field] Express Delivery Hour Limit = 4\n[Field] Express Penalty Per Hour = -200", game.Execute("settings AlraRix"));
            game.Execute("set Express Delivery Hour Limit = 2.5");
            game.Execute("close");
            Assert.Contains("<ExpressDeliveryTime>2.5</ExpressDeliveryTime>", File.ReadAllText(Path.Combine(UnityModManager.FindMod("AlraRix")!.Path, "Settings.xml")));
        }

        [Fact]
        public void MapLoadAddsCrossTrafficAndExpressIndustriesOverTheInterchangeTracksAndTheExpressLoadOnce()
        {
            using var game = Start.Game();
            // Both added industries sit on the same two spans, from 0 to 400 on the Bryson yard
            // track and from 0 to 300 on the Whittier one. Each starts with no contract and has
            // never been served.
            string tracks = "tracks [bryson-yard|0|A..bryson-yard|400|A, whittier-yard|0|A..whittier-yard|300|A]";
            Assert.Contains("bryson/alrarix (Cross Traffic): contract none, last served never\n" +
                            $"  loader noclue NONE boxcar-generic, empties False, away-loaded False, {tracks}\n" +
                            "bryson/legosexpressfreight (Express Freight): contract none, last served never\n" +
                            $"  loader noclue NONE boxcar-generic, empties False, away-loaded False, {tracks}", game.Execute("industries"));
            // Firing the map-load event a second time must not add the express load again;
            // Assert.Single fails on a duplicate.
            StateManager.Shared.OnMapDidLoad();
            Assert.Single(CarPrototypeLibrary.instance.opsLoads, load => load.id == "bravario-express-freight");
        }

        [Fact]
        public void WithoutAnAreaBrysonNoIndustryIsAdded()
        {
            using var game = Start.Game(changeWorld: world => world["areas"]![0]!["identifier"] = "sylva");
            Assert.DoesNotContain("alrarix", game.Execute("industries"));
            Assert.Null(CarPrototypeLibrary.instance.LoadForId("bravario-express-freight"));
        }

        [Fact]
        public void CompanyWindowShowsASliderPerEnabledInterchangeKeptInTheIndustry()
        {
            using var game = Start.Game(changeWorld: world =>
            {
                // The cloned interchange industry gets its own identifier, its own component and
                // progressionDisabled, so the window below must show no slider for it: only Bryson
                // and Whittier appear.
                var andrews = (JObject)world["industries"]![1]!.DeepClone();
                andrews["identifier"] = andrews["name"] = "andrews";
                andrews["progressionDisabled"] = true;
                andrews["components"]![0]!["subIdentifier"] = andrews["components"]![0]!["name"] = "andrews-interchange";
                ((JArray)world["industries"]!).Add(andrews);
            });
            // Whittier at 0.4 on Cross Traffic shows 40.00 %, while Express Freight, opened next,
            // still has 100.00 % for both, so each industry keeps its own sliders.
            Assert.EndsWith("[Section] Cross Traffic\n[Slider] Bryson Amount = 100.00 %\n[Slider] Whittier Amount = 40.00 %\n[Dropdown] Contract = None [None | Tier 1 | Tier 2 | Tier 3 | Tier 4 | Tier 5]",
                Company(game, "Cross Traffic", "Whittier Amount = 0.4"));
            Assert.EndsWith("[Slider] Bryson Amount = 100.00 %\n[Slider] Whittier Amount = 100.00 %\n[Dropdown] Contract = None [None | Tier 1 | Tier 2 | Tier 3 | Tier 4 | Tier 5]",
                game.Execute("click Express Freight"));
            string industries = game.Execute("industries");
            // The slider values are stored as industry keys made of the interchange id followed by
            // crosstraffic or expressfreight.
            Assert.Contains("key bryson-interchangecrosstraffic = 1\n  key whittier-interchangecrosstraffic = 0.4\n", industries);
            Assert.Contains("key bryson-interchangeexpressfreight = 1\n  key whittier-interchangeexpressfreight = 1\n", industries);
        }

        [Fact]
        public void CrossTrafficOrdersCutsForEachOtherInterchangeOfTheListedTypes()
        {
            string mods = Start.CopyMods();
            // Lowers the daily rate to 10 and the largest cut to 3 cars. TrafficPack, which
            // requires AlraRix, maps car type XB to the boxcar-generic load, so the world's
            // box-generic definition qualifies.
            Start.WriteFile(Path.Combine(mods, "AlraRix", "Settings.xml"), "<Settings><CarsPerDay>10</CarsPerDay><maxCutOfCars>3</maxCutOfCars></Settings>");
            Start.WriteFile(Path.Combine(mods, "TrafficPack", "Info.json"), "{\"Id\":\"TrafficPack\",\"Requirements\":[\"AlraRix\"]}");
            Start.WriteFile(Path.Combine(mods, "TrafficPack", "CrossTrafficLoads", "CarLoads.json"), "[{\"CarType\":\"XB\",\"Loads\":[\"boxcar-generic\"]}]");
            using var game = Start.Game(mods, world =>
            {
                DayTwo(world);
                world["definitions"]!["box-generic"] = JObject.Parse("{\"kind\":\"Car\",\"CarType\":\"XB\",\"LoadSlots\":[{\"RequiredLoadIdentifier\":\"boxcar-generic\",\"MaximumCapacity\":40}]}");
            });
            Company(game, "Cross Traffic", "Contract = Tier 5", "Whittier Amount = 0.5");
            // The wait carries the clock past 06:00, when the industry is served, as the
            // last-served time below shows.
            game.Execute("wait 31");
            // 10 a day × 1 day × contract 1 × slider: 70 % to under 100 % of 10 from Bryson, of 5 from Whittier.
            Assert.InRange(Delivered("bryson-interchange").Length, 7, 9);
            Assert.InRange(Delivered("whittier-interchange").Length, 3, 4);
            var cars = TrainController.Shared.Cars.Where(car => car.id.Contains("-interchange-")).ToList();
            // Every ordered car is of one of the two definitions carrying the listed load, and
            // each car given a load is filled to the capacity of 40.
            Assert.All(cars, car => Assert.Contains(car.DefinitionInfo.Identifier, new[] { "boxcar-40", "box-generic" }));
            Assert.All(cars.Where(car => car.GetLoadInfo(0) != null), car => Assert.Equal(40, car.GetLoadInfo(0)!.Value.Quantity));
            Assert.Contains("alrarix (Cross Traffic): contract 5, last served Day 2 06:00", game.Execute("industries"));
        }

        [Fact]
        public void AnExpressCarWaybilledAfterItsStartOrAgainGetsExpressPay()
        {
            // REA 7 stands unloading without a waybill, REA 8 with one; at 06:00 both are emptied and waybilled by the game.
            using var game = Start.Game(changeWorld: world =>
            {
                ((JArray)world["cars"]!).Add(JObject.Parse("{\"id\":\"rea-7\",\"definition\":\"express-box\",\"mark\":\"REA\",\"number\":\"7\",\"at\":\"alarka-unloader\",\"load\":\"lumber\",\"quantity\":40}"));
                ((JArray)world["cars"]!).Add(JObject.Parse("{\"id\":\"rea-8\",\"definition\":\"express-box\",\"mark\":\"REA\",\"number\":\"8\",\"at\":\"alarka-unloader\",\"load\":\"lumber\",\"quantity\":40,\"from\":\"bryson-interchange\"}"));
                // Setting the Alarka unloader's car types to EX lets the express boxes unload
                // there.
                world["industries"]![3]!["components"]![0]!["carTypes"] = "EX";
            });
            game.Execute("wait 31");
            string waybills = game.Execute("waybills");
            Assert.Contains("REA 7 at alarka-unloader, empty, waybill to whittier-interchange from alarka-unloader, $300, 0 grace days", waybills);
            Assert.Contains("REA 8 at alarka-unloader, empty, waybill to bryson-interchange from alarka-unloader, $300, 0 grace days", waybills);
        }

        [Fact]
        public void ExpressCarsArePaidExpressPayAndLoseThePenaltyForEachHourLate()
        {
            // The order takes "EX*": an EXR car gets the express script as an EX car does.
            using var game = Start.Game(changeWorld: world =>
            {
                DayTwo(world, 600);
                world["definitions"]!["express-box"]!["CarType"] = "EXR";
            });
            // Tier 1 counts as 0.2 and Bryson's slider is halved, so Bryson gets 4 × 0.5 = 2
            // express cars and Whittier gets the full 4.
            Company(game, "Express Freight", "Contract = Tier 1", "Bryson Amount = 0.5");
            game.Execute("wait 31");
            // 20 a day × contract 0.2 = 4 for each other interchange, × the source's slider.
            Assert.Equal((2, 4), (Delivered("bryson-interchange", "express-box").Length, Delivered("whittier-interchange", "express-box").Length));
            string car = Delivered("bryson-interchange")[0];
            // A new express car carries 20 of the express load in slot 0 and a waybill made at
            // 06:00 that pays the full 300.
            Assert.EndsWith("slot 0 bravario-express-freight: 20/20\nwaybill created Day 2 06:00, pays 300, grace 0 days", game.Execute("inspect " + car));
            game.Execute("wait 200");
            Assert.EndsWith("pays 300, grace 0 days", game.Execute("inspect " + car));
            Assert.Equal("Time: Day 2 12:01", game.Execute("wait 158"));
            // Due at 10:00 (made at 06:00, 4 h); at 12:01, 2.02 h late: -200 × 2.02 - 200.
            Assert.EndsWith("waybill created Day 2 06:00, pays -603, grace 0 days", game.Execute("inspect " + car));
        }
    }
}
