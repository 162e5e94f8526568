using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Model;
using Model.Definition;
using Game.Messages;
using Serilog;

namespace GP38Scripts.RealisticPrimeMover
{
    /// <summary>
    /// Universal tractive effort override for any locomotive.
    /// Attach this component to any locomotive GameObject to override its tractive effort calculation.
    /// Works with any locomotive type (diesel, steam, electric) without requiring custom adapters.
    /// </summary>
    public class TractiveEffortOverride : MonoBehaviour
    {
        /// <summary>
        /// One shared logger tagged with a fixed source context for every instance.
        /// </summary>
        private static readonly Serilog.ILogger Log = Serilog.Log.ForContext("SourceContext", "TractiveEffortOverride");

        [Header("Tractive Effort Override")]
        [Tooltip("Custom tractive effort magnitude in pounds (raw real-world data, always positive)")]
        public float customTractiveEffort = 50000f; // 50,000 lbf - typical for a large locomotive

        [Tooltip("Enable the override (uncheck to use game's calculation)")]
        public bool enableOverride = true;

        [Header("Auto Engineer Integration")]
        [Tooltip("Automatically disable this override when Auto Engineer is active on ANY locomotive in this consist")]
        public bool disableWithAutoEngineer = true;

        [Header("Scaling Options")]
        [Tooltip("Apply basic physics scaling for game (recommended: 0.5-0.8 for real-world data, 0.7 is a good starting point)")]
        public float physicsScaling = 1.0f;

        [Tooltip("Additional scaling factor (1.0 = no change, 0.5 = half power, 2.0 = double power)")]
        public float additionalScaling = 1.0f;

        [Header("Debug")]
        [Tooltip("Enable debug logging to see reverser state and tractive effort values")]
        public bool debugMode = false;

        // Target locomotive (set when this component is attached)
        private BaseLocomotive targetLocomotive;

        void Awake()
        {
            // Find the BaseLocomotive in parent hierarchy
            targetLocomotive = GetComponentInParent<BaseLocomotive>();

            // Disabling here also keeps OnEnable from registering the component, since
            // targetLocomotive stays null.
            if (targetLocomotive == null)
            {
                Log.Warning("No BaseLocomotive found in parent hierarchy of {GameObjectName}", gameObject.name);
                enabled = false;
                return;
            }

            Log.Information("TractiveEffortOverride attached to locomotive: {LocomotiveName}", targetLocomotive.name);
        }

        void OnEnable()
        {
            // Register with the universal tracking system
            if (targetLocomotive != null)
            {
                // Registering on enable and unregistering on disable keeps the registry in step
                // with this component's enabled state.
                TractiveEffortPatches.RegisterOverride(targetLocomotive, this);
            }
        }

        void OnDisable()
        {
            // Unregister from tracking
            if (targetLocomotive != null)
            {
                TractiveEffortPatches.UnregisterOverride(targetLocomotive);
            }
        }

        void OnDestroy()
        {
            // Ensure cleanup
            if (targetLocomotive != null)
            {
                // Also unregisters on destroy; OnDisable usually runs first, so unregistering must
                // accept a locomotive that is not registered.
                TractiveEffortPatches.UnregisterOverride(targetLocomotive);
            }
        }

        /// <summary>
        /// Determines if this override should be active based on Auto Engineer settings
        /// </summary>
        public bool ShouldOverrideBeActive()
        {
            // Any mode above 0 on any coupled locomotive disables the override, not only on this
            // one.
            if (!enableOverride) return false;

            // If Auto Engineer integration is enabled, check all locomotives in consist
            if (disableWithAutoEngineer && targetLocomotive != null)
            {
                var consistLocomotives = GetAllLocomotivesInConsist();

                foreach (var loco in consistLocomotives)
                {
                    // The consist is re-enumerated on every call, so its cost grows with the
                    // number of cars.
                    if (IsAutoEngineerActiveOnLocomotive(loco))
                    {
                        if (debugMode)
                        {
                            int autoMode = GetAutoEngineerModeFromLocomotive(loco);
                            string relationship = loco == targetLocomotive ? "this locomotive" : $"locomotive {loco.name} in consist";
                            Log.Debug("Auto Engineer active on {Relationship} (mode {Mode}), disabling tractive effort override", relationship, autoMode);
                        }
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Get all locomotives connected in this consist (via couplers)
        /// </summary>
        private List<BaseLocomotive> GetAllLocomotivesInConsist()
        {
            var locomotives = new List<BaseLocomotive>();

            if (targetLocomotive == null) return locomotives;

            // Walks outward from both ends; Distinct removes cars listed by both walks, including
            // this locomotive itself.
            try
            {
                // Get all cars in the consist using EnumerateCoupled
                // Check both ends to find all connected cars
                var frontCoupled = targetLocomotive.EnumerateCoupled(Car.LogicalEnd.A);
                var rearCoupled = targetLocomotive.EnumerateCoupled(Car.LogicalEnd.B);

                // Combine and distinct to avoid duplicates
                var allCars = frontCoupled.Concat(rearCoupled).Distinct();

                foreach (var car in allCars)
                {
                    // Check if it's a locomotive using C# pattern matching
                    if (car.IsLocomotive && (car is BaseLocomotive locomotive))
                    {
                        locomotives.Add(locomotive);
                    }
                }

                if (debugMode && locomotives.Count > 1)
                {
                    string locoNames = string.Join(", ", locomotives.Select(l => l.name));
                    Log.Debug("Found {Count} locomotives in consist: {LocomotiveNames}", locomotives.Count, locoNames);
                }
            }
            catch (System.Exception ex)
            {
                // On failure the list holds only this locomotive, so only its own Auto Engineer
                // state is checked.
                Log.Error(ex, "Error enumerating consist");
                // Fallback to single locomotive
                locomotives.Add(targetLocomotive);
            }

            return locomotives;
        }

        /// <summary>
        /// Check if a locomotive has Multiple Unit (MU) coupling enabled
        /// </summary>
        private bool IsLocomotiveMuEnabled(BaseLocomotive locomotive)
        {
            // Any read failure or missing store counts as MU off.
            if (locomotive == null || locomotive.KeyValueObject == null)
                return false;

            try
            {
                // Check MU control status using PropertyChange.Control.MultipleUnit
                return locomotive.KeyValueObject[PropertyChange.KeyForControl(PropertyChange.Control.MultipleUnit)].BoolValue;
            }
            catch (System.Exception ex)
            {
                if (debugMode)
                {
                    Log.Warning(ex, "Error reading MU status from {LocomotiveName}", locomotive.name);
                }
                return false;
            }
        }


        /// <summary>
        /// Get all locomotives in physical consist (coupled together)
        /// </summary>
        private List<BaseLocomotive> GetPotentialMuConnectedLocomotives()
        {
            var muLocomotives = new List<BaseLocomotive>();

            if (targetLocomotive == null) return muLocomotives;

            try
            {
                // Get all locomotives physically coupled together
                var potentiallyMuConnected = GetAllLocomotivesInConsist();

                // Simple approach: If any locomotive has MU enabled, include all others
                // (Since coupled locomotives typically use MU to operate together)
                bool anyHasMuEnabled = potentiallyMuConnected.Any(loco => IsLocomotiveMuEnabled(loco));

                // One MU-enabled locomotive is enough to count every coupled locomotive as
                // connected.
                if (anyHasMuEnabled)
                {
                    // At least one has MU enabled, assume all coupled locomotives work together
                    muLocomotives.AddRange(potentiallyMuConnected);
                }
                else
                {
                    // No MU enabled anywhere, just this locomotive
                    muLocomotives.Add(targetLocomotive);
                }

                if (debugMode && muLocomotives.Count > 1)
                {
                    string locoNames = string.Join(", ", muLocomotives.Select(l => l.name));
                    Log.Debug("Found {Count} potentially MU connected locomotives: {MuNames}", muLocomotives.Count, locoNames);
                }
            }
            catch (System.Exception ex)
            {
                Log.Error(ex, "Error finding MU connected locomotives");
                // Fallback to single locomotive
                muLocomotives.Add(targetLocomotive);
            }

            return muLocomotives;
        }

        /// <summary>
        /// Get tractive effort magnitude value based on locomotive type and settings
        /// Returns positive magnitude (sign is handled by GetCurrentAppliedTractiveEffort)
        /// </summary>
        public float GetTractiveEffortMagnitude(float currentSpeedMph)
        {
            // Apply your custom tractive effort calculation
            float baseTE = customTractiveEffort;

            // Apply physics scaling (NO speed dependency for real-world data)
            baseTE *= physicsScaling;
            baseTE *= additionalScaling;

            // Ensure positive magnitude (sign added later by reverser logic)
            return Mathf.Abs(baseTE);
        }

        /// <summary>
        /// Set the tractive effort magnitude (automatically converts to positive)
        /// </summary>
        public void SetTractiveEffort(float newValue)
        {
            customTractiveEffort = Mathf.Abs(newValue);
        }

        /// <summary>
        /// Enable or disable the override functionality
        /// </summary>
        public void SetOverrideEnabled(bool enabled)
        {
            enableOverride = enabled;
        }

        /// <summary>
        /// Enable or disable Auto Engineer integration
        /// </summary>
        public void SetAutoEngineerIntegration(bool enabled)
        {
            disableWithAutoEngineer = enabled;
        }

        /// <summary>
        /// Set scaling factors for power adjustment
        /// </summary>
        public void SetScaling(float physicsScaling, float additionalScaling = 1.0f)
        {
            this.physicsScaling = physicsScaling;
            this.additionalScaling = additionalScaling;
        }

        /// <summary>
        /// Get the current tractive effort value that should be applied (for debugging)
        /// Includes sign based on reverser direction
        /// </summary>
        public float GetCurrentAppliedTractiveEffort()
        {
            if (!ShouldOverrideBeActive() || targetLocomotive == null)
            {
                return 0f;
            }

            // Speed is computed only to pass along; the magnitude does not use it.
            float speedMph = Mathf.Abs(targetLocomotive.velocity * 2.23694f);
            float magnitude = GetTractiveEffortMagnitude(speedMph);

            if (targetLocomotive is DieselLocomotive diesel)
            {
                int reverser = diesel.primeMover.reverser;
                // System.Math.Sign gives 0 for a reverser in neutral (Unity's Sign(0) is 1), so no
                // effort is returned there.
                return magnitude * System.Math.Sign(reverser);
            }
            else if (targetLocomotive is SteamLocomotive steam)
            {
                float reverser = steam.engine.reverser;
                // Steam reverser values under 0.1 in magnitude count as neutral and give no
                // effort.
                if (Mathf.Abs(reverser) < 0.1f)
                {
                    return 0f; // Neutral
                }
                return magnitude * Mathf.Sign(reverser);
            }
            else
            {
                // Other locomotive types always get forward effort regardless of direction.
                return magnitude; // Electric or unknown
            }
        }

        /// <summary>
        /// Get the current Auto Engineer mode (for debugging/monitoring)
        /// 0 = Off, 1 = Hold, 2 = Hold&Start, 3 = Cruise
        /// </summary>
        public int GetAutoEngineerMode()
        {
            return GetAutoEngineerModeFromLocomotive(targetLocomotive);
        }

        /// <summary>
        /// Check if Auto Engineer is currently active on this locomotive
        /// </summary>
        public bool IsAutoEngineerActive()
        {
            return IsAutoEngineerActiveOnLocomotive(targetLocomotive);
        }

        /// <summary>
        /// Check if Auto Engineer is active on ANY locomotive in the consist (for debugging)
        /// </summary>
        public bool IsAnyLocomotiveInConsistAutoEngineerActive()
        {
            var consistLocomotives = GetAllLocomotivesInConsist();
            return consistLocomotives.Any(locomotive => IsAutoEngineerActiveOnLocomotive(locomotive));
        }

        /// <summary>
        /// Get Auto Engineer status for all locomotives in consist (for debugging)
        /// </summary>
        public Dictionary<BaseLocomotive, int> GetConsistAutoEngineerStatus()
        {
            var status = new Dictionary<BaseLocomotive, int>();
            var locomotives = GetAllLocomotivesInConsist();

            foreach (var locomotive in locomotives)
            {
                status[locomotive] = GetAutoEngineerModeFromLocomotive(locomotive);
            }

            return status;
        }

        /// <summary>
        /// Get the current Auto Engineer mode from a specific locomotive
        /// </summary>
        private int GetAutoEngineerModeFromLocomotive(BaseLocomotive locomotive)
        {
            if (locomotive == null || locomotive.KeyValueObject == null)
                return 0;

            try
            {
                var aiOrdersValue = locomotive.KeyValueObject["aiOrders"];
                // A non-object aiOrders value, such as when no orders are set, reads as mode 0,
                // meaning off.
                if (aiOrdersValue.Type == KeyValue.Runtime.ValueType.Object)
                {
                    return aiOrdersValue["mode"].IntValue;
                }
                return 0;
            }
            catch (System.Exception ex)
            {
                if (debugMode)
                {
                    Log.Warning(ex, "Error reading Auto Engineer mode from {LocomotiveName}", locomotive.name);
                }
                return 0;
            }
        }

        /// <summary>
        /// Check if Auto Engineer is active on a specific locomotive
        /// </summary>
        private bool IsAutoEngineerActiveOnLocomotive(BaseLocomotive locomotive)
        {
            // Any mode other than 0 counts as active, so hold modes disable the override as well.
            return GetAutoEngineerModeFromLocomotive(locomotive) > 0;
        }
    }
}
