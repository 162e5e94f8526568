// Stand-in for the game's car definitions (the data a car is built from).
using System.Collections.Generic;

namespace Model.Definition.Data
{
    public class CarDefinition
    {
        /// <summary>Empty weight in pounds.</summary>
        public float WeightEmpty { get; set; }

        /// <summary>The type code industries filter cars by (e.g. XM for a box car).</summary>
        public string CarType { get; set; } = "";

        /// <summary>How much load the car holds.</summary>
        public float LoadCapacity { get; set; }
    }

    public class Wheelset
    {
        /// <summary>Diameter in meters.</summary>
        public float Diameter { get; set; }
    }

    public class DieselLocomotiveDefinition : CarDefinition
    {
        public float StartingTractiveEffort { get; set; }
    }

    public class SteamLocomotiveDefinition : CarDefinition
    {
        public float PublishedTractiveEffort { get; set; }

        public float PistonDiameterInches { get; set; }

        public float PistonStrokeInches { get; set; }

        public List<Wheelset> Wheelsets { get; set; } = new();

        public int MainDriverIndex { get; set; }

        public float TotalHeatingSurface { get; set; }

        public float MaximumBoilerPressure { get; set; }
    }
}
