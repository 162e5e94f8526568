using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Model;
using Serilog;
using UnityEngine;

namespace GP38Scripts.RealisticPrimeMover
{
    /// <summary>
    /// Harmony patches for dynamic tractive effort calculations.
    /// These patch the locomotive's CalculateTractiveEffort methods to intercept
    /// the game's calculations and replace them with override calculations if needed.
    /// </summary>
    [HarmonyPatch]
    public static class TractiveEffortPatches
    {
        private static readonly Serilog.ILogger Log = Serilog.Log.ForContext("SourceContext", "TractiveEffortPatches");
        
        // Track which locomotives have active TractiveEffortOverride components
        private static Dictionary<BaseLocomotive, TractiveEffortOverride> overrideComponents = new Dictionary<BaseLocomotive, TractiveEffortOverride>();
        
        /// <summary>
        /// Register a TractiveEffortOverride component for a locomotive
        /// This should be called by the component itself when it starts
        /// </summary>
        public static void RegisterOverride(BaseLocomotive locomotive, TractiveEffortOverride overrideComponent)
        {
            if (locomotive != null && overrideComponent != null)
            {
                // A later registration for the same locomotive replaces the earlier one, so there
                // is at most one override per locomotive.
                overrideComponents[locomotive] = overrideComponent;
                Log.Information("Registered tractive effort override for {LocomotiveName}", locomotive.name);
            }
        }
        
        /// <summary>
        /// Unregister a TractiveEffortOverride component for a locomotive
        /// This should be called by the component when it's destroyed
        /// </summary>
        public static void UnregisterOverride(BaseLocomotive locomotive)
        {
            if (locomotive != null && overrideComponents.ContainsKey(locomotive))
            {
                // Removing a locomotive that was never registered does nothing; the ContainsKey
                // check only keeps the log line from being written in that case.
                overrideComponents.Remove(locomotive);
                Log.Information("Unregistered tractive effort override for {LocomotiveName}", locomotive.name);
            }
        }
        
        /// <summary>
        /// Harmony patch that intercepts DieselLocomotive.CalculateTractiveEffort method
        /// This is a POSTFIX patch that runs after the original method completes
        /// 
        /// Logic:
        /// 1. Method called → Let game calculate normally (original method runs)
        /// 2. Postfix runs → Check if our override should be active
        /// 3. If conditions met → Replace game's result with our calculation
        /// 4. If conditions not met → Keep game's result unchanged
        /// </summary>
        [HarmonyPatch(typeof(DieselLocomotive), "CalculateTractiveEffort")]
        [HarmonyPostfix]
        public static void DieselCalculateTractiveEffortPostfix(DieselLocomotive __instance, float signedVelocityMph, ref float __result)
        {
            // The entry is checked for null because a destroyed Unity component compares equal to
            // null while its key can still sit in the dictionary; such an entry leaves the game's
            // result untouched.
            if (overrideComponents.TryGetValue(__instance, out var overrideComponent) && overrideComponent != null)
            {
                // When the override is inactive, __result is never written, so the game's own
                // value passes through unchanged.
                if (!overrideComponent.ShouldOverrideBeActive())
                {
                    // Not our business - game should handle this normally
                    if (overrideComponent.debugMode)
                    {
                        // Get detailed AutoEngineer status for debugging
                        var aeStatus = overrideComponent.GetConsistAutoEngineerStatus();
                        // Only AutoEngineer entries with a mode above zero count as active; this
                        // work runs only in debug mode because it allocates on every tractive
                        // effort call.
                        var activeAEs = aeStatus.Where(kvp => kvp.Value > 0).Select(kvp => $"{kvp.Key.name}(mode {kvp.Value})").ToList();
                        string aeInfo = activeAEs.Any() ? $"AutoEngineer active on: {string.Join(", ", activeAEs)}" : "AutoEngineer inactive on all locomotives";
                        
                        Log.Debug("Diesel {LocomotiveName}: Override inactive, using game calculation = {Result:F0}, {AeInfo}", 
                                 __instance.name, __result, aeInfo);
                    }
                }
                else
                {
                    // The diesel reverser is an int, so only its sign matters: positive pulls
                    // forward, negative pulls backward, and zero gives no effort at all.
                    int reverser = __instance.primeMover.reverser;
                    
                    // Override is active - calculate our own tractive effort
                    float overrideEffort = overrideComponent.GetTractiveEffortMagnitude(Mathf.Abs(signedVelocityMph));
                    
                    // Store original for debugging
                    float originalResult = __result;
                    
                    // Apply direction
                    if (reverser > 0)
                    {
                        __result = overrideEffort;
                    }
                    else if (reverser < 0)
                    {
                        __result = -overrideEffort;
                    }
                    else
                    {
                        __result = 0f;
                    }
                    
                    if (overrideComponent.debugMode)
                    {
                        Log.Debug("Diesel {LocomotiveName}: Override active, changed from {Original:F0} to {New:F0} (reverser: {Reverser})", 
                                 __instance.name, originalResult, __result, reverser);
                    }
                }
            }
        }
        
        /// <summary>
        /// Harmony patch that intercepts SteamLocomotive.CalculateTractiveEffort method
        /// Same logic as diesel patch but for steam locomotives
        /// </summary>
        [HarmonyPatch(typeof(SteamLocomotive), "CalculateTractiveEffort")]
        [HarmonyPostfix]
        public static void SteamCalculateTractiveEffortPostfix(SteamLocomotive __instance, float signedVelocityMph, ref float __result)
        {
            if (overrideComponents.TryGetValue(__instance, out var overrideComponent) && overrideComponent != null)
            {
                if (!overrideComponent.ShouldOverrideBeActive())
                {
                    // Not our business - game should handle this normally
                    if (overrideComponent.debugMode)
                    {
                        // Get detailed AutoEngineer status for debugging
                        var aeStatus = overrideComponent.GetConsistAutoEngineerStatus();
                        var activeAEs = aeStatus.Where(kvp => kvp.Value > 0).Select(kvp => $"{kvp.Key.name}(mode {kvp.Value})").ToList();
                        string aeInfo = activeAEs.Any() ? $"AutoEngineer active on: {string.Join(", ", activeAEs)}" : "AutoEngineer inactive on all locomotives";
                        
                        Log.Debug("Steam {LocomotiveName}: Override inactive, using game calculation = {Result:F0}, {AeInfo}", 
                                 __instance.name, __result, aeInfo);
                    }
                }
                else
                {
                    // Override is active - calculate our own tractive effort
                    float reverser = __instance.engine.reverser;
                    // The magnitude is taken from the absolute speed, so it is the same in both
                    // directions; the sign is applied afterwards from the reverser.
                    float overrideEffort = overrideComponent.GetTractiveEffortMagnitude(Mathf.Abs(signedVelocityMph));
                    
                    // Store original for debugging
                    float originalResult = __result;
                    
                    // Apply direction (reverser is float for steam locomotives)
                    __result = overrideEffort * Mathf.Sign(reverser);
                    
                    // Handle zero reverser case
                    if (Mathf.Abs(reverser) < 0.1f)
                    {
                        // Mathf.Sign returns 1 for zero, so without this check a centred reverser
                        // would still pull; anything under 0.1 in either direction, for example
                        // 0.05, is treated as neutral.
                        __result = 0f;
                    }
                    
                    if (overrideComponent.debugMode)
                    {
                        Log.Debug("Steam {LocomotiveName}: Override active, changed from {Original:F0} to {New:F0} (reverser: {Reverser:F2})", 
                                 __instance.name, originalResult, __result, reverser);
                    }
                }
            }
        }
        
        /// <summary>
        /// Check if a locomotive has a TractiveEffortOverride component registered
        /// </summary>
        public static bool HasOverride(BaseLocomotive locomotive)
        {
            // This only checks that the locomotive is registered; the component itself may already
            // have been destroyed.
            return locomotive != null && overrideComponents.ContainsKey(locomotive);
        }
        
        /// <summary>
        /// Get the TractiveEffortOverride component for a locomotive
        /// </summary>
        public static TractiveEffortOverride GetOverrideComponent(BaseLocomotive locomotive)
        {
            if (locomotive != null && overrideComponents.TryGetValue(locomotive, out var component))
            {
                return component;
            }
            return null;
        }
    }
}
