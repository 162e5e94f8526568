/*
 * Plays a looping brake squeal on a car while it brakes at low speed. Start finds the parent Car
 * and stores its id. It uses that id to take the speedometer and brake cylinder gauges from the
 * cab controls hookup of the same car. Each frame Update reads both gauges. The sound fades in
 * when speed lies between the minimum and maximum and cylinder pressure exceeds 1; its volume then
 * follows pressure and its pitch rises as the car nears a stop. It fades out when any of these
 * conditions fails.
 */
using UnityEngine;
using RollingStock;
using Model;
using KeyValue.Runtime;

namespace GP38Scripts
{
    public class BrakeSquealController : MonoBehaviour
    {
        public AudioClip squealClip;

        public float fadeInDuration = 1.0f;
        public float fadeOutDuration = 1.0f;
        /// <summary>
        /// Speed at or above which no squeal plays, in the speedometer's units.
        /// </summary>
        public float brakeSoundMaxSpeed = 20f;
        public float brakeSoundMinSpeed = 0.15f;
        /// <summary>
        /// Below this speed the pitch climbs from 1 toward 1.1.
        /// </summary>
        public float brakeSoundPitchSpeed = 3.0f;

        private AudioSource audioSource;
        private IGauge speedometer;
        private IGauge brakeCylinder;
        private float lastBrakePressure;
        private bool isAudioPlaying = false;
        private bool isAboveMinSpeed = false;
        private Coroutine fadeCoroutine;
        private string carId; // Store the car's ID for reference

        void Start()
        {
            InitializeComponents();
        }

        void InitializeComponents()
        {
            // Get the Car component from the parent hierarchy
            Car car = GetComponentInParent<Car>();
            if (car == null)
            {
                Debug.LogError("BrakeSquealController is not attached to a Car!");
                return;
            }
            // Must be stored before the gauge lookups below, which match hookups against this id.
            carId = car.id; // Store the car's ID

            audioSource = GetComponent<AudioSource>();
            if (audioSource == null) audioSource = gameObject.AddComponent<AudioSource>();

            // Find the speedometer and brakeCylinder gauges directly
            speedometer = FindGaugeForCurrentLocomotive("speedometer");
            brakeCylinder = FindGaugeForCurrentLocomotive("brakeCylinder");

            // On an early return here the gauges stay null and Update does nothing.
            if (speedometer == null || brakeCylinder == null || audioSource == null)
            {
                Debug.LogError("Necessary components are missing from the GameObject.");
                return;
            }

            audioSource.clip = squealClip;
            audioSource.loop = true;
            audioSource.playOnAwake = false;
            lastBrakePressure = 0f; // Initialize last brake pressure
        }

        void Update()
        {
            if (speedometer == null || brakeCylinder == null) return;

            float currentSpeed = speedometer.Value;
            float currentBrakePressure = brakeCylinder.Value;

            // Check whether the train is above the min speed
            if (currentSpeed > brakeSoundMinSpeed)
            {
                isAboveMinSpeed = true;
            }
            else if (currentSpeed <= brakeSoundMinSpeed)
            {
                isAboveMinSpeed = false;
                if (isAudioPlaying)
                {
                    StopPressureSound();
                }
            }

            // With the defaults, speed 10 and pressure 30 play the squeal, while speed 25 or
            // pressure 0.5 falls to the else branch and fades it out.
            if (isAboveMinSpeed && currentSpeed < brakeSoundMaxSpeed && currentBrakePressure > 1f)
            {
                if (!isAudioPlaying)
                {
                    PlayPressureSound();
                }

                UpdateVolumeBasedOnPressure(currentBrakePressure);

                if (currentSpeed <= brakeSoundPitchSpeed)
                {
                    // The factor is the share of the pitch speed still to lose: with pitch speed 3
                    // and speed 1.5 it is 0.5, giving pitch 1.05.
                    audioSource.pitch = Mathf.Lerp(1f, 1.1f, (brakeSoundPitchSpeed - currentSpeed) / brakeSoundPitchSpeed);
                }
                else
                {
                    audioSource.pitch = 1f;
                }
            }
            else if (isAudioPlaying)
            {
                StopPressureSound();
            }

            lastBrakePressure = currentBrakePressure;
        }

        private void PlayPressureSound()
        {
            if (!isAudioPlaying)
            {
                // Volume starts at zero so the fade-in ramps up from silence.
                audioSource.volume = 0;
                audioSource.Play();
                isAudioPlaying = true;
                // Only one fade runs at a time, so a fade-out still in progress cannot reach its
                // final Stop and cut off the restarted sound.
                if (fadeCoroutine != null) StopCoroutine(fadeCoroutine);
                fadeCoroutine = StartCoroutine(FadeAudioSource(audioSource, fadeInDuration, 1f, false));
            }
        }

        private void StopPressureSound()
        {
            if (isAudioPlaying)
            {
                if (fadeCoroutine != null) StopCoroutine(fadeCoroutine);
                fadeCoroutine = StartCoroutine(FadeAudioSource(audioSource, fadeOutDuration, 0f, false));
                // The flag clears before the fade ends, so a restart stops this fade-out and fades
                // in again.
                isAudioPlaying = false;
            }
        }

        private void UpdateVolumeBasedOnPressure(float currentPressure)
        {
            // Pressure maps to volume linearly: 36 gives 0.5, and anything from 72 up gives full
            // volume.
            float targetVolume = Mathf.Clamp01(currentPressure / 72f); // Assuming 72 PSI is max
            audioSource.volume = targetVolume;
        }

        private System.Collections.IEnumerator FadeAudioSource(AudioSource source, float duration, float targetVolume, bool maintainPitch)
        {
            // Time advances by frame time, so a zero duration skips the loop and sets the target
            // at once.
            float currentTime = 0;
            float startVolume = source.volume;

            while (currentTime < duration)
            {
                currentTime += Time.deltaTime;
                source.volume = Mathf.Lerp(startVolume, targetVolume, currentTime / duration);
                yield return null;
            }
            source.volume = targetVolume;
            // Only a fade to silence stops the source and, unless maintainPitch is set, returns
            // the pitch to 1 for the next start.
            if (targetVolume == 0)
            {
                source.Stop();
                if (!maintainPitch)
                {
                    source.pitch = 1f;
                }
            }
        }

        private IGauge FindGaugeForCurrentLocomotive(string gaugeName)
        {
            // Searches every hookup in the scene and returns the first one whose parent Car has
            // the stored id; returns null if none matches or if the name is neither gauge.
            var hookups = FindObjectsOfType<LocomotiveCabControlsHookup>();
            foreach (var hookup in hookups)
            {
                // A hookup outside any Car yields a null id here, so it never matches a non-null
                // stored id.
                if (hookup.GetComponentInParent<Car>()?.id != carId)
                    continue;

                switch (gaugeName)
                {
                    case "brakeCylinder":
                        return hookup.brakeCylinder;
                    case "speedometer":
                        return hookup.speedometer;
                }
            }
            return null;
        }
    }
}
