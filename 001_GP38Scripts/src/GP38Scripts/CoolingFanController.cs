/*
 * Simulates an engine cooling fan. It spins a fan transform, plays a sound whose pitch follows fan
 * speed, and registers with an engine temperature simulation. The target speed is prime mover rpm
 * divided by 3.8. The fan switches on and off from engine temperature with hysteresis, and it runs
 * only while the "EngRun" key is true. Speed changes run as a single coroutine at a time, ramping
 * currentSpeedRPM toward the target or down to zero. Every frame, fan speed and on state are
 * written to a KeyValueObject under keys built from the GameObject name. Observers apply values
 * changed elsewhere.
 */
using System;
using UnityEngine;
using Model;
using Model.Physics;
using KeyValue.Runtime;

namespace GP38Scripts
{
    public class CoolingFanController : MonoBehaviour
    {
        /// <summary>
        /// Fan speed at which the audio pitch reaches 1.
        /// </summary>
        private const float MAX_RPM = 250f;
        /// <summary>
        /// Prime mover rpm is divided by this to get the fan target: 950 rpm gives 250, which is
        /// full pitch.
        /// </summary>
        private const float RPM_DIVISOR = 3.8f;

        public float spinUpTime = 5f;
        public float spinDownTime = 5f;
        public float minPlaybackSpeed = 0.15f;
        public float maxPlaybackSpeed = 1.0f;
        public Transform fanTransform;
        public AudioSource audioSource;
        
        [Header("Temperature Thresholds")]
        public float fanUpperLimit = 170f;
        public float fanLowerLimit = 160f;

        [Header("Cooling Properties")]
        public float coolingContribution = 0.06666667f;

        public bool IsFanOn { get; private set; } = false;
        public float CurrentRPM => currentSpeedRPM;
        private float currentSpeedRPM = 0f;
        private float targetRPM = 0f;
        private Coroutine currentCoroutine = null;
        private bool isEngineRunning = false;

        private PrimeMover primeMover;
        private EngineTemperatureSimulation engineTemperatureSimulation;
        private KeyValueObject keyValueObject;
        private string rpmKeyBase;
        private string fanStatusKeyBase;
        private IDisposable _stateObserverRPM;
        private IDisposable _stateObserverFanStatus;
        private IDisposable _stateObserverEngRun;

        void Start()
        {
            primeMover = GetComponentInParent<PrimeMover>();
            if (primeMover == null)
            {
                Debug.LogError("PrimeMover not found in parent hierarchy.");
                return;
            }

            keyValueObject = GetComponentInParent<KeyValueObject>();
            // Falls back to children when no KeyValueObject is found on this object or its
            // parents.
            if (keyValueObject == null)
                keyValueObject = GetComponentInChildren<KeyValueObject>();
            if (keyValueObject == null)
                keyValueObject = GetComponent<KeyValueObject>();

            rpmKeyBase = "CoolingFanRPM_" + gameObject.name;
            fanStatusKeyBase = "CoolingFanStatus_" + gameObject.name;

            // Found before the observers, whose first call reads its temperature.
            engineTemperatureSimulation = GetComponentInParent<EngineTemperatureSimulation>();
            if (keyValueObject != null)
            {
                // Loaded before observing, so the stored speed, on state and engine-running flag
                // are in place when the observers start.
                LoadState();
                _stateObserverRPM = keyValueObject.Observe(rpmKeyBase, OnRPMChange);
                _stateObserverFanStatus = keyValueObject.Observe(fanStatusKeyBase, OnFanStatusChange);
                _stateObserverEngRun = keyValueObject.Observe("EngRun", OnEngRunChange);
            }
            else
            {
                Debug.LogError("KeyValueObject not found.");
            }

            if (engineTemperatureSimulation == null)
            {
                Debug.LogError("EngineTemperatureSimulation component not found.");
                return;
            }

            // Lets the temperature simulation see this fan; OnDestroy reverses this.
            engineTemperatureSimulation.RegisterCoolingFan(this);

            if (audioSource != null)
            {
                audioSource.loop = true;
            }

            if (fanTransform == null)
            {
                Debug.LogError("Fan transform is not assigned.");
            }

            if (audioSource == null)
            {
                Debug.LogError("Audio source is not assigned.");
            }
            
            // Audio and the first ramp start from the loaded state, so a fan saved as on resumes
            // from its stored speed.
            InitializeAudio();
            UpdateFanState();
        }

        void Update()
        {
            float newRPM = primeMover.rpms / RPM_DIVISOR;
            // The 0.1 tolerance stops small rpm jitter from restarting the ramp coroutine every
            // frame.
            if (Mathf.Abs(targetRPM - newRPM) > 0.1f)
            {
                targetRPM = newRPM;
                // Each restart ramps from the present speed to the new target over the full
                // spinUpTime.
                UpdateFanState();
            }

            UpdateFanStatus(engineTemperatureSimulation.engineTemperature);

            if (fanTransform != null)
            {
                // Converts revolutions per minute to degrees per second: 250 rpm gives 1500
                // degrees per second.
                float angularSpeed = currentSpeedRPM / 60f * 360f;
                fanTransform.Rotate(angularSpeed * Time.deltaTime * Vector3.forward);
            }

            if (audioSource != null)
            {
                // Pitch is speed divided by MAX_RPM, so 125 gives 0.5; at or below 0.1 the sound
                // stops.
                if (currentSpeedRPM > 0.1f)
                {
                    if (!audioSource.isPlaying)
                    {
                        audioSource.Play();
                    }
                    audioSource.pitch =  currentSpeedRPM / MAX_RPM;
                }
                else if (audioSource.isPlaying)
                {
                    audioSource.Stop();
                }
            }

            // The values are written every frame; OnRPMChange passes over its own speed coming
            // back, so the spin coroutine runs on.
            SaveState();
        }

        public void UpdateFanStatus(float temperature)
        {
            // Starting from the present state is what lets the band between the limits hold. At
            // 165 a fan that is on stays on, and a fan that is off stays off.
            bool newFanStatus = IsFanOn;

            if (isEngineRunning)
            {
                if (temperature >= fanUpperLimit)
                {
                    newFanStatus = true;
                }
                else if (temperature <= fanLowerLimit)
                {
                    newFanStatus = false;
                }
            }
            else
            {
                newFanStatus = false; // Force fan off if engine is not running
            }

            // The ramp restarts only on an actual change, so calling this every frame leaves a
            // running ramp alone.
            if (newFanStatus != IsFanOn)
            {
                IsFanOn = newFanStatus;
                UpdateFanState();
            }
        }

        private void UpdateFanState()
        {
            // Stopping the old ramp keeps two coroutines from writing currentSpeedRPM at once.
            if (currentCoroutine != null)
            {
                StopCoroutine(currentCoroutine);
            }

            if (IsFanOn)
            {
                // Ramps to targetRPM as it stands now; later target changes restart the ramp from
                // Update.
                currentCoroutine = StartCoroutine(SpinUp(currentSpeedRPM, targetRPM, spinUpTime));
            }
            else
            {
                // Turning off ramps to zero over spinDownTime, from whatever the speed is now.
                currentCoroutine = StartCoroutine(SpinDown(currentSpeedRPM, 0f, spinDownTime));
            }
        }

        private System.Collections.IEnumerator SpinUp(float initialSpeed, float targetSpeed, float duration)
        {
            float elapsedTime = 0f;

            if (audioSource != null && !audioSource.isPlaying)
            {
                 audioSource.Play();
            }

            // The Lerp factor is the elapsed share of the duration: halfway through a 5 second
            // spin-up from 0 to 200, the speed is 100.
            while (elapsedTime < duration)
            {
                elapsedTime += Time.deltaTime;
                currentSpeedRPM = Mathf.Lerp(initialSpeed, targetSpeed, elapsedTime / duration);
                yield return null;
            }

            // The final value is set outright, and clearing currentCoroutine marks that no ramp is
            // running.
            currentSpeedRPM = targetSpeed;
            currentCoroutine = null;
        }

        private System.Collections.IEnumerator SpinDown(float initialSpeed, float targetSpeed, float duration)
        {
            float elapsedTime = 0f;

            while (elapsedTime < duration)
            {
                elapsedTime += Time.deltaTime;
                currentSpeedRPM = Mathf.Lerp(initialSpeed, targetSpeed, elapsedTime / duration);
                yield return null;
            }

            currentSpeedRPM = targetSpeed;
            currentCoroutine = null;
        }
        
        private void SaveState()
        {
            if (keyValueObject != null)
            {
                keyValueObject[rpmKeyBase] = Value.Float(currentSpeedRPM);
                keyValueObject[fanStatusKeyBase] = Value.Bool(IsFanOn);
            }
        }

        private void LoadState()
        {
            if (keyValueObject != null)
            {
                // A missing key resets its value to off, so a fan with nothing stored starts
                // stopped and treats the engine as not running.
                if (keyValueObject.Dictionary.TryGetValue(rpmKeyBase, out Value loadedRPM))
                {
                    currentSpeedRPM = loadedRPM.FloatValueOrDefault(0f);
                    Debug.Log($"Loaded RPM for {gameObject.name}: {currentSpeedRPM}");
                }
                else
                {
                    currentSpeedRPM = 0f;
                }

                if (keyValueObject.Dictionary.TryGetValue(fanStatusKeyBase, out Value loadedFanStatus))
                {
                    IsFanOn = loadedFanStatus.BoolValueOrDefault(false);
                    Debug.Log($"Loaded fan status for {gameObject.name}: {IsFanOn}");
                }
                else
                {
                    IsFanOn = false;
                }
                
                if (keyValueObject.Dictionary.TryGetValue("EngRun", out Value loadedEngRun))
                {
                    isEngineRunning = loadedEngRun.BoolValueOrDefault(false);
                }
                else
                {
                    isEngineRunning = false;
                }
            }
        }

        private void InitializeAudio()
        {
            if (audioSource != null)
            {
                if (IsFanOn)
                {
                    // Pitch is set in both branches so that a later Play from Update starts at the
                    // stored speed's pitch; only a fan that is on starts playing here.
                    audioSource.pitch = currentSpeedRPM / MAX_RPM;
                    audioSource.Play();
                }
                else
                {
                    audioSource.pitch = currentSpeedRPM / MAX_RPM;
                }
            }
        }

        private void OnRPMChange(Value value)
        {
            // Its own SaveState comes back here each frame: only another speed restarts the ramp.
            if (value.FloatValueOrDefault(0f) == currentSpeedRPM) return;
            currentSpeedRPM = value.FloatValueOrDefault(0f);
            UpdateFanState();
        }

        private void OnFanStatusChange(Value value)
        {
            // A remote on or off value replaces the local state and restarts the ramp, with no
            // check for an unchanged status.
            IsFanOn = value.BoolValueOrDefault(false);
            InitializeAudio(); // Ensure audio is initialized with the latest fan status
            UpdateFanState();
        }

        private void OnEngRunChange(Value value)
        {
            isEngineRunning = value.BoolValueOrDefault(false);
            // Re-evaluates at the present temperature: stopping the engine turns the fan off at
            // once, and starting it can turn the fan on if the engine is already hot.
            UpdateFanStatus(engineTemperatureSimulation.engineTemperature);
        }

        void OnDestroy()
        {
            if (engineTemperatureSimulation != null)
            {
                // Reverses the registration made in Start.
                engineTemperatureSimulation.UnregisterCoolingFan(this);
            }

            if (_stateObserverRPM != null)
            {
                _stateObserverRPM.Dispose();
            }
            if (_stateObserverFanStatus != null)
            {
                _stateObserverFanStatus.Dispose();
            }
            if (_stateObserverEngRun != null)
            {
                _stateObserverEngRun.Dispose();
            }
        }
    }
}
