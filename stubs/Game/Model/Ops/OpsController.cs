// Stand-in for the game's operations: areas, industries (each with a key-value object and a contract) whose
// components the game services as time passes (at the interchange serve hour the industries order cars), the
// cars' ops state, and the game's own routing of the cars an industry releases.
using System;
using System.Collections.Generic;
using System.Linq;
using Game;
using Game.State;
using KeyValue.Runtime;
using Model.Ops.Definition;
using Serilog;
using Track;
using UnityEngine;

namespace Model.Ops
{
    public class OpsController : MonoBehaviour
    {
        private readonly List<Industry> _industries = new();
        private readonly Dictionary<Car, OpsCar> _cars = new();
        private GameDateTime _lastService;

        public static OpsController Shared { get; private set; } = null!;

        public IEnumerable<Industry> AllIndustries => _industries;

        /// <summary>The company's interchange blocking: while on, interchanges deliver their cars shuffled.</summary>
        public bool InterchangeBlocking { get; set; }

        internal IEnumerable<OpsCar> OpsCars => _cars.Values;

        private void Awake()
        {
            Shared = this;
            _lastService = TimeWeather.Now;
        }

        public void AddIndustry(Industry industry) => _industries.Add(industry);

        /// <summary>Services every industry each game hour that passes, as the game does.</summary>
        private void LateUpdate()
        {
            var now = TimeWeather.Now;
            if ((int)(now.TotalSeconds / 3600) == (int)(_lastService.TotalSeconds / 3600))
            {
                return;
            }
            _lastService = now;
            OrderCarsAtServeHour(now);
            foreach (var industry in _industries)
            {
                industry.Service(new IndustryContext(industry, now));
            }
        }

        public IOpsCar CarForId(string carId) => OpsCarFor(TrainController.Shared.CarForId(carId)!);

        public IEnumerable<Area> Areas => FindObjectsOfType<Area>();

        public IEnumerable<Interchange> AllInterchanges => _industries.SelectMany(industry => industry.Components.OfType<Interchange>());

        public IEnumerable<Interchange> EnabledInterchanges => AllInterchanges.Where(interchange => !interchange.Industry.ProgressionDisabled);

        /// <summary>At the interchange serve hour each industry orders its cars (the interchanges deliver them in this service).</summary>
        private void OrderCarsAtServeHour(GameDateTime now)
        {
            if ((int)now.Hours != StateManager.Shared.Storage.InterchangeServeHour)
            {
                return;
            }
            foreach (var industry in _industries)
            {
                industry.OrderCars();
                industry.Storage.InterchangeLastServiced = now;
            }
        }

        public OpsCar OpsCarFor(Car car)
        {
            if (!_cars.TryGetValue(car, out var opsCar))
            {
                _cars[car] = opsCar = new OpsCar(car);
            }
            return opsCar;
        }

        /// <summary>The game's order for an emptied car: back to an interchange.</summary>
        public void AddOrderForOutboundEmptyCar(IOpsCar car, OpsCarPosition carPosition) => OrderToInterchange(car, carPosition);

        /// <summary>The game's order for a loaded car: out through an interchange.</summary>
        public void AddOrderForOutboundLoadedCar(IOpsCar car, OpsCarPosition carPosition) => OrderToInterchange(car, carPosition);

        private void OrderToInterchange(IOpsCar car, OpsCarPosition carPosition)
        {
            var interchange = InterchangeForPosition(carPosition, OpsCars.FirstOrDefault(c => c.Id == car.Id)?.Waybill?.Origin);
            if (interchange == null)
            {
                Log.Warning("No interchange for {Car} at {Position}", car.Id, carPosition);
                return;
            }
            TrainController.Shared.CarForId(car.Id)!.SetWaybill(new Waybill(TimeWeather.Now, carPosition, interchange,
                PaymentForMove(carPosition, interchange, car.WeightInTons), false, null, CalculateGraceDays(carPosition, interchange)));
        }

        /// <summary>The interchange the car came from (its origin), else the nearest one along the track.</summary>
        public Interchange? InterchangeForPosition(OpsCarPosition position, OpsCarPosition? origin)
        {
            var interchanges = _industries.SelectMany(industry => industry.Components.OfType<Interchange>()).ToList();
            return interchanges.FirstOrDefault(interchange => origin == interchange)
                   ?? interchanges.Where(interchange => Distance(position, interchange) != null)
                       .OrderBy(interchange => Distance(position, interchange)).FirstOrDefault();
        }

        /// <summary>The game's price for a move: 20, and 2 for each ton carried each mile along the track.</summary>
        public int PaymentForMove(OpsCarPosition from, OpsCarPosition to, float weightInTons) =>
            Mathf.CeilToInt(20f + 2f * weightInTons * Miles(from, to));

        /// <summary>A day to deliver, and one more for each 5 miles along the track.</summary>
        public int CalculateGraceDays(OpsCarPosition from, OpsCarPosition to) => 1 + (int)(Miles(from, to) / 5f);

        private static float Miles(OpsCarPosition from, OpsCarPosition to) => (Distance(from, to) ?? 0f) / 1609.344f;

        private static float? Distance(OpsCarPosition from, OpsCarPosition to)
        {
            float distance = 0f, secondary = 0f;
            return Graph.Shared.TryFindDistance(from, to, ref distance, ref secondary) ? distance : null;
        }

        public Industry? IndustryForId(string identifier) => _industries.FirstOrDefault(industry => industry.identifier == identifier);

        /// <summary>The area holding the industry whose component (or which itself) the position names.</summary>
        public Area? AreaForCarPosition(OpsCarPosition position) =>
            Areas.FirstOrDefault(area => area.Industries.Any(industry => industry.identifier == position.Identifier ||
                industry.Components.Any(c => c.subIdentifier == position.Identifier || c.Identifier == position.Identifier)));

        /// <summary>The cars standing (by their middle) on the position's spans, each span's in order from its lower end.</summary>
        public IEnumerable<Car> CarsAtPosition(OpsCarPosition position) =>
            (position.Spans ?? Array.Empty<TrackSpan>()).SelectMany(span => TrainController.Shared.Cars.Where(car => span.Contains(car))
                .OrderBy(car => Vector3.Distance(car.GetCenterPosition(Graph.Shared), span.lower.GetPosition()))).Distinct();

        /// <summary>Where the car's waybill sends it; false when it has none.</summary>
        public bool TryGetDestinationInfo(Car car, out string text, out bool isUnloaded, out Vector3 worldPosition, out OpsCarPosition position)
        {
            var waybill = OpsCarFor(car).Waybill;
            text = waybill?.Destination.DisplayName ?? "";
            isUnloaded = false;
            worldPosition = Vector3.zero;
            position = waybill?.Destination ?? default;
            return waybill != null;
        }
    }

    public class Industry : MonoBehaviour
    {
        public string identifier = "";

        public List<IndustryComponent> Components { get; } = new();

        public IEnumerable<(IndustryComponent, IndustryContext)> EnumerateComponentContexts(float deltaTime = 3600f) =>
            Components.Select(component => (component, new IndustryContext(this, TimeWeather.Now, deltaTime)));

        public void Service(IndustryContext context)
        {
            foreach (var component in Components)
            {
                component.Service(context);
            }
        }

        public bool usesContract;

        public bool ProgressionDisabled { get; set; }

        /// <summary>What the industry holds of each load, and when the interchanges last served it.</summary>
        public IndustryStorage Storage { get; } = new();

        public Contract? Contract { get; set; }

        /// <summary>How much of its trade the industry does: its contract's share, none without one; 1 for one that needs none.</summary>
        public float GetContractMultiplier() => usesContract ? Contract?.Multiplier ?? 0f : 1f;

        /// <summary>The game asks the industry to order cars for its loaders and unloaders as it serves the interchanges;
        /// no industry of this world orders on its own.</summary>
        public void OrderCars()
        {
        }

        private void Awake()
        {
            if (GetComponent<KeyValueObject>() == null)
            {
                gameObject.AddComponent<KeyValueObject>();
            }
        }

        /// <summary>Once active the industry is the game's, with the components of its children.</summary>
        private void OnEnable()
        {
            if (!OpsController.Shared.AllIndustries.Contains(this))
            {
                OpsController.Shared.AddIndustry(this);
            }
            foreach (var component in GetComponentsInChildren<IndustryComponent>().Except(Components).ToList())
            {
                component.Industry = this;
                Components.Add(component);
            }
        }

        public IEnumerable<IndustryComponent> VisibleComponents => Components;

        public IEnumerable<IIndustryTrackDisplayable> TrackDisplayables => Components;
    }

    public abstract class IndustryComponent : MonoBehaviour, IIndustryTrackDisplayable
    {
        public string subIdentifier = "";

        public CarTypeFilter carTypeFilter = new("");

        public Industry Industry { get; set; } = null!;

        public bool ProgressionDisabled { get; set; }

        /// <summary>The track the component's cars stand on.</summary>
        public TrackSpan[] TrackSpans { get; set; } = Array.Empty<TrackSpan>();

        public abstract void Service(IIndustryContext context);

        /// <summary>The component's track spans as map data sets them (the same as TrackSpans).</summary>
        public TrackSpan[] trackSpans { get => TrackSpans; set => TrackSpans = value; }

        public string Identifier => subIdentifier;

        public virtual void OrderCars(IIndustryContext ctx)
        {
        }

        protected virtual void ValidateIndustryComponent()
        {
        }

        /// <summary>What the component shows in the industry panel.</summary>
        public virtual void BuildPanel(UI.Builder.UIPanelBuilder builder)
        {
        }

        private string? _displayName;

        /// <summary>The name shown for the component: as set, else its object's name.</summary>
        public string DisplayName { get => _displayName ?? name; set => _displayName = value; }

        public string TrackGrouping() => Identifier;

        public string ShortName(Industry industry) => DisplayName;

        /// <summary>The cars standing at the component, only those waybilled to it when asked.</summary>
        private IEnumerable<IOpsCar> EnumerateCars(IIndustryContext ctx, bool requireWaybill = false) =>
            OpsController.Shared.OpsCars.Where(car => car.Position == this && (!requireWaybill || car.Waybill?.Destination == this));
    }
}
