// Stand-in for the game's operations: industries whose components the game services as time passes, the
// cars' ops state, and the game's own routing of the cars an industry releases.
using System;
using System.Collections.Generic;
using System.Linq;
using Game;
using Model.Ops.Definition;
using Serilog;
using Track;
using UnityEngine;

namespace Model.Ops
{
    public class OpsController : MonoBehaviour
    {
        private readonly List<Industry> _industries = new();
        private readonly Dictionary<Car, OpsCarAdapter> _cars = new();
        private GameDateTime _lastService;

        public static OpsController Shared { get; private set; } = null!;

        public IEnumerable<Industry> AllIndustries => _industries;

        /// <summary>The company's interchange blocking: while on, interchanges deliver their cars shuffled.</summary>
        public bool InterchangeBlocking { get; set; }

        internal IEnumerable<OpsCarAdapter> OpsCars => _cars.Values;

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
            foreach (var industry in _industries)
            {
                industry.Service(new IndustryContext(industry, now));
            }
        }

        public OpsCarAdapter OpsCarFor(Car car)
        {
            if (!_cars.TryGetValue(car, out var opsCar))
            {
                _cars[car] = opsCar = new OpsCarAdapter(car);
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
    }

    public class Industry : MonoBehaviour
    {
        public string identifier = "";

        public List<IndustryComponent> Components { get; } = new();

        public bool ProgressionDisabled { get; set; }

        public Contract? Contract { get; set; }

        /// <summary>What the industry holds of each load.</summary>
        public Dictionary<Load, float> Storage { get; } = new();

        public IEnumerable<(IndustryComponent, IndustryContext)> EnumerateComponentContexts(float deltaTime = 3600f) =>
            Components.Select(component => (component, new IndustryContext(this, TimeWeather.Now, deltaTime)));

        public void Service(IndustryContext context)
        {
            foreach (var component in Components)
            {
                component.Service(context);
            }
        }

        /// <summary>The components shown to the player: all of them here.</summary>
        public IEnumerable<IndustryComponent> VisibleComponents => Components;

        /// <summary>The rates' multiplier of the industry's contract tier: 1 without a contract.</summary>
        public float GetContractMultiplier() => ContractMultiplier;

        public float ContractMultiplier { get; set; } = 1f;
    }

    public abstract class IndustryComponent : MonoBehaviour
    {
        public string subIdentifier = "";

        public CarTypeFilter carTypeFilter = new("");

        public Industry Industry { get; set; } = null!;

        public bool ProgressionDisabled { get; set; }

        /// <summary>The track the component's cars stand on.</summary>
        public TrackSpan[] TrackSpans { get; set; } = Array.Empty<TrackSpan>();

        public abstract void Service(IndustryContext context);

        public string Identifier => $"{Industry.identifier}.{subIdentifier}";

        public string DisplayName => name;

        /// <summary>The cars standing at the component, only those waybilled to it when asked.</summary>
        private IEnumerable<IOpsCar> EnumerateCars(IIndustryContext ctx, bool requireWaybill = false) =>
            OpsController.Shared.OpsCars.Where(car => car.Position == this && (!requireWaybill || car.Waybill?.Destination == this));
    }
}
