// Stand-in for the game's car inspector window: it shows one car and fills its equipment panel.
using Model;
using UI.Builder;
using UI.Common;
using UnityEngine;

namespace UI.CarInspector
{
    public class CarInspector : MonoBehaviour
    {
        private Car? _car;

        private void PopulateEquipmentPanel(UIPanelBuilder builder)
        {
        }

        /// <summary>Opens the inspector on a car: its equipment panel, built in the window on this object.</summary>
        public void Show(Car car)
        {
            _car = car;
            var window = GetComponent<Window>()!;
            window.Title = car.DisplayName;
            WindowCreatorHelper.Shared.PopulateWindow(window, PopulateEquipmentPanel);
            window.ShowWindow();
        }
    }
}
