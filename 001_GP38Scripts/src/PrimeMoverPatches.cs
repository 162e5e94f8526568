using HarmonyLib;
using Model.Physics;
using System;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Replaces the amps calculation and the notch tables of every PrimeMover.
/// </summary>
[HarmonyPatch(typeof(PrimeMover))]
public class PrimeMoverPatches
{
    /// <summary>
    /// These members are looked up once per type load. A null entry means the member was not found,
    /// and the patches check for that before use.
    /// </summary>
    private static FieldInfo actualPowerPercentField =
        AccessTools.Field(typeof(PrimeMover), "actualPowerPercent");

    private static MethodInfo calculateTractiveEffortMethod =
        AccessTools.Method(typeof(PrimeMover), "CalculateTractiveEffort", new Type[] { typeof(float), typeof(float) });

    // Used to access private fields _notchToPowerPercent and _notchToRpm
    private static FieldInfo notchToPowerPercentField =
        AccessTools.Field(typeof(PrimeMover), "_notchToPowerPercent");

    private static FieldInfo notchToRpmField =
        AccessTools.Field(typeof(PrimeMover), "_notchToRpm");

    /// <summary>
    /// Postfix method for CalculateAmps.
    /// Modifies the calculated amps based on tractive effort and power percent.
    /// </summary>
    /// <param name="__result">The original result from CalculateAmps.</param>
    /// <param name="absMph">The absolute speed in MPH passed to CalculateAmps.</param>
    /// <param name="__instance">The instance of the PrimeMover object.</param>
    [HarmonyPatch("CalculateAmps")]
    [HarmonyPostfix]
    public static void CalculateAmpsPostfix(ref float __result, float absMph, PrimeMover __instance)
    {
        // Ensure the required private members are accessible
        if (actualPowerPercentField == null || calculateTractiveEffortMethod == null)
        {
            Debug.LogError("Failed to find required members in PrimeMover class.");
            return;
        }

        // Get the private fields and methods
        var startingTractiveEffort = __instance.startingTractiveEffort;
        // The cast unboxes the value, so the field must hold a float.
        var actualPowerPercent = (float)actualPowerPercentField.GetValue(__instance);

        // Calculate values needed for the adjustment
        var currentTractiveEffort = (float)calculateTractiveEffortMethod.Invoke(
            null, new object[] { absMph, (float)__instance.startingTractiveEffort });

        // Amps scale with power percent and with the share of starting effort still available, up
        // to 1500. For example, 0.5 power at half effort gives 0.5 * 0.5 * 1500 = 375. A zero
        // starting effort divides by zero.
        __result = (actualPowerPercent * currentTractiveEffort / startingTractiveEffort) * 1500;        
    }

    /// <summary>
    /// Patch for the constructor of PrimeMover.
    /// Sets the custom power percentage and RPM values when an instance is created.
    /// </summary>
    [HarmonyPatch(typeof(PrimeMover), MethodType.Constructor)]
    public static class PrimeMoverConstructorPatch
    {
        /// <summary>
        /// Postfix method for the constructor.
        /// Sets the custom power and RPM arrays for PrimeMover.
        /// </summary>
        /// <param name="__instance">The instance of the PrimeMover object.</param>
        [HarmonyPostfix]
        public static void Postfix(PrimeMover __instance)
        {
            // If either field is missing, the instance keeps its own tables.
            if (notchToPowerPercentField == null || notchToRpmField == null)
            {
                Debug.LogError("Failed to find _notchToPowerPercent or _notchToRpm field in PrimeMover class.");
                return;
            }

            // Custom power percentages and RPM values
            var customPower = new float[] { 0f, 0.1f, 0.25f, 0.4f, 0.55f, 0.7f, 0.8f, 0.9f, 1f };
            // Both arrays have nine entries, one per notch from 0 to 8, and must stay the same
            // length. Power rises from 0 to 1 and RPM from 318 to 904.
            var customRPM = new int[] { 318, 318, 388, 497, 570, 636, 726, 829, 904 };

            // Set the custom power and RPM arrays
            notchToPowerPercentField.SetValue(__instance, customPower);
            notchToRpmField.SetValue(__instance, customRPM);
        }
    }   
}
