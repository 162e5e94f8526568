/*
 * Defines a car-level bonus: a multiplier amount gated by consist size, an hour window and how
 * many cars share this car's type, applied to the car alone or to its whole consist, plus a
 * passenger car kind that sets how long boarded passengers may stay.
 */
using Model.Definition;
using Model.Definition.Data;

namespace MellaLin
{
    [Component(ComponentDefinitionMask.Car, ComponentLifetime.Static)]

    public class CustomBonusComponent : Component
    {
        public override string Kind { get; } = "CustomBonus";
        public int MinNumOfCars { get; set; }
        public int MaxNumOfCars { get; set; }
        /// <summary>
        /// A value of 1 is neutral, because the multiplier patch adds BonusAmount minus one.
        /// </summary>
        public float BonusAmount { get; set; } = 1;
        public float StartHour { get; set; } = 0;
        public float EndHour { get; set; } = 24;
        public int MinimumOfCartype { get; set; }
        public int MaximumOfCartype { get; set; }

        public enum BonusType
        {
            Car,
            Train,
        }

        public enum PassengerCarType
        {
            Coach,
            Lounge,
            Sleeper
        }

        public CustomBonusComponent.BonusType bonusType { get; set; } = CustomBonusComponent.BonusType.Train;

        public CustomBonusComponent.PassengerCarType CarType { get; set; }
    }
}
