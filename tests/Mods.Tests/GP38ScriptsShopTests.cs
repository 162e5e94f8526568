/*
 * Tests the Build Shop that the car inspector's Build button opens: painting parts, a parts
 * dropdown, and saving, loading and deleting named presets. Shop edits the start world so the
 * diesel reports model gp38 and carries the horn dropdown and hood and cab paint, while the steam
 * engine (model sd40) and box-1 carry only hood paint. Each test calls OpenShop, drives the game
 * through text commands and reads colours back with Tint. Preset files are checked on disk at the
 * path PresetFile builds.
 */
using System;
using System.IO;
using System.Linq;
using Model;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Mods.Tests
{
    /// <summary>001's Build Shop: paint and presets, reached from the car inspector's Build button.</summary>
    public class GP38ScriptsShopTests
    {
        /// <summary>
        /// Builds the two part entries one paintable piece needs: a renderer on the child whose
        /// material is the child's name plus "Paint", and a colorizer with the given name. For
        /// example, Paint("Hood", "hood") gives material "HoodPaint" and the colorizer "hood",
        /// which the shop shows as the "hood" input and saves as colorizer_hood.
        /// </summary>
        private static object[] Paint(string child, string name) => new object[]
        {
            new { type = "UnityEngine.MeshRenderer", child, sharedMaterial = child + "Paint" },
            new { type = "GP38Scripts.CustomColorizer", child, colorizerName = name }
        };

        /// <summary>
        /// A one-section parts UI for CustomizableGP38Base: the "Horn" dropdown writes key
        /// horntype, with Single as 0 and Double as 1. This is why a preset saved with Double holds
        /// the line horntype=Int:1.
        /// </summary>
        private static readonly object Horn = new
        {
            type = "LocomotivePartsUIBuilder", locomotiveScriptTypeName = "CustomizableGP38Base",
            uiSections = new[] { new { sectionTitle = "Cab", elements = new[] { new { label = "Horn", keyName = "horntype", type = 0, dropdownOptions = new[] { "Single", "Double" }, dropdownValues = new[] { 0, 1 } } } } }
        };

        /// <summary>The diesel (model gp38) with a horn part, hood and cab paint; the coupled steam engine (sd40) and box-1 with hood paint.</summary>
        private static void Shop(JObject world)
        {
            // The steam car's Model dropdown lists sd40 and gp38 because of these two remaps. They
            // also put presets saved on the diesel under the gp38 folder.
            world["definitions"]!["gp7"]!["ModelIdentifier"] = "gp38";
            world["definitions"]!["consolidation"]!["ModelIdentifier"] = "sd40";
            // The base parts shared by all three cars. Appending to this array builds new
            // sequences and leaves the array itself as it is.
            object[] gp38 = { "CustomizableGP38Base", "RollingStock.CarColorController" };
            var cars = world["cars"]!;
            // The diesel alone gets the horn UI, the handler that applies horntype, and both hood
            // and cab paint.
            cars.First(c => (string)c["id"]! == "loco-diesel")["parts"] = JArray.FromObject(gp38.Append(Horn)
                .Append(new { type = "GP38Scripts.KeyValueIntObjectHandler", keyValue = "horntype" }).Concat(Paint("Hood", "hood")).Concat(Paint("Cab", "cab")));
            // Only hood paint here, so copying paint to coupled cars has one part to compare on
            // each car.
            foreach (string id in new[] { "loco-steam", "box-1" })
            {
                cars.First(c => (string)c["id"]! == id)["parts"] = JArray.FromObject(gp38.Concat(Paint("Hood", "hood")));
            }
        }

        /// <summary>
        /// Runs two frames before the inspector opens, then presses Build. The caller owns the
        /// returned session and disposes it.
        /// </summary>
        private static Host.Session OpenShop(string carId)
        {
            var game = Start.Game(changeWorld: Shop);
            game.Execute("frames 2");
            game.Execute($"inspector {carId}");
            game.Execute("click Build");
            return game;
        }

        /// <summary>
        /// Takes the first "part &lt;child&gt; " line of the inspect output and keeps the seven
        /// characters after "tint ", a #RRGGBB string such as "#FF0000". It throws if the part or
        /// the tint is missing.
        /// </summary>
        private static string Tint(Host.Session game, string carId, string child) =>
            game.Execute($"inspect {carId}").Split('\n').First(line => line.StartsWith($"part {child} ")).Split("tint ")[1][..7];

        /// <summary>
        /// Presets sit under LocoPresets/&lt;model&gt;/&lt;name&gt;.preset in the persistent data
        /// folder, so PresetFile("gp38", "Red") ends in LocoPresets/gp38/Red.preset.
        /// </summary>
        private static string PresetFile(string model, string name) =>
            Path.Combine(UnityEngine.Application.persistentDataPath, "LocoPresets", model, name + ".preset");

        [Fact]
        public void PresetsKeepThePartsAndPaintPerModelAndLoadOntoThisOrAnotherModelUntilDeleted()
        {
            using var game = OpenShop("loco-diesel");
            game.Execute("set Horn = Double");
            game.Execute("set hood = #FF0000");
            game.Execute("set Preset Name = Red");
            Assert.Contains("[Button] Load Red\n[Button] Delete Red\n", game.Execute("click Save Preset"));
            var lines = File.ReadAllLines(PresetFile("gp38", "Red"));
            // Subset asks only that these lines appear in the file. The untouched cab keeps the
            // default #808080, and the hood edited after a link change records its sync flag as
            // True.
            Assert.Subset(lines.ToHashSet(), new[] { "_colorScheme=Dictionary:{\"base\":\"#808080\",\"decal\":\"#FFFFFF\"}", "horntype=Int:1", "colorizer_hood=#FF0000", "colorizer_hood_sync=True", "colorizer_cab=#808080" }.ToHashSet());
            game.Execute("set Horn = Single");
            game.Execute("set hood = #FFFF00");
            game.Execute("click Load Red");
            // The load takes effect over frames, so 60 frames run before the dropdown and the tint
            // are read.
            Assert.Contains("[Dropdown] Horn = Double", game.Execute("frames 60") + game.Execute("screen"));
            Assert.Equal("#FF0000", Tint(game, "loco-diesel", "Hood"));

            game.Execute("inspector loco-steam");
            // The car opens on its own model, sd40, and has no presets there.
            Assert.Contains("[Dropdown] Model = sd40 [sd40 | gp38]\n[Label] No presets", game.Execute("click Build"));
            // On gp38 the Red preset can be loaded from another car, but no Delete button is
            // offered there.
            Assert.DoesNotContain("Delete", game.Execute("set Model = gp38"));
            game.Execute("click Load Red");
            game.Execute("frames 60");
            Assert.Equal("#FF0000", Tint(game, "loco-steam", "Hood"));

            game.Execute("inspector loco-diesel");
            game.Execute("click Build");
            // On the diesel the dropdown lists only gp38, and deleting the last preset brings back
            // "No presets" and removes the file.
            Assert.Contains("[Dropdown] Model = gp38 [gp38]\n[Label] No presets", game.Execute("click Delete Red"));
            Assert.False(File.Exists(PresetFile("gp38", "Red")));
        }

        [Fact]
        public void PaintTintsThePartsFollowsTheBaseSyncsLinkedPartsAndCopiesToOwnedCoupledCars()
        {
            using var game = OpenShop("loco-diesel");
            game.Execute("select loco-diesel");
            game.Execute("customize");
            game.Execute("set Base Color = #0000FF");
            // Both parts follow the base colour set through the customize panel, so both turn
            // blue.
            Assert.Equal("#0000FF #0000FF", Tint(game, "loco-diesel", "Hood") + " " + Tint(game, "loco-diesel", "Cab"));
            game.Execute("inspector loco-diesel");
            game.Execute("click Build");
            game.Execute("set hood = #FF0000");
            game.Execute("set cab = #00FF00");
            // Clicking cab Linked turns the link off for cab only; hood stays linked.
            Assert.Contains("[Toggle] hood Linked = True\n[Input] cab = #00FF00\n[Toggle] cab Linked = False", game.Execute("click cab Linked"));
            game.Execute("click Sync Linked to Base Color");
            game.Execute("frames 30");
            // The sync moves only the linked hood back to the blue base colour; the unlinked cab
            // keeps its green.
            Assert.Equal("#0000FF #00FF00", Tint(game, "loco-diesel", "Hood") + " " + Tint(game, "loco-diesel", "Cab"));

            // box-1 no longer belongs to the player, so the copy reaches the steam engine but
            // leaves box-1 at the default #808080.
            TrainController.Shared.CarForId("box-1")!.IsOwnedByPlayer = false;
            game.Execute("set hood = #FF0000");
            game.Execute("click Copy Paint to Coupled");
            game.Execute("frames 20");
            Assert.Equal("#FF0000 #808080", Tint(game, "loco-steam", "Hood") + " " + Tint(game, "box-1", "Hood"));
        }

        [Fact]
        public void ALinkedPartStaysLinkedAndAPresetLoadedAfterASyncKeepsThePresetsColour()
        {
            using var game = OpenShop("loco-diesel");
            game.Execute("click hood Linked");
            // After two clicks the hood toggle reads True again.
            Assert.Contains("[Toggle] hood Linked = True", game.Execute("click hood Linked"));
            game.Execute("set hood = #FF0000");
            game.Execute("set Preset Name = Red");
            game.Execute("click Save Preset");
            game.Execute("click Sync All to Base Color");
            game.Execute("frames 30");
            game.Execute("click Load Red");
            game.Execute("frames 60");
            // The sync came after the save, and loading Red still gives the hood the preset's red,
            // not the base colour.
            Assert.Equal("#FF0000", Tint(game, "loco-diesel", "Hood"));
            // Unlinked and linked again, the part takes the base colour and follows it.
            game.Execute("click hood Linked");
            game.Execute("click hood Linked");
            // #808080 is the base colour these cars start with, so the relinked hood takes it.
            Assert.Equal("#808080", Tint(game, "loco-diesel", "Hood"));
            game.Execute("select loco-diesel");
            game.Execute("customize");
            game.Execute("set Base Color = #0000FF");
            // Changing the base colour now moves the relinked hood with it.
            Assert.Equal("#0000FF", Tint(game, "loco-diesel", "Hood"));
        }
    }
}
