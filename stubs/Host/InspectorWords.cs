// Host word for the player opening a car's inspector window (its equipment panel).
using Model;
using UI.CarInspector;
using UI.Common;

namespace Host
{
    public sealed partial class Session
    {
        /// <summary>Opens the car inspector on a car (else the selected one); prints the screen.</summary>
        [HostWord("inspector")]
        private string Inspector(string carId)
        {
            var car = carId.Length > 0 ? TrainController.Shared.CarForId(carId) : TrainController.Shared.SelectedCar;
            if (car == null)
            {
                return $"No car {carId}.";
            }
            OpenCarWindow("Car Inspector");
            _carWindow!.AddComponent<Window>();
            _carWindow.AddComponent<CarInspector>().Show(car);
            return Screen("");
        }
    }
}
