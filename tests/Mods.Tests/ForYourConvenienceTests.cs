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
            using var next = Start.Game(mods);
            string tab = next.Execute("tab ForYourConvenience");
            Assert.Contains("[Toggle] Show Cabeese = True", tab);
            Assert.Contains("[Toggle] Show mph = True", tab);
            Assert.Contains("[Toggle] Show loads = False", tab);
        }
    }
}
