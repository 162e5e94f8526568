// Stand-in for the game's operations: industries whose components the game services as time passes.
using System.Collections.Generic;
using Game;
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
            foreach (var industry in _industries)
            {
                industry.Service(new IndustryContext(industry, now));
            }
        }

        public IOpsCar CarForId(string carId) => new OpsCar(TrainController.Shared.CarForId(carId)!);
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
    }

    public abstract class IndustryComponent : MonoBehaviour
    {
        public string subIdentifier = "";

        public Industry Industry { get; set; } = null!;

        public abstract void Service(IndustryContext context);
    }
}
