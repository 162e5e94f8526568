/*
 * Sets a car's OdometerService property two seconds after being asked, using a coroutine on this
 * MonoBehaviour. ModifyOdometerService finds the public property by reflection, calls its setter
 * even if that setter is non-public, and passes the value converted from miles to kilometres. The
 * mod log records success or which lookup failed.
 */
using Model;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace PelviZa;

public class OdometerServiceCoroutine : MonoBehaviour
{
    public static OdometerServiceCoroutine Shared;
    public void StartSettingOdometerService(Car instance, float newValue)
    {
        StartCoroutine(SetOdometerServiceAfterDelay(instance, newValue, 2f));  // Adjust the delay if needed
    }

    /// <summary>
    /// WaitForSeconds counts scaled game time, so pausing or slowing the game also delays the
    /// write. If this component's object is disabled or destroyed first, the coroutine stops and
    /// the value is never set.
    /// </summary>
    private IEnumerator SetOdometerServiceAfterDelay(Car instance, float newValue, float delay)
    {
        yield return new WaitForSeconds(delay);

        ModifyOdometerService(instance, newValue);
    }

    private static void ModifyOdometerService(Car instance, float newValue)
    {
        // Get the property using reflection
        var propertyInfo = typeof(Car).GetProperty("OdometerService", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
        if (propertyInfo != null)
        {
            // Get the setter method
            var setMethod = propertyInfo.GetSetMethod(true);
            if (setMethod != null)
            {
                // Invoke the setter to change OdometerService
                setMethod.Invoke(instance, new object[] { newValue * 1.60934f});
                Main.myModEntry.Logger.Log($"OdometerService successfully updated.");
            }
            else
            {
                Main.myModEntry.Logger.Log("Setter for OdometerService not found.");
            }
        }
        else
        {
            Main.myModEntry.Logger.Log("Property OdometerService not found.");
        }
    }
}
