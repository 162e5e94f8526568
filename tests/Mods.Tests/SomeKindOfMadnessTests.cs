using System;
using System.Linq;
using GalaSoft.MvvmLight.Messaging;
using Host;
using Model;
using Model.Ops;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Mods.Tests
{
    public class SomeKindOfMadnessTests
    {
        // At 06:00 the sawmill fills box-4 with lumber and the Alarka unloader empties box-3; each is released.
        // Both trips run 5175 m = 3.2 miles: the game's price for a 22-ton box car is 20 + 2 × 22 × 3.2 = 162.
        private static Session Routed(Action<JObject>? world, params string[] lines) => Routed(world, null, lines);

        private static Session Routed(Action<JObject>? world, Action<Host.ModLoadContext>? beforeMap, params string[] lines)
        {
            var game = Start.Game(changeWorld: world, beforeMap: beforeMap);
            // AbsoluteMadness is switched off so that it does not touch these waybills.
            game.Execute("disable AbsoluteMadness");
            game.Execute("tab SomeKindOfMadness");
            foreach (string line in lines)
            {
                game.Execute(line);
            }
            // Closing the tab applies the settings. The wait then lets the releases described
            // above be routed.
            game.Execute("close");
            game.Execute("wait 60");
            return game;
        }

        internal static string Waybill(Session game, string car) =>
            game.Execute("waybills").Split('\n').Single(line => line.StartsWith(car + " ")).Split(", waybill ")[1];

        private static void Storage(JObject world, int industry, string load, int quantity) =>
            world["industries"]![industry]!["storage"] = new JObject { [load] = quantity };

        [Fact]
        public void HostChangesSettingsThatCloseSavesAndTheNextStartLoads()
        {
            string mods = Start.CopyMods();
            using (var game = Start.Game(mods))
            {
                string tab = game.Execute("tab SomeKindOfMadness");
                Assert.Contains("[Slider] Intra Chance = 25%", tab);
                Assert.Contains("[Toggle] Directionless = False", tab);
                game.Execute("set Fill Factor = 2.5");
                game.Execute("click Directionless");
                game.Execute("close");
            }
            using (var game = Start.Game(mods))
            {
                string tab = game.Execute("tab SomeKindOfMadness");
                // The saved 2.5 is shown as 250%.
                Assert.Contains("[Slider] Fill Factor = 250%", tab);
                Assert.Contains("[Toggle] Directionless = True", tab);
                game.Execute("close");
                game.Execute("join");
                // After joining as a client, the tab shows only a note and no controls.
                Assert.Equal("[Label] Settings are only available for the host.", game.Execute("tab SomeKindOfMadness"));
            }
        }

        [Fact]
        public void ReleasedCarsGoToOnMapIndustriesWithRoomAtTheMultipliedPrice()
        {
            using var game = Routed(null, "set Intra Chance = 1", "set Payment Multiplier = 2");
            // The Alarka loader orders empties too but stands 150 m away: a short trip.
            Assert.Equal("to sawmill-loader from alarka-unloader, $324, 1 grace days", Waybill(game, "box-3"));
            // The game's price of 162 doubled by the multiplier gives $324.
            Assert.Equal("to alarka-unloader from sawmill-loader, $324, 1 grace days", Waybill(game, "box-4"));
        }

        [Fact]
        public void ListenerAddsATargetWhenTheChanceRoutesNothing()
        {
            var recipient = new object();
            // Registered once the game has started (each start clears the messenger), before the map loads.
            void Listen(Host.ModLoadContext _) => Messenger.Default.Register<object>(recipient, true, message =>
            {
                if (message.GetType().Name == "EmptyCarWillBeRouted")
                {
                    var loader = OpsController.Shared.AllIndustries.SelectMany(i => i.Components).Single(c => c.subIdentifier == "alarka-loader");
                    // The price of 500 and the 3 grace days passed here show up in the waybill.
                    var target = Activator.CreateInstance(message.GetType().Assembly.GetType("SomeKindOfMadness.TargetIndustry")!, loader, 1f, 500f, 3);
                    message.GetType().GetMethod("AddTarget")!.Invoke(message, new[] { target });
                }
            });
            try
            {
                using var game = Routed(null, Listen, "set Intra Chance = 0");
                Assert.Equal("to alarka-loader from alarka-unloader, $500, 3 grace days", Waybill(game, "box-3"));
                // No listener for loaded cars: the game's own order, back to the interchange the car came from.
                Assert.Equal("to whittier-interchange from sawmill-loader, $28, 1 grace days", Waybill(game, "box-4"));
            }
            finally
            {
                // The listener is removed so it cannot route cars in later tests.
                Messenger.Default.Unregister(recipient);
            }
        }

        [Fact]
        public void IndustriesWithoutRoomAndShortTripsAreSkipped()
        {
            // The sawmill keeps 200 of its 200 after filling box-4; the Alarka unloader holds 160 of 160.
            Action<JObject> full = world =>
            {
                Storage(world, 2, "lumber", 240);
                Storage(world, 3, "lumber", 160);
            };
            using (var game = Routed(full, "set Intra Chance = 1"))
            {
                // With no room on the map the car goes to an interchange at the game's price.
                Assert.Equal("to bryson-interchange from alarka-unloader, $328, 2 grace days", Waybill(game, "box-3"));
                Assert.StartsWith("to whittier-interchange", Waybill(game, "box-4"));
            }
            using (var game = Routed(full, "set Intra Chance = 1", "click Allow Short Trips"))
            {
                // Allowing short trips lets the loader 150 m away take the car.
                Assert.Equal("to alarka-loader from alarka-unloader, $25, 1 grace days", Waybill(game, "box-3"));
            }
        }

        [Fact]
        public void DirectionlessReturnsAndUnblockedInterchangesDeliverInOrder()
        {
            // Twenty orders alternate between box cars and tank cars.
            string[] orders = Enumerable.Repeat(new[] { "boxcar-40", "tank-8k" }, 10).SelectMany(pair => pair).ToArray();
            var game = Start.Game(changeWorld: world => world["industries"]![0]!["components"]![0]!["orders"] = new JArray(orders));
            using (game)
            {
                game.Execute("disable AbsoluteMadness");
                game.Execute("window company");
                Assert.Contains("[Toggle] Blocking = True", game.Execute("click Blocking"));
                game.Execute("tab SomeKindOfMadness");
                game.Execute("set Intra Chance = 0");
                game.Execute("click Directionless");
                game.Execute("click unBlock Origin");
                game.Execute("close");
                // Unblocking the origin locks the Blocking control in the company window.
                Assert.Equal("[Label] Blocking = <sprite name=\"Locked\"> <smallcaps>You're not in Minecraft anymore.", game.Execute("window company"));
                game.Execute("wait 60");
                // box-3 came from Bryson; with no origin the nearest interchange takes it.
                Assert.StartsWith("to whittier-interchange from alarka-unloader", Waybill(game, "box-3"));
                // Cars still arrive in the order they were placed, in spite of blocking.
                Assert.Equal(orders, TrainController.Shared.Cars.Where(car => car.id.StartsWith("bryson-interchange")).Select(car => car.DefinitionInfo.Identifier));
            }
        }

        [Fact]
        public void DisabledPluginLeavesRoutingAndBlockingToTheGame()
        {
            // The mod is disabled after its settings are made, so none of them apply.
            using var game = Routed(null, "set Intra Chance = 1", "click Directionless", "click unBlock Origin", "disable SomeKindOfMadness");
            Assert.StartsWith("to bryson-interchange", Waybill(game, "box-3"));
            Assert.StartsWith("to whittier-interchange", Waybill(game, "box-4"));
            // The game's own blocking default returns.
            Assert.Equal("[Toggle] Blocking = False", game.Execute("window company"));
        }
    }
}
