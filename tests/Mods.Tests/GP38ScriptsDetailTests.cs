/*
 * Tests for the detail scripts that the 001 mod attaches to the diesel locomotive, run through a
 * scripted game session. Each test builds a world in which the locomotive carries the script under
 * test along with any children, sources or renderers that script needs. It then drives the session
 * with text commands (frames, key, pickable, sign, mu) and reads back the session's own reports,
 * such as the inspect and loco listings, or the Unity transforms directly. The shared helpers here
 * only build the session and pick lines out of its reports; no frames run until a test asks for
 * them.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Model;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Mods.Tests
{
    /// <summary>001's detail scripts (lights, key sounds, handbrake, MU, hoses, sign, numbers, audio routing), which only the
    /// locomotive prefab attaches: the world's car "parts" add them; no frame has run when the game is handed over.</summary>
    public class GP38ScriptsDetailTests
    {
        /// <summary>
        /// Adds the given part descriptions to loco-diesel's car in the world data before the game
        /// loads, then selects that car so later commands act on it. The caller owns the returned
        /// session and disposes it, usually through using.
        /// </summary>
        private static Host.Session Loco(params object[] parts)
        {
            var game = Start.Game(changeWorld: Start.WithParts("loco-diesel", parts));
            game.Execute("select loco-diesel");
            return game;
        }

        /// <summary>
        /// Looks up a child by path under the live locomotive car; the null-forgiving operators
        /// mean a missing child only fails when the result is used.
        /// </summary>
        private static Transform Child(string name) => TrainController.Shared.CarForId("loco-diesel")!.transform.Find(name)!;

        /// <summary>
        /// The trailing space in the match keeps a part from matching a longer name that starts
        /// with it. First throws if no line matches, so an absent part fails the test here.
        /// </summary>
        private static string Part(Host.Session game, string name) => game.Execute("inspect").Split('\n').First(line => line.Contains($"part {name} "));

        /// <summary>
        /// Strips the two-space indent, the name, the colon and the space, which is the name's
        /// length plus 4: "  Bell: bell playing" becomes "bell playing". A part with several
        /// sources, such as Blower's clip source and loop source, gives one entry per source in
        /// listing order, joined by " | ".
        /// </summary>
        private static string Sources(Host.Session game, string name) =>
            string.Join(" | ", game.Execute("loco").Split('\n').Where(line => line.StartsWith($"  {name}: ")).Select(line => line[(name.Length + 4)..]));

        [Fact]
        public void TheMarsLightSwingsEitherSideOfItsAxisAndTheStrobeTurnsAtItsRpm()
        {
            // An amplitude of 20 around Y lets the Mars light swing between +20 and -20 degrees,
            // which reads as 340.
            using var game = Loco(new { type = "MarsLightController", child = "Mars", amplitude = 20f, rotationAxis = "Y" },
                new { type = "GP38Scripts.StrobeLightRotator", child = "Strobe", rotationSpeedRPM = 30f });
            // At 30 rpm the strobe turns 180 degrees a second, so the 90 degrees asserted after 15
            // frames and 270 after 45 put 15 frames at half a second.
            game.Execute("frames 15");
            Assert.EndsWith("turned 0 20 0", Part(game, "Mars"));
            Assert.EndsWith("turned 0 90 0", Part(game, "Strobe"));
            game.Execute("frames 30");
            Assert.EndsWith("turned 0 340 0", Part(game, "Mars"));
            Assert.EndsWith("turned 0 270 0", Part(game, "Strobe"));
        }

        [Fact]
        public void NightLightsWithoutATurbineSoundStillGoOutAtSix()
        {
            // No turbineAudio is given, so the lights must go out on the controller's own
            // schedule.
            using var game = Loco(new { type = "UnityEngine.Light", child = "Night" },
                new { type = "GP38Scripts.AutoLightController", controlledLights = new[] { "Night" }, enableFlash = false });
            game.Execute("wait 31");
            Assert.EndsWith("[Light intensity 0]", Part(game, "Night"));
        }

        [Fact]
        public void AKeyFadesItsClipInAndOutAndTheEnhancedEmitterRunsStartLoopAndEndFromAKeyTrueAtLoad()
        {
            using var game = Loco(new { type = "UnityEngine.AudioSource", child = "Bell", clip = "bell" },
                new { type = "GP38Scripts.KeyValueAudioEmitter", child = "Bell", keyValue = "bell", loopAudio = true },
                new { type = "GP38Scripts.KeyValueAudioEmitterEnhanced", child = "Blower", keyValue = "blower", loopClip = "spin",
                    startClip = new { name = "spinup", length = 3f }, endClip = new { name = "spindown", length = 2f } });
            // The blower key goes true before any frame has run, so the enhanced emitter sees it
            // on at load.
            game.Execute("key blower = true");
            game.Execute("key bell = true");
            game.Execute("frames 14");
            Assert.Equal("bell playing, pitch 1.000, volume 0.500", Sources(game, "Bell"));
            // The start clip is still fading in, and the loop source has no clip yet.
            Assert.Equal("spinup playing, pitch 1.000, volume 0.533 | (no clip) stopped, pitch 1.000, volume 1.000", Sources(game, "Blower"));
            game.Execute("key bell = false");
            game.Execute("frames 90");
            Assert.Equal("bell stopped, pitch 1.000, volume 0.000", Sources(game, "Bell"));
            // Once the start clip's fade has finished, the loop source takes over at full volume.
            Assert.Equal("spinup stopped, pitch 1.000, volume 0.000 | spin playing, pitch 1.000, volume 1.000", Sources(game, "Blower"));
            game.Execute("key blower = false");
            game.Execute("frames 15");
            // Turning the key off switches to the end clip and fades the loop out.
            Assert.Equal("spindown playing, pitch 1.000, volume 1.000 | spin stopped, pitch 1.000, volume 0.000", Sources(game, "Blower"));
            game.Execute("frames 60");
            Assert.Equal("spindown stopped, pitch 1.000, volume 0.000 | spin stopped, pitch 1.000, volume 0.000", Sources(game, "Blower"));
            // On, off within the start clip's fade-in and on again: the start clip plays on.
            game.Execute("key blower = true");
            // Ten frames falls within the start clip's fade-in, so the off-then-on sequence here
            // never reaches the end clip.
            game.Execute("frames 10");
            game.Execute("key blower = false");
            game.Execute("frames 5");
            game.Execute("key blower = true");
            game.Execute("frames 30");
            Assert.StartsWith("spinup playing, pitch 1.000, volume 1.000", Sources(game, "Blower"));
        }

        [Fact]
        public void AClickOnTheHandbrakeTogglesItsKeyAnimationAndClip()
        {
            using var game = Loco(new { type = "UnityEngine.AudioSource", child = "Handbrake" },
                new { type = "GP38Scripts.KeyValueAnimationToggler", child = "Handbrake", keyValue = "handbrake", setHandbrakeChildName = "Wheel",
                    setHandbrakeAnimation = "apply", setHandbrakeClip = "ratchet", releaseHandbrakeChildName = "Wheel", releaseHandbrakeAnimation = "release",
                    releaseHandbrakeClip = "clunk" },
                new { type = "UnityEngine.Transform", child = "Handbrake/Wheel" });
            // One frame runs so the toggler's start-up runs before the clicks.
            game.Execute("frames 1");
            // Each pickable click flips the handbrake key, and the label shows the next action.
            // The first click sets the handbrake and starts the apply animation on the Wheel child
            // and the ratchet clip on Handbrake's source.
            Assert.Contains("Handbrake: Release Handbrake\n  keys: compressor=True, handbrake=True", game.Execute("pickable Handbrake"));
            Assert.EndsWith("[Animation apply playing]", Part(game, "Wheel"));
            Assert.StartsWith("ratchet playing", Sources(game, "Handbrake"));
            // The second click releases the handbrake, playing the release animation and the clunk
            // clip on the same child and source.
            Assert.Contains("Handbrake: Set Handbrake\n  keys: compressor=True, handbrake=False", game.Execute("pickable Handbrake"));
            Assert.EndsWith("[Animation release playing]", Part(game, "Wheel"));
            Assert.StartsWith("clunk playing", Sources(game, "Handbrake"));
        }

        [Fact]
        public void InMultipleUnitTheThrottleLeverIsSwitchedOffAndRefusesThePlayerUntilTheValveIsCutOut()
        {
            // The hookup names Throttle as its throttle, which is how the disabler finds the lever
            // to switch off.
            using var game = Loco(new { type = "RollingStock.ContinuousControls.RadialAnimatedControl", child = "Throttle" },
                new { type = "UnityEngine.BoxCollider", child = "Throttle" },
                new { type = "RollingStock.LocomotiveCabControlsHookup", throttle = "Throttle" },
                new { type = "GP38Scripts.MUControlDisabler", child = "Cab" });
            game.Execute("mu on");
            Assert.Equal("The throttle is locked.", game.Execute("throttle 3"));
            // In MU mode the lever's control and its collider are both disabled and the lever
            // reads as unauthorized.
            Assert.EndsWith("[RadialAnimatedControl off, unauthorized, BoxCollider off]", Part(game, "Throttle"));
            game.Execute("mu off");
            Assert.Contains("notch 3", game.Execute("throttle 3"));
            // Cutting MU out restores both components, and the lever's authorization check passes
            // again.
            Assert.EndsWith("[RadialAnimatedControl on, BoxCollider on]", Part(game, "Throttle"));
            // A lever the game's access rules refuse this player stays refused once MU mode has come and gone.
            Child("Throttle").GetComponent<RollingStock.ContinuousControls.RadialAnimatedControl>()!.CheckAuthorized =
                () => Game.State.StateManager.Shared.PlayerAccess >= Game.AccessControl.AuthorizationRequirement.Engineer;
            // The check now requires Engineer access while the player holds only Player, so the
            // lever was refused before MU mode began. Leaving MU must restore that refusal rather
            // than authorize the lever.
            Game.State.StateManager.Shared.PlayerAccess = Game.AccessControl.AuthorizationRequirement.Player;
            game.Execute("mu on");
            game.Execute("mu off");
            Assert.Equal("The throttle is locked.", game.Execute("throttle 2"));
            Assert.EndsWith("[RadialAnimatedControl on, unauthorized, BoxCollider on]", Part(game, "Throttle"));
        }

        [Fact]
        public void MultipleUnitHosesAreBuiltForEachSideAndTypeGiven()
        {
            // The hose setup copies HoseMesh's renderer and its rubber material into each hose it
            // builds.
            using var game = Loco(new { type = "GP38Scripts.MUHose.MUHoseManager" },
                new { type = "UnityEngine.MeshRenderer", child = "HoseMesh", sharedMaterial = "rubber" },
                new { type = "GP38Scripts.MUHose.GP38MUHoseSetup", mainHoseProfile = "hang", hoseMeshPrefab = "HoseMesh",
                    mainBrakePipeLeft = "MBP_L", mainBrakePipeRight = "MBP_R", mainReservoirLeft = "MR_L" });
            // Two hundred frames give the manager and setup time to find the locomotive and build
            // the hoses.
            game.Execute("frames 200");
            string inspect = game.Execute("inspect");
            // Only three pipes are named, with no right-hand main reservoir, so exactly three
            // hoses are expected. Each hose is a named child of its pipe that carries an MUHose
            // and a mesh copy.
            foreach (string hose in new[] { "MBP_L on []\n  part MU_MainBrakePipe_Left", "MBP_R on []\n  part MU_MainBrakePipe_Right", "MR_L on []\n  part MU_MainReservoir_Left" })
            {
                Assert.Contains($"{hose} on [MUHose]\n    part MeshRenderer on [MeshFilter, MeshRenderer material rubber]", inspect);
            }
        }

        [Fact]
        public void AHoseManagerWithoutALocomotiveStopsAtItsSearchInsteadOfThrowingEverySecond()
        {
            // The manager goes on box-1, a car with no locomotive, instead of loco-diesel.
            var game = Start.Game(changeWorld: world => world["cars"]!.First(car => (string)car["id"]! == "box-1")["parts"] =
                JArray.FromObject(new[] { new { type = "GP38Scripts.MUHose.MUHoseManager" } }));
            var output = Console.Out;
            var log = new StringWriter();
            // Console output is captured so the manager's logged exceptions can be counted. The
            // session is disposed in finally because it is not in a using block.
            Console.SetOut(log);
            try
            {
                game.Execute("frames 300");
            }
            finally
            {
                // The real output is restored before the assertion, so a failure message is not
                // swallowed by the capture.
                Console.SetOut(output);
                game.Dispose();
            }
            // Splitting on the exception name and skipping the first piece leaves one piece per
            // occurrence. Single therefore demands exactly one logged NullReferenceException
            // across 300 frames.
            Assert.Single(log.ToString().Split("NullReferenceException").Skip(1));
        }

        /// <summary>
        /// Seven rows of 50 dots give 350 renderers, named Dot.000 to Dot.349 under Sign.
        /// </summary>
        private static readonly object[] SignParts = Enumerable.Range(0, 350).Select(i => (object)new { type = "UnityEngine.MeshRenderer", child = $"Sign/Dot.{i:000}" })
            .Append(new { type = "GP38Scripts.DotMatrix.DotMatrixDisplay", child = "Sign", onTexture = "lit" }).ToArray();

        [Fact]
        public void TheSignShowsAQueuedMessageCentredOnItsDots()
        {
            using var game = Loco(SignParts);
            // One frame lets the display collect its dots before a message is queued.
            game.Execute("frames 1");
            // The sign command queues the text and returns the dot grid, one 50-character row per
            // line with # marking a lit dot. Each row has 10 unlit dots before the text and 12
            // after.
            Assert.Equal(string.Join("\n", "..........#...#.#####.#.....#......###............", "..........#...#.#.....#.....#.....#...#...........",
                "..........#...#.#.....#.....#.....#...#...........", "..........#####.####..#.....#.....#...#...........",
                "..........#...#.#.....#.....#.....#...#...........", "..........#...#.#.....#.....#.....#...#...........",
                "..........#...#.#####.#####.#####..###............"), game.Execute("sign Hello"));
        }

        [Fact]
        public void AMessageWiderThanTheSignHoldsAtTheLeftThenSlidesUntilItsEndShows()
        {
            using var game = Loco(SignParts);
            game.Execute("frames 1");
            // The message starts at the sign's left edge, with its first column lit at column 0.
            Assert.StartsWith("#...#.#####.#.....#......###........#...#..###..##\n", game.Execute("sign HELLO WORLD"));
            game.Execute("frames 45");
            // After 45 frames the text has slid 16 columns left; the lit dot at column 18 of the
            // first row is now at column 2.
            Assert.StartsWith("..#......###........#...#..###..####..#.....###...\n", game.Execute("sign"));
        }

        [Fact]
        public void TheRunningNumberShowsTheKeysNumberRightAligned()
        {
            using var game = Loco(new { type = "RollingStock.RunningNumberRenderer", child = "Number", digitParents = new[] { "N0", "N1", "N2", "N3" },
                digitMeshes = Enumerable.Range(0, 10).Select(d => $"D{d}") });
            // Each digit place should have at most one active mesh (SingleOrDefault throws if it
            // has more). Each place is reported by the first two characters of the active mesh's
            // name, or "-" if none is active.
            string Shown() => string.Join(" ", new[] { "N0", "N1", "N2", "N3" }.Select(n => Child(n).Cast<Transform>().SingleOrDefault(d => d.gameObject.activeSelf)?.name[..2] ?? "-"));
            game.Execute("key RunningNumber = 472");
            // Four places right-align 472 as blank, 4, 7, 2.
            Assert.Equal("- D4 D7 D2", Shown());
            game.Execute("key RunningNumber = 7");
            // A shorter number blanks the unused leading places instead of leaving earlier digits
            // lit.
            Assert.Equal("- - - D7", Shown());
        }

        [Fact]
        public void TheAttachmentFollowsTheCouplerAtItsChosenEnd()
        {
            // Each coupler's end letter is what the attachment matches its attachToEnd against.
            using var game = Loco(new { type = "RollingStock.Coupler", child = "FrontCoupler", end = "F", localPosition = new[] { 0f, 0.5f, 6f } },
                new { type = "RollingStock.Coupler", child = "RearCoupler", end = "R", localPosition = new[] { 0f, 0.5f, -6f } },
                new { type = "GP38Scripts.CouplerAttachment", child = "Plow", attachToEnd = "R", positionOffset = new { x = 0f, y = -0.2f, z = -0.5f },
                    rotationOffset = new { x = 0f, y = 180f, z = 0f } });
            game.Execute("frames 10");
            // The rear coupler's (0, 0.5, -6) plus the offset (0, -0.2, -0.5) gives (0, 0.3,
            // -6.5).
            Assert.Equal("(0.00, 0.30, -6.50)", Child("Plow").position.ToString());
            Assert.EndsWith("turned 0 180 0", Part(game, "Plow"));
            // Moving the coupler after start-up checks that the attachment re-follows it every
            // frame instead of placing itself once.
            Child("RearCoupler").localPosition = new Vector3(0f, 0.5f, -7f);
            game.Execute("frames 1");
            // -7 plus the offset's -0.5 gives -7.5 after a single frame.
            Assert.Equal("(0.00, 0.30, -7.50)", Child("Plow").position.ToString());
        }

        [Fact]
        public void ChildAudioSourcesGoToTheLocomotiveMixerGroup()
        {
            // A bare type string adds the initializer with no settings on the car itself.
            using var game = Loco(new { type = "UnityEngine.AudioSource", child = "Horn/Chime" }, "GP38Scripts.AudioSourceInitializer");
            game.Execute("frames 1");
            string inspect = game.Execute("inspect");
            // Loop A, the engine's own source, and the newly added Horn/Chime both end up routed
            // to the Locomotive group.
            Assert.Contains("Loop A on [AudioSource to Locomotive]", inspect);
            Assert.Contains("Chime on [AudioSource to Locomotive]", inspect);
        }

        [Fact]
        public void PlayingSourcesAreLoggedEveryFiveSeconds()
        {
            using var game = Loco(new { type = "GP38Scripts.AudioDebugLogger", child = "Debug" });
            var output = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                game.Execute("frames 330");
            }
            finally
            {
                Console.SetOut(output);
            }
            // At 0 s the engine sound has not played yet (Start comes before the first fixed step), then at 5 and 10 s.
            Assert.Equal(2, log.ToString().Split("Audio Source Playing: PrimeMoverLoop\nVolume: 1\nLoop: False\nPitch: 1\nSpatial Blend: 0\nAttached GameObject: Loop A").Length - 1);
        }

        [Fact]
        public void MaterialsOnTheSharedCarShaderGetTheGamesCarShaderAndWearTextures()
        {
            // The shared shader's name, as the part's own code matches it.
            string shared = Regex.Match(File.ReadAllText(Path.Combine(Start.Root, "001_GP38Scripts", "src", "SkinnedMeshShaderHelper.cs")), "shader.name == \"([^\"]+)\"").Groups[1].Value;
            // Only the paint material uses the shared shader; glass keeps its own.
            using var game = Loco(new { type = "UnityEngine.SkinnedMeshRenderer", child = "Body", sharedMaterials = new object[] { new { name = "paint", shader = new { name = shared } }, new { name = "glass" } } },
                new { type = "SkinnedMeshShaderHelper", child = "Body" });
            game.Execute("frames 1");
            // The paint material is switched to the car shader with the wear texture, and glass is
            // reported as Standard.
            Assert.EndsWith("[SkinnedMeshRenderer materials paint (Car Shader, Wear Noise), glass (Standard), SkinnedMeshShaderHelper]", Part(game, "Body"));
        }

        [Fact]
        public void TheSkipButtonHoldsSkipForwardWhilePressed()
        {
            using var game = Loco(new { type = "GP38Scripts.SkipForwardButton", child = "Skip" });
            game.Execute("frames 1");
            // The listing shows the keys while the button is held and again after release:
            // SkipForward true only during the press.
            Assert.EndsWith("keys: SkipForward=True, compressor=True\n  released: SkipForward=False, compressor=True", game.Execute("pickable Skip"));
        }
    }
}
