// Stand-in for an industry's contract with the railroad: its tier (1 to 5) sets the share of its full trade
// it does; one made with an end runs until then.
using Game;

namespace Model.Ops
{
    public class Contract
    {
        public Contract(int tier, GameDateTime? expires = null)
        {
            Tier = tier;
            Expires = expires;
        }

        public Contract(GameDateTime expires) : this(5, expires)
        {
        }

        public int Tier { get; }

        public float Multiplier => Tier / 5f;

        public GameDateTime? Expires { get; }
    }

    public static class ContractExtensions
    {
        public static bool HasActiveContract(this Industry industry, GameDateTime now) =>
            industry.Contract != null && (industry.Contract.Expires is not { } expires || now.TotalSeconds < expires.TotalSeconds);
    }
}
