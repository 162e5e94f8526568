// Stand-in for the game's train controller: the cars in the world and the one the player selected, the
// definitions of cars that can be placed, and new cars placed on the track as a train.
using System.Collections.Generic;
using System.Linq;
using KeyValue.Runtime;
using Model.Database;
using Model.Definition;
using Model.Definition.Data;
using Serilog;
using Track;
using UnityEngine;

namespace Model
{
    public class TrainController : MonoBehaviour
    {
        private readonly List<Car> _cars = new();

        public static TrainController Shared { get; private set; } = null!;

        public Car? SelectedCar { get; set; }

        public BaseLocomotive? SelectedLocomotive => SelectedCar as BaseLocomotive;

        public IEnumerable<Car> Cars => _cars;

        private void Awake()
        {
            Shared = this;
        }

        public Car? CarForId(string carId) => _cars.FirstOrDefault(car => car.id == carId);

        /// <summary>Creates a car of the definition's kind, as the game does when it places one: as from a prefab, every
        /// part (the locomotive's own, then those the caller adds) is on the object and the car is set up (from the
        /// descriptor when given, then FinishSetup) before any of them wakes.</summary>
        public Car CreateCar(TypedContainerItem<CarDefinition> definitionInfo, CarIdent ident, string carId, CarDescriptor? descriptor = null, System.Action<Car>? addParts = null)
        {
            var gameObject = new GameObject(ident.ToString());
            gameObject.SetActive(false);
            Car car = definitionInfo.Definition switch
            {
                SteamLocomotiveDefinition => gameObject.AddComponent<SteamLocomotive>(),
                DieselLocomotiveDefinition => gameObject.AddComponent<DieselLocomotive>(),
                _ => gameObject.AddComponent<Car>()
            };
            car.id = carId;
            car.Ident = ident;
            car.DefinitionInfo = definitionInfo;
            car.KeyValueObject = gameObject.AddComponent<KeyValueObject>();
            LocomotivePrefab.AddParts(car);
            if (car.air == null)
            {
                gameObject.AddComponent<Model.Physics.CarAirSystem>();
            }
            addParts?.Invoke(car);
            _cars.Add(car);
            car.Setup(descriptor ?? new CarDescriptor(definitionInfo, ident, carId, null, false, new Dictionary<string, Value>()));
            gameObject.SetActive(true);
            return car;
        }

        /// <summary>Places the cars as a train: each set up from its descriptor (a new id when it has none; without a road
        /// number, the lowest free one of its mark from its definition's base road number up), the first one's A end at the
        /// location, each coupled behind the one before.</summary>
        public void PlaceTrain(Location location, List<CarDescriptor> descriptors, IEnumerable<int>? handbrakesToSet, float velocity, int options)
        {
            Car? previous = null;
            foreach (var given in descriptors)
            {
                var descriptor = given.Ident.RoadNumber.Length > 0 ? given : new CarDescriptor(given.DefinitionInfo, new CarIdent(given.Ident.ReportingMark,
                    FreeRoadNumber(given.Ident.ReportingMark, int.TryParse(given.DefinitionInfo.Definition.BaseRoadNumber, out int number) ? number : 100)),
                    given.Id, given.LoadInfo, given.Flipped, given.Properties);
                var car = CreateCar(descriptor.DefinitionInfo, descriptor.Ident, descriptor.Id ?? $"{descriptor.DefinitionInfo.Identifier}-{_cars.Count + 1}", descriptor);
                previous?.CoupleTo(Car.LogicalEnd.B, car, Car.LogicalEnd.A);
                car.LocationA = location;
                car.LocationB = location = Graph.Shared.LocationByMoving(location, -car.Definition.Length, false, true);
                previous = car;
            }
        }

        /// <summary>The lowest road number from that one up that no car of the mark has.</summary>
        internal string FreeRoadNumber(string reportingMark, int number)
        {
            var used = _cars.Where(car => car.Ident.ReportingMark == reportingMark).Select(car => car.Ident.RoadNumber).ToHashSet();
            while (used.Contains(number.ToString()))
            {
                number++;
            }
            return number.ToString();
        }

        /// <summary>The prefabs and profiles of the parts the game puts on every car: placeholders, the art is absent.</summary>
        public GameObject? couplerPrefab;
        public GameObject? cutLeverPrefab;
        public GameObject? anglecockPrefab;
        public GameObject? oilPointPrefab;
        public GameObject? locomotiveMapIconPrefab;
        public Object? rollingProfile;
        public Object? wheelClackProfile;

        /// <summary>The definitions of the cars that can be placed.</summary>
        public PrefabStore PrefabStore { get; } = new();

        public CarPrototypeLibrary carPrototypeLibrary => CarPrototypeLibrary.instance;

        public bool TryGetCarForId(string carId, out Car car)
        {
            car = CarForId(carId)!;
            return car != null;
        }

        /// <summary>A switch may be thrown unless a car (an end or its middle) stands within a car length of it; that car is given.</summary>
        public bool CanSetSwitch(TrackNode node, bool thrown, out Car foulingCar)
        {
            foulingCar = Cars.FirstOrDefault(car => car.LocationA.IsValid &&
                new[] { car.LocationA.GetPosition(), car.LocationB.GetPosition(), car.GetCenterPosition(Graph.Shared) }
                    .Min(point => Vector3.Distance(point, node.Position)) < car.carLength)!;
            return foulingCar == null;
        }

        public void HandleRequestSetSwitch(Game.Messages.RequestSetSwitch request, Game.LocalPlayer sender)
        {
            if (Graph.Shared.NodeForId(request.nodeId) is { } node)
            {
                node.isThrown = request.thrown;
                Log.Information("Switch {Node} {State}", node.id, node.isThrown ? "reversed" : "normal");
            }
        }

        private Car.SetupPrefabs? _setupPrefabs;

        /// <summary>What each car is set up with: the locomotive map icon over the map-icon prefab (a blank placeholder).</summary>
        public Car.SetupPrefabs CarSetupPrefabs => _setupPrefabs ??= new Car.SetupPrefabs(MapIconPrefab());

        private UI.Map.MapIcon MapIconPrefab()
        {
            locomotiveMapIconPrefab ??= new GameObject("Locomotive Map Icon");
            locomotiveMapIconPrefab.SetActive(false);
            return locomotiveMapIconPrefab.GetComponent<UI.Map.MapIcon>() ?? locomotiveMapIconPrefab.AddComponent<UI.Map.MapIcon>();
        }

        /// <summary>Cars coupled to no locomotive roll on (before the autopilot moves the trains, which push the cars
        /// they meet): down the grade under them (9.81 m/s² times the rise per metre), slowed by rolling (0.02 m/s²) and by
        /// handbrakes (1 m/s² times the share of the consist's cars braked); they couple to a car they meet and stop
        /// where the track ends.</summary>
        private void Update()
        {
            var done = new HashSet<Car>();
            foreach (var first in _cars.Where(car => car.LocationA.IsValid).ToList())
            {
                if (done.Contains(first))
                {
                    continue;
                }
                var cars = first.EnumerateCoupled().ToList();
                done.UnionWith(cars);
                if (cars.Any(car => car.IsLocomotive))
                {
                    continue;
                }
                // Metres per second toward the cars' A ends; rise per metre toward them.
                float speed = cars[0].FrontIsA ? cars[0].velocity : -cars[0].velocity;
                float rise = cars.Average(car => Rise(car.LocationA) + Rise(car.LocationB)) / 2;
                speed -= 9.81f * rise * Time.deltaTime;
                float braked = cars.Count(car => car.KeyValueObject["handbrake"].BoolValue) / (float)cars.Count;
                speed = System.Math.Sign(speed) * System.Math.Max(0f, System.Math.Abs(speed) - (0.02f + 1f * braked) * Time.deltaTime);
                float step = 0;
                if (speed != 0)
                {
                    Location leading = speed > 0 ? cars[0].LocationA : cars[^1].LocationB.Flipped();
                    float reach = System.Math.Abs(speed) * Time.deltaTime;
                    var ahead = Graph.Shared.CarAhead(leading, cars, reach);
                    step = System.Math.Sign(speed) * (ahead?.distance ?? Graph.Shared.Clear(leading, reach));
                    if (System.Math.Abs(step) < reach - 0.0001f)
                    {
                        speed = ahead == null ? 0 : CoupleOnto(cars, speed, ahead.Value.car, done);
                    }
                }
                foreach (var car in cars)
                {
                    car.LocationA = Graph.Shared.LocationByMoving(car.LocationA, step, false, true);
                    car.LocationB = Graph.Shared.LocationByMoving(car.LocationB, step, false, true);
                    car.velocity = car.FrontIsA ? speed : -speed;
                }
            }
        }

        /// <summary>The rolling cars' leading end couples to the car it meets; the joined cars share the momentum (weight times
        /// speed) of both, none when a locomotive (its brakes) holds them. Returns the speed toward the rolling cars' A ends.</summary>
        private static float CoupleOnto(List<Car> cars, float speed, Car met, HashSet<Car> done)
        {
            var (own, ownEnd) = speed > 0 ? (cars[0], Car.LogicalEnd.A) : (cars[^1], Car.LogicalEnd.B);
            var ownPoint = (speed > 0 ? own.LocationA : own.LocationB).GetPosition();
            var metEnd = Vector3.Distance(ownPoint, met.LocationA.GetPosition()) < Vector3.Distance(ownPoint, met.LocationB.GetPosition()) ? Car.LogicalEnd.A : Car.LogicalEnd.B;
            var others = met.EnumerateCoupled().ToList();
            if (own.CoupledTo(ownEnd) == null && met.CoupledTo(metEnd) == null)
            {
                own.CoupleTo(ownEnd, met, metEnd);
            }
            done.UnionWith(others);
            // The met cars' A ends point the rolling cars' way when the rolling cars meet their B end ahead (A end behind).
            float sameWay = (metEnd == Car.LogicalEnd.B) == (speed > 0) ? 1 : -1;
            float metSpeed = sameWay * (met.FrontIsA ? met.velocity : -met.velocity);
            float ownWeight = cars.Sum(car => car.Weight), metWeight = others.Sum(car => car.Weight);
            float joined = others.Any(car => car.IsLocomotive) ? 0 : (ownWeight * speed + metWeight * metSpeed) / (ownWeight + metWeight);
            others.ForEach(car => car.velocity = (car.FrontIsA ? 1 : -1) * sameWay * joined);
            return joined;
        }

        private static float Rise(Location location) =>
            (location.end == TrackSegment.End.A ? location.segment.B - location.segment.A : location.segment.A - location.segment.B).normalized.y;
    }
}
