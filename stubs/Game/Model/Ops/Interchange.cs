// Stand-in for the game's interchange: at each service it delivers a new car for each order, in the
// order ShuffleIfNeeded leaves them, onto its track.
using System.Collections.Generic;
using System.Linq;
using Model.Definition;
using Model.Definition.Data;
using Serilog;

namespace Model.Ops
{
    public class Interchange : IndustryComponent
    {
        public string reportingMark = "";

        /// <summary>Definitions of the cars ordered and not yet delivered.</summary>
        public List<TypedContainerItem<CarDefinition>> Orders { get; } = new();

        public override void Service(IIndustryContext ctx)
        {
            var context = (IndustryContext)ctx;
            var ordered = Orders.Select(order => new IndustryContext.OrderedCar(order)).ToList();
            context.ShuffleIfNeeded(ordered);
            foreach (var order in ordered.Select(orderedCar => orderedCar.Definition))
            {
                string mark = context.ReportingMarkForNewCar(order);
                var ident = new CarIdent(mark, context.RoadNumberForNewCar(mark));
                var car = TrainController.Shared.CreateCar(order, ident, $"{subIdentifier}-{ident.ReportingMark}{ident.RoadNumber}");
                OpsController.Shared.OpsCarFor(car).Position = this;
                Log.Information("{Interchange} delivered {Car} ({Definition})", subIdentifier, car.DisplayName, order.Identifier);
            }
            Orders.Clear();
        }
    }
}
