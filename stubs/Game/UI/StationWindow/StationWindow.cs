// Stand-in for the game's stations: a station agent per area (a pickable on the map) keeping a cached list of the
// freight cars in its area, and the station window it opens, which lists them.
using System.Collections.Generic;
using System.Linq;
using Model;
using Model.Ops;
using UI.Builder;
using UI.Common;
using UnityEngine;

namespace Model.Ops
{
    public class StationAgent : MonoBehaviour, IPickable
    {
        private Area area = null!;

        private List<Car> _cachedFreightCars = new();

        /// <summary>How many times the cached list was made.</summary>
        public int FreightCarListUpdates { get; private set; }

        public Area Area => area;

        public IReadOnlyList<Car> CachedFreightCars => _cachedFreightCars;

        public void SetArea(Area value) => area = value;

        public float MaxPickDistance => 200f;

        public int Priority => 0;

        public TooltipInfo TooltipInfo => new(area.name, "Station");

        public PickableActivationFilter ActivationFilter => PickableActivationFilter.Any;

        /// <summary>The player's click: the station window shows this station.</summary>
        public void Activate(PickableActivateEvent evt)
        {
            UpdateCachedFreightCarList();
            UI.StationWindow.StationWindow.Shared.Show(this);
        }

        public void Deactivate()
        {
        }

        /// <summary>The freight cars standing at a component of an industry of the area.</summary>
        private void UpdateCachedFreightCarList()
        {
            var places = area.Industries.SelectMany(industry => industry.Components).Select(c => (OpsCarPosition)c).ToList();
            _cachedFreightCars = OpsController.Shared.OpsCars.Where(car => car.Position is { } p && places.Contains(p))
                .Select(car => car.Car).ToList();
            FreightCarListUpdates++;
        }
    }
}

namespace UI.StationWindow
{
    public class StationWindow : MonoBehaviour
    {
        private Window _window = null!;

        private static StationWindow? _shared;

        public static StationWindow Shared => _shared ??= new GameObject("Station Window").AddComponent<StationWindow>();

        private void Awake() => _window = new GameObject("Station Window Window").AddComponent<Window>();

        /// <summary>Shows the agent's station: its name and the cars of its cached list.</summary>
        public void Show(StationAgent agent)
        {
            _window.Title = agent.Area.name;
            WindowCreatorHelper.Shared.PopulateWindow(_window, builder =>
            {
                foreach (var car in agent.CachedFreightCars)
                {
                    builder.AddLabel(car.DisplayName);
                }
                builder.RebuildOnInterval(1f);
            });
            _window.ShowWindow();
        }
    }
}
