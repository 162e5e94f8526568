// Stand-in for an industry's contract: its tier (1 to 5) sets the share of its full trade it does.
namespace Model.Ops
{
    public readonly struct Contract
    {
        public Contract(int tier)
        {
            Tier = tier;
        }

        public int Tier { get; }

        public float Multiplier => Tier / 5f;
    }
}
