// Stand-in for the game's car customize window: its basics tab for one car and copying to the
// coupled cars.
using Model;
using UI.Builder;
using UI.Common;
using UnityEngine;

namespace UI.CarCustomizeWindow
{
    public class CarCustomizeWindow : MonoBehaviour
    {
        private Car _car = null!;
        private Window _window = null!;
        private UIPanel? _panel;

        private void Awake()
        {
            _window = GetComponent<Window>()!;
        }

        public void Show(Car car)
        {
            _car = car;
            _window.Title = $"Customize {car.DisplayName}";
            _panel?.Dispose();
            _panel = WindowCreatorHelper.Shared.PopulateWindow(_window, builder => BuildBasicsTab(builder));
            _window.ShowWindow();
        }

        private void BuildBasicsTab(UIPanelBuilder builder)
        {
            builder.AddField("Car", _car.DisplayName);
            builder.AddButton("Copy to Coupled", CopyToCoupled);
        }

        /// <summary>The basics this stand-in keeps (none beyond the car's definition) go to the coupled cars.</summary>
        private void CopyToCoupled()
        {
        }
    }
}
