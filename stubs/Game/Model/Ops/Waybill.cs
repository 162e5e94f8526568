// Stand-in for a car's waybill: when it was made, what the car pays on arrival and the days of grace.
using Game;

namespace Model.Ops
{
    public struct Waybill
    {
        public GameDateTime Created { get; set; }

        public int PaymentOnArrival { get; set; }

        public int GraceDays { get; set; }

        public override string ToString() => $"created {Created}, pays {PaymentOnArrival}, grace {GraceDays} days";
    }
}
