/*
 * Draws a draggable IMGUI window of controls for the locomotive selected in the menu manager,
 * shown only while the manager's ShowLocoControls flag is set and its KeyValueObject exists. OnGUI
 * hands DoLocoControlsWindow to GUILayout.Window. That method stacks a name header, then either
 * the four GP38 groups or a single standard group, then the feed valve slider and a close button.
 * Every button goes through GUIButtonHelpers with the manager's KeyValueObject, a key string and
 * colors. The slider writes straight into the manager's LocomotiveAirSystem. The window rect is
 * kept between calls so the dragged position and computed size carry over.
 */
using UnityEngine;
using GP38Scripts.Common;

namespace GP38Scripts.F11GUI
{
    public class LocomotiveControlsWindow
    {
        private F11MenuManager manager;
        /// <summary>
        /// Width and height of 0 let GUILayout.Window size the window to its content, starting at
        /// (10, 30).
        /// </summary>
        private Rect windowRect = new Rect(10, 30, 0, 0);
        private readonly Color amberTitleColor = new Color32(255, 191, 0, 255);

        public LocomotiveControlsWindow(F11MenuManager menuManager)
        {
            manager = menuManager;
        }

        public void OnGUI()
        {
            // Both checks must pass on every call; if either fails nothing is drawn, and the
            // button helpers are never handed a null KeyValueObject.
            if (!manager.ShowLocoControls || manager.KeyValueObject == null) return;

            // Storing the returned rect keeps the user's drag position and the layout's size for
            // the next call; id 2 keeps this window's state apart from other IMGUI windows.
            windowRect = GUILayout.Window(2, windowRect, DoLocoControlsWindow, "Locomotive Controls");
        }

        public void ResetWindowRect()
        {
            // The next OnGUI call redraws the window at (10, 30) with a size recomputed from its
            // content.
            windowRect = new Rect(10, 30, 0, 0);
        }

        private void DoLocoControlsWindow(int windowID)
        {
            GUILayout.BeginVertical();

            RenderLocomotiveNameHeader();

            // GP38-equipped units get engine, crossover, cutlever and wiper groups; other units
            // get one combined group that offers the same cutlever and engine keys.
            if (manager.HasCustomizableGP38Base)
            {
                RenderGP38EngineControls();
                RenderGP38CrossoverControls();
                RenderGP38CutleverControls();
                RenderGP38WiperControls();
            }
            else
            {
                RenderStandardLocomotiveControls();
            }

            // Feed valve and close controls appear under both branches.
            RenderFeedValveControls();
            RenderCloseButton();

            GUILayout.EndVertical();
            // Called last, so the buttons and slider drawn above get the mouse first and only the
            // remaining area starts a drag.
            GUI.DragWindow();
        }

        private void RenderLocomotiveNameHeader()
        {
            // GUI.color tints everything drawn after it, so it must be set back to white below or
            // the whole window would turn amber.
            GUI.color = amberTitleColor;
            if (manager.SelectedLocomotive != null)
            {
                GUILayout.BeginVertical("box", GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
                // A null DisplayName shows as an empty label rather than failing the
                // concatenation-free Label call.
                GUILayout.Label(manager.SelectedLocomotive.DisplayName ?? "",
                    new GUIStyle(GUI.skin.label)
                    {
                        alignment = TextAnchor.MiddleCenter,
                        fontStyle = FontStyle.Bold
                    });
                GUILayout.EndVertical();
            }
            else
            {
                // Shown when the manager has no selected locomotive, while the window itself stays
                // open.
                GUILayout.Label("MAP NOT LOADED OR SOMETHING IS BROKEN!",
                    new GUIStyle(GUI.skin.label)
                    {
                        alignment = TextAnchor.MiddleCenter,
                        fontStyle = FontStyle.Bold
                    });
            }
            GUI.color = Color.white;
        }

        private void RenderGP38EngineControls()
        {
            GUILayout.BeginVertical("box");
            GUILayout.BeginHorizontal();
            // Flexible space on both sides of the label centers it in the box.
            GUILayout.FlexibleSpace();
            GUILayout.Label("Engine Controls");
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUIButtonHelpers.RenderColoredButton(manager.KeyValueObject, "Engine Start", "EngStart", true, Color.green, 150);
            GUILayout.FlexibleSpace();
            GUIButtonHelpers.RenderColoredButton(manager.KeyValueObject, "Engine Stop", "EngStop", true, Color.red, 150);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            // Iso Switch uses the inverted helper with green then red, while Gen Field uses the
            // two-color helper with red then green.
            GUIButtonHelpers.RenderInvertedColoredButton(manager.KeyValueObject, "Iso Switch", "isoswitchkv", true, Color.green, Color.red);
            GUILayout.FlexibleSpace();
            GUIButtonHelpers.RenderTwoColorButton(manager.KeyValueObject, "Gen Field", "CSGFSwitch", true, Color.red, Color.green);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            GUILayout.Space(10);
        }

        private void RenderGP38CrossoverControls()
        {
            GUILayout.BeginVertical("box");
            GUILayout.BeginHorizontal();
            // Flexible space between two 210-wide buttons pushes them to opposite edges of the
            // box.
            GUIButtonHelpers.RenderColoredButton(manager.KeyValueObject, "Front Crossover", "frontcross", true, Color.green, 210);
            GUILayout.FlexibleSpace();
            GUIButtonHelpers.RenderColoredButton(manager.KeyValueObject, "Rear Crossover", "rearcross", true, Color.green, 210);
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        private void RenderGP38CutleverControls()
        {
            GUILayout.BeginVertical("box");
            GUILayout.BeginHorizontal();
            // These are the same cutlever keys the standard group uses, so both branches control
            // the same values.
            GUIButtonHelpers.RenderColoredButton(manager.KeyValueObject, "Front Cutlever", "f.cutLever", true, Color.red, 210);
            GUILayout.FlexibleSpace();
            GUIButtonHelpers.RenderColoredButton(manager.KeyValueObject, "Rear Cutlever", "r.cutLever", true, Color.red, 210);
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        private void RenderGP38WiperControls()
        {
            GUILayout.BeginVertical("box");
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUILayout.Label("Windshield Wiper Controls");
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            // Three 100-wide buttons form the front row.
            GUIButtonHelpers.RenderColoredButton(manager.KeyValueObject, "EngFront", "wiperengf", true, Color.blue, 100);
            GUIButtonHelpers.RenderColoredButton(manager.KeyValueObject, "Center", "wipercenter", true, Color.blue, 100);
            GUIButtonHelpers.RenderColoredButton(manager.KeyValueObject, "ConFront", "wipercondf", true, Color.blue, 100);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUIButtonHelpers.RenderColoredButton(manager.KeyValueObject, "EngRear", "wiperengr", true, Color.blue, 100);
            // A 100-wide gap stands in for the missing center button so the rear buttons line up
            // under EngFront and ConFront.
            GUILayout.Space(100);
            GUIButtonHelpers.RenderColoredButton(manager.KeyValueObject, "ConRear", "wipercondr", true, Color.blue, 100);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        private void RenderStandardLocomotiveControls()
        {
            GUILayout.BeginVertical("box");
            GUILayout.BeginHorizontal();
            // Standard units get the GP38 cutlever keys at the same 210 width.
            GUIButtonHelpers.RenderColoredButton(manager.KeyValueObject, "Front Cutlever", "f.cutLever", true, Color.red, 210);
            GUILayout.FlexibleSpace();
            GUIButtonHelpers.RenderColoredButton(manager.KeyValueObject, "Rear Cutlever", "r.cutLever", true, Color.red, 210);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUILayout.Label("Start/Stop only for GP38Script equipped units");
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            // Same EngStart and EngStop keys as the GP38 group, but at width 210 instead of 150.
            GUIButtonHelpers.RenderColoredButton(manager.KeyValueObject, "Engine Start", "EngStart", true, Color.green, 210);
            GUILayout.FlexibleSpace();
            GUIButtonHelpers.RenderColoredButton(manager.KeyValueObject, "Engine Stop", "EngStop", true, Color.red, 210);
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        private void RenderFeedValveControls()
        {
            GUILayout.Space(10);
            GUILayout.BeginVertical("box");
            GUILayout.Label("Feed Valve Pressure:",
                new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter
                });

            // The slider spans 70 to 110 PSI and its result is rounded to one decimal before being
            // written back, e.g. 87.34 → 873.4 → 873 → 87.3; this assignment runs on every call,
            // not just when the slider moves.
            manager.LocomotiveAirSystem.brakeFeedValvePressure =
                Mathf.Round(GUILayout.HorizontalSlider(
                    manager.LocomotiveAirSystem.brakeFeedValvePressure,
                    70f, 110f) * 10f) / 10f;

            // Shows the stored value with one decimal, so it matches the rounding above.
            GUILayout.Label("Current Pressure: " +
                manager.LocomotiveAirSystem.brakeFeedValvePressure.ToString("F1") + " PSI",
                new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter
                });

            GUILayout.Space(10);
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            // Button returns true only on the click, and 90 lies inside the slider's 70–110 range.
            if (GUILayout.Button("Reset to 90", GUILayout.Width(150)))
            {
                manager.LocomotiveAirSystem.brakeFeedValvePressure = 90f;
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        private void RenderCloseButton()
        {
            if (GUILayout.Button("Close Window"))
            {
                // Asks the manager to set its toolbar selection to -1; this window only disappears
                // once the manager's ShowLocoControls becomes false.
                manager.SetToolbarSelection(-1);
            }
        }
    }
}
