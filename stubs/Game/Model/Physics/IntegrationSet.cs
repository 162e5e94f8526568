// Stand-in for the game's physics integration set: the cars moved together as one coupled cut.
using System.Collections.Generic;

namespace Model.Physics
{
    public class IntegrationSet
    {
        public IntegrationSet(IEnumerable<Car> cars)
        {
            Cars = new List<Car>(cars);
        }

        public List<Car> Cars { get; }

        private static uint _nextId;

        public uint Id { get; } = ++_nextId;
    }
}
