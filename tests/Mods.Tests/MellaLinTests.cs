/*
 * Drives a game session through console-style commands to check a passenger mod: settings persist
 * across restarts, passengers board with their baggage, riders are paid per mile at their stop,
 * car and train fare bonuses apply, riders expire, and groups whose baggage does not fit are left
 * waiting. Each test builds a world with `Start.Game`, optionally editing its JSON through
 * `changeWorld` before load. Test outcomes are read back as text from `inspect` and `stops` output
 * through the `Line` and `Stop` helpers.
 */
using System;
using System.Linq;
using Model.Ops;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Mods.Tests
{
    public class MellaLinTests
    {
        /// <summary>
        /// Returns the car whose `id` matches; `Single` throws if no car or more than one car has
        /// that id, so a typo in a test fails loudly.
        /// </summary>
        private static JObject Car(JObject world, string id) => (JObject)world["cars"]!.Single(c => (string)c["id"]! == id);

        /// <summary>
        /// The first argument is a comma-separated destination list for the car; each later
        /// argument is "origin destination count", e.g. "bryson whittier 3" makes a group of 3
        /// riding from bryson to whittier. Any passengers already on the car are replaced, and
        /// every group is stamped as boarded one hour ago; a count that is not an integer makes
        /// `int.Parse` throw.
        /// </summary>
        private static void Riders(JObject world, string car, params string[] destinationsThenGroups)
        {
            var groups = destinationsThenGroups.Skip(1).Select(g => g.Split(' '))
                .Select(g => new JObject { ["origin"] = g[0], ["destination"] = g[1], ["count"] = int.Parse(g[2]), ["hoursAgo"] = 1 });
            Car(world, car)["passengers"] = new JObject { ["destinations"] = new JArray(destinationsThenGroups[0].Split(',')), ["groups"] = new JArray(groups) };
        }

        /// <summary>
        /// The name and JSON fragment are spliced into the object text unescaped, so `json` must be
        /// valid comma-separated properties without outer braces.
        /// </summary>
        private static JObject Bonus(string name, string json) => JObject.Parse($"{{\"kind\":\"CustomBonus\",\"name\":\"{name}\",{json}}}");

        /// <summary>The passenger train stands at Whittier with a lounge (a Train bonus for 3+ cars) and a sleeper; the coach has a Car bonus 5-22 h.</summary>
        private static void TrainAtWhittier(JObject world, double hour)
        {
            world["time"]!["hour"] = hour;
            var definitions = world["definitions"]!;
            definitions["coach"]!["components"] = new JArray(Bonus("Day", "\"bonusAmount\":1.2,\"startHour\":5,\"endHour\":22,\"bonusType\":\"Car\""));
            definitions["lounge"] = JObject.Parse("{\"kind\":\"Car\",\"CarType\":\"PL\",\"Length\":25,\"Seats\":30}");
            definitions["lounge"]!["components"] = new JArray(Bonus("Lounge", "\"bonusAmount\":1.1,\"minNumOfCars\":3,\"carType\":\"Lounge\""));
            definitions["sleeper"] = JObject.Parse("{\"kind\":\"Car\",\"CarType\":\"PS\",\"Length\":25,\"Seats\":20}");
            definitions["sleeper"]!["components"] = new JArray(Bonus("Berth", "\"bonusType\":\"Car\",\"carType\":\"Sleeper\""));
            ((JArray)world["cars"]!).Add(JObject.Parse("{\"id\":\"lounge-1\",\"definition\":\"lounge\",\"mark\":\"BRYS\",\"number\":\"1101\"}"));
            ((JArray)world["cars"]!).Add(JObject.Parse("{\"id\":\"sleeper-1\",\"definition\":\"sleeper\",\"mark\":\"BRYS\",\"number\":\"1201\"}"));
            // Replaces the third consist with a five-car train; the five cars matter because the
            // lounge bonus needs at least 3, and a later test raises that limit to 6 to disable
            // it.
            world["consists"]![2] = new JArray("pax-loco", "coach-1", "lounge-1", "bag-1", "sleeper-1");
            Car(world, "pax-loco")["location"] = "pax|555|A";
            // One rider per car, so each car contributes exactly one fare and the bonus tests can
            // sum them car by car.
            Riders(world, "coach-1", "whittier", "bryson whittier 1");
            Riders(world, "lounge-1", "whittier", "bryson whittier 1");
            Riders(world, "sleeper-1", "whittier", "bryson whittier 1");
        }

        /// <summary>
        /// Runs the command and returns its first output line beginning with `start`; `First`
        /// throws if none does.
        /// </summary>
        private static string Line(Host.Session game, string line, string start) => game.Execute(line).Split('\n').First(l => l.StartsWith(start));

        /// <summary>The stop's line of `stops` and the lines of who waits there.</summary>
        private static string Stop(Host.Session game, string name)
        {
            // Matching on the name plus " (" keeps a stop from matching another stop whose name
            // merely starts the same way; if no stop matches, the result is an empty string.
            var lines = game.Execute("stops").Split('\n').SkipWhile(l => !l.StartsWith(name + " ("));
            // Only the stop's own header line is kept, plus the two-space-indented lines under it,
            // which are its waiting groups; the next stop's unindented header ends the block.
            return string.Join("\n", lines.Take(1).Concat(lines.Skip(1).TakeWhile(l => l.StartsWith("  "))));
        }

        [Fact]
        public void BaggageSettingAndTiersAreSavedAndComeBackUnchanged()
        {
            // Both sessions share one mods copy, so values the first session saves are what the
            // second one loads.
            string mods = Start.CopyMods();
            using (var game = Start.Game(mods))
            {
                game.Execute("settings MellaLin");
                game.Execute("set Pounds #6 = 40");
                game.Execute("set Enable Baggage = false");
                game.Execute("close");
            }
            using (var game = Start.Game(mods))
            {
                string screen = game.Execute("settings MellaLin");
                // Enable Baggage shows Off, and the first fields keep their values, so saving and
                // reloading must preserve both the toggle and the tier order.
                Assert.StartsWith("[Toggle] Enable Baggage = Off\n[Label] Baggage Values\n[Field] Miles = 0", screen);
                Assert.Contains("[Field] Miles #6 = 10\n[Field] Pounds #6 = 40\n", screen);
                Assert.EndsWith("[Field] Miles #10 = 45\n[Field] Pounds #10 = 125", screen);
            }
        }

        [Fact]
        public void WaitingPassengersBoardAndTheirBaggageRidesInTheTrain()
        {
            using var game = Start.Game();
            game.Execute("wait 1");
            // 10 for Whittier (12 mi: 35 lb each) and 4 for Andrews (26 mi: 70 lb each).
            Assert.Equal("passengers 14/60 to [whittier, andrews]", Line(game, "inspect coach-1", "passengers"));
            // 10 × 35 lb + 4 × 70 lb = 630 lb, all of which ends up in the baggage car.
            Assert.Equal("slot 0 bravario-baggage: 630/2000", Line(game, "inspect bag-1", "slot"));
            Assert.Equal("Bryson (bryson), mile 0, fares 0, cars [coach-1]", Stop(game, "Bryson"));
        }

        [Fact]
        public void PassengersRideTheMovedTrainFromTheirStopToTheirDestinationAndPay()
        {
            using var game = Start.Game();
            game.Execute("wait 1");
            game.Execute("move pax-loco 20 41");
            game.Execute("wait 1");
            // Six of Bryson's ten for Whittier (12 mi) are off in a minute, one every 10 s.
            Assert.StartsWith("Whittier (whittier), mile 12, fares 72, cars [coach-1]", Stop(game, "Whittier"));
        }

        [Fact]
        public void RidersArePaidAtTheirStopWithBaggageOffAndOthersGoBackToWaiting()
        {
            using var game = Start.Game(changeWorld: world =>
            {
                Car(world, "pax-loco")["location"] = "pax|555|A";
                Riders(world, "coach-1", "whittier", "bryson whittier 3", "bryson andrews 2");
                // 3 × 35 + 2 × 70 = 245 lb; the car must be emptied both by the riders getting off
                // and by the Andrews pair leaving it.
                Car(world, "bag-1")["loads"] = new JArray(3 * 35 + 2 * 70);
            });
            game.Execute("wait 1");
            // Only the three Whittier riders pay: 3 × 12 = 36. The two bound for Andrews go back
            // to waiting at Whittier because the car's only destination is whittier.
            Assert.Equal("Whittier (whittier), mile 12, fares 36, cars [coach-1]\n  waiting 6 whittier>bryson since Day 1 05:30\n  waiting 2 bryson>andrews since Day 1 04:30",
                Stop(game, "Whittier"));
            Assert.Equal("passengers 0/60 to [whittier]", Line(game, "inspect coach-1", "passengers"));
            Assert.Equal("slot 0 bravario-baggage: 0/2000", Line(game, "inspect bag-1", "slot"));
        }

        [Fact]
        public void CarAndTrainBonusesRaiseTheFareOnceEach()
        {
            using var game = Start.Game(changeWorld: world => TrainAtWhittier(world, 6));
            game.Execute("wait 1");
            // 12 miles: coach ×(1 + 0.2 + 0.1), lounge and sleeper ×(1 + 0.1).
            Assert.StartsWith("Whittier (whittier), mile 12, fares 42,", Stop(game, "Whittier"));
        }

        [Fact]
        public void BonusesOutsideTheirHoursOrSizeLimitsAddNothing()
        {
            using var game = Start.Game(changeWorld: world =>
            {
                // Hour 22.5 lies past the Day bonus's 5–22 window, and the next line requires 6
                // cars from a five-car train, so every fare stays at the plain 12 × 3 = 36.
                TrainAtWhittier(world, 22.5);
                world["definitions"]!["lounge"]!["components"]![0]!["minNumOfCars"] = 6;
            });
            game.Execute("wait 1");
            Assert.StartsWith("Whittier (whittier), mile 12, fares 36,", Stop(game, "Whittier"));
        }

        [Fact]
        public void WaitingAndRidersExpireAfterFourHoursFiveWithALoungeTwelveInASleeperAndTheirBaggageIsUnloaded()
        {
            using var game = Start.Game(changeWorld: world =>
            {
                TrainAtWhittier(world, 6);
                world["time"]!["multiplier"] = 600;
                // Moves the locomotive away from the spot `TrainAtWhittier` placed it at, so the
                // riders stay aboard until they expire.
                Car(world, "pax-loco")["location"] = "pax|350|A";
                Riders(world, "coach-1", "whittier", "bryson whittier 2");
                Car(world, "bag-1")["loads"] = new JArray(2 * 35);
                ((JArray)world["cars"]!).Add(JObject.Parse("{\"id\":\"coach-2\",\"definition\":\"coach\",\"mark\":\"BRYS\",\"number\":\"1002\",\"location\":\"pax|980|A\"}"));
                Riders(world, "coach-2", "whittier", "andrews whittier 3");
            });
            // Riders were stamped one hour ago, which leaves coach-2 (outside the lounge train) 3
            // hours, coach-1 4 of its 5, and the sleeper 11 of its 12. Each wait is chosen to fall
            // on either side of one of these remaining spans.
            game.Execute("wait 200");
            Assert.Equal("passengers 0/60 to [whittier]", Line(game, "inspect coach-2", "passengers"));
            Assert.Equal("passengers 2/60 to [whittier]", Line(game, "inspect coach-1", "passengers"));
            game.Execute("wait 60");
            Assert.Equal("passengers 0/60 to [whittier]", Line(game, "inspect coach-1", "passengers"));
            Assert.Equal("slot 0 bravario-baggage: 0/2000", Line(game, "inspect bag-1", "slot"));
            // Riders who expire are dropped rather than sent back to waiting at any stop.
            Assert.DoesNotContain("waiting", game.Execute("stops"));
            game.Execute("wait 390");
            Assert.Equal("passengers 1/20 to [whittier]", Line(game, "inspect sleeper-1", "passengers"));
            game.Execute("wait 20");
            Assert.Equal("passengers 0/20 to [whittier]", Line(game, "inspect sleeper-1", "passengers"));
        }

        [Fact]
        public void GroupWhoseBaggageDoesNotFitStaysWaitingWhileASmallerOneBoards()
        {
            using var game = Start.Game(changeWorld: world =>
            {
                // Room: 100 lb in the coach and 200 in the baggage car; Whittier's 10 bring 350, Andrews' 4 bring 280.
                world["definitions"]!["coach"]!["LoadSlots"] = JArray.Parse("[{\"RequiredLoadIdentifier\":\"bravario-baggage\",\"MaximumCapacity\":100}]");
                world["definitions"]!["baggage-car"]!["LoadSlots"]![0]!["MaximumCapacity"] = 200;
            });
            game.Execute("wait 1");
            Assert.Equal("passengers 4/60 to [whittier, andrews]", Line(game, "inspect coach-1", "passengers"));
            Assert.Equal("Bryson (bryson), mile 0, fares 0, cars [coach-1]\n  waiting 10 bryson>whittier since Day 1 04:30", Stop(game, "Bryson"));
            Assert.Equal("slot 0 bravario-baggage: 180/200", Line(game, "inspect bag-1", "slot"));
        }
    }
}
