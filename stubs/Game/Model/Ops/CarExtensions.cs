// Stand-in for the game's car helpers of operations: a car's waybill and its passenger marker.
namespace Model.Ops
{
    public static class CarExtensions
    {
        public static void SetWaybill(this Car car, Waybill? waybill)
        {
            car.Waybill = waybill;
        }

        /// <summary>Who rides the car; null for a car that never carried passengers nor was told where to take them.</summary>
        public static PassengerMarker? GetPassengerMarker(this Car car) => car.PassengerMarker;

        public static void SetPassengerMarker(this Car car, PassengerMarker marker)
        {
            car.PassengerMarker = marker;
        }
    }
}
