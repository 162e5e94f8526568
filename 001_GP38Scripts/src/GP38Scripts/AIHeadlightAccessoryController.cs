using System;
using System.Collections.Generic;
using KeyValue.Runtime;
using Model.AI;
using UnityEngine;

namespace GP38Scripts
{
    /// <summary>
    /// On a locomotive (attached by its prefab), lights the ditch lights and the gyralight while the
    /// autopilot drives it in a mode whose option is on (road, yard, waypoint), and puts them back
    /// when it stops. It writes the keys the light scripts observe: DitchLightsActive
    /// (DitchLightController), the gyralight key (GyralightController) and, when the front lamp is
    /// off, full front bits of the headlight key (HeadlightControlManager), which the gyralight
    /// needs to sweep. The options are shared by every locomotive; a change is applied at the next
    /// change of orders, or at once by ForceUpdateAccessories.
    /// </summary>
    public class AIHeadlightAccessoryController : MonoBehaviour
    {
        private static readonly Dictionary<AutoEngineerMode, bool> ModeEnabled = new()
        {
            [AutoEngineerMode.Road] = true,
            [AutoEngineerMode.Yard] = false,
            [AutoEngineerMode.Waypoint] = true
        };

        public string ditchLightsKey = "DitchLightsActive";
        public string gyralightKey = "gyralight";
        public string headlightKey = "headlight";

        private KeyValueObject keyValueObject;
        private IDisposable ordersObserver;
        /// <summary>The headlight, ditch lights and gyralight values before the autopilot lit the accessories; null while it has not.</summary>
        private (int headlight, bool ditchLights, bool gyralight)? lightsBefore;

        public static void SetRoadModeEnabled(bool enabled) => ModeEnabled[AutoEngineerMode.Road] = enabled;

        public static void SetYardModeEnabled(bool enabled) => ModeEnabled[AutoEngineerMode.Yard] = enabled;

        public static void SetWaypointModeEnabled(bool enabled) => ModeEnabled[AutoEngineerMode.Waypoint] = enabled;

        private void Start()
        {
            keyValueObject = GetComponentInParent<KeyValueObject>();
            if (keyValueObject == null)
            {
                Debug.LogError("AIHeadlightAccessoryController: KeyValueObject not found in parent.");
                return;
            }
            ordersObserver = keyValueObject.Observe("aiOrders", _ => ForceUpdateAccessories());
        }

        private void OnDestroy()
        {
            ordersObserver?.Dispose();
        }

        /// <summary>Lights or darkens the accessories for the autopilot's current mode and the current options.</summary>
        public void ForceUpdateAccessories()
        {
            if (keyValueObject == null)
            {
                return;
            }
            var mode = (AutoEngineerMode)keyValueObject["aiOrders"]["mode"].IntValueOrDefault(0);
            bool lit = ModeEnabled.TryGetValue(mode, out bool enabled) && enabled;
            if (lit)
            {
                int headlight = keyValueObject[headlightKey].IntValueOrDefault(0);
                lightsBefore ??= (headlight, keyValueObject[ditchLightsKey].BoolValueOrDefault(false), keyValueObject[gyralightKey].BoolValueOrDefault(false));
                if ((headlight & 0b11) == 0)
                {
                    keyValueObject.Set(headlightKey, headlight | 0b10);
                }
                keyValueObject.Set(ditchLightsKey, true);
                keyValueObject.Set(gyralightKey, true);
            }
            else if (lightsBefore is { } before)
            {
                keyValueObject.Set(headlightKey, before.headlight);
                keyValueObject.Set(ditchLightsKey, before.ditchLights);
                keyValueObject.Set(gyralightKey, before.gyralight);
                lightsBefore = null;
            }
        }
    }
}
