/*
 * Tests the GP38Scripts cab behaviours by attaching them to loco-diesel through the world's car
 * parts; each part names a script type, a child object to put it on and its fields. Loco starts
 * such a game, selects the locomotive and runs one frame. Each test then drives it with console
 * commands (picking controls, setting keys, throttle and reverser, running frames or game time).
 * It reads the results from the locomotive's keys, from the inspector or from the child transforms
 * that Child finds.
 */
using System.Linq;
using Model;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Mods.Tests
{
    /// <summary>001's cab scripts, which only the locomotive prefab attaches: the world's car "parts" add them.</summary>
    public class GP38ScriptsCabTests
    {
        private static Host.Session Loco(params object[] parts)
        {
            // One frame is run before returning, so the attached scripts have been through a frame
            // before a test drives them.
            var game = Start.Game(changeWorld: Start.WithParts("loco-diesel", parts));
            game.Execute("select loco-diesel");
            game.Execute("frames 1");
            return game;
        }

        /// <summary>
        /// Transform.Find gives null for a missing name, so a test fails at the first use of a
        /// child that does not exist.
        /// </summary>
        private static Transform Child(string name) => TrainController.Shared.CarForId("loco-diesel")!.transform.Find(name)!;

        [Fact]
        public void TheHeadlightSwitchCyclesItsEndsBitsAndTheDitchLightsAlternateAfterTheFlashButtonOrTheHorn()
        {
            using var game = Loco(new { type = "GP38Scripts.HeadlightControlManager", child = "SwitchF", isFrontHeadlight = true },
                new { type = "GP38Scripts.HeadlightControlManager", child = "SwitchR" }, "GP38Scripts.DitchLightController");
            // The headlight key packs both ends: the front's Dim is 1, and the next pick gives 2.
            Assert.Contains("Front Headlight: Dim\n  keys: compressor=True, headlight=1", game.Execute("pickable SwitchF"));
            Assert.Contains("headlight=2", game.Execute("pickable SwitchF"));
            game.Execute("frames 3");
            Assert.Equal(90f, Child("SwitchF").localEulerAngles.y, 0.1f);
            // Rear Dim adds 4 to the front's 2, giving 6; the front's Off then clears the front's
            // part, leaving 4.
            Assert.Contains("Rear Headlight: Dim\n  keys: compressor=True, headlight=6", game.Execute("pickable SwitchR"));
            Assert.Contains("Front Headlight: Off\n  keys: compressor=True, headlight=4", game.Execute("pickable SwitchF"));
            game.Execute("key DitchLightsActive = true");
            Assert.Contains("DitchLightL=True, DitchLightR=True", game.Execute("loco"));
            // The flash button key reads False straight after being set, yet the lights alternate
            // below, so the press is taken at once.
            Assert.Equal("DitchLightFlashButton=False", game.Execute("key DitchLightFlashButton = true"));
            // After 7 frames the left light is out, after 15 more the two have swapped, and after
            // 900 both burn steadily again.
            game.Execute("frames 7");
            Assert.Contains("DitchLightL=False, DitchLightR=True", game.Execute("loco"));
            game.Execute("frames 15");
            Assert.Contains("DitchLightL=True, DitchLightR=False", game.Execute("loco"));
            game.Execute("frames 900");
            Assert.Contains("DitchLightL=True, DitchLightR=True", game.Execute("loco"));
            // With the horn toggle on, sounding the horn starts the same alternation as the flash
            // button.
            game.Execute("key DitchLightHornToggle = true");
            game.Execute("key horn = 1");
            game.Execute("frames 7");
            Assert.Contains("DitchLightL=False, DitchLightR=True", game.Execute("loco"));
        }

        [Fact]
        public void AClassLightStepsItsColourFromOffAndAnAuxLightFadesToItsKeysState()
        {
            using var game = Loco(new { type = "UnityEngine.MeshRenderer", child = "Class" },
                new { type = "GP38Scripts.ClassLightToggle2", child = "Class", textures = new[] { "off", "green", "white" }, offMaterial = "dark", coloredMaterial = "lit" },
                new { type = "UnityEngine.Light", child = "Aux" },
                new { type = "GP38Scripts.Lights.AuxDimmableLightControl", child = "Aux", lightKeyValue = "aux" });
            // Off is applied at the start, and the aux light, lit in the scene, fades out on its first state 0.
            game.Execute("frames 30");
            Assert.Contains("Class on [MeshRenderer material dark (Instance) texture off", game.Execute("inspect"));
            Assert.Contains("Aux on [Light intensity 0,", game.Execute("inspect"));
            // A plain pick steps up from Off to green, sets the key to 1 and switches to the lit
            // material.
            Assert.Contains("Current Color: green\n  keys: ClassLight_Class=1", game.Execute("pickable Class"));
            Assert.Contains("Class on [MeshRenderer material lit (Instance) texture green", game.Execute("inspect"));
            // A shift pick steps back, from green to Off, then wraps round to white, the last
            // colour, with key 2; a ctrl pick goes straight to Off.
            Assert.Contains("Current Color: Off", game.Execute("pickable Class shift"));
            Assert.Contains("Current Color: white\n  keys: ClassLight_Class=2", game.Execute("pickable Class shift"));
            Assert.Contains("Current Color: Off\n  keys: ClassLight_Class=0", game.Execute("pickable Class ctrl"));
            // A colour it lacks throws out of its key observer: logged as the engine does, and play goes on.
            Assert.Equal("", game.Execute("key ClassLight_Class = 9"));
            game.Execute("key aux = 1");
            game.Execute("frames 30");
            Assert.Contains("Aux on [Light intensity 0.5,", game.Execute("inspect"));
        }

        [Fact]
        public void NightLightsBurnUntilSixAndTheGyralightSweepsOnlyWithItsKeyAndTheHeadlightOn()
        {
            using var game = Loco(new { type = "GP38Scripts.AutoLightController", controlledLights = new[] { "Night" }, turbineAudio = "Turbine", enableFlash = false },
                new { type = "GP38Scripts.GyralightController", child = "Gyra", keyValueName = "gyra", headlightKeyValue = "headlight" });
            game.Execute("frames 30");
            Assert.Contains("Night on [Light intensity 1]", game.Execute("inspect"));
            game.Execute("key gyra = true");
            // The gyralight's key alone does not move it: it stays at the identity rotation until
            // the headlight key is also set.
            Assert.Equal(Quaternion.identity, Child("Gyra").localRotation);
            game.Execute("key headlight = 2");
            var swept = Child("Gyra").localRotation;
            Assert.NotEqual(Quaternion.identity, swept);
            game.Execute("key gyra = false");
            // Clearing the key stops the sweep where it is, not back at the identity rotation.
            Assert.Equal(swept, Child("Gyra").localRotation);
            game.Execute("wait 31");
            Assert.Contains("Night on [Light intensity 0]", game.Execute("inspect"));
        }

        [Fact]
        public void TheFanComesOnAt170WithTheEngineRunningRampsUpInFiveSecondsAndCoolsItBackTo160()
        {
            // The engine starts at 169.9, just under the 170 at which the fan comes on, and the
            // fan stays off until EngRun is set.
            using var game = Loco(new { type = "GP38Scripts.EngineTemperatureSimulation", engineTemperature = 169.9f },
                new { type = "GP38Scripts.CoolingFanController", child = "Fan", fanTransform = "Fan", audioSource = "FanSound" });
            game.Execute("frames 60");
            Assert.Contains("CoolingFanStatus_Fan=False", game.Execute("loco"));
            game.Execute("key EngRun = true");
            game.Execute("frames 60");
            Assert.Contains("CoolingFanStatus_Fan=True", game.Execute("loco"));
            game.Execute("frames 150");
            // The idle engine's 318 rpm / 3.8, the loop pitched at rpm / 250.
            Assert.Contains("CoolingFanRPM_Fan=83.68421, CoolingFanStatus_Fan=True", game.Execute("loco"));
            // 83.68 / 250 = 0.335, the pitch shown.
            Assert.Contains("FanSound: (no clip) stopped, pitch 0.335", game.Execute("loco"));
            Assert.NotEqual(Quaternion.identity, Child("Fan").localRotation);
            game.Execute("frames 900");
            // After 900 more frames the fan has cooled the engine back to 160 and stopped, with
            // its rpm at 0.
            Assert.Contains("CoolingFanRPM_Fan=0, CoolingFanStatus_Fan=False", game.Execute("loco"));
        }

        [Fact]
        public void TheReverserPlaysTheClipOfTheMoveItMakesOnTheLocomotiveMixerGroup()
        {
            var clips = new[] { "RevF", "RevR", "FortoC", "RevtoC", "CtoFor", "CtoRev" };
            // Each clip field is given a clip of its own name, so the reverser line shows which
            // field it played.
            var part = new JObject { ["type"] = "GP38Scripts.LocomotiveReverserAudio", ["child"] = "Reverser" };
            foreach (string clip in clips)
            {
                part[clip] = clip;
            }
            using var game = Loco(part);
            Assert.Equal("Locomotive", Child("Reverser").GetComponent<AudioSource>()!.outputAudioMixerGroup!.name);
            // Moving out of centre plays RevF or RevR, and moving back to centre plays FortoC or
            // RevtoC, depending on the side it came from.
            Assert.Contains("Reverser: RevF playing", game.Execute("reverser 1"));
            Assert.Contains("Reverser: FortoC playing", game.Execute("reverser 0"));
            Assert.Contains("Reverser: RevR playing", game.Execute("reverser -1"));
            Assert.Contains("Reverser: RevtoC playing", game.Execute("reverser 0"));
        }

        [Fact]
        public void TheThreeDigitDisplayShowsTheSpeedInTensUnitsAndTenthsAndStopsAt99Point9()
        {
            var digits = new[] { "D1", "D2", "D3", "DP" }.Select(d => (object)new { type = "UnityEngine.MeshRenderer", child = d, sharedMaterial = "digit" });
            using var game = Loco(digits.Append(new { type = "GP38Scripts.CarGaugeDisplay", child = "Gauge", digit1 = "D1", digit2 = "D2", digit3 = "D3",
                decimalPoint = "DP", numberTextures = Enumerable.Range(0, 10).Select(n => $"n{n}"), decimalTexture = "dot" }).ToArray());
            var car = TrainController.Shared.CarForId("loco-diesel")!;
            // Velocity is in metres per second: 45.25 mph ÷ 2.23694 ≈ 20.23 m/s, shown as tens 4,
            // units 5 and tenths 2.
            car.velocity = 45.25f / 2.23694f;
            game.Execute("frames 1");
            string shown = game.Execute("inspect");
            Assert.Equal(new[] { "n4", "n5", "n2", "dot" }, new[] { "D1", "D2", "D3", "DP" }.Select(d => shown.Split($"{d} on [MeshRenderer material digit (Instance) texture ")[1].Split(']')[0]));
            // 120 mph is more than three digits can show, so all three read 9, the 99.9 of the
            // test name.
            car.velocity = 120f / 2.23694f;
            game.Execute("frames 1");
            shown = game.Execute("inspect");
            Assert.Equal(new[] { "n9", "n9", "n9" }, new[] { "D1", "D2", "D3" }.Select(d => shown.Split($"{d} on [MeshRenderer material digit (Instance) texture ")[1].Split(']')[0]));
        }

        [Fact]
        public void AnOverheatedEngineIsHeldAtNotchFourUntilItCools()
        {
            // At notch 8 it heats 0.8 °F a second and loses 1.81 to the air: under its 250 °F limit after a second.
            using var game = Loco(new { type = "GP38Scripts.EngineTemperatureSimulation", engineTemperature = 251f, ambientCoolingRate = 0.01f });
            game.Execute("throttle 8");
            // At 251 °F, over its 250 limit, a throttle of 8 is held at notch 4.
            Assert.Contains("notch 4, reverser 0, 570 rpm", game.Execute("frames 1") + game.Execute("loco"));
            Assert.Contains("notch 8,", game.Execute("frames 60") + game.Execute("loco"));
            // Notch 3 is below the hold and is taken as set.
            Assert.Contains("notch 3, reverser 0, 497 rpm", game.Execute("throttle 3"));
        }
    }
}
