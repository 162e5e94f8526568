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
        // valve's full flow (the consist's pipe moving 5 psi a second) passing it: what the cars beyond it took in (+, out
        // of the car) or gave up (-) in their last step.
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

        /// <summary>Psi a second the pipe moved in the car's last step.</summary>
        private float _pipeRate;

        /// <summary>Bleeding empties the cylinder and the auxiliary reservoir, until the pipe charges it again.</summary>
        internal void Bleed() => BrakeCylinder.Pressure = _charged = 0f;

        private void FixedUpdate() => Step(Time.fixedDeltaTime);

        /// <summary>The flow through the anglecocks, then the cylinder: 2.5 psi for each psi the pipe stands below its
        /// charge.</summary>
        protected virtual void Step(float dt)
        {
            float pipe = BrakeLine.Pressure;
            _pipeRate = (pipe - _lastPipe) / dt;
            _lastPipe = pipe;
            ShowFlow();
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

        private void ShowFlow()
        {
            var (cars, valve) = Consist();
            int n = cars.Count, i = cars.IndexOf(GetComponent<Car>()!), v = valve == null ? -1 : cars.IndexOf(valve.GetComponent<Car>()!);
            float Flow(int from, int to) => valve == null ? 0f : cars.Skip(from).Take(to - from).Sum(car => car.air!._pipeRate) / PipeRate * 100f / n;
            anglecockFlowA = v >= 0 && v < i ? -Flow(i, n) : Flow(0, i);
            anglecockFlowB = v > i ? -Flow(0, i + 1) : Flow(i + 1, n);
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
        /// valve, when it works the consist's pipe, moves the pipe toward the equalising reservoir, and the cars' pipes follow it.</summary>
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
                int v = cars.IndexOf(GetComponent<Car>()!);
                for (int i = v - 1; i >= 0; i--)
                {
                    Follow(cars[i].air!, cars[i + 1].air!, dt);
                }
                for (int i = v + 1; i < cars.Count; i++)
                {
                    Follow(cars[i].air!, cars[i - 1].air!, dt);
                }
            }
            trainBrakePressure = BrakeLine.Pressure;
            base.Step(dt);
        }

        /// <summary>A car's pipe moves toward its neighbour's nearer the valve by the psi between them a second (at most 5),
        /// so the cars farther from the valve charge and vent later.</summary>
        private static void Follow(CarAirSystem car, CarAirSystem nearer, float dt) => car.BrakeLine.Pressure =
            Mathf.MoveTowards(car.BrakeLine.Pressure, nearer.BrakeLine.Pressure, Mathf.Min(Mathf.Abs(nearer.BrakeLine.Pressure - car.BrakeLine.Pressure), PipeRate) * dt);

        protected override float CylinderTarget(float automatic) => locomotiveBrakePressure < 0f ? 0f : Mathf.Max(automatic, locomotiveBrakePressure);

        protected override float CylinderSupply => MainReservoir.Pressure;
    }
}
