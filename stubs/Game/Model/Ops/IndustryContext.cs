// Stand-in for what the game hands an industry component when it services it.
using System.Collections.Generic;
using System.Linq;
using Game;
using Model.Definition;
using Model.Definition.Data;
using Model.Ops.Definition;
using Serilog;
using UnityEngine;

namespace Model.Ops
{
    public class IndustryContext : IIndustryContext
    {
        public IndustryContext(Industry industry, GameDateTime now, float deltaTime = 3600f)
        {
            Industry = industry;
            Now = now;
            DeltaTime = deltaTime;
        }

        public float DeltaTime { get; }

        public Industry Industry { get; }

        public GameDateTime Now { get; }

        /// <summary>A car an interchange delivers. A struct: Harmony patches ShuffleIfNeeded&lt;OrderedCar&gt; only when
        /// that instantiation has code of its own, which one over a class shares with every other class.</summary>
        public readonly struct OrderedCar
        {
            public OrderedCar(TypedContainerItem<CarDefinition> definition)
            {
                Definition = definition;
            }

            public TypedContainerItem<CarDefinition> Definition { get; }
        }

        /// <summary>The game's mark for a car it creates: the connecting railroad's of the industry's interchange.</summary>
        public string ReportingMarkForNewCar(TypedContainerItem<CarDefinition> typedContainerItem)
        {
            var interchange = Industry.Components.OfType<Interchange>().FirstOrDefault();
            return interchange?.reportingMark ?? "GAME";
        }

        /// <summary>The lowest road number from 100 up that no car of the mark has.</summary>
        public string RoadNumberForNewCar(string reportingMark) => TrainController.Shared.FreeRoadNumber(reportingMark, 100);

        /// <summary>While the company's interchange blocking is on, the cars come in a random order.</summary>
        public void ShuffleIfNeeded<T>(List<T> cars)
        {
            if (!OpsController.Shared.InterchangeBlocking)
            {
                return;
            }
            for (int n = cars.Count - 1; n > 0; n--)
            {
                int k = Random.Range(0, n + 1);
                (cars[k], cars[n]) = (cars[n], cars[k]);
            }
        }

        public float QuantityInStorage(Load load) => Industry.Storage.GetValueOrDefault(load);

        /// <summary>The load coming in cars waybilled to the industry and not there yet: what a car holds of it, or an empty car's capacity.</summary>
        public float QuantityOnOrder(Load load) => IndustryCars(enRoute: true)
            .Sum(car => car.Quantity > 0f ? car.QuantityOfLoad(load).quantity : car.Capacity);

        /// <summary>Room for the load in the cars at the industry that the filter takes and that are empty or hold it.</summary>
        public float AvailableCapacityInCars(CarTypeFilter filter, Load load) => IndustryCars(enRoute: false)
            .Where(car => filter.Matches(car.CarType) && car.IsEmptyOrContains(load))
            .Sum(car => car.Capacity - car.Quantity);

        /// <summary>Cars standing at one of the industry's components, or (en route) waybilled to one and elsewhere.</summary>
        private IEnumerable<OpsCar> IndustryCars(bool enRoute)
        {
            var places = Industry.Components.Select(component => (OpsCarPosition)component).ToList();
            return OpsController.Shared.OpsCars.Where(car => enRoute
                ? car.Waybill != null && places.Contains(car.Waybill.Value.Destination) && car.Position != car.Waybill.Value.Destination
                : car.Position is { } position && places.Contains(position));
        }

        /// <summary>The cars at the component that the component works: its filter takes them and they are waybilled to it or not at all.</summary>
        private List<OpsCar> CarsToWork(IndustryComponent component) => OpsController.Shared.OpsCars
            .Where(car => car.Position == component && component.carTypeFilter.Matches(car.CarType)
                          && (car.Waybill == null || car.Waybill.Value.Destination == component))
            .ToList();

        /// <summary>Fills the cars from storage; a full car is released loaded.</summary>
        internal void FillCars(IndustryComponent component, Load load)
        {
            foreach (var car in CarsToWork(component).Where(car => car.IsEmptyOrContains(load)))
            {
                float quantity = Mathf.Min(QuantityInStorage(load), car.Capacity - car.Quantity);
                if (quantity <= 0f)
                {
                    continue;
                }
                Industry.Storage[load] = QuantityInStorage(load) - quantity;
                car.Load = load;
                car.Quantity += quantity;
                Log.Information("{Component} loaded {Quantity} {Load} into {Car}", component.subIdentifier, quantity, load.id, car.Car.DisplayName);
                if (car.Quantity >= car.Capacity)
                {
                    OpsController.Shared.AddOrderForOutboundLoadedCar(car, component);
                }
            }
        }

        /// <summary>Empties the cars holding the load into storage; each is released empty.</summary>
        internal void EmptyCars(IndustryComponent component, Load load)
        {
            foreach (var car in CarsToWork(component).Where(car => car.Load == load && car.Quantity > 0f))
            {
                Industry.Storage[load] = QuantityInStorage(load) + car.Quantity;
                Log.Information("{Component} unloaded {Quantity} {Load} from {Car}", component.subIdentifier, car.Quantity, load.id, car.Car.DisplayName);
                car.Quantity = 0f;
                car.Load = null;
                OpsController.Shared.AddOrderForOutboundEmptyCar(car, component);
            }
        }
    }
}
