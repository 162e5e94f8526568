/*
 * Tests the GP38Scripts mod: its settings panel and saved file, turning the mod off and on,
 * autopilot lamps, prime mover notch tables and amps, engine audio, the tractive effort override,
 * the start and stop sequence, auto-initialize, the F11 toolbar, isolation, the Build Shop's parts
 * controls, air leakage, sanding and the stats readouts. Each test starts a session with
 * Start.Game, often attaching mod parts to a car through Start.WithParts. It then drives the game
 * with text commands, or writes keys directly into a car's KeyValueObject. Assertions read command
 * output, keys or live Unity objects.
 */
using System;
using System.IO;
using System.Linq;
using Model;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Mods.Tests
{
    public class GP38ScriptsTests
    {
        /// <summary>
        /// Part type name of the tractive effort override. It is attached with its default fields
        /// in one test and with custom fields in others.
        /// </summary>
        private const string Override = "GP38Scripts.RealisticPrimeMover.TractiveEffortOverride";

        /// <summary>The rest of the autopilot's orders, as the engine controls keep them.</summary>
        private const string Orders = "forward: False, maxSpeedMph: 0, distance: 0";

        /// <summary>
        /// Counts behaviours on objects named "{[GP38UI]}". The tests expect exactly one after
        /// saving settings, after disabling and after enabling again, so a second copy would fail
        /// them.
        /// </summary>
        private static int UiObjects() => UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Count(b => b.gameObject.name == "{[GP38UI]}");

        [Fact]
        public void SettingsStartAtTheirDefaultsAndSaveSettingsKeepsThemForTheNextStart()
        {
            // Both games share this copied mods folder, so the Settings.xml written by the first
            // is read by the second.
            string mods = Start.CopyMods();
            using (var game = Start.Game(mods))
            {
                string panel = game.Execute("settings GP38Scripts");
                Assert.Contains("[Toggle] Enable Auto-Initialize = On\n", panel);
                Assert.Contains("[Toggle] Road Mode = On\n[Toggle] Yard Mode = Off\n[Toggle] Waypoint Mode = On", panel);
                Assert.Contains("[Slider] Volume Control: = 1\n", game.Execute("click Air Dryer Settings"));
                // Moving the volume slider to 0.25 changes the interval readout to 45.0 seconds.
                Assert.Contains("Current Maximum Interval: 45.0 seconds", game.Execute("set Volume Control: = 0.25"));
                game.Execute("click Enable Auto-Initialize");
                game.Execute("click Yard Mode");
                game.Execute("click Save Settings");
                // After Save Settings the F11Menu and PrintPrefabs objects exist and the UI object
                // is still single.
                Assert.NotNull(GameObject.Find("F11Menu"));
                Assert.NotNull(GameObject.Find("PrintPrefabs"));
                Assert.Equal(1, UiObjects());
            }
            // The file is read after the first session is disposed, and holds the saved volume.
            Assert.Contains("<volume>0.25</volume>", File.ReadAllText(Path.Combine(mods, "GP38Scripts", "Settings.xml")));
            using (var game = Start.Game(mods))
            {
                string panel = game.Execute("settings GP38Scripts");
                // The slider value 0.25 shows as 25%, and the toggled options come back flipped
                // from their defaults.
                Assert.Contains("[Slider] Volume Control: = 0.25\n[Label] Current Volume: 25%", panel);
                Assert.Contains("[Toggle] Enable Auto-Initialize = Off\n", panel);
                Assert.Contains("[Toggle] Yard Mode = On\n", panel);
            }
        }

        [Fact]
        public void DisablingRemovesEveryPatchAndKeepsTheObjectsThatEnablingAgainReuses()
        {
            using var game = Start.Game(changeWorld: Start.WithParts("loco-diesel", Override));
            game.Execute("select loco-diesel");
            game.Execute("reverser 1");
            // With only the override part attached, notch 3 gives 600 A and 50000 lb.
            Assert.Contains("notch 3, reverser 1, 497 rpm, 600 A, 0.0 mph, tractive effort 50000 lb", game.Execute("throttle 3"));
            Assert.Equal("GP38Scripts disabled.", game.Execute("disable GP38Scripts"));
            game.Execute("frames 1");
            // The tables already set stay; the game's own amps (power x 1000) and effort come back.
            Assert.Contains("notch 3, reverser 1, 497 rpm, 400 A, 0.0 mph, tractive effort 24800 lb", game.Execute("loco"));
            // Disabling leaves the single UI object and the F11 menu in place.
            Assert.Equal(1, UiObjects());
            Assert.NotNull(GameObject.Find("F11Menu"));
            game.Execute("enable GP38Scripts");
            // Enabling again restores the retuned amps and the override's effort without adding a
            // UI object.
            Assert.Contains("600 A, 0.0 mph, tractive effort 50000 lb", game.Execute("throttle 3"));
            Assert.Equal(1, UiObjects());
        }

        [Fact]
        public void AutopilotModesLightTheDitchLightsAndGyralightAsTheOptionsSay()
        {
            using var game = Start.Game(changeWorld: Start.WithParts("loco-diesel", "GP38Scripts.AIHeadlightAccessoryController"));
            game.Execute("select loco-diesel");
            game.Execute("frames 1");
            game.Execute("ai road");
            // Road mode is on by default: the ditch lights, the gyralight and headlight level 2
            // come on.
            Assert.Contains("keys: DitchLightsActive=True, aiOrders={mode: 1, " + Orders + "}, compressor=True, gyralight=True, headlight=2\n", game.Execute("loco"));
            // Yard is off by default: what the autopilot lit goes back as it was.
            game.Execute("ai yard");
            Assert.Contains("keys: DitchLightsActive=False, aiOrders={mode: 2, " + Orders + "}, compressor=True, gyralight=False, headlight=0\n", game.Execute("loco"));
            game.Execute("settings GP38Scripts");
            game.Execute("click Yard Mode");
            // Turning Yard Mode on does not relight the lamps by itself.
            Assert.Contains("gyralight=False", game.Execute("loco"));
            game.Execute("click Advanced:");
            Assert.Contains("[Button] Force Update", game.Execute("screen"));
            game.Execute("click Force Update");
            // Force Update, shown under Advanced, applies the new option, so yard now lights the
            // lamps like road.
            Assert.Contains("keys: DitchLightsActive=True, aiOrders={mode: 2, " + Orders + "}, compressor=True, gyralight=True, headlight=2\n", game.Execute("loco"));
            // Stopped, the lamps go back as they were.
            game.Execute("ai off");
            Assert.Contains("keys: DitchLightsActive=False, aiOrders={mode: 0, " + Orders + "}, compressor=True, gyralight=False, headlight=0\n", game.Execute("loco"));
            // Lamps the player had on stay on.
            game.Execute("key DitchLightsActive = true");
            game.Execute("key gyralight = true");
            game.Execute("ai road");
            game.Execute("ai off");
            // Lamps the player turned on before the autopilot ran stay on after it stops. The
            // headlight the autopilot raised goes back to 0.
            Assert.Contains("keys: DitchLightsActive=True, aiOrders={mode: 0, " + Orders + "}, compressor=True, gyralight=True, headlight=0\n", game.Execute("loco"));
        }

        [Fact]
        public void EveryDieselPrimeMoverHasTheModsNotchTablesAndRetunedAmps()
        {
            using var game = Start.Game();
            game.Execute("select loco-diesel");
            // Notch 8 gives 904 rpm and 1500 A; notch 1 gives 318 rpm and 150 A.
            Assert.Contains("notch 8, reverser 0, 904 rpm, 1500 A", game.Execute("throttle 8"));
            Assert.Contains("notch 1, reverser 0, 318 rpm, 150 A", game.Execute("throttle 1"));
            // Amps = power x effort(20 mph) / starting effort x 1500; the game's effort halves from 10 to 20 mph.
            TrainController.Shared.CarForId("loco-diesel")!.velocity = 20f / 2.23694f;
            // By the formula above, 525 A = power x 0.5 x 1500, which makes the power at notch 5
            // 0.7.
            Assert.Contains("notch 5, reverser 0, 636 rpm, 525 A, 20.0 mph", game.Execute("throttle 5"));
        }

        [Fact]
        public void EngineSoundTakesARandomPitchTheCustomLoopsAndFallsSilentWithoutFuel()
        {
            using var game = Start.Game(changeWorld: world =>
            {
                // Nine custom loops, notch0 to notch8, one per throttle notch.
                Start.WithParts("loco-diesel", "GP38Scripts.SpecialPrimeMoverModifier",
                    new { type = "GP38Scripts.CustomPrimeMoverAudioProfile", notchLoops = Enumerable.Range(0, 9).Select(n => $"notch{n}") })(world);
                ((JArray)world["cars"]!).Add(JObject.FromObject(new { id = "loco-plain", definition = "gp7", mark = "BRYS", number = "102" }));
            });
            game.Execute("select loco-diesel");
            string sound = game.Execute("frames 2") + game.Execute("loco");
            // Takes the five characters after the pitch label, for example "1.013".
            string pitch = sound.Split("Loop A: notch0 playing, pitch ")[1][..5];
            Assert.InRange(float.Parse(pitch, System.Globalization.CultureInfo.InvariantCulture), 0.98f, 1.02f);
            // Loop B carries the same pitch as loop A.
            Assert.Contains($"Loop B: notch0 stopped, pitch {pitch}", sound);
            // Raising the throttle within the same frames keeps loop A on notch0 at the same
            // pitch.
            Assert.Contains($"Loop A: notch0 playing, pitch {pitch}", game.Execute("throttle 6"));
            Assert.Contains("Loop A: notch0 stopped", game.Execute("fuel empty"));
            // The loop stays stopped after 30 more frames without fuel.
            Assert.Contains("Loop A: notch0 stopped", game.Execute("frames 30") + game.Execute("loco"));
            // Refuelled, the player is set up again: a new pitch and the loop of the notch it is in.
            Assert.Matches(@"Loop A: notch6 playing, pitch (0\.9[89]|1\.0[012])\d", game.Execute("fuel full"));
            // A plain diesel's player gets its pitch too.
            var plain = TrainController.Shared.CarForId("loco-plain")!.GetComponentsInChildren<MonoBehaviour>().First(b => b.GetType().Name == "RandomPitchHolder");
            Assert.InRange((float)plain.GetType().GetProperty("Pitch")!.GetValue(plain)!, 0.98f, 1.02f);
        }

        [Fact]
        public void AnOverriddenLocomotivePullsWithTheOverrideSignedByItsReverser()
        {
            using var game = Start.Game(changeWorld: world =>
            {
                Start.WithParts("loco-diesel", new { type = Override, customTractiveEffort = 50000, physicsScaling = 0.7 })(world);
                Start.WithParts("loco-steam", new { type = Override, customTractiveEffort = 40000 })(world);
            });
            game.Execute("select loco-diesel");
            // 50000 x physicsScaling 0.7 = 35000 lb. The reverser only sets the sign: -1 gives
            // -35000, and 0 gives 0 lb with 0 A.
            Assert.Contains("tractive effort 35000 lb", game.Execute("reverser 1"));
            Assert.Contains("tractive effort -35000 lb", game.Execute("reverser -1"));
            Assert.Contains("reverser 0, 318 rpm, 0 A, 0.0 mph, tractive effort 0 lb", game.Execute("reverser 0"));
            game.Execute("select loco-steam");
            game.Execute("throttle 0.5");
            // Without physicsScaling the steam override pulls the full 40000 lb at reverser 0.75,
            // and -40000 at -0.2.
            Assert.Contains("tractive effort 40000 lb", game.Execute("reverser 0.75"));
            Assert.Contains("tractive effort -40000 lb", game.Execute("reverser -0.2"));
            // Reverser 0.05 gives 0 lb, so a reverser this close to neutral produces no effort.
            Assert.Contains("reverser 0.05, 0.0 mph, tractive effort 0 lb", game.Execute("reverser 0.05"));
        }

        [Fact]
        public void TheGameKeepsItsEffortWhileTheOverrideIsOffOrTheAutopilotDrivesAUnitOfTheConsist()
        {
            using var game = Start.Game(changeWorld: world =>
            {
                Start.WithParts("loco-diesel", new { type = Override, customTractiveEffort = 50000 }, "GP38Scripts.RealisticPrimeMover.TractiveEffortController")(world);
                // The override is attached but turned off, so the steam engine keeps the game's
                // own effort.
                Start.WithParts("loco-steam", new { type = Override, enableOverride = false })(world);
            });
            game.Execute("select loco-steam");
            game.Execute("throttle 0.5");
            // The game's own: regulator x reverser x 0.85 x 200 psi x 22^2 x 30 / 55.1 in = 0.5 x 44784.
            Assert.Contains("tractive effort 22392 lb", game.Execute("reverser 1"));
            // The autopilot drives the steam engine, a unit of the same consist.
            game.Execute("ai yard");
            game.Execute("select loco-diesel");
            game.Execute("throttle 8");
            // Meanwhile the diesel gets 62000 lb, not its override's 50000.
            Assert.Contains("tractive effort 62000 lb", game.Execute("reverser 1"));
            game.Execute("select loco-steam");
            game.Execute("ai off");
            game.Execute("frames 1");
            // The example controller feeds 0 + sin(t) x 10000 into the override each frame.
            var diesel = (DieselLocomotive)TrainController.Shared.CarForId("loco-diesel")!;
            // Abs is taken because the effort is compared as a magnitude, to within 0.5 lb.
            Assert.Equal(Math.Abs(Mathf.Sin(Time.time) * 10000f), diesel.TractiveEffort, 0.5f);
        }
    
        private const string Startup = "GP38Scripts.StartupAudioPlayer";

        /// <summary>
        /// A startup player with startup and shutdown clips on the car's "Startup Sound" audio
        /// source.
        /// </summary>
        private static object StartupPlayer => new { type = Startup, startupClip = "startup", shutdownClip = "shutdown", audioSource = "Startup Sound" };

        /// <summary>
        /// The car's live key store; tests write start and stop keys straight into it.
        /// </summary>
        private static KeyValue.Runtime.KeyValueObject Keys(string carId) => TrainController.Shared.CarForId(carId)!.KeyValueObject;

        [Fact]
        public void AutoInitializeStartsANewLocomotiveAndLeavesItRunning()
        {
            using var game = Start.Game(changeWorld: Start.WithParts("loco-diesel", StartupPlayer, "GP38Scripts.QOL.LocomotiveInitializer"));
            game.Execute("select loco-diesel");
            game.Execute("frames 100");
            // 100 frames in, the start is under way: control switches on, EngStart set, isolation
            // on and the generator field still off.
            Assert.Contains("keys: CSCFP=True, CSER=True, CSGF=False, EngStart=True, compressor=False, isoswitchkv=True\n", game.Execute("loco"));
            game.Execute("frames 200");
            string loco = game.Execute("loco");
            Assert.Contains("notch 0, reverser 0, 318 rpm", loco);
            // 200 frames later the engine idles at 318 rpm, with EngRun and HasInitialized set,
            // isolation off and the field on.
            Assert.Contains("keys: CSCFP=True, CSER=True, CSGF=True, EngRun=True, EngStart=False, HasInitialized=True, compressor=True, isoswitchkv=False\n", loco);
        }

        [Fact]
        public void AutoInitializeGoesOnAfterThirtySecondsWithoutTheEngineRunningAndNotWhenTurnedOff()
        {
            using (var game = Start.Game(changeWorld: Start.WithParts("loco-diesel", "GP38Scripts.QOL.LocomotiveInitializer")))
            {
                game.Execute("select loco-diesel");
                game.Execute("frames 900");
                // After 900 frames nothing has been initialized yet.
                Assert.DoesNotContain("HasInitialized", game.Execute("loco"));
                game.Execute("frames 150");
                // 150 frames later initialization has run.
                Assert.Contains("keys: CSCFP=True, CSER=True, CSGF=True, EngStart=True, HasInitialized=True, compressor=True, isoswitchkv=False\n", game.Execute("loco"));
            }
            string mods = Start.CopyMods();
            // A settings file that turns the initializer off.
            File.WriteAllText(Path.Combine(mods, "GP38Scripts", "Settings.xml"), "<Settings><enableLocomotiveInitializer>false</enableLocomotiveInitializer></Settings>");
            using (var game = Start.Game(mods, Start.WithParts("loco-diesel", "GP38Scripts.QOL.LocomotiveInitializer")))
            {
                game.Execute("select loco-diesel");
                game.Execute("frames 200");
                // With the initializer off, only the compressor key is present after 200 frames.
                Assert.Contains("  keys: compressor=True\n", game.Execute("loco"));
            }
        }
    
        [Fact]
        public void EngStartRunsTheStartSequenceAndEngStopTheStopSequence()
        {
            using var game = Start.Game(changeWorld: Start.WithParts("loco-diesel", StartupPlayer));
            game.Execute("select loco-diesel");
            game.Execute("frames 40");
            // The engine starts stopped, at 0 rpm.
            Assert.Contains("notch 0, reverser 0, 0 rpm", game.Execute("loco"));
            Keys("loco-diesel")["EngStart"] = KeyValue.Runtime.Value.Bool(true);
            game.Execute("frames 30");
            // Muted: the engine-sound object is off.
            Assert.False(TrainController.Shared.CarForId("loco-diesel")!.transform.Find("Engine Sound")!.gameObject.activeSelf);
            game.Execute("frames 100");
            string running = game.Execute("loco");
            Assert.Contains("318 rpm", running);
            Assert.Contains("EngRun=True, EngStart=False", running);
            Assert.Contains("Loop A: PrimeMoverLoop playing", running);
            // After the sequence the engine idles, EngStart is cleared, the engine loop plays and
            // the startup clip has played.
            Assert.Contains("Startup Sound: startup playing", running);
            Keys("loco-diesel")["EngStop"] = KeyValue.Runtime.Value.Bool(true);
            game.Execute("frames 40");
            string stopped = game.Execute("loco");
            Assert.Contains("0 rpm", stopped);
            Assert.Contains("EngRun=False, EngStart=False, EngStop=False", stopped);
            // EngStop brings the rpm to 0, clears all three keys and plays the shutdown clip.
            Assert.Contains("Startup Sound: shutdown playing", stopped);
        }

        [Fact]
        public void AStartWithoutAStartupClipUnmutesTheEngineSound()
        {
            // The startup player is given no clips.
            using var game = Start.Game(changeWorld: Start.WithParts("loco-diesel", Startup));
            game.Execute("select loco-diesel");
            game.Execute("frames 40");
            Keys("loco-diesel")["EngStart"] = KeyValue.Runtime.Value.Bool(true);
            game.Execute("frames 200");
            // The engine loop still plays after the start, so the sound is unmuted without a
            // startup clip.
            Assert.Contains("Loop A: PrimeMoverLoop playing", game.Execute("loco"));
        }

        [Fact]
        public void ALocomotiveLoadedRunningRunsAndAStopDuringTheStartIsIgnoredAndReleased()
        {
            using var game = Start.Game(changeWorld: Start.WithParts("loco-diesel", StartupPlayer));
            // EngRun is set before the first frame, so the engine loads running.
            Keys("loco-diesel")["EngRun"] = KeyValue.Runtime.Value.Bool(true);
            game.Execute("select loco-diesel");
            game.Execute("frames 20");
            Assert.Contains("318 rpm", game.Execute("loco"));
            Assert.Contains("Loop A: PrimeMoverLoop playing", game.Execute("loco"));
            Keys("loco-diesel")["EngStop"] = KeyValue.Runtime.Value.Bool(true);
            game.Execute("frames 40");
            Keys("loco-diesel")["EngStart"] = KeyValue.Runtime.Value.Bool(true);
            game.Execute("frames 10");
            // This stop arrives 10 frames into the new start.
            Keys("loco-diesel")["EngStop"] = KeyValue.Runtime.Value.Bool(true);
            game.Execute("frames 120");
            Assert.Contains("318 rpm", game.Execute("loco"));
            // The engine still runs after 120 frames, and the ignored EngStop has been reset to
            // False.
            Assert.Contains("EngRun=True, EngStart=False, EngStop=False", game.Execute("loco"));
            Keys("loco-diesel")["EngStop"] = KeyValue.Runtime.Value.Bool(true);
            game.Execute("frames 40");
            // A stop sent after the start has finished does stop the engine.
            Assert.Contains("EngRun=False, EngStart=False, EngStop=False", game.Execute("loco"));
        }
    
        /// <summary>
        /// Base, startup player, generator field, isolation and MIL parts used by the toolbar and
        /// isolation tests.
        /// </summary>
        private static readonly object[] Gp38Switches = { "CustomizableGP38Base", StartupPlayer, "GeneratorField", "GP38Scripts.IsolationController", "GP38Scripts.MILController" };

        [Fact]
        public void F11OpensTheToolbarWhoseTabsWriteTheCabKeysAndShowTheReadouts()
        {
            using var game = Start.Game(changeWorld: Start.WithParts("loco-diesel", Gp38Switches));
            game.Execute("select loco-diesel");
            game.Execute("frames 2");
            string toolbar = game.Execute("press f11");
            // The toolbar's three tabs all start Off.
            Assert.Equal("[Toolbar] Light Controls = Off\n[Toolbar] Locomotive Controls = Off\n[Toolbar] Locomotive Stats = Off", toolbar);
            Assert.Contains("[Button] Front Crossover", game.Execute("click Locomotive Controls"));
            game.Execute("click Front Crossover");
            game.Execute("click EngFront");
            Assert.Contains("[Label] Current Pressure: 105.0 PSI", game.Execute("set Feed Valve Pressure: = 105"));
            // The buttons set their cab keys: front crossover, wiper, generator field, MIL lamp
            // and so on.
            Assert.Contains("keys: CSGF=True, CSGFSwitch=True, MILNP=True, compressor=False, frontcross=True, wiperengf=True\n", game.Execute("loco"));
            string stats = game.Execute("click Locomotive Stats");
            Assert.Contains("[Label] RPM: 0\n", stats);
            Assert.Contains("[Label] Feed Valve: 105 PSI", stats);
            Assert.Contains("[Window] Light Controls", game.Execute("click Light Controls"));
            Assert.Contains("[Button] Front Headlight: Dim", game.Execute("click Front Headlight"));
            // A second F11 closes everything, so the screen output is empty.
            Assert.Equal("", game.Execute("press f11"));
            // A boxcar, and a locomotive without its air system, get no menu.
            game.Execute("select box-1");
            Assert.Equal("", game.Execute("press f11"));
            // With its LocomotiveAirSystem removed, the steam engine gets no menu.
            UnityEngine.Object.Destroy(TrainController.Shared.CarForId("loco-steam")!.GetComponent<Model.Physics.LocomotiveAirSystem>()!);
            game.Execute("select loco-steam");
            game.Execute("frames 1");
            Assert.Equal("", game.Execute("press f11"));
            // With the controls open on the diesel, selecting that locomotive closes the menu.
            game.Execute("select loco-diesel");
            game.Execute("frames 1");
            game.Execute("press f11");
            game.Execute("click Locomotive Controls");
            game.Execute("select loco-steam");
            game.Execute("frames 1");
            // Selecting another locomotive while the controls are open closes the menu.
            Assert.Equal("", game.Execute("screen"));
        }
    
        /// <summary>
        /// Reads the notch the audio player plays; inactive children are included.
        /// </summary>
        private static int SoundNotch(string carId) => TrainController.Shared.CarForId(carId)!.GetComponentInChildren<Audio.PrimeMoverAudioPlayer>(true)!.Notch;

        [Fact]
        public void IsolationHoldsTheEngineSoundAtIdleTheLampFollowsItAndTheGeneratorFieldGoesToTheTrailingUnit()
        {
            using var game = Start.Game(changeWorld: Start.WithParts("loco-diesel", Gp38Switches));
            // MU on the steam engine makes it a trailing unit of the diesel.
            TrainController.Shared.CarForId("loco-steam")!.GetComponent<Model.Physics.LocomotiveAirSystem>()!.IsMuEnabled = true;
            game.Execute("select loco-diesel");
            game.Execute("frames 2");
            game.Execute("press f11");
            game.Execute("click Locomotive Controls");
            game.Execute("click Iso Switch");
            Assert.Contains("MILNP=False, compressor=False, isoswitchkv=True", game.Execute("loco"));
            game.Execute("click Iso Switch");
            // The iso switch toggles isoswitchkv, and the MIL lamp key follows as its opposite.
            Assert.Contains("MILNP=True, compressor=False, isoswitchkv=False", game.Execute("loco"));
            game.Execute("click Engine Start");
            game.Execute("frames 150");
            Keys("loco-diesel")["CSER"] = KeyValue.Runtime.Value.Bool(true);
            Assert.Contains("MILNP=False", game.Execute("throttle 4"));
            // With the engine running and CSER set, notch 4 sets the sound to notch 4 and turns
            // the MIL lamp off.
            Assert.Equal(4, SoundNotch("loco-diesel"));
            game.Execute("click Iso Switch");
            game.Execute("frames 1");
            Assert.Equal(0, SoundNotch("loco-diesel"));
            // Isolated, the sound drops to notch 0 while the engine stays at notch 4 and 570 rpm.
            Assert.Contains("notch 4, reverser 0, 570 rpm", game.Execute("loco"));
            // The field off stops the power; the trailing unit in MU follows its leader.
            game.Execute("click Gen Field");
            Assert.Contains("notch 4, reverser 0, 0 rpm", game.Execute("loco"));
            // The trailing steam engine's CSGF is False too.
            Assert.Equal("False", Keys("loco-steam")["CSGF"].ToString());
        }
    
        [Fact]
        public void TheInspectorOfACustomizableLocomotiveHasABuildButtonOpeningTheBuildShop()
        {
            using var game = Start.Game(changeWorld: Start.WithParts("loco-diesel", "CustomizableGP38Base"));
            // A boxcar's inspector has no Build button.
            Assert.Equal("[Window] SOU 2001", game.Execute("inspector box-1"));
            Assert.Equal("[Window] BRYS 101\n[Button] Build", game.Execute("inspector loco-diesel"));
            Assert.Contains("[Window] Build Shop\n[Label] BRYS 101\n[Section] Presets\n", game.Execute("click Build"));
            // Close returns to the inspector with its Build button.
            Assert.Equal("[Window] BRYS 101\n[Button] Build", game.Execute("click Close"));
        }
    
        [Fact]
        public void TheBuildShopsPartsControlsWriteTheirKeysAndShowDependentControlsByTheirKey()
        {
            // Element type 0 is a dropdown, 1 a toggle and 2 a slider. The slider shows only while
            // ditchlights equals true.
            var parts = new
            {
                type = "LocomotivePartsUIBuilder", locomotiveScriptTypeName = "CustomizableGP38Base",
                uiSections = new[] { new { sectionTitle = "Cab", elements = new object[]
                {
                    new { label = "Horn", keyName = "horntype", type = 0, dropdownOptions = new[] { "Single", "Double" }, dropdownValues = new[] { 0, 1 } },
                    new { label = "Ditch Lights", keyName = "ditchlights", type = 1 },
                    new { label = "Height", keyName = "ditchheight", type = 2, maxValue = 1, defaultSliderValue = 0.5, dependentKey = "ditchlights", dependentValue = true }
                } } }
            };
            using var game = Start.Game(changeWorld: Start.WithParts("loco-diesel", "CustomizableGP38Base", parts));
            game.Execute("inspector loco-diesel");
            // Height is hidden while Ditch Lights is False.
            Assert.Contains("[Section] Cab\n[Dropdown] Horn = Single [Single | Double]\n[Toggle] Ditch Lights = False\n[Section] Presets\n", game.Execute("click Build"));
            game.Execute("set Horn = Double");
            // Turning Ditch Lights on shows Height at its default of 0.50.
            Assert.Contains("[Toggle] Ditch Lights = True\n[Slider] Height = 0.50\n", game.Execute("click Ditch Lights"));
            game.Execute("set Height = 0.8");
            // The three controls wrote horntype 1, ditchlights True and ditchheight 0.8.
            Assert.Equal("1 True 0.8", $"{Keys("loco-diesel")["horntype"]} {Keys("loco-diesel")["ditchlights"]} {Keys("loco-diesel")["ditchheight"]}");
            // Turning Ditch Lights off hides Height again.
            Assert.DoesNotContain("Height", game.Execute("click Ditch Lights"));
        }
    
        [Fact]
        public void TheCompressorRunsOnlyWithTheEngineRunAndAStoppedEnginesCylinderFollowsTheLeakingReservoirDown()
        {
            using var game = Start.Game(changeWorld: Start.WithParts("loco-diesel", "Model.Physics.DeadAirControl", "GP38Scripts.AirLeakageController"));
            game.Execute("select loco-diesel");
            game.Execute("key airleakagerate = 0.6");
            // The prime mover turns, but without EngRun the limits are 0/0: no compressor.
            Assert.Contains("main reservoir 0.0 psi, compressor off", game.Execute("frames 150") + game.Execute("loco"));
            game.Execute("key EngStart = true");
            game.Execute("key EngRun = true");
            // With EngRun set, the compressor runs and the reservoir reaches 9.4 psi after 300
            // frames.
            Assert.Contains("main reservoir 9.4 psi, compressor on", game.Execute("frames 300") + game.Execute("loco"));
            // The independent fills the cylinder from the reservoir (9.5 psi); stopped, the reservoir leaks 0.6 / 60 psi each
            // 0.15 s and the cylinder is equalised down with it.
            game.Execute("brake 0 20");
            game.Execute("key EngStop = true");
            // After 600 stopped frames the reservoir has leaked to 8.3 psi, and the cylinder has
            // followed it down to 8.4.
            Assert.Contains("main reservoir 8.3 psi, compressor off, equalising 90.0, brake pipe 9.5, brake cylinder 8.4, loco brake 20.0",
                game.Execute("frames 600") + game.Execute("loco"));
        }
    
        [Fact]
        public void SandingFollowsTheSandKeySpendsTheSandAndStopsWhenItRunsOut()
        {
            // A consumption rate of 60 against a full level of 100.
            using var game = Start.Game(changeWorld: Start.WithParts("loco-diesel", new { type = "GP38Scripts.RealisticPrimeMover.LocomotiveSandSystem", sandConsumptionRate = 60 }));
            game.Execute("select loco-diesel");
            game.Execute("frames 2");
            Keys("loco-diesel")["sand"] = KeyValue.Runtime.Value.Bool(true);
            game.Execute("frames 30");
            // 30 frames after the sand key is set, 60 units are spent: 100 - 60 = 40.
            Assert.Contains("[Label] Sand System: ACTIVE\n[Label] Sand Level: 40.0 / 100", game.Execute("screen"));
            game.Execute("frames 60");
            Assert.Contains("[Label] Sand System: inactive\n[Label] Sand Level: 0.0 / 100", game.Execute("screen"));
            // Once empty, the system clears the sand key and leaves sandLevel at 0.
            Assert.Equal("False 0", $"{Keys("loco-diesel")["sand"]} {Keys("loco-diesel")["sandLevel"]}");
        }

        [Fact]
        public void LocomotiveStatsShowTheTemperatureOfTheLocomotiveSelectedNow()
        {
            // Sets engine and ambient temperature alike, so the reading stays near that value.
            object Temperature(float f) => new { type = "GP38Scripts.EngineTemperatureSimulation", engineTemperature = f, ambientTemperature = f };
            using var game = Start.Game(changeWorld: world =>
            {
                Start.WithParts("loco-diesel", "CustomizableGP38Base", Temperature(180))(world);
                Start.WithParts("rs3-1", "CustomizableGP38Base", Temperature(120))(world);
            });
            game.Execute("select loco-diesel");
            game.Execute("frames 2");
            game.Execute("press f11");
            game.Execute("click Locomotive Stats");
            // Only the leading digits are checked, 18 for 180.
            Assert.Contains("[Label] Engine Temperature: 18", game.Execute("frames 1") + game.Execute("screen"));
            game.Execute("select rs3-1");
            game.Execute("frames 2");
            string stats = game.Execute("screen");
            Assert.Contains("[Label] BRYS 201\n", stats);
            // After selecting rs3-1 the stats switch to its name and its 120-degree temperature.
            Assert.Contains("[Label] Engine Temperature: 12", stats);
        }

        [Fact]
        public void ATrailingUnitShowsItsLeadInTheStatsAndLeavesIsolationAtTheLeadsNotch()
        {
            using var game = Start.Game(changeWorld: world =>
            {
                Start.WithParts("loco-diesel", Gp38Switches)(world);
                ((JArray)world["cars"]!).Add(JObject.FromObject(new { id = "loco-lead", definition = "gp7", mark = "BRYS", number = "100" }));
                ((JArray)world["consists"]![0]!).Insert(0, "loco-lead");
            });
            game.Execute("select loco-lead");
            game.Execute("throttle 4");
            game.Execute("select loco-diesel");
            game.Execute("key CSER = true");
            game.Execute("key isoswitchkv = true");
            game.Execute("mu on");
            game.Execute("press f11");
            // The trailing unit names its leader, BRYS 100.
            Assert.Contains("[Label] MU Status: Controlled by BRYS 100\n", game.Execute("click Locomotive Stats"));
            game.Execute("key isoswitchkv = false");
            // Releasing isolation leaves the trailing unit at the leader's notch 4.
            Assert.Contains("notch 4,", game.Execute("loco"));
        }

        [Fact]
        public void SteamStatsShowTheBoilerTheEffortsAndTheDefinitionsFigures()
        {
            using var game = Start.Game();
            game.Execute("select loco-steam");
            game.Execute("throttle 0.5");
            game.Execute("reverser 1");
            game.Execute("press f11");
            string stats = game.Execute("click Locomotive Stats");
            // Half regulator gives half the maximum: 0.5 x 44783.8 = 22391.9 lb, shown as 50%
            // efficiency.
            Assert.Contains("[Label] Boiler Pressure: 200.0 PSI\n[Label] Max Tractive Effort: 44783.8\n[Label] Current Tractive Effort: 22391.9\n[Label] Efficiency: 50%", stats);
            // Figures from the steam definition: heating surface, weight on drivers, driver
            // diameter and piston stroke.
            Assert.Contains("[Label] Heating Surface: 2800.00 Sq Ft\n[Label] Weight on Drivers: 186000 Lbs\n[Label] Driver Diameter : 55.12 Inches\n[Label] Piston Stroke : 30.00 Inches", stats);
        }

        [Fact]
        public void ThePlainStartsGp38StartsItselfOnItsOwnEngineLoops()
        {
            using var game = Start.Game();
            game.Execute("select gp38-1");
            game.Execute("frames 300");
            string loco = game.Execute("loco");
            Assert.Contains("EngRun=True, EngStart=False, HasInitialized=True", loco);
            // gp38-1, given no extra parts, has started itself within 300 frames and plays its
            // notch0 loop.
            Assert.Contains("Loop A: notch0 playing", loco);
        }
    }
}
