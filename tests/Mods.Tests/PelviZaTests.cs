using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Game.Messages;
using Game.State;
using KeyValue.Runtime;
using Model;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityModManagerNet;
using Xunit;

namespace Mods.Tests
{
    public class PelviZaTests
    {
        /// <summary>
        /// Storage keys the mod reads and writes. The market's item list lives under the first key,
        /// and purchase requests pass through the second.
        /// </summary>
        private const string Items = "legosusedmarketitems", ToPurchase = "legosusedmarkettopurchase";

        private static KeyValueObject Store => StateManager.Shared.Storage.KeyValueObject;

        private static Value Item(float condition) =>
            Value.Dictionary(new Dictionary<string, Value> { ["condition"] = condition, ["miles"] = 10000, ["identifier"] = "mogul" });

        /// <summary>A start whose saved market, rolled at day 1 00:00, offers one mogul at 10000 miles; its price at 0.6
        /// is 30000 less 10% (3000), wear 0.4 × 45% (5400) and mileage 25% × 90% (6750) = 14850.</summary>
        private static Host.Session Market(float condition = 0.6f, Action<JObject>? world = null)
        {
            var game = Start.Game(changeWorld: world);
            Store[Items] = Value.Array(new[] { Item(condition) });
            // Marks the saved list as rolled at day 1 00:00. Opening the market then keeps it
            // until twelve game hours have passed, rather than rolling a new one.
            Store["legosusedmarketlastupdate"] = 0f;
            return game;
        }

        /// <summary>Opens the market and shows the mogul's detail.</summary>
        private static string ShowMogul(Host.Session game)
        {
            game.Execute("press u");
            return game.Execute("click Mogul 2-6-0");
        }

        /// <summary>What the console prints (broadcasts among it) while the action runs.</summary>
        private static string Printed(Action action)
        {
            // Printed lines are read from a fresh writer. The old one is put back in finally, so a
            // throwing action still leaves later output going to the console.
            var old = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(old);
            }
            return writer.ToString();
        }

        /// <summary>
        /// Purchased cars are the ones whose "owned" key is set; the placement writes it on every
        /// car it creates.
        /// </summary>
        private static List<Car> Bought() => TrainController.Shared.Cars.Where(c => c.KeyValueObject["owned"].BoolValue).ToList();

        [Fact]
        public void SettingsShowTheTenCountsAndAreSaved()
        {
            using var game = Start.Game();
            string[] screen = game.Execute("settings PelviZa").Split('\n');
            // One label and the ten count fields make eleven lines. The cabeese maximum is the
            // last field.
            Assert.Equal((11, "[Label] Hello World!", "[Field] Minimum number of steam locos for sale = 15", "[Field] Maximum number of cabeese for sale = 3"),
                (screen.Length, screen[0], screen[1], screen[^1]));
            game.Execute("set Maximum number of cabeese for sale = 5");
            game.Execute("close");
            // Closing saves the settings into the mod folder, where the cabeese maximum is stored
            // as maxOfMisc.
            Assert.Contains("<maxOfMisc>5</maxOfMisc>", File.ReadAllText(Path.Combine(UnityModManager.FindMod("PelviZa")!.Path, "Settings.xml")));
            // An empty screen means the close dismissed the settings window.
            Assert.Equal("", game.Execute("screen"));
        }

        [Fact]
        public void UTogglesTheMarketOutsideTextFieldsAndTheDetailPricesTheItem()
        {
            using var game = Market();
            // While a text input such as chat has focus, U is typed into it and does not toggle
            // the market.
            var chat = new GameObject("Chat");
            chat.AddComponent<TMPro.TMP_InputField>();
            EventSystem.current.currentSelectedGameObject = chat;
            Assert.Equal("", game.Execute("press u"));
            EventSystem.current.currentSelectedGameObject = null;

            Assert.Equal("[Window] Crazy Grandpa Sam's Used Equipment Emporium\n[Group] Used Steam Locomotives\n[Item] Mogul 2-6-0", game.Execute("press u"));
            // The first three lines are skipped and the detail rows are compared. The price is
            // 14850, as worked out on Market.
            Assert.Equal("[Selectable] Car Type = Mogul 2-6-0\n[Selectable] Car Road Number = 20\n[Selectable] Condition = 60.00%\n" +
                "[Selectable] Miles = 10000.00Mi\n[Selectable] Price = $14,850\n[Selectable] Description = 'LIGHT FREIGHT ENGINE'\n" +
                "[Selectable] Amenities\n[Selectable] Color\n[Button] Purchase", string.Join("\n", game.Execute("click Mogul 2-6-0").Split('\n')[3..]));
            // A third press closes the window again.
            Assert.Equal("", game.Execute("press u"));

            // A saved item without its miles is not offered.
            Store[Items] = Value.Array(new[] { Item(0.6f), Value.Dictionary(new Dictionary<string, Value> { ["condition"] = 0.5f, ["identifier"] = "gp7" }) });
            // The entry without miles is dropped. The mogul is still selected from the earlier
            // click.
            Assert.Equal(new[] { "[Group] Used Steam Locomotives", "[Item] Mogul 2-6-0 = selected" },
                game.Execute("press u").Split('\n').Where(line => line.StartsWith("[Group]") || line.StartsWith("[Item]")));
        }

        [Fact]
        public void TheMarketIsRolledAgainEveryTwelveGameHoursFromEachKind()
        {
            using var game = Market();
            game.Execute("wait 390");
            game.Execute("press u");
            // The roll stamps the last update as half a day, which is twelve game hours after the
            // start.
            Assert.Equal(0.5f, (float)Store["legosusedmarketlastupdate"]);
            var kinds = Store[Items].ArrayValue.GroupBy(item => (string)item["identifier"]).ToDictionary(g => g.Key, g => g.Count());
            Assert.InRange(kinds["mogul"], 15, 25);
            Assert.InRange(kinds["gp7"], 3, 8);
            Assert.InRange(kinds["coach"], 5, 15);
            // Tank and hopper cars are counted together against one range.
            Assert.InRange(kinds["tank-8k"] + kinds["hopper-50"], 10, 20);
            Assert.InRange(kinds["caboose"], 1, 3);
        }

        [Fact]
        public void PurchaseRequestsThroughTheGameKeysAndTheHostPlacesTheEngineAndTender()
        {
            using var game = Market();
            ShowMogul(game);
            var requests = new List<Value>();
            // Every value written to the request key is recorded.
            using var observer = Store.Observe(ToPurchase, requests.Add, false);
            Assert.Contains("[INF] Sam has purchased a \"new\" Mogul 2-6-0 for $14,850", Printed(() => game.Execute("click Purchase")));

            // The request carries the local player's name, an eight-character id and the listed
            // item unchanged.
            Assert.Equal(("Sam", 8, Item(0.6f)), ((string)requests[0]["purchaser"], ((string)requests[0]["id"]).Length, requests[0]["item"]));
            // The host clears the request, removes the item, and charges 50000 − 14850, leaving
            // 35150.
            Assert.Equal((true, 0, 50000 - 14850), (Store[ToPurchase].IsNull, Store[Items].ArrayValue.Count, StateManager.Shared.Balance));
            var bought = Bought();
            // Numbered by the placement: the lowest free number of the mark from the definition's base one (BRYS 20 is taken), else from 100.
            Assert.Equal(new[] { "mogul BRYS 21", "mogul-tender BRYS 100" }, bought[0].EnumerateCoupled().Select(c => $"{c.DefinitionInfo.Identifier} {c.DisplayName}"));
            // The tender carries the owned flag along with the item's condition and miles.
            Assert.Contains("key owned = True\nkey condition = 0.6\nkey miles = 10000", game.Execute($"inspect {bought[1].id}"));
        }

        [Fact]
        public void BoughtCarTakesItsConditionAtOnceItsOdometerTwoSecondsLaterAndNeedsNoMinimalRepair()
        {
            using var game = Market(0.3f, world => world["player"]!["access"] = "Player");
            ShowMogul(game);
            game.Execute("click Purchase");
            string engine = Bought()[0].id;
            Assert.Equal($"{engine}: condition 30.00 %, 0 km since overhaul, repairs restore up to 100.00 %; no minimal repair needed before an overhaul (target 0 %)",
                game.Execute($"repair {engine}"));
            // After the two seconds the odometer is set to 10000 mi × 1.609344 = 16093.4 km, which
            // lowers the repair ceiling to 75%.
            game.Execute("frames 61");
            Assert.StartsWith($"{engine}: condition 30.00 %, 16093.4 km since overhaul, repairs restore up to 75.00 %", game.Execute($"repair {engine}"));

            // A change to a key the mod does not handle is not kept in the store.
            StateManager.ApplyLocal(new PropertyChange("_game", "otherkey", new IntPropertyValue(1)));
            Assert.True(Store["otherkey"].IsNull);
        }

        [Fact]
        public void FundsTooLowHideThePurchaseAndAreRefusedOnAStaleClickAndAtTheHost()
        {
            using var game = Market();
            ShowMogul(game);
            // The button is held from a drawing made while funds sufficed, so it can be clicked
            // after the balance drops.
            var purchase = DrawnControls.Screen.Single(c => c.Text == "Purchase");
            StateManager.Shared.Balance = 10000;
            Assert.Contains("Funds too low to purchase", Printed(() => purchase.Input!(null)));
            // The redrawn detail flags the price and shows a label in place of the button.
            Assert.EndsWith("[Selectable] Price = $14,850 (Warning)\n[Selectable] Description = 'LIGHT FREIGHT ENGINE'\n[Selectable] Amenities\n" +
                "[Selectable] Color\n[Label] Funds too low to purchase", game.Execute("click Mogul 2-6-0"));

            // The request is written straight to the key, as another client would write it. The
            // host checks funds again.
            var request = new Dictionary<string, Value> { ["item"] = Item(0.6f), ["purchaser"] = "Ann", ["id"] = "ABCD1234" };
            Assert.Contains("Funds too low to purchase", Printed(() => Store[ToPurchase] = Value.Dictionary(request)));
            // The request is cleared, but the item, the balance and the car list stay as they
            // were.
            Assert.Equal((true, 1, 10000, 0), (Store[ToPurchase].IsNull, Store[Items].ArrayValue.Count, StateManager.Shared.Balance, Bought().Count));
        }

        [Fact]
        public void AStaleClickOnAnItemNoLongerListedIsRefused()
        {
            using var game = Market();
            ShowMogul(game);
            var purchase = DrawnControls.Screen.Single(c => c.Text == "Purchase");
            // Clicking the item again redraws the detail. The held button still belongs to the
            // earlier drawing and is refused, even though a mogul is still listed.
            game.Execute("click Mogul 2-6-0");
            Assert.Contains("This item is no longer for sale", Printed(() => purchase.Input!(null)));
            Assert.Equal((1, 50000, 0), (Store[Items].ArrayValue.Count, StateManager.Shared.Balance, Bought().Count));
        }
    }
}
