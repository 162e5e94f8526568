// Stand-in for the game's car definitions (the data a car is built from).
using System.Collections.Generic;

namespace Model.Definition.Data
{
    public class CarDefinition
    {
        /// <summary>Empty weight in pounds.</summary>
        public float WeightEmpty { get; set; }

        /// <summary>Length in metres.</summary>
        public float Length { get; set; }

        public List<LoadSlot> LoadSlots { get; set; } = new();

        public bool TryGetTenderIdentifier(out string identifier)
        {
            identifier = (this as SteamLocomotiveDefinition)?.TenderIdentifier ?? "";
            return identifier.Length > 0;
        }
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

        /// <summary>The definition of the tender that runs behind the engine, if it has one.</summary>
        public string? TenderIdentifier { get; set; }
    }
}
