// Stand-in for the game's ops view of a car (IOpsCar): its type, weight, load and waybill, where it stands,
// and loading its slots.
using System;
using Model.Ops.Definition;

namespace Model.Ops
{
    public interface IOpsCar
    {
        string Id { get; }

        string CarType { get; }

        float WeightInTons { get; }

        /// <summary>How much of the load the car holds, and how much it can hold.</summary>
        (float quantity, float capacity) QuantityOfLoad(Load load);

        /// <summary>Puts up to quantity of the load into the car's slots that take it; how much went in.</summary>
        float Load(Load load, float quantity);

        string DisplayName { get; }

        bool IsEmptyOrContains(Load load);
    }

    /// <summary>The stand-in's ops state of one car, kept by OpsController; the waybill is the car's own.</summary>
    public class OpsCar : IOpsCar
    {
        public OpsCar(Car car)
        {
            Car = car;
        }

        public Car Car { get; }

        public string Id => Car.id;

        public string CarType => Car.Definition.CarType;

        public float WeightInTons => Car.Weight / 2000f;

        public Waybill? Waybill
        {
            get => Car.Waybill;
            set => Car.Waybill = value;
        }

        public OpsCarPosition? Position { get; set; }

        public Load? Load { get; set; }

        public float Quantity { get; set; }

        public float Capacity => Car.Definition.LoadCapacity;

        public (float quantity, float capacity) QuantityOfLoad(Load load) => (Load == load ? Quantity : 0f, Capacity);

        public bool IsEmptyOrContains(Load load) => Quantity <= 0f || Load == load;

        public string DisplayName => Car.DisplayName;

        /// <summary>Fills the car's load slots that take the load (and hold none other).</summary>
        float IOpsCar.Load(Load load, float quantity)
        {
            float stored = 0;
            var slots = Car.Definition.LoadSlots;
            for (int index = 0; index < slots.Count && stored < quantity; index++)
            {
                var info = Car.GetLoadInfo(index);
                if (!slots[index].LoadRequirementsMatch(load.id) || (info.HasValue && info.Value.LoadId != load.id))
                {
                    continue;
                }
                float have = info?.Quantity ?? 0;
                float add = Math.Min(slots[index].MaximumCapacity - have, quantity - stored);
                if (add > 0)
                {
                    Car.SetLoadInfo(index, new CarLoadInfo(load.id, have + add));
                    stored += add;
                }
            }
            return stored;
        }
    }
}
