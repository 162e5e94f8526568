using Model;
using UnityEngine;

namespace GP38Scripts.GameUI
{
    /// <summary>
    /// The Build Shop window (kept on "{[GP38UI]}"), opened for one car by its inspector's "Build"
    /// button to customize locomotive parts, paint and presets.
    /// </summary>
    public class BasicWindow : MonoBehaviour
    {
        /// <summary>The window made last; each enable of the mod makes a new one.</summary>
        private static BasicWindow instance;

        private Car car;
        private Rect windowRect = new Rect(200, 100, 0, 0);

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
            instance.car = car;
        }

        private void OnGUI()
        {
            if (car == null) return;
            windowRect = GUILayout.Window(10, windowRect, DoWindow, "Build Shop");
        }

        private void DoWindow(int windowID)
        {
            GUILayout.Label(car.DisplayName);
            if (GUILayout.Button("Close"))
            {
                car = null;
            }
            GUI.DragWindow();
        }
    }
}
