using UnityEngine;
using RollingStock;
using Model.Physics;
using Model;
using RollingStock.ContinuousControls;
using System;

namespace GP38Scripts
{
    /// <summary>
    /// Disables the throttle lever on a unit while its air system reports MU mode and restores it
    /// when MU mode ends.
    /// </summary>
    public class MUControlDisabler : MonoBehaviour
    {
        private bool wasLastMUEnabled = false;
        private LocomotiveCabControlsHookup cabControls;
        private LocomotiveAirSystem locomotiveAirSystem;
        private RadialAnimatedControl throttleControl;
        private Func<bool> throttleAuthorization;
        private Collider throttleCollider;
        private Car car;

        private void Start()
        {
            car = GetComponentInParent<Car>();
            cabControls = GetComponentInParent<LocomotiveCabControlsHookup>();
            if (cabControls == null)
            {
                // car is read here and in later logs; it may be null if no Car is in the parent
                // chain, and then the message names none.
                Debug.LogError("MU Control Disabler-LocomotiveCabControlsHookup not found in parent hierarchy."+car?.DisplayName);
                return;
            }

            if (cabControls.throttle != null)
            {
                throttleControl = cabControls.throttle as RadialAnimatedControl;
                if (throttleControl != null)
                {
                    throttleCollider = throttleControl.GetComponent<Collider>();
                    if (throttleCollider == null)
                    {
                        Debug.LogError("MU Control Disabler-No collider found on throttle control."+car.DisplayName);
                    }
                }
                else
                {
                    Debug.LogError("MU Control Disabler-Throttle control is not a RadialAnimatedControl."+car.DisplayName);
                }
            }

            // Find the BaseLocomotive component
            var baseLocomotive = GetComponentInParent<BaseLocomotive>();
            if (baseLocomotive != null)
            {
                locomotiveAirSystem = baseLocomotive.air as LocomotiveAirSystem;
            }

            if (locomotiveAirSystem == null)
            {
                Debug.LogError("LocomotiveAirSystem not found.");
                // Without the air system Update skips all checks, so the throttle keeps whatever
                // state it had.
                return;
            }

            // Stores the starting mode so Update only reacts to later changes.
            wasLastMUEnabled = locomotiveAirSystem.IsMuEnabled;

            // Set initial state of throttle control and collider
            UpdateThrottleControl();
        }

        private void Update()
        {
            // Simple boolean comparison for changes
            if (locomotiveAirSystem != null && throttleControl != null)
            {
                // Only reapplies on an MU change, so other code can change the throttle state
                // between transitions without being overridden each frame.
                if (wasLastMUEnabled != locomotiveAirSystem.IsMuEnabled)
                {
                    wasLastMUEnabled = locomotiveAirSystem.IsMuEnabled;
                    UpdateThrottleControl();
                }
            }
        }

        private void UpdateThrottleControl()
        {
            // A throttle without a collider is never toggled.
            if (throttleControl != null && throttleCollider != null)
            {
                if (locomotiveAirSystem.IsMuEnabled)
                {
                    throttleControl.enabled = false;
                    // Blocks authorization too, so the control rejects input even by paths that
                    // skip the collider; the check it had is kept for when MU mode ends.
                    throttleAuthorization = throttleControl.CheckAuthorized;
                    throttleControl.CheckAuthorized = () => false;
                    throttleCollider.enabled = false;
                    Debug.Log("MU Control Disabler-Throttle control and collider disabled due to MU mode "+car.DisplayName);
                }
                else
                {
                    throttleControl.enabled = true;
                    // The check the control had before MU mode comes back.
                    throttleControl.CheckAuthorized = throttleAuthorization ?? throttleControl.CheckAuthorized;
                    throttleCollider.enabled = true;
                }
            }
        }
    }
}
