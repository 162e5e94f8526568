using HarmonyLib;
using UI.CarInspector;
using Model;
using GP38Scripts.GameUI;
using KeyValue.Runtime;
using System.Reflection;
using UI.Builder;


[HarmonyPatch(typeof(CarInspector), "PopulateEquipmentPanel")]
public static class CarInspector_PopulateEquipmentPanel_Patch
{
    /// <summary>
    /// Adds a Build Shop button after the inspector fills its equipment panel, but only for cars
    /// with a CustomizableGP38Base child.
    /// </summary>
    static void Postfix(CarInspector __instance, UIPanelBuilder builder)
    {
        // Use reflection to get the private _car field
        FieldInfo carField = typeof(CarInspector).GetField("_car", BindingFlags.NonPublic | BindingFlags.Instance);
        if (carField == null) return;

        Car car = carField.GetValue(__instance) as Car;
        if (car == null) return;

        // Check if the inspected car is one of our customizable locomotives
        var customizableLoco = car.GetComponentInChildren<CustomizableGP38Base>();
        if (customizableLoco != null)
        {
            // Add a spacer for visual separation
            builder.Spacer(4);
            
            // Add the Customize button
            builder.AddButton(
                "Build",  // Label
                () =>   // Click action
                {
                    // The lambda captures this car, so the button opens the window for the car
                    // that was inspected.
                    BasicWindow.Show(car);
                }
            ).Tooltip(
                "Build Shop",
                "Open the Build Shop to customize locomotive parts, paint, and presets"
            );
        }
    }
}
