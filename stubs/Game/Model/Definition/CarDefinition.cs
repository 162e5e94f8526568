// Stand-in for the game's car definitions (the data a car is built from).
using System.Collections.Generic;

namespace Model.Definition.Data
{
    public class CarDefinition
    {
        /// <summary>Empty weight in pounds.</summary>
        public float WeightEmpty { get; set; }

        /// <summary>The model this definition is a variant of (the definition's own identifier when not set).</summary>
        public string ModelIdentifier { get; set; } = "";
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
