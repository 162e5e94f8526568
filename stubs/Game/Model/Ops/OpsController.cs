// Stand-in for the game's operations: areas, industries (each with a key-value object and a contract) whose
// components the game services as time passes; at the interchange serve hour the industries order cars.
using System;
using System.Collections.Generic;
using System.Linq;
using Game;
using Game.State;
using KeyValue.Runtime;
using Track;
using UnityEngine;

namespace Model.Ops
{
    public class OpsController : MonoBehaviour
    {
        private readonly List<Industry> _industries = new();
        private GameDateTime _lastService;

        public static OpsController Shared { get; private set; } = null!;

        public IEnumerable<Industry> AllIndustries => _industries;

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

        public IOpsCar CarForId(string carId) => new OpsCar(TrainController.Shared.CarForId(carId)!);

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
    }

    public class Industry : MonoBehaviour
    {
        public string identifier = "";

        public List<IndustryComponent> Components { get; } = new();

        public void Service(IndustryContext context)
        {
            foreach (var component in Components)
            {
                component.Service(context);
            }
        }

        public bool usesContract;

        public bool ProgressionDisabled { get; set; }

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
    }

    public abstract class IndustryComponent : MonoBehaviour
    {
        public string subIdentifier = "";

        public Industry Industry { get; set; } = null!;

        public abstract void Service(IndustryContext context);

        public TrackSpan[] trackSpans = Array.Empty<TrackSpan>();

        public string DisplayName { get; set; } = "";

        public string Identifier => subIdentifier;
    }
}
