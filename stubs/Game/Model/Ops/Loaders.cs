// Stand-in for the game's loading components: loaders and teleport loaders fill the cars at their track
// from the industry's storage, unloaders empty them into it; a filled or emptied car is released.
using System;
using System.Linq;
using Model.Ops.Definition;

namespace Model.Ops
{
    /// <summary>The car types a component takes: type codes separated by commas.</summary>
    public class CarTypeFilter
    {
        private readonly string[] _types;

        public CarTypeFilter(string types)
        {
            _types = types.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        public bool Matches(string carType) => _types.Contains(carType);
    }

    public class IndustryLoader : IndustryComponent
    {
        public Load load = null!;

        public bool orderEmpties;

        public float maxStorage;

        public override void Service(IndustryContext context) => context.FillCars(this, load);

        /// <summary>Per day.</summary>
        public float productionRate;

        public float carLoadRate;
    }

    public class TeleportLoadingIndustry : IndustryComponent
    {
        public Load load = null!;

        public bool orderEmpties;

        public float maxStorage;

        public override void Service(IndustryContext context) => context.FillCars(this, load);

        /// <summary>Per day.</summary>
        public float productionRate;

        /// <summary>Seconds between car loads.</summary>
        public float carLoadPeriod;
    }

    public class IndustryUnloader : IndustryComponent
    {
        public Load load = null!;

        public bool orderLoads;

        public float maxStorage;

        public override void Service(IndustryContext context) => context.EmptyCars(this, load);

        /// <summary>Per day.</summary>
        public float storageConsumptionRate;

        public float carUnloadRate;
    }
}
