// Stand-in for the game's loading components: loaders and teleport loaders fill the cars at their track
// from the industry's storage, unloaders empty them into it; a filled or emptied car is released.
using Model.Ops.Definition;

namespace Model.Ops
{
    public class IndustryLoader : IndustryComponent
    {
        public Load load = null!;

        public bool orderEmpties;

        public bool orderAwayLoaded;

        public float maxStorage;

        public override void Service(IIndustryContext context) => ((IndustryContext)context).FillCars(this, load);

        /// <summary>Per day.</summary>
        public float productionRate;

        public float carLoadRate;
    }

    public class TeleportLoadingIndustry : IndustryComponent
    {
        public Load load = null!;

        public bool orderEmpties;

        public float maxStorage;

        public override void Service(IIndustryContext context) => ((IndustryContext)context).FillCars(this, load);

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

        public override void Service(IIndustryContext context) => ((IndustryContext)context).EmptyCars(this, load);

        /// <summary>Per day.</summary>
        public float storageConsumptionRate;

        public float carUnloadRate;
    }
}
