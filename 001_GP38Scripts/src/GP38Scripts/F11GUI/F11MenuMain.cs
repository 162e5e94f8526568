/*
 * Builds the F11 menu. Start adds an F11MenuManager to this GameObject and creates the windows
 * that share it. Update watches the manager's selected locomotive and resets window positions when
 * it changes. OnGUI then draws each window in turn, and each window decides for itself from the
 * manager's state whether to show.
 */
using Model;
using Model.Physics;
using UnityEngine;

namespace GP38Scripts.F11GUI
{
    public class F11MenuMain : MonoBehaviour
    {
        private F11MenuManager menuManager;
        private LightControlsWindow lightControlsWindow;
        private LocomotiveControlsWindow locomotiveControlsWindow;
        private AdvancedControlsWindow advancedControlsWindow;
        private LocomotiveInfoDisplay locomotiveInfoDisplay;
        private BaseLocomotive lastSelectedLocomotive;

        private void Start()
        {
            menuManager = gameObject.AddComponent<F11MenuManager>();
            lightControlsWindow = new LightControlsWindow(menuManager);
            locomotiveControlsWindow = new LocomotiveControlsWindow(menuManager);
            advancedControlsWindow = new AdvancedControlsWindow(menuManager);
            locomotiveInfoDisplay = new LocomotiveInfoDisplay(menuManager);
        }

        private void Update()
        {
            // Comparing against the last reference seen means positions reset once per change,
            // including a change to or from no locomotive.
            if (menuManager.SelectedLocomotive != lastSelectedLocomotive)
            {
                ResetAllWindowRects();
                lastSelectedLocomotive = menuManager.SelectedLocomotive;
            }
        }

        private void OnGUI()
        {
            // The toolbar is drawn by the manager's own OnGUI, an engine message.
            lightControlsWindow.OnGUI();
            locomotiveControlsWindow.OnGUI();
            advancedControlsWindow.OnGUI();
            locomotiveInfoDisplay.OnGUI();
        }

        private void ResetAllWindowRects()
        {
            // The info display has no ResetWindowRect call here, so only these three windows jump
            // back.
            lightControlsWindow?.ResetWindowRect();
            locomotiveControlsWindow?.ResetWindowRect();
            advancedControlsWindow?.ResetWindowRect();
        }
    }
}
