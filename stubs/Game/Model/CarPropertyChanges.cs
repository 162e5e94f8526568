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

        /// <summary>Bleeds the car's brake cylinder and reservoir, releasing its air brake.</summary>
        public static void SetBleed(Car car) => car.air?.Bleed();
    }
}
