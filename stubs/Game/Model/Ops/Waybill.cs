// Stand-in for the game's waybill: where a car goes, from where, when it was made, what the move pays and its grace days.
using Game;

namespace Model.Ops
{
    /// <summary>Keeps what the callers read and set: the places, the time made, the payment and the grace days.</summary>
    public struct Waybill
    {
        public Waybill(GameDateTime created, OpsCarPosition? origin, OpsCarPosition destination, int paymentOnArrival, bool overcharge, string? tag, int graceDays)
        {
            Created = created;
            Origin = origin;
            Destination = destination;
            PaymentOnArrival = paymentOnArrival;
            GraceDays = graceDays;
        }

        public GameDateTime Created { get; set; }

        public OpsCarPosition? Origin { get; }

        public OpsCarPosition Destination { get; }

        public int PaymentOnArrival { get; set; }

        public int GraceDays { get; set; }

        public override string ToString() =>
            $"to {Destination.DisplayName} from {Origin?.DisplayName ?? "anywhere"}, ${PaymentOnArrival}, {GraceDays} grace days";
    }
}
