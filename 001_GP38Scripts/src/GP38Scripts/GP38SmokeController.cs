/*
 * Plays a one-time burst of exhaust smoke after the engine start key turns true, by driving a
 * SteamChuffParticleController found in the children. Start finds that controller, looks up its
 * private tractive-effort field by reflection and finds the KeyValueObject in the parents. It then
 * observes the start and stop keys and forces smoke off. A true start key runs SmokeSequence: it
 * waits, turns particles on at low effort, holds, ramps the effort to zero, waits again, then
 * calls StopSmoke. hasPlayedStartupSmoke blocks repeat bursts until the stop key turns true.
 */
using System.Collections;
using System.Reflection;
using KeyValue.Runtime;
using RollingStock.Steam;
using UnityEngine;
using Model;

namespace GP38Scripts 
{
    public class GP38SmokeController : MonoBehaviour
    {
        /// <summary>
        /// Seconds between the start key turning true and the particles switching on.
        /// </summary>
        [Header("Timing Configuration")]
        [Tooltip("Time to wait after engine start before ramping up smoke")]
        public float initialDelay = 5f;

        /// <summary>
        /// Seconds the 0.05 effort is held before the two-second ramp down begins.
        /// </summary>
        [Tooltip("Time to maintain maximum smoke output")]
        public float maxOutputDuration = 10f;

        private SteamChuffParticleController smokeController;
        private GameObject smokeEmitterObject;
        private KeyValueObject keyValueObject;

        private Coroutine smokeSequenceCoroutine;
        /// <summary>
        /// Private field of the particle controller; writing it sets how much smoke the controller
        /// emits. It stays null if the lookup fails, and SetTargetTractiveEffort then does nothing.
        /// </summary>
        private FieldInfo targetTractiveEffortField;
        /// <summary>
        /// Set when SmokeSequence begins and cleared only by a true stop key, so a start key that
        /// toggles without a stop in between gives one burst.
        /// </summary>
        private bool hasPlayedStartupSmoke = false;
        private Car parentCar;
        
        private const string ENGINE_START_KEY = "EngStart";
        private const string ENGINE_STOP_KEY = "EngStop";

        private void Start()
        {
            // parentCar is used only to name the car in warnings.
            parentCar = GetComponentInParent<Car>();

            // Initial setup of components
            smokeController = GetComponentInChildren<SteamChuffParticleController>();
            // Each early return happens before the keys are observed, so the component then stays
            // inert.
            if (smokeController == null)
            {
                Debug.LogWarning("SmokeController-No SteamChuffParticleController found in children on " + parentCar.DisplayName);
                return;
            }

            smokeEmitterObject = smokeController.gameObject;

            // Use reflection to get the field that controls tractive effort
            targetTractiveEffortField = typeof(SteamChuffParticleController).GetField("_targetTractiveEffort", 
                BindingFlags.NonPublic | BindingFlags.Instance);
            if (targetTractiveEffortField == null)
            {
                Debug.LogWarning("SmokeController-Could not find _targetTractiveEffort field " + parentCar.DisplayName);
                return;
            }

            // Get KeyValueObject from parent since it's on the engine GameObject
            keyValueObject = GetComponentInParent<KeyValueObject>();
            if (keyValueObject == null)
            {
                Debug.LogWarning("SmokeController-No KeyValueObject found for " + parentCar.DisplayName);
                return;
            }

            // Observe the engine state changes
            keyValueObject.Observe(ENGINE_START_KEY, OnEngineStartChanged, true);
            keyValueObject.Observe(ENGINE_STOP_KEY, OnEngineStopChanged, true);

            // Make sure we start with smoke off
            StopSmoke();
        }

        private void OnEngineStartChanged(KeyValue.Runtime.Value value)
        {
            // False values of the start key are ignored; only the stop key ends smoke early.
            if (value.BoolValue && !hasPlayedStartupSmoke)
            {
                StartSmokeSequence();
            }
        }

        private void OnEngineStopChanged(KeyValue.Runtime.Value value)
        {
            if (value.BoolValue)
            {
                StopSmoke();
                // Cleared after stopping so the next true start key can play the burst again.
                hasPlayedStartupSmoke = false;
            }
        }

        private void SetTargetTractiveEffort(float value)
        {
            if (smokeController != null && targetTractiveEffortField != null)
            {
                targetTractiveEffortField.SetValue(smokeController, value);
            }
        }

        private void StartSmokeSequence()
        {
            if (hasPlayedStartupSmoke) return;

            // Cancels any earlier run so two sequences never write the effort at once.
            if (smokeSequenceCoroutine != null)
            {
                StopCoroutine(smokeSequenceCoroutine);
            }
            
            // Enable the emitter GameObject if it was disabled
            if (smokeEmitterObject != null)
            {
                // StopSmoke deactivates the emitter, so it must be active again before the
                // particles are switched on.
                smokeEmitterObject.SetActive(true);
            }
            
            smokeSequenceCoroutine = StartCoroutine(SmokeSequence());
        }

        private void StopSmoke()
        {
            if (smokeController != null)
            {
                smokeController.continuous = false;
                smokeController.isStopped = true;
                SetTargetTractiveEffort(0f);
                
                // Disable the emitter GameObject to prevent lingering particles
                if (smokeEmitterObject != null)
                {
                    smokeEmitterObject.SetActive(false);
                }
            }
            
            if (smokeSequenceCoroutine != null)
            {
                StopCoroutine(smokeSequenceCoroutine);
                smokeSequenceCoroutine = null;
            }
        }

        /// <summary>
        /// With the default fields the run takes 5 + 10 + 2 + 5 = 22 seconds from the start key to
        /// StopSmoke.
        /// </summary>
        private IEnumerator SmokeSequence()
        {
            // Set before the first wait, so a second start key during the initial delay is already
            // ignored.
            hasPlayedStartupSmoke = true;

            // Wait before starting smoke
            yield return new WaitForSeconds(initialDelay);

            // Turn on smoke at low output
            smokeController.continuous = true;
            smokeController.isStopped = false;
            // Must match startingEffort below, or the ramp would jump on its first frame.
            SetTargetTractiveEffort(0.05f);

            // Wait for the max output duration
            yield return new WaitForSeconds(maxOutputDuration);

            // Linear interpolation from current particle rate to 0 over 2 seconds
            float elapsedTime = 0f;
            float rampDownDuration = 2f;
            float startingEffort = 0.05f;

            while (elapsedTime < rampDownDuration)
            {
                elapsedTime += Time.deltaTime;
                // t can pass 1 on the last frame, but Mathf.Lerp clamps t to 0..1, so the effort
                // ends at exactly 0. One second in, t = 0.5 and the effort is 0.025.
                float t = elapsedTime / rampDownDuration;

                // Use linear interpolation to ramp down the tractive effort
                SetTargetTractiveEffort(Mathf.Lerp(startingEffort, 0f, t));

                yield return null;
            }
            
            // Wait 5 additional seconds before fully stopping
            yield return new WaitForSeconds(5f);
            
            // Final cleanup
            StopSmoke();
            smokeSequenceCoroutine = null;
        }

        /// <summary>
        /// Stops the particles and the sequence whenever this component or its object is disabled.
        /// </summary>
        private void OnDisable()
        {
            // Clean up when the GameObject is disabled
            StopSmoke();
        }
    }
}
