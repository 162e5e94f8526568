// Stand-in for the game's train controller: the cars in the world and the one the player selected, the
// definitions of cars that can be placed, and new cars placed on the track as a train.
using System.Collections.Generic;
using System.Linq;
using KeyValue.Runtime;
using Model.Database;
using Model.Definition;
using Model.Definition.Data;
using Track;
using UnityEngine;

namespace Model
{
    public class TrainController : MonoBehaviour
    {
        private readonly List<Car> _cars = new();

        public static TrainController Shared { get; private set; } = null!;

        public Car? SelectedCar { get; set; }

        public IEnumerable<Car> Cars => _cars;

        private void Awake()
        {
            Shared = this;
        }

        public Car? CarForId(string carId) => _cars.FirstOrDefault(car => car.id == carId);

        /// <summary>Creates a car of the definition's kind and sets it up (from the descriptor when given), as the game does when it places one.</summary>
        public Car CreateCar(TypedContainerItem<CarDefinition> definitionInfo, CarIdent ident, string carId, CarDescriptor? descriptor = null)
        {
            var gameObject = new GameObject(ident.ToString());
            Car car = definitionInfo.Definition switch
            {
                SteamLocomotiveDefinition => gameObject.AddComponent<SteamLocomotive>(),
                DieselLocomotiveDefinition => gameObject.AddComponent<DieselLocomotive>(),
                _ => gameObject.AddComponent<Car>()
            };
            car.id = carId;
            _cars.Add(car);
            car.Setup(descriptor ?? new CarDescriptor(definitionInfo, ident, carId, null, false, new Dictionary<string, Value>()));
            return car;
        }

        /// <summary>The definitions of the cars that can be placed.</summary>
        public PrefabStore PrefabStore { get; } = new();

        /// <summary>Places the cars as a train: each set up from its descriptor (a new id when it has none), the first
        /// one's A end at the location, each coupled behind the one before.</summary>
        public void PlaceTrain(Location location, List<CarDescriptor> descriptors, IEnumerable<int>? handbrakesToSet, float velocity, int options)
        {
            Car? previous = null;
            foreach (var descriptor in descriptors)
            {
                var car = CreateCar(descriptor.DefinitionInfo, descriptor.Ident, descriptor.Id ?? $"{descriptor.DefinitionInfo.Identifier}-{_cars.Count + 1}", descriptor);
                previous?.CoupleTo(Car.LogicalEnd.B, car, Car.LogicalEnd.A);
                car.LocationA = location;
                car.LocationB = location = Graph.Shared.LocationByMoving(location, -car.Definition.Length, false, true);
                previous = car;
            }
        }
    }
}
