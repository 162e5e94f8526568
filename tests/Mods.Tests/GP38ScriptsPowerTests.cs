using System;
using System.Linq;
using Model;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace Mods.Tests
{
    /// <summary>001's power, air, exhaust, gauge and brake-sound scripts, which only the locomotive prefab attaches.</summary>
    public class GP38ScriptsPowerTests
    {
        private readonly ITestOutputHelper output;

        public GP38ScriptsPowerTests(ITestOutputHelper output) => this.output = output;

        private static Host.Session Loco(params object[] parts)
        {
            var game = Start.Game(changeWorld: world =>
                world["cars"]!.First(car => (string)car["id"]! == "loco-diesel")["parts"] = JArray.FromObject(parts));
            game.Execute("select loco-diesel");
            game.Execute("frames 1");
            return game;
        }

        private static BaseLocomotive Diesel => (BaseLocomotive)TrainController.Shared.CarForId("loco-diesel")!;

        private const string Sd40 = "GP38Scripts.RealisticPrimeMover.";

        [Fact]
        public void TheSd40RampsItsNotchUnderTheHorsepowerCapDropsThroughTheTransitionAndEasesOffInASlip()
        {
            using var game = Loco(new { type = Sd40 + "TractiveEffortOverride", enableOverride = false }, Sd40 + "SD40EnhancedPrimeMover", Sd40 + "WheelStateToKey",
                new { type = Sd40 + "SD40SpeedTransitionAudio", child = "Transition", speedTransitionUpClip = "up", speedTransitionDownClip = "down" });
            game.Execute("frames 31");
            game.Execute("key CSER = true");
            game.Execute("key CSGF = true");
            game.Execute("reverser 1");
            // 7 s a notch up; the rpm slews 585 rpm in 25 s toward the notch's 362.
            Assert.Contains("notch 1, reverser 1, 316 rpm, 0 A, 0.0 mph, tractive effort 0 lb", game.Execute("throttle 1"));
            game.Execute("frames 105");
            Assert.Contains("362 rpm, 93 A, 0.0 mph, tractive effort 20000 lb", game.Execute("loco"));
            game.Execute("frames 110");
            Assert.Contains("362 rpm, 186 A, 0.0 mph, tractive effort 40000 lb", game.Execute("loco"));
            // Up through 23 mph: the up clip, power dropped and held, then rebuilt in 3 s to the cap 135 hp x 375 / 30 mph.
            Diesel.velocity = 30f / 2.23694f;
            game.Execute("frames 30");
            Assert.Contains("0 A, 30.0 mph, tractive effort 0 lb", game.Execute("loco"));
            Assert.Contains("Transition: (no clip) stopped, pitch 1.000, played once up", game.Execute("loco"));
            game.Execute("frames 120");
            Assert.Contains("65 A, 30.0 mph, tractive effort 1688 lb", game.Execute("loco"));
            Diesel.velocity = 15f / 2.23694f;
            Assert.Contains("played once down", game.Execute("frames 1") + game.Execute("loco"));
            game.Execute("frames 150");
            Assert.Contains("105 A, 15.0 mph, tractive effort 3375 lb", game.Execute("loco"));
            // A slip cuts the effort to 30% in 1 s and sands; 3 s after it ends the effort comes back over 8 s.
            Diesel.WheelState = CarWheelState.Slipping;
            game.Execute("frames 31");
            Assert.Contains("32 A, 15.0 mph, tractive effort 1013 lb", game.Execute("loco"));
            Assert.Contains("sandwheelslipcontrol=True, wheelLock=False, wheelSlip=True", game.Execute("loco"));
            Diesel.WheelState = CarWheelState.Tracking;
            game.Execute("frames 340");
            Assert.Contains("105 A, 15.0 mph, tractive effort 3375 lb", game.Execute("loco"));
            Assert.Contains("sandwheelslipcontrol=False, wheelLock=False, wheelSlip=False", game.Execute("loco"));
            game.Execute("key isoswitchkv = true");
            Assert.Contains("notch 1, reverser 1, 315 rpm, 0 A, 15.0 mph, tractive effort 0 lb", game.Execute("loco"));
        }

        [Fact]
        public void TheCompressorLoopAndRateFollowTheNotchAndItsEndClipPlaysWhenItStops()
        {
            using var game = Loco(new { type = "UnityEngine.AudioSource", child = "Compressor" }, new { type = "GP38Scripts.CompressorAudioController", child = "Compressor",
                loopClips = Enumerable.Range(0, 9).Select(n => $"loop{n}"), endClip = "end" });
            var air = Diesel.GetComponent<Model.Physics.LocomotiveAirSystem>()!;
            game.Execute("key compressor = true");
            game.Execute("frames 30");
            Assert.Contains("Compressor: loop0 playing", game.Execute("loco"));
            Assert.Equal(0.5f, air.compressorRate);
            Assert.Contains("Compressor: loop6 playing", game.Execute("throttle 6"));
            Assert.Equal(1.45f, air.compressorRate);
            Assert.Contains("Compressor: end playing", game.Execute("key compressor = false") + game.Execute("loco"));
        }

        [Fact]
        public void TheSecondFanTurnsWithTheEngineRpmWithoutATemperature()
        {
            using var game = Loco(new { type = "GP38Scripts.CoolingFanController2", child = "Fan2", fanTransform = "Fan2", audioSource = "Fan2Sound" },
                "GP38Scripts.EngineTemperatureSimulation");
            game.Execute("frames 180");
            Assert.Contains("CoolingFanRPM_Fan2=83.68421, CoolingFanStatus_Fan2=True", game.Execute("loco"));
            Assert.Contains("Fan2Sound: (no clip) stopped, pitch 0.335", game.Execute("loco"));
        }
    }
}
