// Stand-in for the game's operations view of one car: loading its slots.
using System;
using Model.Ops.Definition;

namespace Model.Ops
{
    public class OpsCar : IOpsCar
    {
        private readonly Car _car;

        public OpsCar(Car car)
        {
            _car = car;
        }

        public float Load(Load load, float quantity)
        {
            float stored = 0;
            var slots = _car.Definition.LoadSlots;
            for (int index = 0; index < slots.Count && stored < quantity; index++)
            {
                var info = _car.GetLoadInfo(index);
                if (!slots[index].LoadRequirementsMatch(load.id) || (info.HasValue && info.Value.LoadId != load.id))
                {
                    continue;
                }
                float have = info?.Quantity ?? 0;
                float add = Math.Min(slots[index].MaximumCapacity - have, quantity - stored);
                if (add > 0)
                {
                    _car.SetLoadInfo(index, new CarLoadInfo(load.id, have + add));
                    stored += add;
                }
            }
            return stored;
        }
    }
}
