// Stand-in for an order an interchange fills: count cars of the filter's types, with the load (or empty), bound for a destination.
using Model.Ops.Definition;

namespace Model.Ops
{
    public class Order
    {
        public Order(CarTypeFilter filter, Load? load, Interchange destination, int count)
        {
            Filter = filter;
            Load = load;
            Destination = destination;
            Count = count;
        }

        public CarTypeFilter Filter { get; }

        public Load? Load { get; }

        public Interchange Destination { get; }

        public int Count { get; }
    }
}
