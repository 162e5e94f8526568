using Model;
using UI.Builder;
using UI.Common;
using UnityEngine;

namespace GP38Scripts.GameUI
{
    /// <summary>
    /// The Build Shop window (kept on "{[GP38UI]}"), opened for one car by its inspector's "Build"
    /// button to customize locomotive parts, paint and presets. The parts are the controls each
    /// customization on the car (a LocomotivePartsUIBuilder) builds when it can customize the car.
    /// </summary>
    public class BasicWindow : MonoBehaviour
    {
        /// <summary>The window made last; each enable of the mod makes a new one.</summary>
        private static BasicWindow instance;

        private Car car;
        private Window window;
        private UIPanel panel;

        private void Awake()
        {
            instance = this;
        }

        public static void Show(Car car)
        {
            if (instance == null)
            {
                Debug.LogError("BasicWindow: the Build Shop is not set up.");
                return;
            }
            instance.Open(car);
        }

        private void Open(Car car)
        {
            this.car = car;
            window ??= gameObject.AddComponent<Window>();
            window.Title = "Build Shop";
            panel?.Dispose();
            panel = WindowCreatorHelper.Shared.PopulateWindow(window, BuildWindow);
            window.ShowWindow();
        }

        private void BuildWindow(UIPanelBuilder builder)
        {
            builder.AddLabel(car.DisplayName);
            foreach (var customization in car.GetComponentsInChildren<AbstractLocomotiveCustomization>())
            {
                if (customization.CanCustomize(car))
                {
                    customization.BuildCustomPartsUI(builder, car);
                }
            }
            builder.AddButton("Close", Close);
        }

        private void Close()
        {
            panel?.Dispose();
            panel = null;
            window.CloseWindow();
            car = null;
        }
    }
}
