// Stand-in for the game's interchange: at each service it delivers onto its track a new car for each car ordered
// by definition, in the order ShuffleIfNeeded leaves them, then fills the orders it was given: cars of the order's
// types, loaded, waybilled to their destination.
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

        private readonly List<Order> _orders = new();

        /// <summary>Definitions of the cars ordered and not yet delivered.</summary>
        public List<TypedContainerItem<CarDefinition>> Orders { get; } = new();

        public override void Service(IIndustryContext ctx)
        {
            var context = (IndustryContext)ctx;
            var ordered = Orders.Select(order => new IndustryContext.OrderedCar(order)).ToList();
            context.ShuffleIfNeeded(ordered);
            foreach (var order in ordered.Select(orderedCar => orderedCar.Definition))
            {
                Deliver(order, context, "");
            }
            Orders.Clear();
            FillOrders(context);
        }

        private Car Deliver(TypedContainerItem<CarDefinition> definition, IndustryContext context, string bound)
        {
            string mark = context.ReportingMarkForNewCar(definition);
            var ident = new CarIdent(mark, context.RoadNumberForNewCar(mark));
            var car = TrainController.Shared.CreateCar(definition, ident, $"{subIdentifier}-{ident.ReportingMark}{ident.RoadNumber}");
            OpsController.Shared.OpsCarFor(car).Position = this;
            Log.Information("{Interchange} delivered {Car} ({Definition}){Bound}", subIdentifier, car.DisplayName, definition.Identifier, bound);
            return car;
        }

        public IReadOnlyList<Order> PendingOrders => _orders;

        public void AddOrder(Order order) => _orders.Add(order);

        /// <summary>Each car of an order is of a definition (chosen at random) whose type the filter takes.</summary>
        private void FillOrders(IndustryContext context)
        {
            foreach (var order in _orders)
            {
                var definitions = CarPrototypeLibrary.instance.CarDefinitionInfos.Where(d => order.Filter.Matches(d.Definition.CarType)).ToList();
                for (int i = 0; i < order.Count && definitions.Count > 0; i++)
                {
                    var car = Deliver(definitions[UnityEngine.Random.Range(0, definitions.Count)], context,
                        $" for {order.Destination.Identifier}{(order.Load == null ? "" : " with " + order.Load.id)}");
                    if (order.Load != null)
                    {
                        ((IOpsCar)OpsController.Shared.OpsCarFor(car)).Load(order.Load, float.MaxValue);
                    }
                    car.SetWaybill(new Waybill(context.Now, this, order.Destination, 0, false, null, 0));
                }
                if (definitions.Count == 0)
                {
                    Log.Warning("{Interchange}: no car of type {Filter} for an order", subIdentifier, order.Filter);
                }
            }
            _orders.Clear();
        }
    }
}
