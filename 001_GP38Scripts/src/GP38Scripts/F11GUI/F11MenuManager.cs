/*
 * Tracks the locomotive the player has selected, caches its components, and owns the menu's open
 * state and tab index. Update reads TrainController.Shared every frame. When the selection changes
 * it re-reads components and flags, and it closes the menu when the selection is lost or lacks
 * required parts. The F11 key toggles the menu through ToggleMenu, which refuses to open it unless
 * CheckRequiredComponents passes. OnGUI draws the three-tab toolbar, and the Show properties
 * combine showMenu with the tab index for the windows to read. A coroutine re-fetches the
 * KeyValueObject every half second.
 */
using System.Collections;
using KeyValue.Runtime;
using Model;
using Model.Physics;
using Serilog;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GP38Scripts.F11GUI
{
    public class F11MenuManager : MonoBehaviour
    {
        private bool hasValidLocomotiveType = false;
        private bool hasCustomizableGP38Base = false;
        private bool isSteamEngine = false;
        private bool showMenu = false;

        /// <summary>
        /// A position in this array is the tab index the Show properties test: 0 gives
        /// ShowLightControls, 1 gives ShowLocoControls, and 2, labelled "Locomotive Stats", gives
        /// ShowAdvancedControls.
        /// </summary>
        private readonly string[] toolbarOptions = new string[] { "Light Controls", "Locomotive Controls", "Locomotive Stats" };
        private int toolbarSelectedIndex = -1; // Default closed state
        private BaseLocomotive selectedLocomotive;
        private KeyValueObject keyValueObject;
        private PrimeMover primeMover;
        private SteamEngine steamEngine;
        private LocomotiveAirSystem locomotiveAirSystem;
        private Car car;

        private InputAction toggleMenuAction;
        private Coroutine keyValuePolling;

        // Properties to expose state to other scripts
        public bool ShowMenu => showMenu;

        /// <summary>
        /// The menu flag and the tab index must both match, so a tab index that survives a closed
        /// menu shows nothing.
        /// </summary>
        public bool ShowLightControls => toolbarSelectedIndex == 0 && showMenu;

        public bool ShowLocoControls => toolbarSelectedIndex == 1 && showMenu;

        public bool ShowAdvancedControls => toolbarSelectedIndex == 2 && showMenu;

        public int ToolbarSelectedIndex => toolbarSelectedIndex;

        public BaseLocomotive SelectedLocomotive => selectedLocomotive;

        public KeyValueObject KeyValueObject => keyValueObject;

        public PrimeMover PrimeMover => primeMover;

        public SteamEngine SteamEngine => steamEngine;

        public LocomotiveAirSystem LocomotiveAirSystem => locomotiveAirSystem;

        public Car Car => car;

        public bool HasCustomizableGP38Base => hasCustomizableGP38Base;

        public bool IsSteamEngine => isSteamEngine;

        public bool HasValidLocomotiveType => hasValidLocomotiveType;

        private void OnEnable()
        {
            // The action is built and enabled here and disabled in OnDisable. Each OnEnable builds
            // a fresh action with its own handler.
            toggleMenuAction = new InputAction(binding: "<Keyboard>/f11");
            toggleMenuAction.performed += _ => ToggleMenu();
            toggleMenuAction.Enable();
            // The handle is kept so that OnDisable can stop this exact coroutine.
            keyValuePolling = StartCoroutine(UpdateKeyValuesPeriodically());
        }

        private void OnDisable()
        {
            toggleMenuAction.Disable();
            StopCoroutine(keyValuePolling);
        }

        private void Update()
        {
            if (TrainController.Shared != null && TrainController.Shared.SelectedCar != null)
            {
                // `as` yields null when the selected car is not a BaseLocomotive, so such a
                // selection is handled the same way as no selection.
                BaseLocomotive newLocomotive = TrainController.Shared.SelectedCar as BaseLocomotive;
                // Work runs only on a change of selection; otherwise the cached components and
                // flags from the last change stay in use.
                if (newLocomotive != selectedLocomotive)
                {
                    selectedLocomotive = newLocomotive;
                    if (selectedLocomotive != null)
                    {
                        UpdateLocomotiveComponents();
                        // The flags are derived from the fields just filled, so
                        // UpdateLocomotiveComponents must run first.
                        hasValidLocomotiveType = primeMover != null || steamEngine != null;
                        hasCustomizableGP38Base = selectedLocomotive.GetComponentInChildren<CustomizableGP38Base>() != null;
                        isSteamEngine = steamEngine != null;
                        // An open menu stays open only while the new locomotive has what it needs,
                        // as ToggleMenu asks before opening it.
                        if (showMenu && !CheckRequiredComponents())
                        {
                            CloseMenuAndWindows();
                        }
                    }
                    else
                    {
                        ResetLocomotiveComponents();
                        CloseMenuAndWindows();
                    }
                }
            }
            else
            {
                // With no controller or nothing selected, all cached state is cleared and the menu
                // is closed on every frame.
                ResetLocomotiveComponents();
                CloseMenuAndWindows();
            }
        }

        private void UpdateLocomotiveComponents()
        {
            keyValueObject = selectedLocomotive.GetComponent<KeyValueObject>();
            primeMover = selectedLocomotive.GetComponent<PrimeMover>();
            steamEngine = selectedLocomotive.GetComponent<SteamEngine>();
            locomotiveAirSystem = selectedLocomotive.GetComponent<LocomotiveAirSystem>();
            car = selectedLocomotive.GetComponent<Car>();
        }

        private void ToggleMenu()
        {
            // The check uses the components cached by the last selection change in Update, not a
            // fresh lookup.
            bool hasAllRequiredComponents = CheckRequiredComponents();
            if (!hasAllRequiredComponents)
            {
                // Forcing false also closes a menu that is already open, which makes every Show
                // property false.
                showMenu = false;
                Log.Debug("Cannot open menu: One or more required components are missing.");
                return;
            }

            showMenu = !showMenu;
            // The flag is re-read on each toggle, so a base component present at that moment is
            // picked up even without a selection change.
            hasCustomizableGP38Base = selectedLocomotive.GetComponentInChildren<CustomizableGP38Base>() != null;

            if (!showMenu)
            {
                // Closing clears the tab, so reopening the menu starts with no window shown.
                ResetToolbarAndWindows();
            }
        }

        private bool CheckRequiredComponents()
        {
            // Every check runs without returning early, so each missing part writes its own debug
            // line.
            bool hasAllRequiredComponents = true;
            if (keyValueObject == null)
            {
                Log.Debug("Toolbar Disabled: No KeyValue Found.");
                hasAllRequiredComponents = false;
            }

            if (!hasValidLocomotiveType)
            {
                Log.Debug("Toolbar Disabled: No PrimeMover or SteamLocomotive Found.");
                hasAllRequiredComponents = false;
            }

            if (locomotiveAirSystem == null)
            {
                Log.Debug("Toolbar Disabled: No Locomotive Air Found.");
                hasAllRequiredComponents = false;
            }

            if (car == null)
            {
                Log.Debug("Toolbar Disabled: No Car Component Found.");
                hasAllRequiredComponents = false;
            }

            return hasAllRequiredComponents;
        }

        private void ResetLocomotiveComponents()
        {
            selectedLocomotive = null;
            keyValueObject = null;
            primeMover = null;
            steamEngine = null;
            locomotiveAirSystem = null;
            car = null;
            hasCustomizableGP38Base = false;
            hasValidLocomotiveType = false;
            isSteamEngine = false;
        }

        private void CloseMenuAndWindows()
        {
            showMenu = false;
            ResetToolbarAndWindows();
        }

        private void ResetToolbarAndWindows()
        {
            toolbarSelectedIndex = -1; // Reset toolbar selection
        }

        private IEnumerator UpdateKeyValuesPeriodically()
        {
            while (true)
            {
                // While something is selected, the cached KeyValueObject is replaced every 0.5 s
                // with whatever the locomotive holds now. If none is found, a warning is logged on
                // each pass.
                if (selectedLocomotive != null)
                {
                    keyValueObject = selectedLocomotive.GetComponent<KeyValueObject>();
                    if (keyValueObject == null)
                    {
                        Log.Warning("Selected locomotive does not have a KeyValueObject component");
                    }
                }
                yield return new WaitForSeconds(0.5f);
            }
        }

        public void OnGUI()
        {
            // The toolbar is drawn only while the menu is open and a locomotive is held.
            if (!showMenu || selectedLocomotive == null) return;

            // The area is 200 px per option: with three options it is 600 px wide and 50 px high,
            // placed at 10,10.
            GUILayout.BeginArea(new Rect(10, 10, toolbarOptions.Length * 200, 50));
            GUILayout.BeginHorizontal();
            // Toolbar returns the clicked index; with -1 no button shows as selected.
            int newSelection = GUILayout.Toolbar(toolbarSelectedIndex, toolbarOptions, GUILayout.Width(toolbarOptions.Length * 200));
            if (newSelection != toolbarSelectedIndex)
            {
                toolbarSelectedIndex = newSelection;
            }
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }

        // Method to programmatically change toolbar selection from other scripts
        public void SetToolbarSelection(int index)
        {
            // The accepted range is -1 up to the option count minus one, so -1 to 2. Any other
            // value, such as 3, is silently ignored.
            if (index >= -1 && index < toolbarOptions.Length)
            {
                toolbarSelectedIndex = index;
            }
        }
    }
}
