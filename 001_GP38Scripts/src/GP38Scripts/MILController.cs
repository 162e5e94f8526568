/*
 * Sets the "MILNP" key on the parent KeyValueObject from the "EngRun" and "isoswitchkv" keys.
 * While the engine runs, MILNP is false and the isolation switch is not observed. When the engine
 * is not running, the switch is observed and MILNP is kept as its inverse.
 */
using System;
using UnityEngine;
using KeyValue.Runtime;

namespace GP38Scripts
{
    public class MILController : MonoBehaviour
    {
        private KeyValueObject keyValueObject;
        private const string ENG_RUN_KEY = "EngRun";
        private const string ISO_SWITCH_KEY = "isoswitchkv";
        private const string MIL_NP_KEY = "MILNP";
        private IDisposable engRunObserver;
        private IDisposable isoSwitchObserver;

        void Start()
        {
            keyValueObject = GetComponentInParent<KeyValueObject>();
            if (keyValueObject == null)
            {
                Debug.LogError("KeyValueObject not found in parent.");
                return;
            }
            engRunObserver = keyValueObject.Observe(ENG_RUN_KEY, OnEngRunChanged, true);
        }

        private void OnEngRunChanged(Value engRunValue)
        {
            bool isEngineRunning = engRunValue.BoolValueOrDefault(false);
            if (isEngineRunning)
            {
                StopMonitoringIsoSwitch();
                SetMILNP(false);
            }
            else
            {
                StartMonitoringIsoSwitch();
            }
        }

        private void StartMonitoringIsoSwitch()
        {
            // A repeated false EngRun value must not add a second subscription.
            if (isoSwitchObserver != null) return;
            isoSwitchObserver = keyValueObject.Observe(ISO_SWITCH_KEY, OnIsoSwitchChanged, true);
            // Only the off case is written here; the observer callback keeps MILNP in step after
            // that.
            bool initialValue = keyValueObject[ISO_SWITCH_KEY].BoolValueOrDefault(false);
            if (!initialValue)
            {
                SetMILNP(true);
            }
        }

        private void StopMonitoringIsoSwitch()
        {
            if (isoSwitchObserver != null)
            {
                isoSwitchObserver.Dispose();
                isoSwitchObserver = null;
            }
        }

        private void OnIsoSwitchChanged(Value isoSwitchValue)
        {
            bool isIsoSwitchOn = isoSwitchValue.BoolValueOrDefault(false);
            // While observed, MILNP is always the inverse of the switch: off gives true, on gives
            // false.
            if (!isIsoSwitchOn)
            {
                SetMILNP(true);
            }
            else
            {
                SetMILNP(false);
            }
        }

        private void SetMILNP(bool state)
        {
            keyValueObject[MIL_NP_KEY] = Value.Bool(state);
            Debug.Log($"MILNP set to {state}");
        }

        void OnDestroy()
        {
            engRunObserver?.Dispose();
            // Either observer can be null here, and the null-conditional call skips it.
            isoSwitchObserver?.Dispose();
        }
    }
}
