// Stand-in for the game's car definitions (the data a car is built from), by kind: "Car",
// "SteamLocomotive", "DieselLocomotive".
using System.Collections.Generic;
using UnityEngine;

namespace Model.Definition.Data
{
    /// <summary>What sort of car a definition makes; its values come with the parts that name them.</summary>
    public enum CarArchetype
    {
        LocomotiveSteam,
        LocomotiveDiesel,
        Coach,
        Baggage,
        Caboose,
        Hopper,
        Tankcar
    }

    public class AnimationReference
    {
    }

    public class CarDefinition : ObjectDefinition
    {
        public override string Kind => "Car";

        public string ModelIdentifier { get; set; } = "";

        /// <summary>The type code industries filter cars by (e.g. XM for a box car).</summary>
        public string CarType { get; set; } = "";

        /// <summary>How much load the car holds.</summary>
        public float LoadCapacity { get; set; }

        public CarArchetype Archetype { get; set; }

        public bool VisibleInPlacer { get; set; } = true;

        public int BasePrice { get; set; }

        public string BaseRoadNumber { get; set; } = "";

        /// <summary>Empty weight in pounds.</summary>
        public float WeightEmpty { get; set; }

        public string TruckIdentifier { get; set; } = "";

        public float TruckSeparation { get; set; }

        public List<LoadSlot> LoadSlots { get; set; } = new();

        /// <summary>Length in meters.</summary>
        public float Length { get; set; }

        public float CouplerHeight { get; set; }

        public Vector3 AirHosePosition { get; set; }

        public List<AnimationReference>? BrakeAnimations { get; set; }

        public float MinimumCurveRadius { get; set; }

        public bool TryGetTenderIdentifier(out string identifier)
        {
            identifier = (this as SteamLocomotiveDefinition)?.TenderIdentifier ?? "";
            return identifier.Length > 0;
        }

        /// <summary>Seats for passengers; a passenger car has some.</summary>
        public int Seats { get; set; }

        /// <summary>Where the car's prefab holds a slot's load target (metres ahead of its middle); the host builds them.</summary>
        public List<LoadTargetPlace>? LoadTargets { get; set; }
    }

    public record LoadTargetPlace(int Slot, float Z);

    public class DieselLocomotiveDefinition : CarDefinition
    {
        public override string Kind => "DieselLocomotive";

        public float StartingTractiveEffort { get; set; }
    }

    public class SteamLocomotiveDefinition : CarDefinition
    {
        public class Wheelset
        {
            public float Offset { get; set; }

            public float Length { get; set; }

            /// <summary>Diameter in meters.</summary>
            public float Diameter { get; set; }

            public int NumberOfAxles { get; set; }
        }

        public override string Kind => "SteamLocomotive";

        public float PublishedTractiveEffort { get; set; }

        public float PistonDiameterInches { get; set; }

        public float PistonStrokeInches { get; set; }

        public List<Wheelset> Wheelsets { get; set; } = new();

        public int MainDriverIndex { get; set; }

        public float TotalHeatingSurface { get; set; }

        public float MaximumBoilerPressure { get; set; }

        public float WeightOnDrivers { get; set; }

        public string TenderIdentifier { get; set; } = "";

        public float PositionHead { get; set; }

        public float PositionTail { get; set; }
    }
}
