/*
 * Spins a fan transform and plays a looping sound whose pitch follows the fan speed, which is
 * taken from the parent PrimeMover's rpms and eased toward its target by one coroutine. The
 * coroutine is stopped and restarted whenever the target or the on/off status changes. Each frame,
 * Update recomputes the target, restarts the ramp when needed, rotates the fan, drives the audio
 * from the current speed, and then writes the speed and status to the KeyValueObject under keys
 * built from this object's name. Start must find the PrimeMover first. It loads any stored speed
 * and status before observing the same keys, so the ramp resumes from a saved speed.
 */
using UnityEngine;
using Model.Physics;
using KeyValue.Runtime;
using System.Collections;
using System;

namespace GP38Scripts
{
    public class CoolingFanController2 : MonoBehaviour
    {
        public Transform fanTransform;

        public AudioSource audioSource;

        /// <summary>
        /// Seconds for one ramp. Every restart begins a fresh interval of this length from the
        /// current speed, so a target that moves every frame is followed with lag. At 60 fps the
        /// first step covers about 0.0167 / 5 = 0.0033 of the remaining gap.
        /// </summary>
        public float spinUpTime = 5f;
        public float spinDownTime = 5f;

        public float minPlaybackSpeed = 0.15f;
        public float maxPlaybackSpeed = 1.0f;

        /// <summary>
        /// Fan speed in revolutions per minute. Only the two ramps, LoadState and OnRPMChange write
        /// it, and the rotation, the pitch and the saved state all read it.
        /// </summary>
        private float _currentSpeedFan2RPM = 0f;
        public float CurrentSpeedFan2RPM => _currentSpeedFan2RPM;

        /// <summary>
        /// Engine rpms divided by RPM_DIVISOR; for example, 900 engine rpm gives a target of about
        /// 236.8 fan RPM.
        /// </summary>
        private float targetRPM = 0f;
        /// <summary>
        /// Pitch is speed / 250, so 125 RPM plays at pitch 0.5 and speeds above 250 raise the pitch
        /// past 1.
        /// </summary>
        private const float MAX_RPM = 250f;
        private const float RPM_DIVISOR = 3.8f;
        /// <summary>
        /// The one running ramp, kept so UpdateFanState can stop it before starting another. Each
        /// ramp clears it when it finishes.
        /// </summary>
        private Coroutine currentCoroutine = null;
        private PrimeMover primeMover;
        private EngineTemperatureSimulation engineTemperatureSimulation;
        private bool isCoolingFan2On = false;

        private KeyValueObject keyValueObject;
        /// <summary>
        /// Both keys come from gameObject.name, so two fans with the same object name under one
        /// KeyValueObject read and write the same entries.
        /// </summary>
        private string rpmKeyBase;
        private string fanStatusKeyBase;
        private IDisposable _stateObserverRPM;
        private IDisposable _stateObserverFanStatus;

        /// <summary>
        /// Update copies this flag into isCoolingFan2On each frame: the fan runs at the engine's
        /// RPM, with no temperature or engine-run switch.
        /// </summary>
        private bool _CoolingFan2 = true;

        private void Start()
        {
            primeMover = GetComponentInParent<PrimeMover>();
            // Without a PrimeMover, Start stops here, before the store lookup, the observers and
            // the first ramp.
            if (primeMover == null)
            {
                Debug.LogError("PrimeMover not found in parent hierarchy.");
                return;
            }

            // Look for the KeyValueObject in the parents, then the children, then this object
            keyValueObject = GetComponentInParent<KeyValueObject>();
            if (keyValueObject == null)
            {
                keyValueObject = GetComponentInChildren<KeyValueObject>();
            }
            if (keyValueObject == null)
            {
                keyValueObject = GetComponent<KeyValueObject>();
            }

            rpmKeyBase = "CoolingFanRPM_" + gameObject.name;
            fanStatusKeyBase = "CoolingFanStatus_" + gameObject.name;

            if (keyValueObject != null)
            {
                // Loading before observing puts the stored speed in place before OnRPMChange can
                // compare against it.
                LoadState();
                _stateObserverRPM = keyValueObject.Observe(rpmKeyBase, OnRPMChange, true);
                _stateObserverFanStatus = keyValueObject.Observe(fanStatusKeyBase, OnFanStatusChange, true);
            }
            else
            {
                Debug.LogError("KeyValueObject not found.");
            }

            engineTemperatureSimulation = GetComponentInParent<EngineTemperatureSimulation>();
            if (engineTemperatureSimulation == null)
            {
                Debug.LogError("EngineTemperatureSimulation component not found.");
                // Returning here skips the audio loop setting and the first InitializeAudio and
                // UpdateFanState. Update still starts a ramp once the target or the flag differs.
                return;
            }

            if (audioSource != null)
            {
                // Looping keeps the clip sounding while Update leaves it playing; Update stops it
                // once the speed is 0.1 RPM or less.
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

            InitializeAudio();
            UpdateFanState();
        }

        private void Update()
        {
            float newTargetRPM = primeMover.rpms / RPM_DIVISOR;
            // The 0.1 threshold keeps small rpm jitter from restarting the ramp; for example, rpms
            // going from 760 to 760.3 moves the target by under 0.08 and is ignored.
            if (Mathf.Abs(targetRPM - newTargetRPM) > 0.1f)
            {
                targetRPM = newTargetRPM;
                UpdateFanState();
            }

            // Whenever this flag differs from isCoolingFan2On, isCoolingFan2On is reset to it.
            // That overrides a loaded or observed "off" status one frame later.
            if (_CoolingFan2 != isCoolingFan2On)
            {
                isCoolingFan2On = _CoolingFan2;
                UpdateFanState();
            }

            if (fanTransform != null)
            {
                // 240 RPM is 4 turns a second, or 1440 degrees per second, scaled by the frame
                // time and applied about the local forward axis.
                float degreesPerSecond = (_currentSpeedFan2RPM / 60f) * 360f;
                fanTransform.Rotate(degreesPerSecond * Time.deltaTime * Vector3.forward);
            }

            if (audioSource != null)
            {
                if (_currentSpeedFan2RPM > 0.1f)
                {
                    if (!audioSource.isPlaying)
                    {
                        audioSource.Play();
                    }
                    audioSource.pitch = _currentSpeedFan2RPM / MAX_RPM;
                }
                else
                {
                    if (audioSource.isPlaying)
                    {
                        audioSource.Stop();
                    }
                }
            }

            // State is written every frame; OnRPMChange passes over its own speed coming back, so
            // the ramp runs on.
            SaveState();
        }

        private void UpdateFanState()
        {
            if (currentCoroutine != null)
            {
                // Stopping first means only one ramp ever writes the speed.
                StopCoroutine(currentCoroutine);
            }

            if (isCoolingFan2On)
            {
                // Starting from the current speed lets an interrupted ramp carry on from wherever
                // it reached instead of jumping.
                currentCoroutine = StartCoroutine(SpinUp(_currentSpeedFan2RPM, targetRPM, spinUpTime));
            }
            else
            {
                currentCoroutine = StartCoroutine(SpinDown(_currentSpeedFan2RPM, 0f, spinDownTime));
            }
        }

        /// <summary>
        /// The Lerp lowers the speed as well when targetSpeed is below initialSpeed. The last frame
        /// may push t past 1, which Mathf.Lerp clamps, and the final assignment sets the exact
        /// target. With a duration of 0 or less, the loop is skipped and the speed jumps straight
        /// to the target.
        /// </summary>
        private IEnumerator SpinUp(float initialSpeed, float targetSpeed, float duration)
        {
            float elapsedTime = 0f;

            if (audioSource != null && !audioSource.isPlaying)
            {
                audioSource.Play();
            }

            while (elapsedTime < duration)
            {
                elapsedTime += Time.deltaTime;
                _currentSpeedFan2RPM = Mathf.Lerp(initialSpeed, targetSpeed, elapsedTime / duration);
                yield return null;
            }
            _currentSpeedFan2RPM = targetSpeed;
            currentCoroutine = null;
        }

        /// <summary>
        /// The same interpolation as SpinUp. UpdateFanState always passes 0 as the target, and it
        /// does not start the audio.
        /// </summary>
        private IEnumerator SpinDown(float initialSpeed, float targetSpeed, float duration)
        {
            float elapsedTime = 0f;

            while (elapsedTime < duration)
            {
                elapsedTime += Time.deltaTime;
                _currentSpeedFan2RPM = Mathf.Lerp(initialSpeed, targetSpeed, elapsedTime / duration);
                yield return null;
            }
            _currentSpeedFan2RPM = targetSpeed;  // Ensure the fan stops at the target speed
            currentCoroutine = null;
        }

        private void SaveState()
        {
            if (keyValueObject != null)
            {
                keyValueObject[rpmKeyBase] = Value.Float(_currentSpeedFan2RPM);
                keyValueObject[fanStatusKeyBase] = Value.Bool(isCoolingFan2On);
            }
        }

        private void LoadState()
        {
            if (keyValueObject != null)
            {
                // A missing key resets the speed to 0 and the status to off, so a fan with no
                // stored state starts stopped.
                if (keyValueObject.Dictionary.TryGetValue(rpmKeyBase, out Value rpmValue))
                {
                    _currentSpeedFan2RPM = rpmValue.FloatValueOrDefault(0f);
                    Debug.Log($"Loaded RPM for {gameObject.name}: {_currentSpeedFan2RPM}");
                }
                else
                {
                    _currentSpeedFan2RPM = 0f;
                }

                if (keyValueObject.Dictionary.TryGetValue(fanStatusKeyBase, out Value fanStatusValue))
                {
                    isCoolingFan2On = fanStatusValue.BoolValueOrDefault(false);
                    Debug.Log($"Loaded fan status for {gameObject.name}: {isCoolingFan2On}");
                }
                else
                {
                    isCoolingFan2On = false;
                }
            }
        }

        private void InitializeAudio()
        {
            if (audioSource != null)
            {
                // Pitch is set from the current speed in both branches, but only an on status
                // starts playback.
                if (isCoolingFan2On)
                {
                    audioSource.pitch = _currentSpeedFan2RPM / MAX_RPM;
                    audioSource.Play();
                }
                else
                {
                    audioSource.pitch = _currentSpeedFan2RPM / MAX_RPM;
                }
            }
        }

        /// <summary>
        /// Called from the KeyValue store, including for values this component's own SaveState
        /// writes; only another speed restarts the ramp from the stored speed.
        /// </summary>
        private void OnRPMChange(Value value)
        {
            if (value.FloatValueOrDefault(0f) == _currentSpeedFan2RPM) return;
            _currentSpeedFan2RPM = value.FloatValueOrDefault(0f);
            UpdateFanState();
        }

        private void OnFanStatusChange(Value value)
        {
            isCoolingFan2On = value.BoolValueOrDefault(false);
            InitializeAudio();
            // Restarting the ramp means an off status begins a spin-down from the current speed
            // toward 0 over spinDownTime.
            UpdateFanState();
        }

        private void OnDestroy()
        {
            // The null checks cover a Start that returned before subscribing.
            _stateObserverRPM?.Dispose();
            _stateObserverFanStatus?.Dispose();
        }
    }
}
