/*
 * Checks the AbsoluteMadness mod's car routing: each test starts a game, turns mods off with
 * console commands, waits, and reads the waybills of box-3 and box-4 through the
 * SomeKindOfMadnessTests helper. With only AbsoluteMadness on, the cars go to a loader or unloader
 * in the world at low pay; with both mods off they go to the interchanges at the game's own price.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace Mods.Tests
{
    public class AbsoluteMadnessTests
    {
        [Fact]
        public void ReleasedCarsGoToLoadersWithGoodsWaitingAndUnloadersWithRoomAtTheGamesPrice()
        {
            // The Alarka loader's grain storage is full and box-4 takes the sawmill's last lumber, so Alarka is the one
            // loader with goods waiting for a car.
            using var game = Start.Game(changeWorld: world =>
            {
                world["industries"]![3]!["storage"] = new JObject { ["grain"] = 120 };
                world["industries"]![2]!["storage"] = new JObject { ["lumber"] = 40 };
            });
            // SomeKindOfMadness is turned off so that the waybills asserted here come from
            // AbsoluteMadness alone.
            game.Execute("disable SomeKindOfMadness");
            game.Execute("wait 60");
            Assert.Equal("to alarka-loader from alarka-unloader, $25, 1 grace days", SomeKindOfMadnessTests.Waybill(game, "box-3"));
            Assert.Equal("to alarka-unloader from sawmill-loader, $162, 1 grace days", SomeKindOfMadnessTests.Waybill(game, "box-4"));
        }

        [Fact]
        public void DisabledPluginLeavesTheGamesRouting()
        {
            using var game = Start.Game();
            game.Execute("disable SomeKindOfMadness");
            game.Execute("disable AbsoluteMadness");
            game.Execute("wait 60");
            Assert.Equal("to bryson-interchange from alarka-unloader, $328, 2 grace days", SomeKindOfMadnessTests.Waybill(game, "box-3"));
            Assert.StartsWith("to whittier-interchange", SomeKindOfMadnessTests.Waybill(game, "box-4"));
        }
    }
}
