/*
 * Loads the MinoLor mod with definition edit files and checks the results. It covers in-place
 * edits, clones of edited and unedited definitions, locomotive kind conversion, attribute
 * multipliers, toggleable component groups, and windows opened by a key binding. `ModsWithEdits`
 * writes JSON files into a fresh mods copy before `Start.Game` loads it. Assertions read the built
 * definitions directly from `Host.World`, or read command output and scene objects.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Model;
using Model.Definition.Data;
using Newtonsoft.Json.Linq;
using UnityModManagerNet;
using Xunit;

namespace Mods.Tests
{
    public class MinoLorTests
    {
        /// <summary>A copy of Mods/ with these MinoLor definition edit files (name, JSON).</summary>
        private static string ModsWithEdits(params (string Name, string Json)[] files)
        {
            // A fresh copy for each call keeps one test's edit files out of the others.
            string mods = Start.CopyMods();
            foreach (var (name, json) in files)
            {
                // The name may contain a subfolder such as "sub/again.json", which checks that
                // edit files in nested folders are read too.
                Start.WriteFile(Path.Combine(mods, "MinoLor", "MinoLor", "Definitions", name), json);
            }
            return mods;
        }

        /// <summary>
        /// Reads the static `Host.World`, so it only works while a game started by the test is
        /// running.
        /// </summary>
        private static CarDefinition Definition(string identifier) => Host.World.Definitions[identifier].Definition;

        /// <summary>
        /// Yields "Kind:Name" pairs joined by commas, or an empty string when a definition has no
        /// components.
        /// </summary>
        private static string Kinds(string identifier) => string.Join(",", Definition(identifier).Components.Select(c => c.Kind + ":" + c.Name));

        /// <summary>
        /// Removes the Herald decal and adds it back inside a group whose ID is newHerald; the
        /// group's copy of the part appears in the scene as "newHeraldHerald", the ID followed by
        /// the name.
        /// </summary>
        private const string HeraldGroup = "{\"identifier\":\"boxcar-40\",\"makeComponentGroup\":true,\"groupName\":\"Old herald off\",\"groupID\":\"newHerald\"," +
            "\"removes\":[{\"kind\":\"Decal\",\"name\":\"Herald\"}],\"adds\":[{\"component\":{\"kind\":\"Decal\",\"name\":\"Herald\"}}]}";

        [Fact]
        public void RegisteredKindsAreReadBuiltAndOfferedInTheEditor()
        {
            using var game = Start.Game(ModsWithEdits(("gp7.json", "{\"identifier\":\"gp7\",\"bulkAdds\":[{\"kind\":\"AttributeModifierComponent\",\"name\":\"Attrs\",\"maxSpeed\":30}]}")));
            Assert.Equal("AttributeModifierComponent", Definition("gp7").Components.Single().GetType().Name);
            Assert.Contains("max 30 mph", game.Execute("inspect loco-diesel"));
            // The dropdown text checks that the newly registered kinds are offered next to the
            // built-in ones.
            Assert.EndsWith("[Dropdown] Add Component = Decal | AttributeModifierComponent | ComponentGroup | Graffiti | CustomBonus", game.Execute("editor gp7"));
        }

        [Fact]
        public void EditFilesEditInPlaceAndCloneFromEditedOrUneditedCopies()
        {
            string mods = ModsWithEdits(
                ("edit.json", "{\"identifier\":\"boxcar-40\",\"price\":5000,\"newIdentifier\":\"ignored\",\"removes\":[{\"kind\":\"Decal\",\"name\":\"Herald\"}]}"),
                ("clone.json", "{\"identifier\":\"boxcar-40\",\"clone\":true,\"newIdentifier\":\"box-edited\"}"),
                ("default.json", "{\"identifier\":\"boxcar-40\",\"clone\":true,\"cloneDefault\":true,\"newIdentifier\":\"box-plain\"}"),
                ("sub/again.json", "{\"identifier\":\"box-plain\",\"clone\":true,\"newIdentifier\":\"box-coal\",\"newLoads\":[{\"requiredLoadIdentifier\":\"coal\",\"maximumCapacity\":50}]}"));
            using var game = Start.Game(mods);
            // The in-place edit sets the price and strips the Herald decal. Its `newIdentifier`
            // has no effect without `clone`, which is why "ignored" never appears as a definition.
            Assert.Equal((5000, ""), (Definition("boxcar-40").BasePrice, Kinds("boxcar-40")));
            // A plain clone copies the already edited definition, inheriting both the 5000 price
            // and the removed decal.
            Assert.Equal((5000, ""), (Definition("box-edited").BasePrice, Kinds("box-edited")));
            // With `cloneDefault` the clone comes from the unedited definition, so it keeps price
            // 0 and the Herald decal.
            Assert.Equal((0, "Decal:Herald"), (Definition("box-plain").BasePrice, Kinds("box-plain")));
            // A clone of a clone (box-plain) works, with `newLoads` replacing the load slots while
            // the components are kept.
            Assert.Equal(("coal", "Decal:Herald"), (Definition("box-coal").LoadSlots.Single().RequiredLoadIdentifier, Kinds("box-coal")));
            Assert.False(Host.World.Definitions.ContainsKey("ignored"));
        }

        [Fact]
        public void AWorldCarOfAClonedDefinitionIsBuiltLikeTheSourcesCars()
        {
            using var game = Start.Game(ModsWithEdits(("rs3.json", "{\"identifier\":\"rs3\",\"clone\":true,\"newIdentifier\":\"rs3-blue\"}")),
                world => ((JArray)world["cars"]!).Add(JObject.Parse("{\"id\":\"blue\",\"definition\":\"rs3-blue\",\"mark\":\"BRYS\",\"number\":\"777\"}")));
            Assert.Contains("part blue load target 0 on [CarLoadTarget]", game.Execute("inspect blue"));
        }

        [Fact]
        public void ACloneWithoutANewIdentifierIsMadeOnceAndTheStartGoesOn()
        {
            // A clone with an empty `newIdentifier` must not stop the start; the price edit is
            // expected to land on tank-8k itself.
            using var game = Start.Game(ModsWithEdits(("same.json", "{\"identifier\":\"tank-8k\",\"clone\":true,\"newIdentifier\":\"\",\"price\":9999}")));
            Assert.Contains("\"basePrice\":9999", game.Execute("editor tank-8k"));
        }

        [Fact]
        public void ConversionToSteamOrDieselKeepsComponentsAndLengthAndSetsKindFields()
        {
            using var game = Start.Game(ModsWithEdits(
                ("steam.json", "{\"identifier\":\"boxcar-40\",\"clone\":true,\"newIdentifier\":\"box-steam\",\"definitionKind\":\"SteamLocomotive\",\"pistonDiameterInches\":20}"),
                ("diesel.json", "{\"identifier\":\"boxcar-40\",\"clone\":true,\"newIdentifier\":\"box-diesel\",\"definitionKind\":\"DieselLocomotive\"}")),
                world => world["definitions"]!["boxcar-40"]!["Length"] = 12);
            var steam = Assert.IsType<SteamLocomotiveDefinition>(Definition("box-steam"));
            // The length of 12 set in the world and the Herald decal both survive conversion. A
            // piston stroke of 28 and the "default_tender" tender are the values the steam kind
            // fills in when the file gives none.
            Assert.Equal((20f, 28f, "default_tender", "Decal:Herald", 12f), (steam.PistonDiameterInches, steam.PistonStrokeInches, steam.TenderIdentifier, Kinds("box-steam"), steam.Length));
            Assert.Equal((49500f, "Decal:Herald"), (Assert.IsType<DieselLocomotiveDefinition>(Definition("box-diesel")).StartingTractiveEffort, Kinds("box-diesel")));
        }

        [Fact]
        public void UnreadableEditFileIsSkipped()
        {
            // The truncated file fails to parse and is skipped; the other file is still applied.
            using var game = Start.Game(ModsWithEdits(("bad.json", "{\"identifier\":"), ("ok.json", "{\"identifier\":\"tank-8k\",\"weightEmpty\":1}")));
            Assert.Equal(1f, Definition("tank-8k").WeightEmpty);
        }

        [Fact]
        public void AttributeMultipliersScaleUseAndMaxSpeedCapsTheTrain()
        {
            using var game = Start.Game(ModsWithEdits(
                ("gp7.json", "{\"identifier\":\"gp7\",\"bulkAdds\":[{\"kind\":\"AttributeModifierComponent\",\"diesel\":2}]}"),
                ("steam.json", "{\"identifier\":\"consolidation\",\"bulkAdds\":[{\"kind\":\"AttributeModifierComponent\",\"coal\":2,\"water\":3,\"maxSpeed\":25}]}"),
                ("box.json", "{\"identifier\":\"boxcar-40\",\"bulkAdds\":[{\"kind\":\"AttributeModifierComponent\",\"wear\":2,\"oil\":3}]}")));
            game.Execute("move loco-diesel 40 60");
            // 25 mph for an hour is 40234 m: wear 1 per 1000 km, oil 1 per 200 km; 0.01 gal, 0.5 lb coal, 4 lb water a second.
            Assert.Contains("condition 95.98 %, oil 79.88 %\nfuel used 72 gal", game.Execute("inspect loco-diesel"));
            // Coal is 0.5 lb × 3600 × 2 = 3600 lb and water is 4 lb × 3600 × 3 = 43200 lb. The
            // consolidation's 25 mph cap sets the train's speed, and with it the distance that all
            // four cars share.
            Assert.Contains("max 25 mph, condition 95.98 %, oil 79.88 %\ncoal used 3600 lb, water used 43200 lb", game.Execute("inspect loco-steam"));
            // The boxcar's wear multiplier of 2 and oil multiplier of 3 give about twice the
            // condition loss and three times the oil loss of the unmodified tank-1 on the next
            // line.
            Assert.Contains("condition 91.95 %, oil 39.65 %", game.Execute("inspect box-1"));
            Assert.Contains("condition 95.98 %, oil 79.88 %", game.Execute("inspect tank-1"));
        }

        [Fact]
        public void ComponentGroupToggleSwitchesPartsKeepsStateAndCopiesToCoupledCars()
        {
            using var game = Start.Game(ModsWithEdits(("group.json", HeraldGroup)));
            // Runs two frames before inspecting so the group has been applied to the spawned cars.
            game.Execute("frames 2");
            Assert.Contains("key newHerald = False\npart Herald on [DecalProjectorHelper registered]\npart newHeraldHerald off", game.Execute("inspect box-1"));
            game.Execute("select box-1");
            Assert.EndsWith("[Section] Lego's Component Groups\n[Toggle] Old herald off = False", game.Execute("customize"));
            Assert.StartsWith("[Window] Customize SOU 2001 = resizable", game.Execute("click Old herald off"));
            Assert.Contains("key newHerald = True\npart Herald off [DecalProjectorHelper registered]\npart newHeraldHerald on", game.Execute("inspect box-1"));
            // Makes tank-1 a coupled car the player does not own before copying; box-2 is still
            // expected to receive the setting.
            TrainController.Shared.CarForId("tank-1")!.IsOwnedByPlayer = false;
            game.Execute("click Copy to Coupled");
            Assert.Contains("key newHerald = True\npart Herald off", game.Execute("inspect box-2"));
        }

        [Fact]
        public void GroupWritesNeedLeadPartner()
        {
            // With Engineer access no group key is stored on the car, yet the group's added part
            // is still built and left off.
            using var game = Start.Game(ModsWithEdits(("group.json", HeraldGroup)), world => world["player"] = Newtonsoft.Json.Linq.JObject.Parse("{\"access\":\"Engineer\"}"));
            game.Execute("frames 2");
            Assert.DoesNotContain("key newHerald", game.Execute("inspect box-1"));
            Assert.Contains("part newHeraldHerald off", game.Execute("inspect box-1"));
        }

        [Fact]
        public void GroupsAreAppliedAgainOnceADetailModelHasLoaded()
        {
            using var game = Start.Game(ModsWithEdits(("group.json", HeraldGroup)));
            game.Execute("frames 40");
            var car = TrainController.Shared.CarForId("box-1")!;
            // Forces the group's part on by hand; the check after the next frames shows that
            // adding a detail model makes the group be applied again, turning the part back off.
            car.GetComponentsInChildren<UnityEngine.Transform>(true).Single(t => t.name == "newHeraldHerald").gameObject.SetActive(true);
            var detail = new UnityEngine.GameObject("Detail");
            detail.transform.SetParent(car.transform);
            detail.AddComponent<RollingStock.DetailModelController>();
            game.Execute("frames 40");
            Assert.Contains("part newHeraldHerald off", game.Execute("inspect box-1"));
        }

        [Fact]
        public void WindowIsToggledByItsKeyOnceTheMapHasLoadedAndWorldEventsFire()
        {
            int loads = 0, unloads = 0;
            // The map is not loaded until the `beforeMap` hooks have run, so the event handlers
            // and both windows are registered before world load.
            var game = Start.Game(beforeMap: mods =>
            {
                var library = mods.Assemblies.Single(a => a.GetName().Name == "MinoLor").GetType("MinoLor.LibraryOfStuff")!;
                library.GetEvent("OnWorldLoad")!.AddEventHandler(null, (Action)(() => loads++));
                library.GetEvent("OnWorldUnload")!.AddEventHandler(null, (Action)(() => unloads++));
                // Reflection is used because the MinoLor types come from the assembly the mod
                // manager loaded.
                library.GetMethod("CreateNewWindow")!.Invoke(null, new object[] { library.Assembly.GetType("MinoLor.WindowBase")!, "Yard Book", "<Keyboard>/f9" });
                library.GetMethod("CreateNewWindow")!.Invoke(null, new object[] { library.Assembly.GetType("MinoLor.WindowBase")!, "Crew Book", "<Keyboard>/f10" });
            });
            using (game)
            {
                Assert.Equal("[Window] New Window", game.Execute("press f9"));
                // A second press of the same binding, given as its full path, closes the window,
                // leaving an empty screen.
                Assert.Equal("", game.Execute("press <Keyboard>/f9"));
                Assert.Equal("Nothing is bound to f8.", game.Execute("press f8"));

                // A window that is not the last one made closes its own window.
                var yardBook = UnityEngine.GameObject.Find("Yard Book")!.GetComponent<UnityEngine.MonoBehaviour>()!;
                yardBook.GetType().GetMethod("Show")!.Invoke(yardBook, null);
                Assert.Equal("[Window] New Window", game.Execute("screen"));
                yardBook.GetType().GetMethod("Close")!.Invoke(yardBook, null);
                Assert.Equal("", game.Execute("screen"));
            }
            // Exactly one load event and one unload event fire, the unload coming from disposing
            // the game at the end of the `using` block.
            Assert.Equal((1, 1), (loads, unloads));
        }
    }
}
