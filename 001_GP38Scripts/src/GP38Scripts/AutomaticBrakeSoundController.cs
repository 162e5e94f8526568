using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Model.Physics;
using Model.AI;
using Model;

namespace GP38Scripts
{
    /// <summary>
    /// Loops the brake-release hiss while the train line differs from the feed valve, loudness
    /// following smoothed angle-cock flow.
    /// </summary>
    public class AutomaticBrakeSoundController : MonoBehaviour
    {
        private CarAirSystem carAirSystem;
        private LocomotiveAirSystem locomotiveAirSystem;
        public AudioClip automaticAirBrakeLoop;
        private AudioSource audioSource;
        private Queue<float> flowReadings;
        private int smoothingLength = 30;
        private bool isPlaying = false;
        private Coroutine fadeCoroutine;
        private float pressureEqualityThreshold = 0.05f;

        private void Start()
        {
            audioSource = GetComponent<AudioSource>();

            if (audioSource == null)
            {
                Debug.LogError("AudioSource component is missing.");
                return;
            }

            audioSource.clip = automaticAirBrakeLoop;
            audioSource.loop = true;
            flowReadings = new Queue<float>();

            StartCoroutine(FindAirSystems());
        }

        private IEnumerator FindAirSystems()
        {
            yield return new WaitForSeconds(0.5f);

            // Find the CarAirSystem component
            carAirSystem = GetComponentInParent<CarAirSystem>() ??
                           GetComponentInChildren<CarAirSystem>() ??
                           GetComponent<CarAirSystem>(); // Fallback to self if not found in children or parent

            // Find the LocomotiveAirSystem component
            locomotiveAirSystem = GetComponentInParent<LocomotiveAirSystem>();

            if (carAirSystem == null)
            {
                Debug.LogError("CarAirSystem component not found.");
            }
            else
            {
                Debug.Log("CarAirSystem successfully found.");
            }

            if (locomotiveAirSystem == null)
            {
                Debug.LogError("LocomotiveAirSystem component not found.");
            }
            else
            {
                Debug.Log("LocomotiveAirSystem successfully found.");
            }
        }

        private void Update()
        {
            if (carAirSystem == null || locomotiveAirSystem == null) return;

            // Stop audio if cutout is engaged
            if (locomotiveAirSystem.IsCutOut)
            {
                StopAudio();
                return;
            }

            // Check if trainBrakePressure is not equalized with brakeFeedValvePressure
            bool isBrakeNotEqualized = Mathf.Abs(locomotiveAirSystem.trainBrakePressure - locomotiveAirSystem.brakeFeedValvePressure) > pressureEqualityThreshold;

            if (isBrakeNotEqualized)
            {
                float flowA = Mathf.Abs(carAirSystem.anglecockFlowA);
                float flowB = Mathf.Abs(carAirSystem.anglecockFlowB);
                float maxFlow = Mathf.Max(flowA, flowB);

                AddToFlowReadings(maxFlow);
                float averageFlow = CalculateAverageFlow();

                // Calculate factor for scaling airflow readings for the audio volume
                // By 150% airflow it's about max volume, but 100% is still quite loud which is realistic, so we just tweak it to behave as we like.
                float normalizedFlow = Mathf.Clamp01(averageFlow / 150f);
                // Set every frame while it plays or is about to start, so it overrides the fade-in
                // step each frame; a fade-out is left to run to zero.
                if (isPlaying || averageFlow > 0.1f) audioSource.volume = normalizedFlow;

                if (averageFlow > 0.1f && !isPlaying)
                {
                    audioSource.Play();
                    isPlaying = true;
                    // isPlaying blocks repeat starts; a fade-out still running is replaced, so it
                    // cannot stop the source just started.
                    if (fadeCoroutine != null) StopCoroutine(fadeCoroutine);
                    fadeCoroutine = StartCoroutine(FadeVolume(1f, true));
                }
                else if (averageFlow <= 0.1f && isPlaying)
                {
                    StopAudio();
                }
            }
            else
            {
                StopAudio();
            }
        }

        private void AddToFlowReadings(float newFlow)
        {
            // Keeps at most smoothingLength readings, dropping the oldest first.
            if (flowReadings.Count >= smoothingLength)
                flowReadings.Dequeue();

            flowReadings.Enqueue(newFlow);
        }

        private float CalculateAverageFlow()
        {
            if (flowReadings.Count == 0) return 0;

            float sum = 0;

            foreach (float value in flowReadings)
                sum += value;

            return sum / flowReadings.Count;
        }

        private IEnumerator FadeVolume(float newVolume, bool fadeIn)
        {
            // The divisor is seconds for a full 0 to 1 swing, so fade-in takes 0.5 s and fade-out
            // 1 s.
            float fadeSpeed = fadeIn ? 0.5f : 1f; // Fast fade in, slow fade out
            float startVolume = audioSource.volume;

            while (fadeIn ? audioSource.volume < newVolume : audioSource.volume > newVolume)
            {
                audioSource.volume += fadeIn ? Time.deltaTime / fadeSpeed : -Time.deltaTime / fadeSpeed;
                yield return null;
            }

            audioSource.volume = newVolume;

            // Only a fade to zero stops the source; isPlaying was cleared as the fade-out began.
            if (newVolume == 0f)
            {
                audioSource.Stop();
                isPlaying = false;
            }
        }

        private void StopAudio()
        {
            if (isPlaying)
            {
                // One fade-out runs, in place of the fade-in, which never ends while the flow
                // sets the volume each frame.
                isPlaying = false;
                StopCoroutine(fadeCoroutine);
                fadeCoroutine = StartCoroutine(FadeVolume(0f, false));
            }
        }
    }
}
