// Stand-in for the game's air brakes: each car's brake line and cylinder, a locomotive's main reservoir, brake valves
// and compressor, kept as the game and the crew set them and stepped each fixed step.
using System.Linq;
using UnityEngine;

namespace Model.Physics
{
    /// <summary>A volume of air at a pressure (psi).</summary>
    public class Reservoir
    {
        public float Pressure { get; set; }
    }

    public class CarAirSystem : MonoBehaviour
    {
        // Plain rates, psi a second: the compressor fills the main reservoir at compressorRate; a brake pipe moves 5
        // toward its pressure, a brake cylinder 15; either fills only from a reservoir holding more (the pipe from the
        // main reservoir, a car's cylinder from its auxiliary reservoir: at most 5/7 of what the pipe charged it to, a
        // locomotive's from the main reservoir) and exhausts freely. An anglecock's flow is the percent of the brake
        // valve's full flow (the pipe moving 5 psi a second) passing it: the share of the consist's pipe fed through it,
        // out of the car (+) or into it (-).
        protected const float PipeRate = 5f, CylinderRate = 15f;

        public Reservoir BrakeLine { get; } = new();

        public Reservoir BrakeCylinder { get; } = new();

        public float anglecockFlowA;

        public float anglecockFlowB;

        /// <summary>How far the car's brakes are applied, 0 to 1.</summary>
        public float brakePercent => Mathf.Clamp01(BrakeCylinder.Pressure / 50f);

        /// <summary>The auxiliary reservoir: the highest pressure the pipe charged it to since the brakes were bled.</summary>
        private float _charged;

        private float _lastPipe;

        /// <summary>Bleeding empties the cylinder and the auxiliary reservoir, until the pipe charges it again.</summary>
        internal void Bleed() => BrakeCylinder.Pressure = _charged = 0f;

        private void FixedUpdate() => Step(Time.fixedDeltaTime);

        /// <summary>The flow through the anglecocks, then the cylinder: 2.5 psi for each psi the pipe stands below its
        /// charge.</summary>
        protected virtual void Step(float dt)
        {
            float pipe = BrakeLine.Pressure;
            ShowFlow((pipe - _lastPipe) / dt);
            _lastPipe = pipe;
            _charged = Mathf.Max(_charged, pipe);
            float target = CylinderTarget(Mathf.Clamp(2.5f * (_charged - pipe), 0f, _charged * 5f / 7f));
            BrakeCylinder.Pressure = Toward(BrakeCylinder.Pressure, target, CylinderSupply, CylinderRate * dt);
        }

        protected virtual float CylinderTarget(float automatic) => automatic;

        protected virtual float CylinderSupply => float.MaxValue;

        /// <summary>Moves a pressure toward the target, rising only while the supply holds more.</summary>
        protected static float Toward(float pressure, float target, float supply, float maxDelta) =>
            Mathf.MoveTowards(pressure, target > pressure ? Mathf.Min(target, Mathf.Max(pressure, supply)) : target, maxDelta);

        /// <summary>The consist's cars from its A end, and the locomotive whose brake valve works their pipe.</summary>
        protected (System.Collections.Generic.List<Car> cars, LocomotiveAirSystem? valve) Consist()
        {
            var cars = GetComponent<Car>()?.EnumerateCoupled().ToList() ?? new();
            return (cars, cars.Select(car => car.air).OfType<LocomotiveAirSystem>().FirstOrDefault(air => !air.IsCutOut));
        }

        private void ShowFlow(float pipeRate)
        {
            var (cars, valve) = Consist();
            int n = cars.Count, i = cars.IndexOf(GetComponent<Car>()!), v = valve == null ? -1 : cars.IndexOf(valve.GetComponent<Car>()!);
            float Flow(int share) => valve == null || share == 0 ? 0f : pipeRate / PipeRate * 100f * share / n;
            anglecockFlowA = Flow(v >= 0 && v < i ? -(n - i) : i);
            anglecockFlowB = Flow(v > i ? -(i + 1) : n - i - 1);
        }
    }

    public class LocomotiveAirSystem : CarAirSystem
    {
        public Reservoir MainReservoir { get; } = new();

        public float brakeFeedValvePressure = 90f;

        /// <summary>The train line at the brake valve: the locomotive's brake pipe.</summary>
        public float trainBrakePressure;

        /// <summary>The equalising reservoir: the feed valve less the automatic brake handle's reduction.</summary>
        public float EqualizingReservoirPressure => Mathf.Max(0f, brakeFeedValvePressure - automaticBrakeReduction);

        /// <summary>The independent brake handle: psi, below 0 bailing off the automatic application.</summary>
        public float locomotiveBrakePressure;

        /// <summary>The automatic brake handle: psi the equalising reservoir stands below the feed valve (0 released).</summary>
        public float automaticBrakeReduction;

        public float compressorRate = 1f;

        public float compressorLimitLower = 130f;

        public float compressorLimitUpper = 140f;

        public bool compressorRunning;

        /// <summary>Set while the multiple-unit valve is in: the unit follows the lead.</summary>
        public bool IsMuEnabled { get; set; }

        public bool IsCutOut { get; set; }

        /// <summary>A diesel's prime mover running with fuel, a steam locomotive's boiler under pressure with fuel.</summary>
        private bool EngineRuns => GetComponent<BaseLocomotive>() switch
        {
            DieselLocomotive diesel => diesel.primeMover.running && diesel.HasFuel,
            SteamLocomotive steam => steam.HasFuel && steam.engine.pressure > 0f,
            _ => false
        };

        /// <summary>The compressor runs from below its lower limit up to its upper one while the engine runs (the car's key
        /// <c>compressor</c> says whether it does); the brake
        /// valve, when it works the consist's pipe, moves the pipe toward the equalising reservoir.</summary>
        protected override void Step(float dt)
        {
            bool running = EngineRuns && MainReservoir.Pressure < (compressorRunning ? compressorLimitUpper : compressorLimitLower);
            if (running != compressorRunning && GetComponent<Car>() is { } self)
            {
                self.KeyValueObject["compressor"] = running;
            }
            compressorRunning = running;
            if (compressorRunning)
            {
                MainReservoir.Pressure = Mathf.MoveTowards(MainReservoir.Pressure, compressorLimitUpper, compressorRate * dt);
            }
            var (cars, valve) = Consist();
            if (valve == this)
            {
                BrakeLine.Pressure = Toward(BrakeLine.Pressure, EqualizingReservoirPressure, MainReservoir.Pressure, PipeRate * dt);
                foreach (var car in cars.Where(car => car.air != this))
                {
                    car.air!.BrakeLine.Pressure = Mathf.MoveTowards(car.air.BrakeLine.Pressure, BrakeLine.Pressure, PipeRate * dt);
                }
            }
            trainBrakePressure = BrakeLine.Pressure;
            base.Step(dt);
        }

        protected override float CylinderTarget(float automatic) => locomotiveBrakePressure < 0f ? 0f : Mathf.Max(automatic, locomotiveBrakePressure);

        protected override float CylinderSupply => MainReservoir.Pressure;
    }
}
