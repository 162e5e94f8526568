using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Model.Physics;

namespace GP38Scripts
{
    /// <summary>
    /// Swings a needle and sets a looping sound volume from smoothed angle-cock flow, shown only
    /// while the train line matches the feed valve.
    /// </summary>
    public class AirflowGauge : MonoBehaviour
    {
        public GameObject rotationObject;
        public AudioSource audioSource;

        private CarAirSystem carAirSystem;
        private LocomotiveAirSystem locomotiveAirSystem;

        /// <summary>
        /// Rolling windows of absolute flow per angle cock, each capped at smoothingLength samples.
        /// </summary>
        private List<float> airflowAValues = new List<float>();
        private List<float> airflowBValues = new List<float>();

        private float maxGaugeValue = 100.0f;
        public int smoothingLength = 30;
        private float ignoreThreshold = 0.01f;
        private float pressureEqualityThreshold = 0.05f; // Threshold for comparing pressures

        private float currentAirflowA = 0f;
        private float currentAirflowB = 0f;
        private float smoothedMaxAirflow = 0f;

        /// <summary>
        /// Needle travel spans these two Euler angles; 100 flow or more reaches the maximum.
        /// </summary>
        private Quaternion initialRotation = Quaternion.Euler(0, -90, -58); // Minimum position (0 airflow)
        private Quaternion maxAirflowRotation = Quaternion.Euler(0, -90, 46.42f); // Maximum position for 100+ airflow

        private void Start()
        {
            // Search runs after a delay, so Update returns early until both air systems are set.
            StartCoroutine(FindAirSystems());

            if (audioSource == null)
            {
                Debug.LogError("AudioSource not assigned.");
                return;
            }

            // Ensure the audio is set to loop
            audioSource.loop = true;
            // Plays from the start at whatever volume is set; Update controls loudness instead of
            // starting and stopping the clip.
            audioSource.Play(); // Start playing the audio
        }

        private IEnumerator FindAirSystems()
        {
            yield return new WaitForSeconds(0.5f);

            // Find the CarAirSystem component
            carAirSystem = GetComponent<CarAirSystem>() ??
                           GetComponentInChildren<CarAirSystem>() ??
                           GetComponentInParent<CarAirSystem>();

            // Find the LocomotiveAirSystem component
            locomotiveAirSystem = GetComponentInParent<LocomotiveAirSystem>();

            // Nothing retries after this, so a miss leaves the gauge idle for the object's
            // lifetime.
            if (carAirSystem == null)
            {
                Debug.LogError("CarAirSystem component not found.");
            }
            else
            {
                Debug.Log("CarAirSystem for AirflowGauge found on " + carAirSystem.gameObject.name);
            }

            if (locomotiveAirSystem == null)
            {
                Debug.LogError("LocomotiveAirSystem component not found.");
            }
            else
            {
                Debug.Log("LocomotiveAirSystem found on " + locomotiveAirSystem.gameObject.name);
            }
        }

        private void Update()
        {
            if (carAirSystem == null || locomotiveAirSystem == null)
            {
                return;
            }

            // Reset gauge and silence audio if the air system is cut out.
            if (locomotiveAirSystem.IsCutOut)
            {
                ResetGaugeAndAudio();
                return;
            }

            currentAirflowA = carAirSystem.anglecockFlowA;
            currentAirflowB = carAirSystem.anglecockFlowB;

            // Check if trainBrakePressure is equalized with brakeFeedValvePressure
            bool isPressureEqualized = Mathf.Abs(locomotiveAirSystem.trainBrakePressure - locomotiveAirSystem.brakeFeedValvePressure) <= pressureEqualityThreshold;

            // Check if both airflow values are within the ignore threshold
            if (Mathf.Abs(currentAirflowA) < ignoreThreshold && Mathf.Abs(currentAirflowB) < ignoreThreshold)
            {
                // Clear all recorded values and set gauge to zero.
                airflowAValues.Clear();
                // Both windows empty once both flows drop under 0.01, so a new burst is not
                // averaged with old readings.
                airflowBValues.Clear();
                smoothedMaxAirflow = 0f;
                ResetGaugeAndAudio();
                return;
            }

            // Update airflow values
            UpdateAirflowValues(currentAirflowA, currentAirflowB);

            // Get the smoothed max airflow value
            smoothedMaxAirflow = GetSmoothedMaxAirflow();

            // Define the threshold for the gauge reset
            const float gaugeResetThreshold = 0.1f;

            // If pressures are equal and the smoothed airflow is <= 0.1, reset the gauge and audio volume to 0
            if (isPressureEqualized)
            {
                // Averages below 0.1 are treated as zero to stop the needle trembling at rest.
                if (smoothedMaxAirflow <= gaugeResetThreshold)
                {
                    ResetGaugeAndAudio();
                    return; // Ensure the gauge and audio are fully reset
                }

                // Clamp the values between 0 and maxGaugeValue
                float resultValueForGauge = Mathf.Clamp(smoothedMaxAirflow, 0f, maxGaugeValue);

                // Calculate the lerp factor
                float lerpFactor = resultValueForGauge / maxGaugeValue;

                // Calculate the rotation based on the airflow value, lerping between min and max rotation
                Quaternion targetRotation = Quaternion.Lerp(initialRotation, maxAirflowRotation, lerpFactor);

                rotationObject.transform.localRotation = targetRotation;

                // Update audio volume based on smoothed airflow
                UpdateAudioVolume(smoothedMaxAirflow);
            }
            else
            {
                // Unlike the idle branch, the windows are kept here and resume averaging when
                // pressure equalises.
                ResetGaugeAndAudio();
            }
        }

        private void UpdateAirflowValues(float airflowA, float airflowB)
        {
            // Readings at or below the threshold are not recorded, so one quiet side keeps its
            // older samples rather than being pulled toward zero.
            if (Mathf.Abs(airflowA) > ignoreThreshold)
            {
                airflowAValues.Add(Mathf.Abs(airflowA));
                if (airflowAValues.Count > smoothingLength)
                {
                    // RemoveAt(0) shifts the list, which is acceptable at 30 entries.
                    airflowAValues.RemoveAt(0);
                }
            }

            if (Mathf.Abs(airflowB) > ignoreThreshold)
            {
                airflowBValues.Add(Mathf.Abs(airflowB));
                if (airflowBValues.Count > smoothingLength)
                {
                    airflowBValues.RemoveAt(0);
                }
            }
        }

        private float GetSmoothedMaxAirflow()
        {
            float averageA = GetSmoothedValue(airflowAValues);
            float averageB = GetSmoothedValue(airflowBValues);
            // The stronger of the two sides drives the gauge, whichever end of the car is flowing.
            return Mathf.Max(averageA, averageB);
        }

        private float GetSmoothedValue(List<float> values)
        {
            if (values.Count == 0)
            {
                return 0f;
            }

            float sum = 0f;
            foreach (float value in values)
            {
                sum += value;
            }

            return sum / values.Count;
        }

        private void UpdateAudioVolume(float smoothedMaxAirflow)
        {
            if (audioSource != null)
            {
                // Silent up to flow 5 and full at 200; for example flow 102.5 gives (102.5-5)/195
                // = 0.5.
                float audioVolume = Mathf.Clamp((smoothedMaxAirflow - 5f) / (200f - 5f), 0f, 1f);
                audioSource.volume = audioVolume;
            }
        }

        private void ResetGaugeAndAudio()
        {
            rotationObject.transform.localRotation = initialRotation; // Reset to original position when airflow is 0
            UpdateAudioVolume(0f);
        }
    }
}
