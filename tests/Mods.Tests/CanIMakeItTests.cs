/*
 * Runs the /canimakeit chat command on a selected car and checks the verdict, weight, tractive
 * effort and grade. It also checks an optional locomotive to leave out, a published steam effort
 * taking precedence over the computed one, and the command's refusals.
 */
using Xunit;

namespace Mods.Tests
{
    public class CanIMakeItTests
    {
        [Fact]
        public void SelectedConsistGetsVerdictAndIgnoredLocomotiveDropsOut()
        {
            using var game = Start.Game();
            game.Execute("select box-1");
            // 300 tons; gp7 62000 lb and the computed consolidation 0.85*200*22^2*30/55.118 = 44784 lb, over 20*grade+9.
            Assert.Equal("Good to Go!\nWeight: 300 tons\nTractive Effort: 2180 tons\nGrade: 2%\nPower Used: 13.77%\nExcess Weight: 1880 tons",
                game.Execute("/canimakeit 2"));
            // Leaving out BRYS12 drops the effort from 2180 to 1266 tons. Excess Weight is the
            // effort minus the 300 tons: 1266 - 300 = 966.
            Assert.Equal("Good to Go!\nWeight: 300 tons\nTractive Effort: 1266 tons\nGrade: 2%\nPower Used: 23.71%\nExcess Weight: 966 tons",
                game.Execute("/canimakeit 2 BRYS12"));
            Assert.StartsWith("Helpers Needed!\nWeight: 300 tons\nTractive Effort: 262 tons\nGrade: 20%", game.Execute("/canimakeit 20"));
        }

        [Fact]
        public void PublishedSteamEffortWinsOverTheComputedOne()
        {
            using var game = Start.Game(changeWorld: world => world["definitions"]!["consolidation"]!["PublishedTractiveEffort"] = 45000);
            game.Execute("select loco-steam");
            Assert.Contains("Tractive Effort: 11889 tons", game.Execute("/canimakeit"));
        }

        [Fact]
        public void NoSelectionAndBadGradesAreRefused()
        {
            using var game = Start.Game();
            Assert.Equal("No selected car.", game.Execute("/canimakeit"));
            game.Execute("select hopper-1");
            // A grade that does not parse, or is not above zero, is refused with the text echoed
            // back.
            Assert.Equal("abc is not a valid number greater than 0.", game.Execute("/canimakeit abc"));
            Assert.Equal("-1 is not a valid number greater than 0.", game.Execute("/canimakeit -1"));
        }
    }
}
