using GP38Scripts.Common;
using UnityEngine;

namespace GP38Scripts.F11GUI
{
    /// <summary>
    /// Overlay window for the selected locomotive's lights, shown on the "Light Controls" tab. Its
    /// buttons write the keys the light scripts observe: the headlight bits (front 1 dim / 2 full,
    /// rear 4 / 8, as HeadlightControlManager), the ditch lights and their flash button and horn
    /// flash (DitchLightController) and the gyralight.
    /// </summary>
    public class LightControlsWindow
    {
        private readonly F11MenuManager manager;
        private Rect windowRect = new Rect(10, 30, 0, 0);

        public LightControlsWindow(F11MenuManager menuManager)
        {
            manager = menuManager;
        }

        public void OnGUI()
        {
            if (!manager.ShowLightControls || manager.KeyValueObject == null) return;
            windowRect = GUILayout.Window(1, windowRect, DoLightControlsWindow, "Light Controls");
        }

        public void ResetWindowRect()
        {
            windowRect = new Rect(10, 30, 0, 0);
        }

        private void DoLightControlsWindow(int windowID)
        {
            var keyValueObject = manager.KeyValueObject;
            GUILayout.BeginVertical();
            int headlight = keyValueObject["headlight"].IntValueOrDefault(0);
            GUILayout.BeginHorizontal();
            // Each button steps its end off -> dim -> full -> off and keeps the other end's bits.
            if (GUILayout.Button($"Front Headlight: {LampName(headlight & 0b11)}", GUILayout.Width(210)))
            {
                keyValueObject.Set("headlight", (headlight & ~0b11) | ((headlight & 0b11) + 1) % 3);
            }
            if (GUILayout.Button($"Rear Headlight: {LampName((headlight >> 2) & 0b11)}", GUILayout.Width(210)))
            {
                keyValueObject.Set("headlight", (headlight & ~0b1100) | ((((headlight >> 2) & 0b11) + 1) % 3 << 2));
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUIButtonHelpers.RenderColoredButton(keyValueObject, "Ditch Lights", "DitchLightsActive", true, Color.yellow, 140);
            GUIButtonHelpers.RenderColoredButton(keyValueObject, "Flash Ditch Lights", "DitchLightFlashButton", true, Color.yellow, 140);
            GUIButtonHelpers.RenderColoredButton(keyValueObject, "Flash With Horn", "DitchLightHornToggle", true, Color.yellow, 140);
            GUILayout.EndHorizontal();
            GUIButtonHelpers.RenderColoredButton(keyValueObject, "Gyralight", "gyralight", true, Color.red, 140);
            if (GUILayout.Button("Close Window"))
            {
                manager.SetToolbarSelection(-1);
            }
            GUILayout.EndVertical();
            GUI.DragWindow();
        }

        private static string LampName(int state) => state switch
        {
            1 => "Dim",
            2 => "Full",
            _ => "Off"
        };
    }
}
