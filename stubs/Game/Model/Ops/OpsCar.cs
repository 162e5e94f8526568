// Stand-in for the game's ops view of a car (IOpsCar): its type, weight, load and waybill, and where it stands.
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

        string DisplayName { get; }

        bool IsEmptyOrContains(Load load);
    }

    /// <summary>The stand-in's ops state of one car, kept by OpsController.</summary>
    public class OpsCarAdapter : IOpsCar
    {
        public OpsCarAdapter(Car car)
        {
            Car = car;
        }

        public Car Car { get; }

        public string Id => Car.id;

        public string CarType => Car.Definition.CarType;

        public float WeightInTons => Car.Weight / 2000f;

        public Waybill? Waybill { get; set; }

        public OpsCarPosition? Position { get; set; }

        public Load? Load { get; set; }

        public float Quantity { get; set; }

        public float Capacity => Car.Definition.LoadCapacity;

        public (float quantity, float capacity) QuantityOfLoad(Load load) => (Load == load ? Quantity : 0f, Capacity);

        public bool IsEmptyOrContains(Load load) => Quantity <= 0f || Load == load;

        public string DisplayName => Car.DisplayName;
    }

    public static class CarExtensions
    {
        public static void SetWaybill(this Car car, Waybill? waybill) => OpsController.Shared.OpsCarFor(car).Waybill = waybill;
    }
}
