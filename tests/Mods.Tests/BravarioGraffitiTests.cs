/*
 * Tests BravarioGraffitiMod, which adds a Graffiti part kind to car definitions through the
 * MinoLor library, with a chance setting. ModsWithGraffiti copies the mods, gives boxcar-40
 * Graffiti parts through a MinoLor definition file and fixes the chance in Settings.xml. Each test
 * then inspects box-1 or the mod's load state.
 */
using System.IO;
using System.Linq;
using Model;
using UnityModManagerNet;
using Xunit;

namespace Mods.Tests
{
    public class BravarioGraffitiTests
    {
        /// <summary>Mods/ with boxcar-40 given these Graffiti components and the chance saved in the settings.</summary>
        private static string ModsWithGraffiti(int chance, string components)
        {
            string mods = Start.CopyMods();
            Start.WriteFile(Path.Combine(mods, "MinoLor", "MinoLor", "Definitions", "graffiti.json"), "{\"identifier\":\"boxcar-40\",\"bulkAdds\":[" + components + "]}");
            Start.WriteFile(Path.Combine(mods, "BravarioGraffitiMod", "Settings.xml"), $"<Settings><graffitiChance>{chance}</graffitiChance></Settings>");
            return mods;
        }

        [Fact]
        public void LoadRegistersGraffitiAndTheSliderSetsTheChance()
        {
            using var game = Start.Game();
            Assert.Contains("Graffiti", game.Execute("editor boxcar-40"));
            Assert.Equal("[Slider] Chance for Graffiti = 50", game.Execute("settings BravarioGraffitiMod").Split('\n')[0]);
            // The slider clamps 140 to 100, and closing saves that clamped value.
            Assert.StartsWith("[Slider] Chance for Graffiti = 100", game.Execute("set Chance for Graffiti = 140"));
            game.Execute("close");
            Assert.Contains("<graffitiChance>100</graffitiChance>", File.ReadAllText(Path.Combine(UnityModManager.FindMod("BravarioGraffitiMod")!.Path, "Settings.xml")));
        }

        [Fact]
        public void GraffitiDecalAtFullChanceUsesAMaterialOtherThanDebug()
        {
            using var game = Start.Game(ModsWithGraffiti(100, "{\"kind\":\"Graffiti\",\"name\":\"Tag\",\"size\":{\"x\":10,\"y\":2,\"z\":0.1}}"));
            string part = game.Execute("inspect box-1").Split('\n').Single(l => l.StartsWith("part Tag"));
            // At chance 100 the Tag part gets a decal projector of the given size with one of
            // three graffiti materials; the regex accepts any of graffiti-1 to graffiti-3.
            Assert.Matches(@"^part Tag on \[DecalProjector size \(10\.00, 2\.00, 0\.10\) pivot \(0\.00, 0\.00, 0\.00\) draw distance 1000 material graffiti-[123] on\]$", part);
        }

        [Fact]
        public void NoDecalAtZeroChanceAndDebugGivesACubeInstead()
        {
            using var game = Start.Game(ModsWithGraffiti(0, "{\"kind\":\"Graffiti\",\"name\":\"Tag\"},{\"kind\":\"Graffiti\",\"name\":\"Probe\",\"debug\":true}"));
            string inspect = game.Execute("inspect box-1");
            // At chance 0 no part gets a decal; the debug part instead gets a child Cube with its
            // collider off and the debug material.
            Assert.Contains("part Tag on []\npart Probe on []\n  part Cube on [BoxCollider off, MeshRenderer material debug]", inspect);
            var cube = TrainController.Shared.CarForId("box-1")!.GetComponentsInChildren<UnityEngine.Transform>().Single(t => t.name == "Cube");
            Assert.Equal((2f, 1f, 0.05f), (cube.localScale.x, cube.localScale.y, cube.localScale.z));
        }

        [Fact]
        public void WithoutItsBundleOrItsLibraryTheModDoesNotLoad()
        {
            string mods = Start.CopyMods();
            File.Delete(Path.Combine(mods, "BravarioGraffitiMod", "graffitimaterials.assets"));
            using (Start.Game(mods))
            {
                // Without its asset bundle the mod stays listed but is not active.
                Assert.False(UnityModManager.FindMod("BravarioGraffitiMod")!.Active);
            }
            mods = Start.CopyMods();
            Start.WriteFile(Path.Combine(mods, "MinoLor", "Info.json"), "{\"Id\":\"MinoLor\",\"AssemblyName\":\"MinoLor.dll\",\"EntryMethod\":\"MinoLor.LibraryOfStuff.Missing\"}");
            using (Start.Game(mods))
            {
                // Here the check is Loaded, not Active: MinoLor's entry method is missing, so
                // LoadWithRequirements stops at that requirement. Load is never called for the mod
                // needing it, and Loaded stays false.
                Assert.False(UnityModManager.FindMod("BravarioGraffitiMod")!.Loaded);
            }
        }
    }
}
