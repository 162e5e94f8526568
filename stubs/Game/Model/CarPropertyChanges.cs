// Stand-in for the game's car property changes the player makes by hand: handbrake and bleeding the brakes.
using Serilog;

namespace Model
{
    public static class CarPropertyChanges
    {
        public static void SetHandbrake(Car car, bool apply)
        {
            car.KeyValueObject["handbrake"] = apply;
        }

        /// <summary>Bleeds the car's brake cylinder, releasing its air brake.</summary>
        public static void SetBleed(Car car)
        {
            if (car.air != null)
            {
                car.air.BrakeCylinder.Pressure = 0f;
            }
        }
    }
}
