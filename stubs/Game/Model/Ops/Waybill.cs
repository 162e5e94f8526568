// Stand-in for the game's waybill: where a car goes, from where, what the move pays and its grace days.
using Game;

namespace Model.Ops
{
    /// <summary>Keeps what the callers read: the places, the payment and the grace days.</summary>
    public class Waybill
    {
        public Waybill(GameDateTime created, OpsCarPosition? origin, OpsCarPosition destination, int paymentOnArrival, bool overcharge, string? tag, int graceDays)
        {
            Origin = origin;
            Destination = destination;
            PaymentOnArrival = paymentOnArrival;
            GraceDays = graceDays;
        }

        public OpsCarPosition? Origin { get; }

        public OpsCarPosition Destination { get; }

        public int PaymentOnArrival { get; }

        public int GraceDays { get; }

        public override string ToString() =>
            $"to {Destination.DisplayName} from {Origin?.DisplayName ?? "anywhere"}, ${PaymentOnArrival}, {GraceDays} grace days";
    }

    /// <summary>An industry's contract with the railroad, running until it expires.</summary>
    public class Contract
    {
        public Contract(GameDateTime expires)
        {
            Expires = expires;
        }

        public GameDateTime Expires { get; }
    }

    public static class ContractExtensions
    {
        public static bool HasActiveContract(this Industry industry, GameDateTime now) =>
            industry.Contract != null && now.TotalSeconds < industry.Contract.Expires.TotalSeconds;
    }
}
