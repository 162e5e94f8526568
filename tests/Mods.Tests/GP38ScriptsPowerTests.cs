using System.Linq;
using Model;
using UnityEngine;
using Xunit;

namespace Mods.Tests
{
    /// <summary>001's power, air, exhaust, gauge and brake-sound scripts, which only the locomotive prefab attaches.</summary>
    public class GP38ScriptsPowerTests
    {
        private static Host.Session Loco(params object[] parts)
        {
            var game = Start.Game(changeWorld: Start.WithParts("loco-diesel", parts));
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
            Assert.Contains("Transition: (no clip) stopped, pitch 1.000, volume 1.000, played once up", game.Execute("loco"));
            game.Execute("frames 120");
            Assert.Contains("65 A, 30.0 mph, tractive effort 1688 lb", game.Execute("loco"));
            Diesel.velocity = 15f / 2.23694f;
            Assert.Contains("played once down", game.Execute("frames 1") + game.Execute("loco"));
            game.Execute("frames 150");
            Assert.Contains("105 A, 15.0 mph, tractive effort 3375 lb", game.Execute("loco"));
            // Too light to hold even 30% of it (a quarter of 3000 lb), the wheels slip: the effort is cut to 30% in 1 s and
            // sands; 3 s after the slip ends (its weight back) the effort comes back over 8 s.
            Diesel.Definition.WeightEmpty = 3000f;
            game.Execute("frames 31");
            Assert.Contains("32 A, 15.0 mph, tractive effort 1013 lb", game.Execute("loco"));
            Assert.Contains("sandwheelslipcontrol=True, throttle=0.125, wheelLock=False, wheelSlip=True", game.Execute("loco"));
            Diesel.Definition.WeightEmpty = 248000f;
            game.Execute("frames 340");
            Assert.Contains("105 A, 15.0 mph, tractive effort 3375 lb", game.Execute("loco"));
            Assert.Contains("sandwheelslipcontrol=False, throttle=0.125, wheelLock=False, wheelSlip=False", game.Execute("loco"));
            game.Execute("key isoswitchkv = true");
            Assert.Contains("notch 1, reverser 1, 315 rpm, 0 A, 15.0 mph, tractive effort 0 lb", game.Execute("loco"));
            // Braked hard (above 42 psi) while moving, the wheels lock.
            Diesel.air!.BrakeCylinder.Pressure = 50f;
            Assert.Contains("wheelLock=True, wheelSlip=False", game.Execute("frames 2") + game.Execute("loco"));
        }

        [Fact]
        public void WithoutAWheelStateMonitorTheSd40TakesTheSlipFromTheLocomotive()
        {
            using var game = Loco(new { type = Sd40 + "TractiveEffortOverride", enableOverride = false }, Sd40 + "SD40EnhancedPrimeMover");
            game.Execute("frames 31");
            game.Execute("key CSER = true");
            game.Execute("key CSGF = true");
            game.Execute("reverser 1");
            game.Execute("throttle 1");
            Assert.Contains("tractive effort 40000 lb", game.Execute("frames 215") + game.Execute("loco"));
            Diesel.Definition.WeightEmpty = 3000f;
            Assert.Contains("tractive effort 12000 lb", game.Execute("frames 31") + game.Execute("loco"));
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
            Assert.NotEqual(Quaternion.identity, Child("Fan2").localRotation);
            Diesel.GetComponent<Model.Physics.PrimeMover>()!.running = false;
            game.Execute("frames 160");
            Assert.Contains("CoolingFanRPM_Fan2=0, CoolingFanStatus_Fan2=True", game.Execute("loco"));
        }

        [Fact]
        public void EachEngineStartGivesOneSmokeBurstThatRampsDown()
        {
            using var game = Loco(new { type = "RollingStock.Steam.SteamChuffParticleController", child = "Smoke" }, "GP38Scripts.GP38SmokeController");
            var smoke = Diesel.GetComponentInChildren<RollingStock.Steam.SteamChuffParticleController>(true)!;
            var effort = typeof(RollingStock.Steam.SteamChuffParticleController).GetField("_targetTractiveEffort", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
            string Smoke() => $"{(smoke.gameObject.activeSelf ? "on" : "off")} {(smoke.isStopped ? "stopped" : "emitting")} {effort.GetValue(smoke)}";
            Assert.Equal("off stopped 0", Smoke());
            game.Execute("key EngStart = true");
            game.Execute("frames 160");
            Assert.Equal("on emitting 0.05", Smoke());
            // 10 s at the top, then 2 s down to nothing, and off 5 s later.
            game.Execute("frames 315");
            Assert.InRange((float)effort.GetValue(smoke)!, 0.02f, 0.035f);
            game.Execute("frames 200");
            Assert.Equal("off stopped 0", Smoke());
            game.Execute("key EngStart = false");
            game.Execute("key EngStart = true");
            game.Execute("frames 160");
            Assert.Equal("off stopped 0", Smoke());
            game.Execute("key EngStop = true");
            game.Execute("key EngStart = false");
            game.Execute("key EngStart = true");
            game.Execute("frames 160");
            Assert.Equal("on emitting 0.05", Smoke());
        }

        [Fact]
        public void TheExhaustPlaysTheNotchLoopAtTheEnginesPitchLoudWithTheAmpsAndStopsWithoutFuel()
        {
            using var game = Loco(new { type = "Audio.ExhaustAudioController", sourceA = "ExhaustA", sourceB = "ExhaustB", notchLoops = Enumerable.Range(0, 9).Select(n => $"loop{n}"),
                transitionsUp = Enumerable.Range(0, 8).Select(n => $"up{n}"), transitionsDown = Enumerable.Range(0, 8).Select(n => $"down{n}") });
            Assert.Contains("ExhaustB: loop0 playing, pitch 1.000, volume 0.000", game.Execute("loco"));
            // Up one notch: its transition, then the loop, each faded in over 0.25 s; 150 A of 1500 is a tenth of 0.75.
            game.Execute("throttle 1");
            Assert.Contains("ExhaustA: up0 playing", game.Execute("loco"));
            game.Execute("frames 20");
            Assert.Contains("ExhaustB: loop1 playing, pitch 1.000, volume 0.075", game.Execute("loco"));
            Assert.DoesNotContain("Exhaust", string.Join("\n", game.Execute("fuel empty").Split('\n').Where(line => line.Contains(" playing"))));
            // Refuelled in notch 4, the loop starts audible, at the engine sound's pitch.
            Diesel.transform.Find("Engine Sound/Loop A")!.GetComponent<AudioSource>()!.pitch = 1.02f;
            game.Execute("throttle 4");
            Assert.Contains("loop4 playing, pitch 1.020, volume 0.413", game.Execute("fuel full"));
        }

        private static Transform Child(string name) => Diesel.transform.Find(name)!;

        [Fact]
        public void TheBrakeAirflowAndLoadNeedlesFollowTheCabHookupTheFlowAndTheAmps()
        {
            using var game = Loco(new { type = "RollingStock.Gauge", child = "BC" }, new { type = "RollingStock.LocomotiveCabControlsHookup", child = "Cab", brakeCylinder = "BC" },
                new { type = "GP38Scripts.AirBrakeGaugeController", child = "BCGauge", needle = "BCNeedle", selectedGauge = "brakeCylinder", scaleDifferenceRotation = 10, maxRotation = 160 },
                new { type = "GP38Scripts.AirflowGauge", child = "Airflow", rotationObject = "AirflowNeedle", audioSource = "AirflowSound" },
                new { type = "GP38Scripts.DieselStats", child = "LoadMeter" });
            // The pipe charges with the main reservoir (1 psi a second): the train line stands below the feed valve, so the
            // flow into the four cars behind is not shown.
            game.Execute("frames 600");
            Assert.Equal(302f, Child("AirflowNeedle").localEulerAngles.z, 0.1f);
            Assert.Contains("AirflowSound: (no clip) stopped, pitch 1.000, volume 0.000", game.Execute("loco"));
            game.Execute("press f11");
            string stats = game.Execute("click Locomotive Stats");
            Assert.Contains("[Label] Main Reservoir Pressure: 20 PSI", stats);
            Assert.Contains("[Label] Brake Pipe: 20 PSI", stats);
            // The independent at 12 psi: the brake needle at 12 degrees.
            game.Execute("brake 5 12");
            game.Execute("frames 30");
            Assert.Equal(12f, Child("BCNeedle").localEulerAngles.x, 0.1f);
            // Full amps swing the load meter to its stop, and in neutral it reads nothing.
            game.Execute("key reverser = 1");
            game.Execute("throttle 8");
            Assert.Equal(136.49f, Child("LoadMeter").localEulerAngles.z, 0.1f);
            game.Execute("key reverser = 0");
            Assert.Equal(334.52f, Child("LoadMeter").localEulerAngles.z, 0.1f);
            // Charged, applied and released: the pipe at the locomotive meets the feed valve 4 s after the release, before the
            // cars behind it, and the needle and its loop show the flow to them until they are charged.
            game.Execute("frames 3000");
            game.Execute("brake 20");
            game.Execute("frames 300");
            game.Execute("brake 0");
            game.Execute("frames 240");
            Assert.Contains("brake pipe 90.0", game.Execute("loco"));
            Assert.InRange(Child("AirflowNeedle").localEulerAngles.z, 310f, 350f);
            Assert.DoesNotContain("AirflowSound: (no clip) stopped, pitch 1.000, volume 0.000", game.Execute("loco"));
            game.Execute("frames 900");
            Assert.Equal(302f, Child("AirflowNeedle").localEulerAngles.z, 0.1f);
            Assert.Contains("AirflowSound: (no clip) stopped, pitch 1.000, volume 0.000", game.Execute("loco"));
        }

        [Fact]
        public void TheDigitalSpeedometerShowsTheWheelSpeedWhileRunningAndTheButtonCyclesTheMphChangeDisplay()
        {
            string[] digits = { "S1", "S2", "SP", "M10", "M1", "M01", "M100", "MNeg", "MDP" };
            var numbers = Enumerable.Range(0, 10).Select(n => $"n{n}");
            using var game = Loco(digits.Select(d => (object)new { type = "UnityEngine.MeshRenderer", child = d, sharedMaterial = "digit" })
                .Append(new { type = "RollingStock.Gauge", child = "Speed" }).Append(new { type = "RollingStock.LocomotiveCabControlsHookup", child = "Cab", speedometer = "Speed" })
                .Append(new { type = "GP38Scripts.DigitalSpeedometer", child = "Speedometer", digit1 = "S1", digit2 = "S2", decimalPoint = "SP", numberTextures = numbers, decimalTexture = "dot" })
                .Append(new { type = "MPHChangeDisplay", child = "Change", digitTens = "M10", digitOnes = "M1", digitTenths = "M01", digitHundreds = "M100", negativeSign = "MNeg",
                    decimalPoint = "MDP", numberTextures = numbers, negativeTexture = "minus" }).ToArray());
            string Shown(params string[] names) => string.Join(" ", names.Select(d => Child(d).gameObject.activeSelf ? Child(d).GetComponent<Renderer>()!.material!.mainTexture?.name switch { null => "-", "" => "blank", var n => n } : "off"));
            Diesel.velocity = 7.25f / 2.23694f;
            game.Execute("frames 31");
            Assert.Equal("blank blank off blank blank blank off off off", Shown(digits));
            // Running: 7.2 mph; the change display's first second counts from the 0 it started at, past its 99.9.
            game.Execute("key EngRun = true");
            game.Execute("frames 31");
            Assert.Equal("n7 n2 dot n9 n9 n9 off off -", Shown(digits));
            Diesel.velocity = 7.75f / 2.23694f;
            game.Execute("frames 31");
            Assert.Equal("n7 n7 dot n3 n0 n0 off off -", Shown(digits));
            // The button: feet run (7.75 mph is 11.4 ft a second), then the count is kept, then back to mph a minute.
            game.Execute("key digitalsbutton = true");
            game.Execute("frames 124");
            Assert.Equal("n0 n0 n4 n5 off off", Shown("M10", "M1", "M01", "M100", "MNeg", "MDP"));
            game.Execute("key digitalsbutton = true");
            Diesel.velocity = 0f;
            game.Execute("frames 62");
            Assert.Equal("n0 n0 n4 n5", Shown("M10", "M1", "M01", "M100"));
            Assert.Contains("digitalsFeet=45, digitalsMode=2, digitalsbutton=False", game.Execute("loco"));
            game.Execute("key digitalsbutton = true");
            game.Execute("frames 31");
            // Back to mph a minute, from the 7.75 mph it last saw to the stop: past -99.9.
            Assert.Equal("n9 n9 n9 off minus -", Shown("M10", "M1", "M01", "M100", "MNeg", "MDP"));
            game.Execute("key EngRun = false");
            Assert.Equal("blank blank off blank blank blank off off off", Shown(digits));
        }

        [Fact]
        public void TheBrakeSoundsPlayWhileThePipeMovesWhileBrakingSlowlyAndAsTheIndependentMoves()
        {
            using var game = Loco(new { type = "RollingStock.Gauge", child = "BC" }, new { type = "RollingStock.Gauge", child = "Speed" },
                new { type = "RollingStock.LocomotiveCabControlsHookup", child = "Cab", brakeCylinder = "BC", speedometer = "Speed" },
                new { type = "UnityEngine.AudioSource", child = "AutoBrake" }, new { type = "GP38Scripts.AutomaticBrakeSoundController", child = "AutoBrake", automaticAirBrakeLoop = "exhaust" },
                new { type = "GP38Scripts.BrakeSquealController", child = "Squeal", squealClip = "squeal" },
                new { type = "GP38Scripts.IndBrakeRel", child = "Release", pressureSoundClip = "hiss" },
                new { type = "GP38Scripts.LocomotiveBrakeSound", child = "LocoBrake", brakeSoundClip = "bail" });
            // The pipe charging (20 psi) with the main reservoir: the loop plays, the train line short of the feed valve;
            // then vented to the equalising 15: the loop plays while air flows from the cars behind, stops after.
            Assert.Contains("AutoBrake: exhaust playing", game.Execute("frames 600") + game.Execute("loco"));
            Assert.Contains("AutoBrake: exhaust playing", game.Execute("brake 75") + game.Execute("frames 30") + game.Execute("loco"));
            Assert.Contains("AutoBrake: exhaust stopped", game.Execute("frames 390") + game.Execute("loco"));
            // Squeal below 20 mph with the cylinder applied (5 psi reduced: 12.5 of 72 psi), higher below 3 mph.
            Diesel.velocity = 10f / 2.23694f;
            game.Execute("frames 31");
            Diesel.velocity = 2f / 2.23694f;
            Assert.Contains("Squeal: squeal playing, pitch 1.033, volume 0.174", game.Execute("frames 2") + game.Execute("loco"));
            // Slowed again within its 1 s fade-out, it squeals on.
            Diesel.velocity = 25f / 2.23694f;
            game.Execute("frames 10");
            Diesel.velocity = 10f / 2.23694f;
            Assert.Contains("Squeal: squeal playing", game.Execute("frames 31") + game.Execute("loco"));
            Diesel.velocity = 25f / 2.23694f;
            Assert.Contains("Squeal: squeal stopped", game.Execute("frames 31") + game.Execute("loco"));
            // The independent applied silences the release hiss; released, it hisses.
            game.Execute("brake 75 10");
            Assert.Contains("Release: hiss stopped", game.Execute("frames 31") + game.Execute("loco"));
            Assert.Contains("Release: hiss playing", game.Execute("brake 75 0"));
            // Bailing off: the locomotive brake's own clip, faded out in 4 s once applied again, and in at the next bail-off.
            Assert.Contains("LocoBrake: bail playing", game.Execute("brake 75 -1"));
            game.Execute("frames 60");
            game.Execute("brake 75 10");
            Assert.Contains("LocoBrake: bail stopped", game.Execute("frames 130") + game.Execute("loco"));
            Assert.Contains("LocoBrake: bail playing", game.Execute("brake 75 -1"));
            // Released once the main reservoir has charged: as the train line meets the feed valve, the loop fades out from
            // the flow's volume (about half) in its second.
            game.Execute("frames 2400");
            game.Execute("brake 0 0");
            var air = Diesel.GetComponent<Model.Physics.LocomotiveAirSystem>()!;
            while (air.trainBrakePressure < air.brakeFeedValvePressure - 0.05f)
            {
                game.Execute("frames 1");
            }
            Assert.Contains("AutoBrake: exhaust playing", game.Execute("frames 8") + game.Execute("loco"));
            Assert.Contains("AutoBrake: exhaust stopped", game.Execute("frames 30") + game.Execute("loco"));
        }

        [Fact]
        public void ASquealWithoutCabGaugesStaysQuietWithoutErrors()
        {
            using var game = Loco(new { type = "GP38Scripts.BrakeSquealController", child = "Squeal", squealClip = "squeal" });
            Assert.DoesNotContain("Exception", Start.Printed(() => game.Execute("frames 5")));
        }

        private static readonly object[] Horn = { new { type = "Audio.HornPlayer", child = "Horn" }, new { type = "Audio.LocomotiveAudio", horn = "Horn" },
            new { type = "GP38Scripts.HornAudioManager", child = "HornManager", lowHornClips = new[] { "low0", "low1" }, highHornClips = new[] { "high0", "high1" } } };

        [Fact]
        public void TheHornManagerStartsOnceAndWithoutErrors()
        {
            string load = Start.Printed(() => Start.Game(changeWorld: Start.WithParts("loco-diesel", Horn)).Dispose());
            // Once for each of the two horns: loco-diesel's and the world's GP38's.
            Assert.Equal(2, load.Split("Horn Profile Active").Length - 1);
            Assert.DoesNotContain("Exception", load);
        }

        [Fact]
        public void TheHornTakesTheChosenCustomHornAndTheOriginalWhenTurnedOffOrDisabled()
        {
            using var game = Start.Game(changeWorld: Start.WithParts("loco-diesel", Horn));
            var horn = Diesel.GetComponentInChildren<Audio.HornPlayer>()!;
            game.Execute("select loco-diesel");
            Assert.Contains("Horn A: low0 stopped, pitch 1.000, volume 1.000\n  Horn B: high0", game.Execute("frames 2") + game.Execute("loco"));
            Assert.Equal("GP38CustomHornProfile", horn.profile.name);
            game.Execute("key horntype = 1");
            Assert.Contains("Horn A: low1 stopped, pitch 1.000, volume 1.000\n  Horn B: high1", game.Execute("loco"));
            // customhornenabled true is the original horn (its log says "Custom horn disabled").
            game.Execute("key customhornenabled = true");
            Assert.Contains("Horn A: (no clip) stopped, pitch 1.000, volume 1.000\n  Horn B: (no clip)", game.Execute("loco"));
            game.Execute("key customhornenabled = false");
            Assert.Contains("Horn A: low1", game.Execute("loco"));
            Diesel.transform.Find("HornManager")!.gameObject.SetActive(false);
            Assert.Contains("Horn A: (no clip) stopped, pitch 1.000, volume 1.000\n  Horn B: (no clip)", game.Execute("frames 1") + game.Execute("loco"));
            Diesel.transform.Find("HornManager")!.gameObject.SetActive(true);
            Assert.Contains("Horn A: low1", game.Execute("frames 1") + game.Execute("loco"));
        }

        [Fact]
        public void TheTurbineRunsWhileTheBrakePipeStandsAbove40Psi()
        {
            using var game = Loco(new { type = "UnityEngine.AudioSource", child = "Turbine", clip = "turbine" },
                new { type = "GP38Scripts.AutoLightController", child = "NightLights", controlledLights = new[] { "Night" }, turbineAudio = "Turbine", enableFlash = false });
            // The pipe charged with the main reservoir to 45 psi: playing, pitched a tenth of the way from 0.25 (40 psi) to 1 (90).
            Assert.Contains("Turbine: turbine playing, pitch 0.325", game.Execute("frames 1350") + game.Execute("loco"));
            Assert.Contains("Turbine: turbine stopped", game.Execute("brake 60") + game.Execute("frames 90") + game.Execute("loco"));
        }
    }
}
