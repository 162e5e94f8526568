/*
 * Draws an IMGUI window of light-shadow controls for the locomotive that the F11 menu manager has
 * selected. OnGUI shows the window only while the manager reports the advanced tab as open and a
 * KeyValueObject is present. GUILayout.Window then calls DoAdvancedControlsWindow on each GUI
 * pass, which stacks a name header, then either four shadow rows or an unavailable message, then a
 * close button. Every shadow row passes the manager's KeyValueObject and a key string to
 * GUIButtonHelpers.DrawLightShadowControl, so the window keeps no light state of its own. The
 * window's only own state is its rectangle, which ResetWindowRect puts back to the start position.
 */
using UnityEngine;
using GP38Scripts.Common;

namespace GP38Scripts.F11GUI
{
    public class AdvancedControlsWindow
    {
        private F11MenuManager manager;
        /// <summary>
        /// A width and height of zero let GUILayout size the window to its content; 500,30 is the
        /// start position, which ResetWindowRect restores.
        /// </summary>
        private Rect windowRect = new Rect(500, 30, 0, 0);

        /// <summary>
        /// Amber used only for the header text; the header resets GUI.color to white afterwards.
        /// </summary>
        private readonly Color amberTitleColor = new Color32(255, 191, 0, 255);

        public AdvancedControlsWindow(F11MenuManager menuManager)
        {
            manager = menuManager;
        }

        public void OnGUI()
        {
            // ShowAdvancedControls is true only when the menu is open and the toolbar index is 2.
            // Without a KeyValueObject the shadow controls would have nothing to work on, so the
            // window is skipped entirely.
            if (!manager.ShowAdvancedControls || manager.KeyValueObject == null) return;

            // The returned rect is stored back so that a drag made this frame carries into the
            // next frame.
            windowRect = GUILayout.Window(3, windowRect, DoAdvancedControlsWindow, "Advanced Controls");
        }

        public void ResetWindowRect()
        {
            windowRect = new Rect(500, 30, 0, 0);
        }

        private void DoAdvancedControlsWindow(int windowID)
        {
            GUILayout.BeginVertical();

            RenderLocomotiveNameHeader();

            // The manager sets this flag when a CustomizableGP38Base is found among the selected
            // locomotive's children.
            if (manager.HasCustomizableGP38Base)
            {
                RenderShadowControls();
            }
            else
            {
                RenderNoAdvancedControlsMessage();
            }

            RenderCloseButton();

            GUILayout.EndVertical();
            // Called with no rect, DragWindow makes the whole window a drag handle. It comes last
            // so that the controls drawn above get the mouse first.
            GUI.DragWindow();
        }


        private void RenderLocomotiveNameHeader()
        {
            // GUI.color tints every control drawn after it, so it is set before the header and
            // reset to white at the end; otherwise the amber would spread to the rest of the
            // window.
            GUI.color = amberTitleColor;
            if (manager.SelectedLocomotive != null)
            {
                GUILayout.BeginVertical("box", GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
                // A null DisplayName shows as an empty label. A new GUIStyle copy is built so that
                // centring and bolding do not change the skin's shared label style.
                GUILayout.Label(manager.SelectedLocomotive.DisplayName ?? "", new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold
                });
                GUILayout.EndVertical();
            }
            else
            {
                // This branch is reached when the window is open but the manager holds no
                // locomotive.
                GUILayout.Label("MAP NOT LOADED OR SOMETHING IS BROKEN!", new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold
                });
            }

            GUI.color = Color.white;
        }

        private void RenderShadowControls()
        {
            GUILayout.BeginVertical("box");
            RenderDitchAndGyraLightShadows();
            RenderGroundStepPlatformShadows();
            RenderInteriorLightShadows();
            RenderStrobeLightShadows();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Each of the four shadow sections follows the same layout: a yellow title centred between
        /// flexible spaces, a centred control row, then a 10 px gap.
        /// </summary>
        private void RenderDitchAndGyraLightShadows()
        {
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUI.color = Color.yellow;
            GUILayout.Label("Ditch Light and Gyra Light Shadows");
            GUI.color = Color.white;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            // The four sections differ only in the key string passed to the helper alongside the
            // same KeyValueObject.
            GUIButtonHelpers.DrawLightShadowControl(manager.KeyValueObject, "ditchgyrashadow");
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.Space(10);
        }

        private void RenderGroundStepPlatformShadows()
        {
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUI.color = Color.yellow;
            GUILayout.Label("Ground, Step and Platform Light Shadows");
            GUI.color = Color.white;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUIButtonHelpers.DrawLightShadowControl(manager.KeyValueObject, "gndstepplatshadow");
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.Space(10);
        }

        private void RenderInteriorLightShadows()
        {
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUI.color = Color.yellow;
            GUILayout.Label("Interior Light Shadows");
            GUI.color = Color.white;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUIButtonHelpers.DrawLightShadowControl(manager.KeyValueObject, "intlights");
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.Space(10);
        }

        private void RenderStrobeLightShadows()
        {
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUI.color = Color.yellow;
            GUILayout.Label("Strobe Light Shadows");
            GUI.color = Color.white;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUIButtonHelpers.DrawLightShadowControl(manager.KeyValueObject, "stblightshadow");
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.Space(10);
        }

        private void RenderNoAdvancedControlsMessage()
        {
            GUILayout.BeginVertical("box");
            
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUILayout.Label("No Advanced Controls Available");
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUILayout.Label("Advanced controls are only available for GP38 equipped units");
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            
            GUILayout.EndVertical();
        }

        private void RenderCloseButton()
        {
            if (GUILayout.Button("Close Window"))
            {
                // -1 is the manager's "no tab" value. It makes ShowAdvancedControls false, so this
                // window stops drawing on the next pass while the toolbar itself stays open.
                manager.SetToolbarSelection(-1);
            }
        }
    }
}
