/*
 * Harmony postfix on car setup: when the caboose icon flag is set, cars of type "NE" get a
 * locomotive map icon showing their road number.
 */
using HarmonyLib;
using Model;
using Railloader;
using UnityEngine;

namespace ForYourConvenience;

[HarmonyPatch(typeof(Car), nameof(Car.Setup))]
static class AddToMap
{
    static void Postfix(Car __instance, Car.SetupPrefabs ____setupPrefabs, ref UI.Map.MapIcon ___MapIcon)
    {
        // Stops if the plugin is missing or disabled, or if an icon already exists.
        if (FYCPlugin.Shared?.IsEnabled != true || ___MapIcon != null) return;
        var settings = FYCPlugin.Shared.Settings;
        if (__instance.CarType == "NE" && settings.CarIconMode.HasFlag(CarIconMode.Caboose))
        {
            ___MapIcon = UnityEngine.Object.Instantiate(____setupPrefabs.LocomotiveMapIcon, __instance.transform);
            ___MapIcon.SetText(__instance.Ident.RoadNumber);
        }
    }
}
