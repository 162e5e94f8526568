using System.Collections.Generic;
using UnityEngine;

namespace GP38Scripts.RealisticPrimeMover
{
    /// <summary>
    /// Enhanced PrimeMover system for realistic locomotive simulation
    /// </summary>
    public static class PrimeMoverEnhancer
    {
        /// <summary>
        /// Shared ceiling for the generator-current clamp and the governor load feedback; at this
        /// current the governor target is 15 RPM below the notch speed.
        /// </summary>
        private const float GENERATOR_MAX_CURRENT = 4000f;
        private const float LOAD_FEEDBACK_MAX_RPM = 15f;
        private const float LOAD_REGULATOR_CHANGE_RATE = 0.5f;
        private const float MOTOR_ARMATURE_RESISTANCE = 0.028f;
        /// <summary>
        /// Instances not updated for longer than this are removed by CleanupOldInstances.
        /// </summary>
        private const float CLEANUP_TTL_SECONDS = 120f;
        
        // Realistic SD40-2 throttle positions (notch 1-8 running speed notches)
        // Notch 0 = Idle (315 RPM), Notch 1+ = Running speed notches
        private static readonly float[] notchToRPM = { 
            315,  // N0 (Idle)
            362, 425, 487, 550, 613, 675, 738, 900  // N1-N8 (Running notches)
        };
        
        /// <summary>
        /// Indexed by notch 0..8, like notchToRPM and notchToFuelGPH; a notch outside that range
        /// throws IndexOutOfRangeException.
        /// </summary>
        private static readonly float[] notchToPowerPercent = { 
            0.00f,  // N0 (Idle)
            0.045f, 0.125f, 0.225f, 0.34f, 0.48f, 0.64f, 0.82f, 1.00f  // N1-N8
        };
        
        private static readonly float[] notchToFuelGPH = { 
            6,      // N0 (Idle)
            18, 32, 58, 89, 132, 183, 248, 285  // N1-N8
        };
        
        // SD40-2 gear ratios
        private static readonly GearRatio[] gearRatios = {
            new GearRatio { ratio = 4.133333f, maxSpeed = 65f, minContinuousSpeed = 11.1f, tractiveEffortAtMinSpeed = 83100f },
            new GearRatio { ratio = 3.8125f, maxSpeed = 70f, minContinuousSpeed = 12.0f, tractiveEffortAtMinSpeed = 76700f },
            new GearRatio { ratio = 3.5294118f, maxSpeed = 76f, minContinuousSpeed = 13.0f, tractiveEffortAtMinSpeed = 70900f },
            new GearRatio { ratio = 3.2777777f, maxSpeed = 82f, minContinuousSpeed = 14.0f, tractiveEffortAtMinSpeed = 65900f }
        };
        
        // Per-locomotive data keyed by instance id
        private static Dictionary<int, EnhancedLocomotiveData> instanceData = new Dictionary<int, EnhancedLocomotiveData>();
        
        // Last access time per instance, used for cleanup
        private static Dictionary<int, float> lastUpdateTime = new Dictionary<int, float>();
        
        /// <summary>
        /// Calculate tractive effort using EMD electrical generator systems
        /// </summary>
        public static float CalculateEnhancedTractiveEffort(Model.Physics.PrimeMover original, float absMph)
        {
            // Keys all per-locomotive state; the same id must be passed to HasInstanceData,
            // GetInstanceData and CleanupInstance.
            int instanceId = original.GetInstanceID();
            
            // Initialize instance data if needed
            if (!instanceData.ContainsKey(instanceId))
            {
                instanceData[instanceId] = new EnhancedLocomotiveData();
                Debug.Log($"[SD40-2] Initialized locomotive {original.name}");
            }
            
            // Created on first use, so a locomotive's electrical state persists between frames
            // until it is cleaned up.
            var loco = instanceData[instanceId];

            // Update last access time for cleanup
            lastUpdateTime[instanceId] = Time.time;
            
            // Periodic cleanup of stale data
            if (Time.time % 60f < 0.1f) CleanupOldInstances();
            
            // Check if engine is running to determine power calculation method
            if (!original.running || !original.HasFuel)
            {
                // With the engine off or out of fuel, RPM, current, voltage and excitation are
                // zeroed, so a restart builds up again from rest.
                ResetElectricalSystem(original, loco);
                return 0f;
            }
            
            // Update current speed
            loco.currentSpeed = absMph;
            
            // Determine current gear
            loco.currentGear = GetGearRatioFromStartingTE(original.startingTractiveEffort);
            
            // Simulate EMD electrical system
            UpdateEngineGovernor(original, loco);
            // Order matters: the governor moves the load regulator, excitation uses it to set
            // generator voltage, and motor performance turns that voltage into current and effort.
            UpdateExcitationSystem(original, loco);
            CalculateMotorPerformance(original, loco);
            
            // Update engine state
            UpdateEngineState(original, loco);
            
            // Return the tractive effort calculated by our systems
            return original.tractiveEffort;
        }

        /// <summary>
        /// The previous frame's generator current sets the load droop, so heavier load lowers the
        /// target speed a little.
        /// </summary>
        private static void UpdateEngineGovernor(Model.Physics.PrimeMover original, EnhancedLocomotiveData loco)
        {
            // Governor drives RPM toward the target for the current notch
            
            // Target RPM for current notch (EMD 645E3 specifications)
            float targetRPM = notchToRPM[original.notch];
            
            // Calculate load feedback - higher loads pull RPM down slightly
            float loadFeedbackRPM = loco.mainGeneratorCurrent / GENERATOR_MAX_CURRENT * LOAD_FEEDBACK_MAX_RPM;
            // At the 4000 A ceiling in notch 8: 4000/4000*15 = 15 RPM of droop, giving a target of
            // 900 - 15 = 885.
            float adjustedTargetRPM = targetRPM - loadFeedbackRPM;
            
            // Governor response rate (50 RPM per second)
            float maxRPMChangePerSecond = 50f;
            float maxRPMChange = maxRPMChangePerSecond * Time.deltaTime;
            
            // At 50 RPM/s, going from idle 315 to notch 8 at 900 takes about 11.7 s.
            original.rpms = Mathf.MoveTowards(original.rpms, adjustedTargetRPM, maxRPMChange);
            
            // Calculate governor error for load regulator
            float governorError = (targetRPM - original.rpms) / targetRPM;
            
            // Load regulator responds to governor error
            float changeRate = governorError * LOAD_REGULATOR_CHANGE_RATE;
            // Error is taken against the undrooped target, so the regulator keeps rising while the
            // engine stays below notch speed; clamped to 0..1.
            loco.loadRegulatorPosition = Mathf.Clamp01(
                loco.loadRegulatorPosition + changeRate * Time.deltaTime
            );
        }
        
        private static void UpdateExcitationSystem(Model.Physics.PrimeMover original, EnhancedLocomotiveData loco)
        {
            // Simulate D-14 alternator
            // Alternator is mechanically driven between 300-900 RPM
            loco.d14AlternatorVoltage = original.rpms > 300f ? 
                Mathf.Lerp(200f, 215f, (original.rpms - 300f) / (900f - 300f)) : 0f;
            
            // Auxiliary control system ~74V DC
            loco.auxiliaryVoltage = original.rpms > 300f ? 74f : 0f;
            
            // Calculate required rate control voltage based on notch position
            float notchPercent = notchToPowerPercent[original.notch];
            // Notch 4: 0.34*68 = 23.1 V; the slew limit of 34 V/s reaches full 68 V within 2 s.
            float targetRateControlVoltage = notchPercent * 68f; // 0-68V range
            
            // Rate control responds quickly to notch changes
            float maxRateChangePerSecond = 68f / 2f;
            float maxRateChange = maxRateChangePerSecond * Time.deltaTime;
            
            loco.rateControlVoltage = Mathf.MoveTowards(
                loco.rateControlVoltage, targetRateControlVoltage, maxRateChange
            );
            
            // Excitation demand is the rate control voltage scaled by the load regulator
            float excitationDemand = loco.rateControlVoltage * loco.loadRegulatorPosition;
            
            // Both control systems must desire excitation for field to energize
            float powerControlFeedback = CalculatePowerControlFeedback(loco);
            float performanceControlFeedback = CalculatePerformanceControlFeedback(loco);
            
            // The larger of the two limiters decides; excitation only builds while demand is above
            // both of them.
            float combinedFeedback = Mathf.Max(powerControlFeedback, performanceControlFeedback);
            bool energizeField = excitationDemand > combinedFeedback;

            // Field current calculation
            float maxFieldCurrent = 108f;
            // Field current is three times the margin over feedback; a 10 V margin gives 30 A,
            // capped at 108.
            float excitationLevel = energizeField ?
                Mathf.Clamp((excitationDemand - combinedFeedback) * 3f, 0f, maxFieldCurrent) : 0f;

            // Field buildup/decay rate
            float fieldChangePerSecond = 20f;
            float maxFieldChange = fieldChangePerSecond * Time.deltaTime;
            
            // Update field current
            loco.generatorExcitationCurrent = Mathf.MoveTowards(
                loco.generatorExcitationCurrent, excitationLevel, maxFieldChange
            );
            
            // Generator voltage follows engine speed and field current (max 1250V)
            float maxVoltageAtRPM = original.rpms / 900f * 1250f;
            // Voltage scales with both RPM and field: at 900 RPM and 54 A of field, 1250*0.5 = 625
            // V.
            loco.mainGeneratorVoltage = maxVoltageAtRPM * (loco.generatorExcitationCurrent / maxFieldCurrent);
            loco.mainGeneratorVoltage = Mathf.Clamp(loco.mainGeneratorVoltage, 0f, 1250f);
        }
        
        /// <summary>
        /// Returns 50 at 2000 V alone or at 5000 A alone; the sum is compared against excitation
        /// demand.
        /// </summary>
        private static float CalculatePowerControlFeedback(EnhancedLocomotiveData loco)
        {
            // Power control limits: 2000V, 5000A
            float voltageError = (loco.mainGeneratorVoltage / 2000f) * 50f;
            float currentError = (loco.mainGeneratorCurrent / 5000f) * 50f;
            
            // Combined error (0 to 100 scale)
            return voltageError + currentError;
        }
        
        /// <summary>
        /// Reaches 50 at only 525 V, so at higher voltages this usually limits before the power
        /// control.
        /// </summary>
        private static float CalculatePerformanceControlFeedback(EnhancedLocomotiveData loco)
        {
            // Performance control limits: 525V, 7600A
            float voltageError = (loco.mainGeneratorVoltage / 525f) * 50f;
            float currentError = (loco.mainGeneratorCurrent / 7600f) * 50f;
            
            // Combined error with current weighting
            return voltageError + (currentError * 0.65f);
        }
        
        /// <summary>
        /// Turns generator voltage into motor current and tractive effort, writing amps and
        /// tractive effort back to the prime mover.
        /// </summary>
        private static void CalculateMotorPerformance(Model.Physics.PrimeMover original, EnhancedLocomotiveData loco)
        {
            // Determine motor connection
            loco.motorsInSeriesParallel = DetermineMotorConnection(loco);
            
            // Calculate back EMF and available voltage
            // Back EMF rises with motor speed, reducing the current the motors can draw
            float motorSpeedFactor = (float)(loco.currentSpeed * loco.currentGear.ratio * 5280f / (2 * System.Math.PI * 100));
            const float BACK_EMF_CONSTANT = 0.08f;
            float backEmf = motorSpeedFactor * BACK_EMF_CONSTANT;
            
            // Calculate motor current based on available voltage and resistance
            float availableVoltage;
            if (loco.motorsInSeriesParallel)
            {
                // Each path gets half of the generator voltage
                availableVoltage = (loco.mainGeneratorVoltage / 2f) - backEmf;
            }
            else
            {
                // Full generator voltage available to each motor
                availableVoltage = loco.mainGeneratorVoltage - backEmf;
            }
            
            // Motors can't have negative voltage: with back EMF at or above the generator voltage they draw nothing
            availableVoltage = Mathf.Max(availableVoltage, 0f);
            
            // Calculate motor current using V = I * R, so I = V / R
            float motorCurrent = availableVoltage / MOTOR_ARMATURE_RESISTANCE;
            
            // Motor current cannot be negative and is limited to 1075A
            motorCurrent = Mathf.Clamp(motorCurrent, 0f, 1075f);
            
            // Calculate total generator current
            float totalGeneratorCurrent;
            if (loco.motorsInSeriesParallel)
            {
                // Series-parallel: generator supplies 3 parallel paths
                totalGeneratorCurrent = motorCurrent * 3f;
            }
            else
            {
                // Parallel: generator supplies 6 parallel paths
                totalGeneratorCurrent = motorCurrent * 6f;
            }
            // Update internal generator current for display
            loco.mainGeneratorCurrent = totalGeneratorCurrent;

            // Enforce a realistic generator current ceiling (~4000 A)
            if (loco.mainGeneratorCurrent > GENERATOR_MAX_CURRENT)
            {
                // Clamp generator current to max
                loco.mainGeneratorCurrent = GENERATOR_MAX_CURRENT;

                // Recalculate motor current from clamped generator current
                float parallelPaths = loco.motorsInSeriesParallel ? 3f : 6f;
                // Motor current is recomputed from the 4000 A ceiling: 1333 A per path in
                // series-parallel, 667 A in parallel.
                motorCurrent = GENERATOR_MAX_CURRENT / parallelPaths;
            }

            // Generator-equivalent current across 6 motors
            float generatorEquivalentCurrent = motorCurrent * 6f;

            // Calculate tractive effort from generator-equivalent current
            float tractiveEffort = generatorEquivalentCurrent * 6f;
            
            // Apply to original locomotive
            original.amps = motorCurrent;
            // The reverser's sign and value scale the result, setting the direction of effort.
            original.tractiveEffort = tractiveEffort * original.reverser;
            loco.motorCurrent = motorCurrent;
        }
        
        /// <summary>
        /// Between 10 and 15 MPH the previous connection is not kept; the choice is made from the
        /// last generator current against 800 A.
        /// </summary>
        private static bool DetermineMotorConnection(EnhancedLocomotiveData loco)
        {
            // Motor connection is chosen by speed
            if (loco.currentSpeed < 10f) 
            {
                return true;  // Series-parallel below 10 MPH
            }
            else if (loco.currentSpeed > 15f)
            {
                return false; // Parallel above 15 MPH
            }
            else
            {
                // Between 10-15 MPH, decide by generator current
                return loco.mainGeneratorCurrent > 800f;
            }
        }
        
        private static void UpdateEngineState(Model.Physics.PrimeMover original, EnhancedLocomotiveData loco)
        {
            // Update fuel consumption
            if (original.running)
            {
                // Fuel is only tracked above idle
                if (original.notch > 0)
                {
                    float fuelFlowGPH = notchToFuelGPH[original.notch]; // Use notch directly for fuel consumption
                    // Notch 8: 285 gal/h over a 0.02 s frame burns about 0.0016 gal.
                    float fuelConsumedGal = fuelFlowGPH * Time.deltaTime / 3600f; // Convert to gallons per frame
                    
                    // Convert to percentage (SD40-2 has 3,200 gal capacity)
                    loco.fuelLevel -= (fuelConsumedGal / 3200f) * 100f;
                    loco.fuelLevel = Mathf.Max(0f, loco.fuelLevel);
                }
            }
            else
            {
                // Reset systems when engine is off
                loco.loadRegulatorPosition = 0f;
            }
        }
        
        /// <summary>
        /// Leaves the fuel level unchanged; the load regulator goes back to 0, so the next start
        /// loads the engine up again from rest.
        /// </summary>
        private static void ResetElectricalSystem(Model.Physics.PrimeMover original, EnhancedLocomotiveData loco)
        {
            loco.loadRegulatorPosition = 0f;
            original.amps = 0f;
            original.rpms = 0f;
            original.tractiveEffort = 0f;
            loco.mainGeneratorCurrent = 0f;
            loco.mainGeneratorVoltage = 0f;
            loco.generatorExcitationCurrent = 0f;
            loco.rateControlVoltage = 0f;
        }
        
        /// <summary>
        /// Picks the first gear whose starting effort is within 5000 lb; with an even tolerance it
        /// can match two neighbouring gears, and the earlier one wins.
        /// </summary>
        private static GearRatio GetGearRatioFromStartingTE(int startingTE)
        {
            foreach (var gear in gearRatios)
            {
                if (Mathf.Abs(gear.tractiveEffortAtMinSpeed - startingTE) < 5000f)
                    return gear;
            }
            // Any starting effort not within 5000 lb of a table entry falls back to the 4.133
            // ratio.
            return gearRatios[0]; // Default to first gear
        }
        
        /// <summary>
        /// Get notchToPowerPercent array for external access
        /// </summary>
        public static float[] NotchToPowerPercent => notchToPowerPercent;
        
        /// <summary>
        /// Get notchToRPM array for external access
        /// </summary>
        public static float[] NotchToRPM => notchToRPM;
        
        /// <summary>
        /// Get notchToFuelGPH array for external access
        /// </summary>
        public static float[] NotchToFuelGPH => notchToFuelGPH;
        
        /// <summary>
        /// Check if instance data exists for diagnostics
        /// </summary>
        public static bool HasInstanceData(int instanceId)
        {
            return instanceData.ContainsKey(instanceId);
        }
        
        /// <summary>
        /// Get enhanced locomotive data for diagnostics
        /// </summary>
        public static EnhancedLocomotiveData GetInstanceData(int instanceId)
        {
            return instanceData.ContainsKey(instanceId) ? instanceData[instanceId] : null;
        }
        
        /// <summary>
        /// Calculate enhanced amps value based on EMD electrical generator system and calibration curves
        /// </summary>
        public static float CalculateEnhancedAmps(Model.Physics.PrimeMover original, float actualPowerPercent, float speedMPH)
        {
            // Returns the amps calculated by CalculateMotorPerformance
            return original.amps;
        }
        
        /// <summary>
        /// Calculate enhanced fuel consumption based on 645E3R diesel engine data
        /// </summary>
        public static float CalculateEnhancedFuelConsumption(Model.Physics.PrimeMover original)
        {
            // Only return fuel consumption if notch is active and engine is running
            if (original.notch < 1 || !original.running) return 0f;
            
            // Convert from gallons per hour to gallons per second
            float fuelFlowGPS = notchToFuelGPH[original.notch] / 3600f;
            
            return fuelFlowGPS;
        }
        
        /// <summary>
        /// Calculate maximum tractive effort based on realistic speed curve
        /// </summary>
        public static float CalculateMaxTractiveEffort(float speedMPH, int startingTractiveEffort)
        {
            // Get gear ratio based on starting tractive effort
            var gearRatio = GetGearRatioFromStartingTE(startingTractiveEffort);
            
            // For speeds below minimum continuous speed, use starting TE
            if (speedMPH <= gearRatio.minContinuousSpeed)
            {
                if (speedMPH < 0.1f)
                    return gearRatio.tractiveEffortAtMinSpeed;
                
                // Linear interpolation between starting TE and minimum continuous TE
                float t = Mathf.Clamp01(speedMPH / gearRatio.minContinuousSpeed);
                // Under the continuous speed, effort blends linearly from starting effort at 0 MPH
                // to the constant-power curve; first gear at 11.1 MPH gives about 101351.
                float minContinuousTE = CalculateContinuousTractiveEffort(gearRatio.minContinuousSpeed);
                return Mathf.Lerp(gearRatio.tractiveEffortAtMinSpeed, minContinuousTE, t);
            }
            
            // For continuous operation, use inverse speed relationship
            return CalculateContinuousTractiveEffort(speedMPH);
        }
        
        /// <summary>
        /// Calculate continuous tractive effort using power-based formula
        /// </summary>
        private static float CalculateContinuousTractiveEffort(float speedMPH)
        {
            if (speedMPH < 0.1f)
                speedMPH = 0.1f;
            
            // At 10 MPH this gives 112500 lb; the 0.1 MPH floor caps the result at 11.25 million.
            return 1125000f / speedMPH; // Hold horsepower constant: T = 1125000/speedMPH
        }
        
        /// <summary>
        /// Get diagnostic info for debugging
        /// </summary>
        public static string GetDiagnosticInfo(Model.Physics.PrimeMover original)
        {
            int instanceId = original.GetInstanceID();
            if (!instanceData.ContainsKey(instanceId))
                return "Enhanced data not initialized";
            
            var loco = instanceData[instanceId];
            return 
                $"Engine: {(original.running ? "Running" : "Stopped")} | " +
                $"RPM: {original.rpms:F0} | " +
                $"Notch: {original.notch} | " +
                $"TE: {original.tractiveEffort:F0} lbs | " +
                $"TM: {original.amps:F0}A | " +
                $"MG: {loco.mainGeneratorCurrent:F0}A @ {loco.mainGeneratorVoltage:F0}V | " +
                $"Excite: {loco.generatorExcitationCurrent:F0}A | " +
                $"Connection: {(loco.motorsInSeriesParallel ? "S-P" : "P")} | " +
                $"LR: {loco.loadRegulatorPosition:P0} | " +
                $"Fuel: {loco.fuelLevel:F1}%";
        }
        
        /// <summary>
        /// Remove data for instances that have not been updated recently
        /// </summary>
        private static void CleanupOldInstances()
        {
            // An entry is removed once it is more than 120 s older than the current time.
            float currentTime = Time.time;
            var keysToRemove = new List<int>();
            
            // Find instances that haven't been accessed in TTL seconds
            foreach (var kvp in lastUpdateTime)
            {
                // Keys are gathered first because removing entries from a Dictionary while
                // enumerating it throws.
                if (currentTime - kvp.Value > CLEANUP_TTL_SECONDS)
                {
                    keysToRemove.Add(kvp.Key);
                }
            }
            
            // Remove old instances
            foreach (var key in keysToRemove)
            {
                instanceData.Remove(key);
                lastUpdateTime.Remove(key);
            }
        }
        
        /// <summary>
        /// Clean up data for a specific instance when it's destroyed
        /// </summary>
        public static void CleanupInstance(int instanceId)
        {
            instanceData.Remove(instanceId);
            lastUpdateTime.Remove(instanceId);
        }
        
        /// <summary>
        /// Clear all stored data (for debugging or fresh start)
        /// </summary>
        public static void CleanupAll()
        {
            instanceData.Clear();
            lastUpdateTime.Clear();
        }
    }
    
    /// <summary>
    /// Gear ratio configuration for SD40-2
    /// </summary>
    public class GearRatio
    {
        public float ratio;
        public float maxSpeed;
        public float minContinuousSpeed;
        public float tractiveEffortAtMinSpeed;
    }
    
    /// <summary>
    /// Enhanced data storage for locomotive instances
    /// </summary>
    public class EnhancedLocomotiveData
    {
        [Header("Engine State")]
        public float engineRPM = 315f;
        public float fuelLevel = 100f;
        public float horsepower = 0f;
        
        [Header("Electrical System")]
        public float mainGeneratorVoltage = 0f;
        public float mainGeneratorCurrent = 0f;
        public float generatorExcitationCurrent = 0f;
        public float motorCurrent = 0f;
        public float tractiveEffort = 0f;
        
        [Header("Control Systems")]
        public float rateControlVoltage = 0f;
        public float loadRegulatorPosition = 0f;
        public bool motorsInSeriesParallel = true;
        
        [Header("Auxiliary Systems")]
        public float d14AlternatorVoltage = 0f;
        public float auxiliaryVoltage = 0f;
        
        [Header("Train Data")]
        public float currentSpeed = 0f;
        public GearRatio currentGear;
    }
}
