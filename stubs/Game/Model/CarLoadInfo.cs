// Stand-in for what one of a car's load slots holds: a load and its quantity.
namespace Model
{
    public readonly struct CarLoadInfo
    {
        public CarLoadInfo(string loadId, float quantity)
        {
            LoadId = loadId;
            Quantity = quantity;
        }

        public string LoadId { get; }

        public float Quantity { get; }
    }
}
