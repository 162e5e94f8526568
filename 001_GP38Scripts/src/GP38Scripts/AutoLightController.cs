/*
 * Schedules a locomotive's lights and lens flares to switch with the game clock and ties a turbine
 * sound to brake pipe pressure. Start disables the flares and registers OnScheduledLightToggle
 * with ClockDriver. If a turbine AudioSource is set, Start also runs a 0.1-second polling loop
 * that turns pressure into a base pitch and fades the sound in or out across the minimum
 * threshold. Each scheduled switch stops any running light coroutine and starts either a repeating
 * fade-in, hold, fade-out, hold flash cycle or a single fade. The light fades and the polling loop
 * share isFlashOn, isAudioPlaying and basePlaybackSpeed, so the pitch drops by flashSpeedReduction
 * while the lights fade up or stay lit.
 */
using UnityEngine;
using System.Collections;
using Model;
using Model.Physics;
using System;
using UI;
using Effects;
using UnityEngine.Rendering;

namespace GP38Scripts
{
    public class AutoLightController : MonoBehaviour
    {
        [Header("Light Settings")]
        [Tooltip("Array of lights to control")]
        public Light[] controlledLights;
        
        /// <summary>
        /// Intensities the lights fade to when switched on and off; each fade starts from whatever
        /// intensity the light has at that moment.
        /// </summary>
        public float onIntensity = 1f;
        public float offIntensity = 0f;
        /// <summary>
        /// Seconds per fade; a value of zero or less skips the per-frame loop in FadeLight and sets
        /// the target at once.
        /// </summary>
        public float fadeInTime = 1f;
        public float fadeOutTime = 1f;

        [Header("Lens Flare Settings")]
        [Tooltip("Array of lens flare components to control")]
        public LensFlareComponentSRP[] lensFlares;

        [Header("Flash Settings")]
        public float flashOnTime = 0.5f;
        public float flashOffTime = 0.5f;
        /// <summary>
        /// When false, a scheduled switch-on runs one fade and keeps the lights lit instead of
        /// cycling.
        /// </summary>
        public bool enableFlash = true;

        [Header("Audio Settings")]
        public AudioSource turbineAudio;
        /// <summary>
        /// Brake pipe pressures for the pitch range: at or below minPressureThreshold the sound
        /// fades out, and pitch rises linearly from minPlaybackSpeed there to 1 at
        /// maxPressureThreshold.
        /// </summary>
        public float minPressureThreshold = 40f;
        public float maxPressureThreshold = 90f;
        public float minPlaybackSpeed = 0.25f;
        /// <summary>
        /// Fraction of pitch removed while the flash is on: 0.05 turns a base pitch of 0.8 into 0.8
        /// - 0.04 = 0.76.
        /// </summary>
        public float flashSpeedReduction = 0.05f;
        public float audioFadeTime = 0.5f;
        /// <summary>
        /// Not read anywhere.
        /// </summary>
        public float flashSpeedTransitionTime = 0.2f;

        /// <summary>
        /// Handles kept so a new light state or audio fade can stop the previous one before
        /// starting its own.
        /// </summary>
        private Coroutine fadeCoroutine;
        private Coroutine flashCoroutine;
        private Coroutine audioCoroutine;
        private bool isLightActive = false;
        /// <summary>
        /// Pitch derived from pressure alone, before any flash reduction; recomputed on every poll.
        /// </summary>
        private float basePlaybackSpeed = 1f;
        private float currentPlaybackSpeed = 1f;
        private bool isAudioPlaying = false;
        /// <summary>
        /// FadeLight sets this to the direction of its fade, so the polling loop applies the
        /// reduced pitch from the start of a fade-up until the start of the next fade-down.
        /// </summary>
        private bool isFlashOn = false;

        private IDisposable _scheduleHandle;
        private Car parentCar;

        private void Start()
        {
            if (controlledLights == null || controlledLights.Length == 0)
            {
                Debug.LogWarning("No lights assigned to AutoLightController. Please assign lights in the inspector.");
            }

            parentCar = GetComponentInParent<Car>();

            if (parentCar == null)
            {
                Debug.LogError("Parent Car component not found.");
            }
            else
            {
                // Flares start disabled and are switched on only by a scheduled switch-on.
                UpdateLensFlareState(false);
                SetupSchedule();
                if (turbineAudio == null)
                {
                    Debug.LogError("Turbine AudioSource not assigned.");
                }
                else
                {
                    // Without a turbine source, isAudioPlaying stays false, so every pitch write
                    // in this class is skipped.
                    StartCoroutine(MonitorBrakePressure());
                }
            }
        }

        private void UpdateLensFlareState(bool active)
        {
            if (lensFlares != null)
            {
                foreach (var lensFlare in lensFlares)
                {
                    if (lensFlare != null)
                    {
                        lensFlare.enabled = active;
                    }
                }
            }
        }

        private void SetupSchedule()
        {
            // Schedule lights to turn on at 18:00 and off at 6:00
            _scheduleHandle = ClockDriver.Instance.Schedule(18, 6, OnScheduledLightToggle);
        }

        private void OnScheduledLightToggle(bool on)
        {
            // UpdateLightState reads this flag to choose the next coroutine, and FlashLight checks
            // it at the top of each cycle.
            isLightActive = on;
            UpdateLightState();
        }

        private IEnumerator MonitorBrakePressure()
        {
            while (true)
            {
                if (parentCar != null && parentCar.air != null)
                {
                    // Sampled every 0.1 seconds, so pitch and play state can lag pressure by up to
                    // one interval; cars without an air system are skipped.
                    float brakePipePressure = parentCar.air.BrakeLine.Pressure;
                    UpdateBaseSpeed(brakePipePressure);
                    ApplyCurrentSpeed();
                }
                yield return new WaitForSeconds(0.1f);
            }
        }

        private void UpdateBaseSpeed(float pressure)
        {
            // The comparison is strict: at exactly 40 psi with the defaults, the sound stays off.
            bool shouldPlay = pressure > minPressureThreshold;
            basePlaybackSpeed = CalculatePlaybackSpeed(pressure);

            // A fade starts only when the play state changes, so repeated polls on the same side
            // of the threshold leave a running fade alone.
            if (shouldPlay != isAudioPlaying)
            {
                if (shouldPlay)
                {
                    StartAudioFade(true);
                }
                else
                {
                    StartAudioFade(false);
                }
                isAudioPlaying = shouldPlay;
            }
        }

        private void ApplyCurrentSpeed()
        {
            // While the sound is off or fading out, pitch is left as it is.
            if (!isAudioPlaying || turbineAudio == null) return;
            
            // Calculate instant speed adjustment for flash without modifying base speed
            float currentSpeed = isFlashOn ? 
                basePlaybackSpeed - (basePlaybackSpeed * flashSpeedReduction) :
                basePlaybackSpeed;
            
            // Each poll writes the final pitch for the current isFlashOn state, on top of the
            // per-frame lerp that FadeLight writes during a fade.
            turbineAudio.pitch = currentSpeed;
        }

        private void UpdateLightState()
        {
            // Both are stopped first so only one coroutine writes intensities at a time.
            if (fadeCoroutine != null) StopCoroutine(fadeCoroutine);
            if (flashCoroutine != null) StopCoroutine(flashCoroutine);

            if (isLightActive)
            {
                if (enableFlash)
                {
                    // In flash mode the flares follow each completed fade rather than switching
                    // here.
                    flashCoroutine = StartCoroutine(FlashLight());
                }
                else
                {
                    fadeCoroutine = StartCoroutine(FadeLight(onIntensity, fadeInTime, true));
                    // The flares switch as the fade starts, not when it finishes.
                    UpdateLensFlareState(true);
                }
            }
            else
            {
                // Switching off always uses a single fade, whether or not flashing is enabled.
                fadeCoroutine = StartCoroutine(FadeLight(offIntensity, fadeOutTime, false));
                UpdateLensFlareState(false);
            }
        }

        private IEnumerator FlashLight()
        {
            // The fades run inside this coroutine, so stopping it stops the fade under way too.
            while (isLightActive)
            {
                yield return FadeLight(onIntensity, fadeInTime, true);
                UpdateLensFlareState(true);
                yield return new WaitForSeconds(flashOnTime);
                yield return FadeLight(offIntensity, fadeOutTime, false);
                UpdateLensFlareState(false);
                yield return new WaitForSeconds(flashOffTime);
            }
        }

        private IEnumerator FadeLight(float targetIntensity, float duration, bool lightOn)
        {
            // An unassigned array ends the fade at once, before isFlashOn is updated.
            if (controlledLights == null) yield break;

            // Starting intensities are captured so a fade interrupted midway continues from where
            // the light was, not from onIntensity or offIntensity.
            float[] startIntensities = new float[controlledLights.Length];
            for (int i = 0; i < controlledLights.Length; i++)
            {
                if (controlledLights[i] != null)
                {
                    startIntensities[i] = controlledLights[i].intensity;
                }
            }

            // Start only launches the monitor when turbineAudio is set, but the schedule calls in
            // regardless.
            float startSpeed = turbineAudio != null ? turbineAudio.pitch : basePlaybackSpeed;
            // Set before the loop so the polling loop picks up the new pitch target at its next
            // tick.
            isFlashOn = lightOn;
            // Uses the same reduction as ApplyCurrentSpeed: with a base of 1 and
            // flashSpeedReduction 0.05, fading up targets 0.95 and fading down targets 1.
            float targetSpeed = lightOn ? 
                basePlaybackSpeed - (basePlaybackSpeed * flashSpeedReduction) :
                basePlaybackSpeed;

            float elapsed = 0f;

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                // On the last frame t can pass 1; Mathf.Lerp clamps it, and the loop below writes
                // the exact targets anyway.
                float t = elapsed / duration;

                for (int i = 0; i < controlledLights.Length; i++)
                {
                    if (controlledLights[i] != null)
                    {
                        controlledLights[i].intensity = Mathf.Lerp(startIntensities[i], targetIntensity, t);
                    }
                }

                if (isAudioPlaying && turbineAudio != null)
                {
                    turbineAudio.pitch = Mathf.Lerp(startSpeed, targetSpeed, t);
                }

                yield return null;
            }

            // Ensure final values are set exactly
            for (int i = 0; i < controlledLights.Length; i++)
            {
                if (controlledLights[i] != null)
                {
                    controlledLights[i].intensity = targetIntensity;
                }
            }

            if (isAudioPlaying && turbineAudio != null)
            {
                turbineAudio.pitch = targetSpeed;
            }
        }

        /// <summary>
        /// Same logic as UpdateBaseSpeed; not called anywhere.
        /// </summary>
        private void UpdateAudioState(float pressure)
        {
            // Determine if audio should be playing
            bool shouldPlay = pressure > minPressureThreshold;

            // Update playback speed based on pressure
            float targetPlaybackSpeed = CalculatePlaybackSpeed(pressure);
            basePlaybackSpeed = targetPlaybackSpeed;

            // Handle audio state changes
            if (shouldPlay != isAudioPlaying)
            {
                if (shouldPlay)
                {
                    // Fade in audio
                    StartAudioFade(true);
                }
                else
                {
                    // Fade out audio
                    StartAudioFade(false);
                }
                isAudioPlaying = shouldPlay;
            }
        }

        /// <summary>
        /// With the defaults, 65 psi normalizes to (65 - 40) / 50 = 0.5 and gives Lerp(0.25, 1,
        /// 0.5) = 0.625; pressures outside 40 to 90 clamp to 0.25 or 1.
        /// </summary>
        private float CalculatePlaybackSpeed(float pressure)
        {
            // Desired minimum speed is at 40 PSI
            // Desired max speed is at 90 PSI
            // Any value between will be based on how close it is in range of 40-90

            // Normalize the pressure value between 0 and 1 within the defined thresholds
            float normalizedPressure = Mathf.Clamp01((pressure - minPressureThreshold) / (maxPressureThreshold - minPressureThreshold));

            // Calculate the playback speed based on the normalized pressure
            // minPlaybackSpeed = (40psi reduced pitch)
            // 1f = Normal Speed
            float playbackSpeed = Mathf.Lerp(minPlaybackSpeed, 1f, normalizedPressure);

            return playbackSpeed;
        }

        /// <summary>
        /// Not called anywhere.
        /// </summary>
        private void UpdateCurrentPlaybackSpeed()
        {
            // Calculate the real-time playback speed including flash effect
            float targetSpeed = basePlaybackSpeed;
            if (isLightActive && enableFlash)
            {
                // Reduce speed by flashSpeedReduction percentage when lights are on during flash
                targetSpeed *= (1f - flashSpeedReduction);
            }

            if (turbineAudio != null)
            {
                turbineAudio.pitch = targetSpeed;
            }
        }

        private void StartAudioFade(bool fadeIn)
        {
            // Only one audio fade runs at a time, and the new one starts from the volume the
            // stopped one left.
            if (audioCoroutine != null)
            {
                StopCoroutine(audioCoroutine);
            }
            audioCoroutine = StartCoroutine(FadeAudio(fadeIn));
        }

        private IEnumerator FadeAudio(bool fadeIn)
        {
            float startVolume = turbineAudio.volume;
            float targetVolume = fadeIn ? 1f : 0f;
            float elapsed = 0f;

            // Start playback if needed for fade in
            if (fadeIn && !turbineAudio.isPlaying)
            {
                // A fade-in that interrupts a fade-out finds the source still playing and keeps
                // that playback.
                turbineAudio.Play();
            }

            while (elapsed < audioFadeTime)
            {
                elapsed += Time.deltaTime;
                turbineAudio.volume = Mathf.Lerp(startVolume, targetVolume, elapsed / audioFadeTime);
                yield return null;
            }

            // Stop playback if fade out is complete
            if (!fadeIn)
            {
                // Reached only if the fade-out runs its full audioFadeTime; a fade-in started
                // meanwhile stops this coroutine before the Stop call.
                turbineAudio.Stop();
            }
        }

        private void OnDestroy()
        {
            // Releases the handle returned by Schedule; nulling it keeps a second call from
            // disposing it again.
            if (_scheduleHandle != null)
            {
                _scheduleHandle.Dispose();
                _scheduleHandle = null;
            }
        }
    }
}
