// Stand-in for the game's train controller: the cars in the world and the one the player selected.
using System.Collections.Generic;
using System.Linq;
using KeyValue.Runtime;
using Model.Definition;
using Model.Definition.Data;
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
        /// part (the locomotive's own, then those the caller adds) is on the object and the car is set up from its
        /// definition (FinishSetup) before any of them wakes.</summary>
        public Car CreateCar(TypedContainerItem<CarDefinition> definitionInfo, CarIdent ident, string carId, System.Action<Car>? addParts = null)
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
            addParts?.Invoke(car);
            _cars.Add(car);
            car.FinishSetup();
            gameObject.SetActive(true);
            return car;
        }

        /// <summary>The prefabs and profiles of the parts the game puts on every car: placeholders, the art is absent.</summary>
        public GameObject? couplerPrefab;
        public GameObject? cutLeverPrefab;
        public GameObject? anglecockPrefab;
        public GameObject? oilPointPrefab;
        public GameObject? locomotiveMapIconPrefab;
        public Object? rollingProfile;
        public Object? wheelClackProfile;

        public Model.Database.IPrefabStore? PrefabStore { get; set; }
    }
}
