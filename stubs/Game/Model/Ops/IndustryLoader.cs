// Stand-in for an industry's loader over its tracks: which cars it loads, with what, and whether it orders cars.
using Model.Ops.Definition;

namespace Model.Ops
{
    public class IndustryLoader : IndustryComponent
    {
        public CarTypeFilter carTypeFilter = new("");

        public Load? load;

        public bool orderEmpties;

        public bool orderAwayLoaded;

        /// <summary>Loading the cars standing on its tracks is the game's; no car of this world takes its load.</summary>
        public override void Service(IndustryContext context)
        {
        }
    }
}
