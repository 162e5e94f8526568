// Stand-in for what one of a car's load slots holds: a load and its quantity.
namespace Model
{
    public struct CarLoadInfo
    {
        public CarLoadInfo(string loadId, float quantity)
        {
            LoadId = loadId;
            Quantity = quantity;
        }

        public string LoadId { get; }

        public float Quantity { get; set; }

        /// <summary>The quantity in the load's units and its name: "12000 lb coal".</summary>
        public string LoadString(Model.Ops.Definition.Load load) => load.units switch
        {
            Model.Definition.Data.LoadUnits.Pounds => $"{Quantity:0} lb {load.description}".TrimEnd(),
            Model.Definition.Data.LoadUnits.Gallons => $"{Quantity:0} gal {load.description}".TrimEnd(),
            _ => $"{Quantity:0} {(load.description.Length > 0 ? load.description : load.name)}"
        };
    }
}
