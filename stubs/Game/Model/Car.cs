// Stand-in for the game's car: identity, definition, weight, the cars coupled at each end and its speed; locomotives
// with their fuel, prime mover or steam engine and tractive effort.
using System.Collections.Generic;
using Audio;
using KeyValue.Runtime;
using Model.Definition;
using Model.Definition.Data;
using Model.Physics;
using UnityEngine;

namespace Model
{
    public readonly struct CarIdent
    {
        public readonly string ReportingMark;
        public readonly string RoadNumber;

        public CarIdent(string reportingMark, string roadNumber = "")
        {
            ReportingMark = reportingMark;
            RoadNumber = roadNumber;
        }

        public override string ToString() => $"{ReportingMark} {RoadNumber}";
    }

    public class Car : MonoBehaviour
    {
        public enum LogicalEnd
        {
            A,
            B
        }

        private Car? _coupledA;
        private Car? _coupledB;

        public string id { get; set; } = "";

        public CarIdent Ident { get; set; }

        public string DisplayName => Ident.ToString();

        public TypedContainerItem<CarDefinition> DefinitionInfo { get; set; } = null!;

        public CarDefinition Definition => DefinitionInfo.Definition;

        /// <summary>Weight in pounds.</summary>
        public float Weight => Definition.WeightEmpty;

        public Car? CoupledTo(LogicalEnd end) => end == LogicalEnd.A ? _coupledA : _coupledB;

        /// <summary>Couples this car's end to another car's end (the host does this from the world's consists).</summary>
        public void CoupleTo(LogicalEnd end, Car other, LogicalEnd otherEnd)
        {
            SetCoupled(end, other);
            other.SetCoupled(otherEnd, this);
        }

        private void SetCoupled(LogicalEnd end, Car? other)
        {
            if (end == LogicalEnd.A)
            {
                _coupledA = other;
            }
            else
            {
                _coupledB = other;
            }
        }

        private LogicalEnd EndCoupledTo(Car other) => _coupledA == other ? LogicalEnd.A : LogicalEnd.B;

        private static LogicalEnd Opposite(LogicalEnd end) => end == LogicalEnd.A ? LogicalEnd.B : LogicalEnd.A;

        /// <summary>Every car of this car's consist, from the outermost car on the given end's side.</summary>
        public IEnumerable<Car> EnumerateCoupled(LogicalEnd fromEnd = LogicalEnd.A)
        {
            Car end = this;
            LogicalEnd outward = fromEnd;
            while (end.CoupledTo(outward) is { } next && next != this)
            {
                outward = Opposite(next.EndCoupledTo(end));
                end = next;
            }
            Car? current = end;
            LogicalEnd inward = Opposite(outward);
            while (current != null)
            {
                yield return current;
                Car? next = current.CoupledTo(inward);
                if (next == null || next == end)
                {
                    yield break;
                }
                inward = Opposite(next.EndCoupledTo(current));
                current = next;
            }
        }

        public KeyValueObject KeyValueObject { get; internal set; } = null!;

        /// <summary>Speed along the track in m/s, signed by direction.</summary>
        public float velocity { get; set; }

        public float VelocityMphAbs => System.Math.Abs(velocity * 2.23694f);

        public bool IsLocomotive => this is BaseLocomotive;

        /// <summary>The car's physical ends, front and rear.</summary>
        public enum End
        {
            F,
            R
        }

        public CarAirSystem? air => GetComponent<CarAirSystem>();

        public bool IsOwnedByPlayer { get; set; } = true;

        /// <summary>Where the car's front truck stands on the track.</summary>
        public Track.Location LocationF { get; set; }

        /// <summary>The cars moved together with this one.</summary>
        public IntegrationSet set => new(EnumerateCoupled());
    }

    public class BaseLocomotive : Car
    {
        private bool _hasFuel = true;

        public event System.Action? OnHasFuelDidChange;

        /// <summary>False once the fuel is spent; set again when refuelled.</summary>
        public bool HasFuel
        {
            get => _hasFuel;
            set
            {
                if (_hasFuel != value)
                {
                    _hasFuel = value;
                    OnHasFuelDidChange?.Invoke();
                }
            }
        }

        public CarWheelState WheelState { get; set; }

        /// <summary>The controls the crew (or the autopilot) works: here the locomotive's own air brakes.</summary>
        public BaseLocomotive locomotiveControl => this;

        /// <summary>Pounds the locomotive pulled with in the last frame (negative in reverse).</summary>
        public float TractiveEffort { get; protected set; }
    }

    public class DieselLocomotive : BaseLocomotive
    {
        private PrimeMoverAudioPlayer? _primeMoverAudioPlayer;

        public PrimeMover primeMover => GetComponent<PrimeMover>()!;

        private void Start()
        {
            if (DefinitionInfo?.Definition is DieselLocomotiveDefinition definition)
            {
                primeMover.startingTractiveEffort = (int)definition.StartingTractiveEffort;
            }
            _primeMoverAudioPlayer = GetComponentInChildren<PrimeMoverAudioPlayer>(true);
        }

        /// <summary>Each frame the engine-sound player follows the throttle.</summary>
        private void Update()
        {
            if (_primeMoverAudioPlayer != null)
            {
                _primeMoverAudioPlayer.Notch = primeMover.notch;
            }
        }

        /// <summary>After the prime mover's step, the physics takes the effort at the speed.</summary>
        private void LateUpdate()
        {
            TractiveEffort = CalculateTractiveEffort(velocity * 2.23694f);
        }

        /// <summary>Pounds, signed by the reverser: the prime mover's effort at that speed, none in neutral.</summary>
        public float CalculateTractiveEffort(float signedVelocityMph) =>
            System.Math.Sign(primeMover.reverser) * primeMover.TractiveEffortAt(System.Math.Abs(signedVelocityMph));
    }

    public class SteamLocomotive : BaseLocomotive
    {
        public SteamEngine engine => GetComponent<SteamEngine>()!;

        private void LateUpdate()
        {
            TractiveEffort = CalculateTractiveEffort(velocity * 2.23694f);
        }

        /// <summary>Pounds: the starting effort (published, else the cylinder formula at full boiler pressure) times
        /// the regulator, signed and scaled by the reverser.</summary>
        public float CalculateTractiveEffort(float signedVelocityMph)
        {
            var definition = (SteamLocomotiveDefinition)Definition;
            float starting = definition.PublishedTractiveEffort > 0 ? definition.PublishedTractiveEffort
                : TrainMath.TractiveEffort(new TrainMath.SteamEngineCharacteristics(2, definition.PistonDiameterInches, definition.PistonStrokeInches,
                    definition.Wheelsets[definition.MainDriverIndex].Diameter * 39.3701f, definition.TotalHeatingSurface, null), System.Math.Abs(signedVelocityMph), definition.MaximumBoilerPressure);
            return engine.regulator * engine.reverser * starting;
        }
    }
}
