// Stand-in for the game's car: identity, definition, weight, the cars coupled at each end, its set-up, speed,
// wear and oil as it moves, and who may write its keys; set up from a descriptor, its condition and odometer;
// locomotives with their fuel, prime mover or steam engine and tractive effort.
using System.Collections.Generic;
using System.Linq;
using Audio;
using Game.AccessControl;
using KeyValue.Runtime;
using Model.ComponentBuilders;
using Model.Definition;
using Model.Definition.Data;
using Model.Ops;
using Model.Physics;
using Track;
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

        /// <summary>The car's ends: A and B, or front and rear.</summary>
        public enum End
        {
            A,
            B,
            F,
            R
        }

        public bool IsLocomotive => this is BaseLocomotive;

        public bool FrontIsA { get; set; } = true;

        private Location _locationA, _locationB;

        /// <summary>Where the car's A and B ends stand on the track, both facing the way the A end points; on the track,
        /// the car's transform stands midway between them, turned toward its front, as the game places a car.</summary>
        public Location LocationA { get => _locationA; set { _locationA = value; PlaceTransform(); } }

        public Location LocationB { get => _locationB; set { _locationB = value; PlaceTransform(); } }

        private void PlaceTransform()
        {
            if (_locationA.IsValid && _locationB.IsValid)
            {
                transform.position = GetCenterPosition(Graph.Shared);
                transform.rotation = LocationF.GetRotation();
            }
        }

        /// <summary>The front and rear ends, both facing the way the front points.</summary>
        public Location LocationF => FrontIsA ? LocationA : LocationB.Flipped();

        public Location LocationR => FrontIsA ? LocationB : LocationA.Flipped();

        /// <summary>Metres per second, positive toward the front.</summary>
        public float velocity { get; set; }

        public float VelocityMphAbs => System.Math.Abs(velocity) * 2.23694f;

        public bool TryGetAdjacentCar(LogicalEnd end, out Car adjacent)
        {
            adjacent = CoupledTo(end)!;
            return adjacent != null;
        }

        private readonly Dictionary<int, CarLoadInfo> _loads = new();

        /// <summary>What the load slot holds; null when it holds nothing.</summary>
        public CarLoadInfo? GetLoadInfo(int slotIndex) => _loads.TryGetValue(slotIndex, out var info) ? info : null;

        /// <summary>The first slot holding the load, and what it holds; null (slot -1) when none does.</summary>
        public CarLoadInfo? GetLoadInfo(string loadId, out int slotIndex)
        {
            slotIndex = -1;
            foreach (var (index, info) in _loads.OrderBy(pair => pair.Key))
            {
                if (info.LoadId == loadId)
                {
                    slotIndex = index;
                    return info;
                }
            }
            return null;
        }

        public void SetLoadInfo(int slotIndex, CarLoadInfo? info)
        {
            if (info is { } value)
            {
                _loads[slotIndex] = value;
            }
            else
            {
                _loads.Remove(slotIndex);
            }
        }

        public bool IsOwnedByPlayer { get; set; } = true;

        /// <summary>The fastest the car may go; FinishSetup sets it.</summary>
        public float maxSpeedMph;

        /// <summary>1 new, wearing down as the car moves.</summary>
        public float Condition { get; private set; } = 1f;

        /// <summary>1 freshly oiled, used up as the car moves.</summary>
        public float Oiled { get; private set; } = 1f;

        /// <summary>Sets the car up from its definition: builds its components and its speed limit.</summary>
        public virtual void FinishSetup()
        {
            ComponentFactory.Build(gameObject, Definition.Components);
            maxSpeedMph = 50f;
        }

        /// <summary>Wear for moving that many meters: a car wears out over 1000 km.</summary>
        public float WearForMovement(float meters) => meters / 1_000_000f;

        /// <summary>Oil used for moving that many meters: a car's oil lasts 200 km.</summary>
        public float OilUseForMovement(float meters) => meters / 200_000f;

        /// <summary>Wears the car for its speed (capped at maxSpeedMph) over this frame's game seconds.</summary>
        protected void Update()
        {
            float mph = System.Math.Min(VelocityMphAbs, maxSpeedMph);
            float meters = mph * 0.44704f * Time.deltaTime * Game.TimeWeather.TimeMultiplier;
            Condition = Mathf.Max(0f, Condition - WearForMovement(meters));
            Oiled = Mathf.Max(0f, Oiled - OilUseForMovement(meters));
        }

        /// <summary>Who may write a key of this car's key-value object.</summary>
        internal AuthorizationRequirementInfo AuthorizationRequirementForPropertyWrite(string key) => AuthorizationRequirement.Player;

        public string CarType => Definition.CarType;

        /// <summary>The car's waybill; CarExtensions.SetWaybill sets it.</summary>
        public Waybill? Waybill { get; internal set; }

        /// <summary>Who rides the car and where it takes them; CarExtensions reads and sets it.</summary>
        internal PassengerMarker? PassengerMarker { get; set; }

        /// <summary>Sets the car up from the descriptor it is placed by: its id, ident, definition, a key-value
        /// object holding the descriptor's properties; then FinishSetup.</summary>
        public void Setup(CarDescriptor descriptor)
        {
            id = descriptor.Id ?? id;
            Ident = descriptor.Ident;
            DefinitionInfo = descriptor.DefinitionInfo;
            KeyValueObject = GetComponent<KeyValueObject>() ?? gameObject.AddComponent<KeyValueObject>();
            foreach (var (key, value) in descriptor.Properties)
            {
                KeyValueObject[key] = value;
            }
            FinishSetup();
            _setupPrefabs = TrainController.Shared.CarSetupPrefabs;
            if (this is BaseLocomotive)
            {
                MapIcon = Instantiate(_setupPrefabs.LocomotiveMapIcon, transform);
                MapIcon.SetText(Ident.RoadNumber);
            }
        }

        public void SetCondition(float condition) => Condition = condition;

        /// <summary>Kilometres run since the last overhaul.</summary>
        public float OdometerService { get; private set; }

        public CarAirSystem? air => GetComponent<CarAirSystem>();

        /// <summary>The cars moved together with this one.</summary>
        public IntegrationSet set => new(EnumerateCoupled());

        /// <summary>Metres, as the definition gives it.</summary>
        public float carLength => Definition.Length;

        public enum EndGearStateKey
        {
            Anglecock,
            IsCoupled
        }

        /// <summary>What is at one end: the coupler (coupled when a car is coupled there) and the anglecock.</summary>
        public class EndGear
        {
            private readonly Car _car;
            private readonly LogicalEnd _end;
            private RollingStock.Coupler? _coupler;

            internal EndGear(Car car, LogicalEnd end)
            {
                _car = car;
                _end = end;
            }

            public float AnglecockSetting = 1f;

            public bool IsCoupled => _car.CoupledTo(_end) != null;

            public bool IsAnglecockOpen => AnglecockSetting > 0.5f;

            public RollingStock.Coupler Coupler => _coupler ??= new GameObject("Coupler").AddComponent<RollingStock.Coupler>();
        }

        private EndGear? _endGearA, _endGearB;

        public EndGear EndGearA => _endGearA ??= new EndGear(this, LogicalEnd.A);

        public EndGear EndGearB => _endGearB ??= new EndGear(this, LogicalEnd.B);

        public LogicalEnd EndToLogical(End end) => (end == End.F) == FrontIsA ? LogicalEnd.A : LogicalEnd.B;

        public End LogicalToEnd(LogicalEnd logicalEnd) => (logicalEnd == LogicalEnd.A) == FrontIsA ? End.F : End.R;

        /// <summary>Sets an end's anglecock, or (IsCoupled 0) uncouples the car there.</summary>
        public void ApplyEndGearChange(LogicalEnd end, EndGearStateKey key, float value)
        {
            if (key == EndGearStateKey.Anglecock)
            {
                (end == LogicalEnd.A ? EndGearA : EndGearB).AnglecockSetting = value;
            }
            else if (value == 0f)
            {
                Uncouple(end);
            }
        }

        /// <summary>The player's click on a coupler: a coupled one is uncoupled.</summary>
        public void HandleCouplerClick(RollingStock.Coupler coupler) => Uncouple(coupler == EndGearA.Coupler ? LogicalEnd.A : LogicalEnd.B);

        private void Uncouple(LogicalEnd end)
        {
            var other = CoupledTo(end);
            if (other != null)
            {
                other.SetCoupled(other.EndCoupledTo(this), null);
                SetCoupled(end, null);
            }
        }

        public Vector3 GetCenterPosition(Graph graph) => (LocationA.GetPosition() + LocationB.GetPosition()) * 0.5f;

        public string SortName => DisplayName;
        /// <summary>The prefabs the game sets every car up with.</summary>
        public class SetupPrefabs
        {
            public SetupPrefabs(UI.Map.MapIcon locomotiveMapIcon)
            {
                LocomotiveMapIcon = locomotiveMapIcon;
            }

            public UI.Map.MapIcon LocomotiveMapIcon { get; }
        }

        private SetupPrefabs _setupPrefabs = null!;

        /// <summary>The car's icon on the map: locomotives get one when set up.</summary>
        public UI.Map.MapIcon? MapIcon;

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

        /// <summary>Set each frame: the rail holds 25% of the weight on the driving wheels (35% with sand on, key
        /// <c>sand</c>); the wheels slip while the tractive effort is more, and lock while the car moves and its brake
        /// shoes hold more (0.6% of the weight a psi in the brake cylinder: 30% at 50 psi).</summary>
        public CarWheelState WheelState { get; set; }

        private CarWheelState WheelStateNow()
        {
            float adhesion = KeyValueObject["sand"].BoolValue ? 0.35f : 0.25f;
            float onDrivers = Definition is SteamLocomotiveDefinition { WeightOnDrivers: > 0 } steam ? steam.WeightOnDrivers : Weight;
            return VelocityMphAbs > 0 && (air?.BrakeCylinder.Pressure ?? 0f) * 0.006f > adhesion ? CarWheelState.Locked
                : System.Math.Abs(TractiveEffort) > adhesion * onDrivers ? CarWheelState.Slipping : CarWheelState.Tracking;
        }

        /// <summary>The locomotive whose controls this one follows in multiple unit: with its MU valve in, the first unit
        /// with its valve out, coupled to it through units with theirs in; none otherwise. (Not private: the callers
        /// reflect on the locomotive's own type.)</summary>
        protected BaseLocomotive? FindMuSourceLocomotive()
        {
            var consist = EnumerateCoupled().ToList();
            int at = consist.IndexOf(this);
            foreach (int step in new[] { -1, 1 })
            {
                for (int i = at + step; air is LocomotiveAirSystem { IsMuEnabled: true } && i >= 0 && i < consist.Count && consist[i] is BaseLocomotive unit; i += step)
                {
                    if (unit.air is LocomotiveAirSystem { IsMuEnabled: false })
                    {
                        return unit;
                    }
                }
            }
            return null;
        }

        /// <summary>The cab's throttle (its lever 0..1) and reverser (-1..1) write the locomotive's keys; it follows them.</summary>
        protected void FollowControls(System.Action<float> throttle, System.Action<float> reverser)
        {
            KeyValueObject.Observe("throttle", value => throttle(Mathf.Clamp01(value.FloatValueOrDefault(0f))));
            KeyValueObject.Observe("reverser", value => reverser(Mathf.Clamp(value.FloatValueOrDefault(0f), -1f, 1f)));
        }

        /// <summary>The controls the crew (or the autopilot) works: here the locomotive's own air brakes.</summary>
        public BaseLocomotive locomotiveControl => this;

        /// <summary>Pounds the locomotive pulled with in the last frame (negative in reverse).</summary>
        public float TractiveEffort { get; protected set; }

        /// <summary>Metres per second the driving wheels turn at: the car's speed, taken each frame.</summary>
        private float _wheelVelocity;

        protected new void Update()
        {
            base.Update();
            _wheelVelocity = velocity;
            WheelState = WheelStateNow();
        }
    }

    public class DieselLocomotive : BaseLocomotive
    {
        private PrimeMoverAudioPlayer? _primeMoverAudioPlayer;

        public PrimeMover primeMover => GetComponent<PrimeMover>()!;

        /// <summary>The prime mover and its engine-sound player come with the locomotive's prefab (LocomotivePrefab); set up, it knows its player.</summary>
        public override void FinishSetup()
        {
            base.FinishSetup();
            _primeMoverAudioPlayer = GetComponentInChildren<PrimeMoverAudioPlayer>(true);
        }

        private void Start()
        {
            if (DefinitionInfo?.Definition is DieselLocomotiveDefinition definition)
            {
                primeMover.startingTractiveEffort = (int)definition.StartingTractiveEffort;
            }
            FollowControls(throttle => primeMover.notch = Mathf.RoundToInt(throttle * 8), reverser => primeMover.reverser = System.Math.Sign(reverser));
        }

        /// <summary>Each frame the engine-sound player follows the throttle; the car moves as a car does.</summary>
        private new void Update()
        {
            base.Update();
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

        private SteamLocomotiveDefinition SteamDefinition => (SteamLocomotiveDefinition)Definition;

        private float DriverDiameterInches => SteamDefinition.Wheelsets[SteamDefinition.MainDriverIndex].Diameter * 39.3701f;

        /// <summary>The steam engine comes with the locomotive's prefab (LocomotivePrefab); set up, it has its
        /// definition's figures, its boiler at full pressure.</summary>
        public override void FinishSetup()
        {
            base.FinishSetup();
            var definition = SteamDefinition;
            (engine.pressure, engine.totalHeatingSurface, engine.weightOnDrivers) = (definition.MaximumBoilerPressure, definition.TotalHeatingSurface, definition.WeightOnDrivers);
            (engine.driverDiameterInches, engine.pistonStrokeInches, engine.pistonDiameterInches) = (DriverDiameterInches, definition.PistonStrokeInches, definition.PistonDiameterInches);
            engine.MaximumTractiveEffort = FullTractiveEffort(0f);
        }

        private void Start() => FollowControls(throttle => engine.regulator = throttle, reverser => engine.reverser = reverser);

        private void LateUpdate()
        {
            TractiveEffort = CalculateTractiveEffort(velocity * 2.23694f);
            engine.tractiveEffort = System.Math.Abs(TractiveEffort);
        }

        /// <summary>Pounds: the starting effort (published, else the cylinder formula at full boiler pressure) times
        /// the regulator, signed and scaled by the reverser.</summary>
        public float CalculateTractiveEffort(float signedVelocityMph) =>
            engine.regulator * engine.reverser * FullTractiveEffort(System.Math.Abs(signedVelocityMph));

        private float FullTractiveEffort(float absMph)
        {
            var definition = SteamDefinition;
            return definition.PublishedTractiveEffort > 0 ? definition.PublishedTractiveEffort
                : TrainMath.TractiveEffort(new TrainMath.SteamEngineCharacteristics(2, definition.PistonDiameterInches, definition.PistonStrokeInches,
                    DriverDiameterInches, definition.TotalHeatingSurface, null), absMph, definition.MaximumBoilerPressure);
        }
    }
}
