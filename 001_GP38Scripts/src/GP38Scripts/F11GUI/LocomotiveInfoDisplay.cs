/*
 * Draws a read-only label panel of live stats for the selected locomotive whenever the manager's
 * toolbar index is 2. OnGUI picks the steam or diesel layout by the manager's IsSteamEngine flag.
 * Each layout reads from the manager's Car, PrimeMover or SteamEngine and LocomotiveAirSystem
 * inside a fixed screen area. Both layouts share the MU line, which calls the locomotive's
 * non-public FindMuSourceLocomotive by reflection. Diesel engine temperature comes from an
 * EngineTemperatureSimulation component cached in engTempSim and read through reflection.
 * UpdateEngineTemperatureData runs after drawing, so a newly selected locomotive's temperature
 * appears from the next call. A failed read clears the cache, and the update after drawing then
 * looks the component up again.
 */
using System;
using System.Reflection;
using UnityEngine;
using Serilog;

namespace GP38Scripts.F11GUI
{
    public class LocomotiveInfoDisplay
    {
        private F11MenuManager manager;
        /// <summary>
        /// Typed as object because its fields are read by name through reflection; holds the found
        /// component or null.
        /// </summary>
        private object engTempSim;
        /// <summary>
        /// Kept in step with engTempSim by UpdateEngineTemperatureData and cleared with it on a
        /// read error.
        /// </summary>
        private bool hasEngTempSim = false;
        /// <summary>
        /// False until the first lookup and again after a read error, which forces
        /// UpdateEngineTemperatureData to search again.
        /// </summary>
        private bool engineTempInitialized = false;

        public LocomotiveInfoDisplay(F11MenuManager menuManager)
        {
            manager = menuManager;
        }

        public void OnGUI()
        {
            // The layouts read SelectedLocomotive.DisplayName directly, so a null selection must
            // stop here.
            if (manager.ToolbarSelectedIndex != 2 || manager.SelectedLocomotive == null) return;
            
            if (manager.IsSteamEngine)
            {
                DisplaySteamLocoInfo();
            }
            else
            {
                DisplayLocoInfo();
            }
            
            // Runs after drawing, so the first call for a locomotive shows no temperature lines.
            UpdateEngineTemperatureData();
        }

        private void DisplayLocoInfo()
        {
            // Fixed 300×800 area at (10, 30); labels past its bottom are clipped.
            GUILayout.BeginArea(new Rect(10, 30, 300, 800));

            GUILayout.Label(manager.SelectedLocomotive.DisplayName ?? "",
                new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperLeft,
                    fontStyle = FontStyle.Bold
                });

            float velocity = manager.Car.VelocityMphAbs;

            GUILayout.Label("Speed: " + velocity.ToString("F1") + " MPH");
            // FloorToInt rounds down, e.g. 512.9 amps shows as 512 and -3.2 as -4.
            GUILayout.Label("Amps: " + Mathf.FloorToInt(manager.PrimeMover.amps).ToString());
            GUILayout.Label("RPM: " + Mathf.FloorToInt(manager.PrimeMover.rpms).ToString());
            GUILayout.Label("Tractive Effort: " + Mathf.FloorToInt(manager.PrimeMover.tractiveEffort).ToString());

            // The Generator Field line reports the prime mover's running flag.
            string engineStatus = manager.PrimeMover.running ? "Active" : "Deactive";
            string reverserState = GetReverserState(manager.PrimeMover.reverser);

            GUILayout.Label("Generator Field: " + engineStatus);
            GUILayout.Label("Notch: " + manager.PrimeMover.notch.ToString());
            GUILayout.Label("Reverser: " + reverserState);

            GUILayout.Label("Compressor: " + (manager.LocomotiveAirSystem.compressorRunning ? "On" : "Off"));
            GUILayout.Label("Main Reservoir Pressure: " + Mathf.FloorToInt(manager.LocomotiveAirSystem.MainReservoir.Pressure).ToString() + " PSI");
            // Produces "Cut Out" or "Cut In".
            GUILayout.Label("Cut " + (manager.LocomotiveAirSystem.IsCutOut ? "Out" : "In"));
            
            DisplayMUStatus();
            
            GUILayout.Label("Brake Cylinder: " + Mathf.FloorToInt(manager.LocomotiveAirSystem.locomotiveBrakePressure).ToString() + " PSI");
            GUILayout.Label("Brake Pipe: " + Mathf.FloorToInt(manager.LocomotiveAirSystem.trainBrakePressure).ToString() + " PSI");
            // Floored, so a feed valve set to 87.9 in the controls window shows here as 87.
            GUILayout.Label("Feed Valve: " + Mathf.FloorToInt(manager.LocomotiveAirSystem.brakeFeedValvePressure).ToString() + " PSI");

            DisplayEngineTemperatureInfo();

            GUILayout.EndArea();
        }

        private void DisplaySteamLocoInfo()
        {
            GUILayout.BeginArea(new Rect(10, 30, 300, 800));

            GUILayout.Label(manager.SelectedLocomotive.DisplayName ?? "",
                new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperLeft,
                    fontStyle = FontStyle.Bold
                });

            float velocity = manager.Car.VelocityMphAbs;

            GUILayout.Label("Speed: " + velocity.ToString("F1") + " MPH");

            GUILayout.Label("Boiler Pressure: " + manager.SteamEngine.pressure.ToString("F1") + " PSI");
            GUILayout.Label("Max Tractive Effort: " + manager.SteamEngine.MaximumTractiveEffort.ToString("F1"));
            GUILayout.Label("Current Tractive Effort: " + manager.SteamEngine.tractiveEffort.ToString("F1"));

            // The normalized value is scaled to a whole percent, e.g. 0.456 → 45.6 → "46%".
            string efficiencyPercent = (manager.SteamEngine.NormalizedTractiveEffort * 100).ToString("F0") + "%";
            GUILayout.Label("Efficiency: " + efficiencyPercent);
            // Both rates are multiplied by 60 for the per-minute labels, e.g. 0.5 → "30.00".
            GUILayout.Label("Coal Usage: " + (manager.SteamEngine.CoalConsumptionRate * 60f).ToString("F2") + " Lbs/Min");
            GUILayout.Label("Water Usage: " + (manager.SteamEngine.WaterConsumptionRate * 60f).ToString("F2") + " Gal/Min");

            // Regulator and reverser fractions are shown as whole percents the same way.
            string regulatorPercent = (manager.SteamEngine.regulator * 100).ToString("F0") + "%";
            GUILayout.Label("Regulator " + regulatorPercent);

            string reverserPercent = (manager.SteamEngine.reverser * 100).ToString("F0") + "%";
            GUILayout.Label("Reverser: " + reverserPercent);

            GUILayout.Label("Compressor: " + (manager.LocomotiveAirSystem.compressorRunning ? "On" : "Off"));
            GUILayout.Label("Main Reservoir Pressure: " + 
                Mathf.FloorToInt(manager.LocomotiveAirSystem.MainReservoir.Pressure).ToString() + " PSI");
            GUILayout.Label("Cut " + (manager.LocomotiveAirSystem.IsCutOut ? "Out" : "In"));
            
            DisplayMUStatus();
            
            GUILayout.Label("Brake Cylinder: " + 
                Mathf.FloorToInt(manager.LocomotiveAirSystem.locomotiveBrakePressure).ToString() + " PSI");
            GUILayout.Label("Brake Pipe: " + 
                Mathf.FloorToInt(manager.LocomotiveAirSystem.trainBrakePressure).ToString() + " PSI");
            GUILayout.Label("Feed Valve: " + 
                Mathf.FloorToInt(manager.LocomotiveAirSystem.brakeFeedValvePressure).ToString() + " PSI");

            // Static dimensions are listed after the live readings.
            DisplaySteamEngineSpecs();

            GUILayout.EndArea();
        }

        private void DisplayMUStatus()
        {
            // With no air system, only the fallback line below is shown.
            if (manager.LocomotiveAirSystem != null)
            {
                // Enabled MU means this unit follows another, so the source is looked up;
                // otherwise the unit is reported as controlling.
                if (manager.LocomotiveAirSystem.IsMuEnabled)
                {
                    // Find the MU source using reflection
                    MethodInfo findMuSourceMethod = manager.SelectedLocomotive.GetType().GetMethod("FindMuSourceLocomotive", 
                        BindingFlags.NonPublic | BindingFlags.Instance);
                    
                    // If the method is not found, no MU line is drawn at all.
                    if (findMuSourceMethod != null)
                    {
                        // Invoked with no arguments; a null result or one that is not a
                        // BaseLocomotive both give "No Controlling Loco".
                        var muSourceLoco = findMuSourceMethod.Invoke(manager.SelectedLocomotive, null) as Model.BaseLocomotive;
                        
                        if (muSourceLoco != null)
                        {
                            GUILayout.Label("MU Status: Controlled by " + muSourceLoco.DisplayName);
                        }
                        else
                        {
                            GUILayout.Label("MU Status: No Controlling Loco");
                        }
                    }
                }
                else
                {
                    GUILayout.Label("MU Status: Controlling");
                }
            }
            else
            {
                GUILayout.Label("MU Status: Information not available");
            }
        }

        private void DisplaySteamEngineSpecs()
        {
            // Heating surface and the three sizes use two decimals, while weight on drivers is
            // floored to whole pounds.
            GUILayout.Label("Heating Surface: " + manager.SteamEngine.totalHeatingSurface.ToString("F2") + " Sq Ft");
            GUILayout.Label("Weight on Drivers: " + Mathf.FloorToInt(manager.SteamEngine.weightOnDrivers).ToString() + " Lbs");
            GUILayout.Label("Driver Diameter : " + manager.SteamEngine.driverDiameterInches.ToString("F2") + " Inches");
            GUILayout.Label("Piston Stroke : " + manager.SteamEngine.pistonStrokeInches.ToString("F2") + " Inches");
            GUILayout.Label("Piston Diameter : " + manager.SteamEngine.pistonDiameterInches.ToString("F2") + " Inches");
        }

        private void DisplayEngineTemperatureInfo()
        {
            // Only GP38-based units with a found component show temperature lines; otherwise this
            // section draws nothing.
            if (manager.HasCustomizableGP38Base && engineTempInitialized && hasEngTempSim && engTempSim != null)
            {
                try
                {
                    // GetField by name finds only public fields; if either is missing, the
                    // temperature lines are skipped without an error.
                    FieldInfo tempField = engTempSim.GetType().GetField("engineTemperature");
                    FieldInfo overheatField = engTempSim.GetType().GetField("Overheat");
                    
                    if (tempField != null && overheatField != null)
                    {
                        // The unboxing casts throw if the fields are not float and bool, which the
                        // catch below handles.
                        float engTemp = (float)tempField.GetValue(engTempSim);
                        bool isOverheat = (bool)overheatField.GetValue(engTempSim);

                        GUILayout.Label("Engine Temperature: " + engTemp.ToString("F1") + " °F");
                        GUILayout.Label("Cooling Fan 1 Status: depreciated");
                        GUILayout.Label("Cooling Fan 2 Status: depreciated");
                        // The overheat text carries a color tag around the warning.
                        GUILayout.Label("Overheat State: " + (isOverheat ? "<color=red>Overheat! Throttle Limited to Notch 4!</color>" : "Ok"));
                        GUILayout.Label("USING NEW MENU", 
                            new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold });
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning("Error accessing engine temperature data: " + ex.Message);
                    // If we encounter an error, mark as not available to prevent future attempts
                    engineTempInitialized = false;
                    // Clearing all three lets UpdateEngineTemperatureData search again when it
                    // runs after this draw.
                    hasEngTempSim = false;
                    engTempSim = null;
                }
            }
        }

        /// <summary>
        /// A null cache also fails the owner check, so the search repeats on every call until a
        /// component is found.
        /// </summary>
        private void UpdateEngineTemperatureData()
        {
            // The component is looked up again whenever it does not belong to the selected
            // locomotive (also each frame while that locomotive has none).
            if (manager.HasCustomizableGP38Base && (!engineTempInitialized || (engTempSim as Component)?.GetComponentInParent<Model.BaseLocomotive>() != manager.SelectedLocomotive))
            {
                // Get the engine temperature sim if available
                engTempSim = manager.SelectedLocomotive?.GetComponentInChildren<EngineTemperatureSimulation>();
                // The flag mirrors the lookup result, so a locomotive without the component still
                // counts as initialized.
                hasEngTempSim = engTempSim != null;
                engineTempInitialized = true;
            }
        }

        /// <summary>
        /// Maps -1, 0 and 1 to direction names; any other value gives "Unknown".
        /// </summary>
        private string GetReverserState(int reverserValue)
        {
            switch (reverserValue)
            {
                case -1:
                    return "Reverse";
                case 0:
                    return "Neutral";
                case 1:
                    return "Forward";
                default:
                    return "Unknown";
            }
        }
    }
}
