// Stand-in for the game's train math: the standard steam tractive-effort formula.
namespace Model.Physics
{
    public static class TrainMath
    {
        public readonly struct SteamEngineCharacteristics
        {
            public readonly int Cylinders;
            public readonly float PistonDiameterInches;
            public readonly float PistonStrokeInches;
            public readonly float DriverDiameterInches;
            public readonly float HeatingSurfaceSquareFeet;
            public readonly float? TractiveEffortConstant;

            public SteamEngineCharacteristics(int cylinders, float pistonDiameterInches, float pistonStrokeInches,
                float driverDiameterInches, float heatingSurfaceSquareFeet, float? tractiveEffortConstant)
            {
                Cylinders = cylinders;
                PistonDiameterInches = pistonDiameterInches;
                PistonStrokeInches = pistonStrokeInches;
                DriverDiameterInches = driverDiameterInches;
                HeatingSurfaceSquareFeet = heatingSurfaceSquareFeet;
                TractiveEffortConstant = tractiveEffortConstant;
            }
        }

        /// <summary>
        /// Starting tractive effort in pounds: c * (cylinders / 2) * P * d^2 * s / D, with c = 0.85
        /// unless the characteristics name a constant.
        /// </summary>
        public static float TractiveEffort(SteamEngineCharacteristics engine, float velocityMph, float boilerPressure)
        {
            float constant = engine.TractiveEffortConstant ?? 0.85f;
            return constant * (engine.Cylinders / 2f) * boilerPressure * engine.PistonDiameterInches * engine.PistonDiameterInches
                   * engine.PistonStrokeInches / engine.DriverDiameterInches;
        }
    }
}
