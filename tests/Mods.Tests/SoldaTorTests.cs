using System.IO;
using System.Linq;
using Model;
using UnityModManagerNet;
using Xunit;

namespace Mods.Tests
{
    public class SoldaTorTests
    {
        private static string[] DeliveredMarks(Host.Session game, string definition)
        {
            // The wait gives the interchange time to deliver the ordered cars.
            game.Execute("wait 60");
            return TrainController.Shared.Cars.Where(car => car.id.StartsWith("bryson-interchange") && car.DefinitionInfo.Identifier == definition)
                .Select(car => car.Ident.ReportingMark).ToArray();
        }

        private static void OrderBoxcars(Newtonsoft.Json.Linq.JObject world) =>
            world["industries"]![0]!["components"]![0]!["orders"] = new Newtonsoft.Json.Linq.JArray(Enumerable.Repeat("boxcar-40", 30).Append("tank-8k"));

        [Fact]
        public void NewCarsTakeMarksPooledFromEveryModFolder()
        {
            string mods = Start.CopyMods();
            Start.WriteFile(Path.Combine(mods, "SoldaTor", "CustomReportingMarks", "ReportingMarks.json"),
                "[{\"identifier\":\"boxcar-40\",\"reportingMarks\":[\"ACME\"]}]");
            // The Info.json makes MarksPack a mod folder that is searched for marks.
            Start.WriteFile(Path.Combine(mods, "MarksPack", "Info.json"), "{\"Id\":\"MarksPack\"}");
            Start.WriteFile(Path.Combine(mods, "MarksPack", "CustomReportingMarks", "ReportingMarks.json"),
                "[{\"identifier\":\"boxcar-40\",\"reportingMarks\":[\"ZZZ\"]}]");
            using var game = Start.Game(mods, OrderBoxcars);
            Assert.Equal("[Label] Hello World!", game.Execute("settings SoldaTor"));

            // Marks from both folders are pooled for box cars.
            Assert.Equal(new[] { "ACME", "ZZZ" }, DeliveredMarks(game, "boxcar-40").Distinct().OrderBy(m => m));
            // A type with no custom marks keeps the game's mark.
            Assert.Equal(new[] { "SOU" }, DeliveredMarks(game, "tank-8k"));
        }

        [Fact]
        public void MalformedMarksFileFailsTheModAndUndoesItsPatch()
        {
            string mods = Start.CopyMods();
            Start.WriteFile(Path.Combine(mods, "SoldaTor", "CustomReportingMarks", "ReportingMarks.json"), "[{\"identifier\":\"boxcar-40\",");
            using var game = Start.Game(mods, OrderBoxcars);
            // A file that cannot be parsed leaves the mod inactive, and box cars get the game's
            // mark.
            Assert.False(UnityModManager.FindMod("SoldaTor")!.Active);
            Assert.Equal(new[] { "SOU" }, DeliveredMarks(game, "boxcar-40").Distinct());
        }
    }
}
