/*
 * Swaps a locomotive's horn between the HornPlayer's stock profile and a HornProfile built at
 * runtime, whose two layers take low and high clips indexed by an integer horn-type key. Each
 * enable runs ReinitializeAudio. It waits for InitializeComponentsCoroutine, which polls for the
 * Car, its KeyValueObject, LocomotiveAudio and HornPlayer, builds the custom profile, observes the
 * two keys and fills in null keys. It then reapplies state from the keys. When the enabled key is
 * true the stock profile is used; when false, the indexed clips are used. RefreshHornPlayerSources
 * copies the chosen layer clips into the player's private audio sources. OnDisable restores the
 * stock profile, and OnDestroy destroys the built one.
 */
using KeyValue.Runtime;
using Model;
using RollingStock;
using Audio;
using UnityEngine;
using System.Reflection;
using System.Collections;
using Value = KeyValue.Runtime.Value;

namespace GP38Scripts
{
    public class HornAudioManager : MonoBehaviour
    {
        [Header("KeyValue Settings")]
        public string keyValue = "horntype";
        /// <summary>
        /// True selects the stock profile; false or missing selects the clips indexed by the
        /// horn-type key.
        /// </summary>
        public string enabledKeyValue = "customhornenabled";

        [Header("Horn Audio Clips")]
        public AudioClip[] lowHornClips = new AudioClip[20];
        public AudioClip[] highHornClips = new AudioClip[20];

        [Header("Custom Horn Profile")]
        public string customProfileName = "GP38CustomHornProfile";

        /// <summary>
        /// -1 marks "not yet read", so the first horn-type callback with any value from 0 up counts
        /// as a change.
        /// </summary>
        private int currentState = -1;
        private bool customHornEnabled = false;
        private KeyValueObject keyValueObject;
        private Car parentCar;
        private LocomotiveAudio locomotiveAudio;
        private HornPlayer hornPlayer;
        /// <summary>
        /// Captured once, when the HornPlayer is first found; later enables reuse the cached player
        /// and keep this reference.
        /// </summary>
        private HornProfile originalProfile;
        private HornProfile customProfile;

        /// <summary>
        /// With a 0.5 s interval the loop makes 10 attempts, at 0, 0.5, ... 4.5 seconds, before
        /// logging the failure.
        /// </summary>
        private const float COMPONENT_SEARCH_TIMEOUT = 5f;
        private const float COMPONENT_SEARCH_INTERVAL = 0.5f;

        void OnEnable()
        {
            StartCoroutine(ReinitializeAudio());
        }

        private IEnumerator InitializeComponentsCoroutine()
        {
            float elapsedTime = 0f;
            
            while (elapsedTime < COMPONENT_SEARCH_TIMEOUT)
            {
                // Each lookup is cached, so retries only search for the parts still missing.
                if (TryInitializeComponents())
                {
                    // The custom profile must exist before observing, because the immediate
                    // callbacks can reach UpdateHornAudio, which writes into customProfile.layers.
                    CreateCustomProfile();
                    // Observed after the custom profile is made: the first callbacks come at once.
                    // Observe horn type changes
                    keyValueObject.Observe(keyValue, OnHornTypeChanged, true);
                    // Observe custom horn enabled state changes
                    keyValueObject.Observe(enabledKeyValue, OnEnabledKeyValueChanged, true);
                    InitializeKeyValues();
                    yield break;
                }
                
                yield return new WaitForSeconds(COMPONENT_SEARCH_INTERVAL);
                // Time is counted by the interval, not by real elapsed time.
                elapsedTime += COMPONENT_SEARCH_INTERVAL;
            }

            Debug.LogError("HornAudioManager: Failed to initialize components within the timeout period");
        }

        /// <summary>
        /// Writes a default into either key that is null: false for enabled, 0 for horn type. It
        /// then applies the stock profile or the indexed clips.
        /// </summary>
        private void InitializeKeyValues()
        {
            if (keyValueObject != null)
            {
                // Ensure the custom horn state is initialized
                var customHornState = keyValueObject.Get(enabledKeyValue);
                if (customHornState.IsNull)
                {
                    Debug.Log($"HornAudioManager: Initializing {enabledKeyValue} to false as it was null");
                    keyValueObject[enabledKeyValue] = Value.Bool(false);
                    customHornEnabled = false;
                }
                else
                {
                    customHornEnabled = customHornState.BoolValueOrDefault(false);
                }

                // Ensure the horn type is initialized
                var initialHornType = keyValueObject.Get(keyValue);
                if (initialHornType.IsNull)
                {
                    Debug.Log($"HornAudioManager: Initializing {keyValue} to 0 as it was null");
                    keyValueObject[keyValue] = Value.Int(0);
                }

                // Initialize the horn state based on custom horn state and horn type
                if (customHornEnabled)
                {
                    RevertToOriginalHorn();
                }
                else
                {
                    currentState = initialHornType.IntValueOrDefault(0);
                    UpdateHornAudio();
                }
            }
        }

        private bool TryInitializeComponents()
        {
            // Lookups run in dependency order: car, then the car's KeyValueObject, then
            // LocomotiveAudio, then its horn. Any missing step returns false so the coroutine
            // tries again.
            if (parentCar == null)
            {
                parentCar = GetComponentInParent<Car>();
                if (parentCar == null)
                {
                    Debug.LogWarning("HornAudioManager: Parent Car component not found.");
                    return false;
                }
            }

            if (keyValueObject == null)
            {
                keyValueObject = parentCar.KeyValueObject;
                if (keyValueObject == null)
                {
                    Debug.LogWarning($"HornAudioManager: KeyValueObject not found on the Car GameObject {parentCar.DisplayName}.");
                    return false;
                }
            }

            if (locomotiveAudio == null)
            {
                locomotiveAudio = FindLocomotiveAudio();
                if (locomotiveAudio == null)
                {
                    Debug.LogWarning($"HornAudioManager: LocomotiveAudio component not found for {parentCar.DisplayName}.");
                    return false;
                }
            }

            if (hornPlayer == null)
            {
                hornPlayer = locomotiveAudio.horn;
                if (hornPlayer == null)
                {
                    Debug.LogWarning($"HornAudioManager: HornPlayer not found in LocomotiveAudio for {parentCar.DisplayName}.");
                    return false;
                }
                originalProfile = hornPlayer.profile;
            }

            return true;
        }

        private void CreateCustomProfile()
        {
            // Each enable makes a new profile, so the one from an earlier enable is destroyed.
            if (customProfile != null)
            {
                Destroy(customProfile);
            }
            customProfile = ScriptableObject.CreateInstance<HornProfile>();
            customProfile.name = customProfileName;
            customProfile.layers = new HornProfile.Layer[2];
            // Volume curves come from layers 0 and 1 of the stock profile, so that profile needs
            // at least two layers.
            customProfile.layers[0] = new HornProfile.Layer { clip = lowHornClips[0], volumeCurve = originalProfile.layers[0].volumeCurve };
            customProfile.layers[1] = new HornProfile.Layer { clip = highHornClips[0], volumeCurve = originalProfile.layers[1].volumeCurve };
            Debug.Log($"HornAudioManager: Horn Profile Active: '{customProfileName}'");
        }

        /// <summary>
        /// Searches this object, then parents, then children, then the direct children of this
        /// object's parent. Sibling descendants are not searched.
        /// </summary>
        private LocomotiveAudio FindLocomotiveAudio()
        {
            var audio = GetComponent<LocomotiveAudio>();
            if (audio != null) return audio;
            
            audio = GetComponentInParent<LocomotiveAudio>();
            if (audio != null) return audio;
            
            audio = GetComponentInChildren<LocomotiveAudio>();
            if (audio != null) return audio;
            
            // Search in siblings (same parent)
            if (transform.parent != null)
            {
                foreach (Transform sibling in transform.parent)
                {
                    if (sibling != transform)
                    {
                        audio = sibling.GetComponent<LocomotiveAudio>();
                        if (audio != null) return audio;
                    }
                }
            }
            
            return null;
        }
        
        /// <summary>
        /// Runs the component search to completion and then reapplies state from the keys.
        /// keyValueObject can be set even when a later lookup failed; UpdateHornAudio then starts a
        /// new search.
        /// </summary>
        private IEnumerator ReinitializeAudio()
        {
            Debug.Log($"HornAudioManager: Starting reinitialization for {(parentCar != null ? parentCar.DisplayName : "unknown car")}");
            
            // Reinitialize components
            yield return StartCoroutine(InitializeComponentsCoroutine());
            
            // Reset state
            if (keyValueObject != null)
            {
                var enabledValue = keyValueObject.Get(enabledKeyValue);
                var hornTypeValue = keyValueObject.Get(keyValue);
                
                // Read again after InitializeKeyValues, so the applied state matches the keys as
                // they stand when the search ends.
                customHornEnabled = enabledValue.BoolValueOrDefault(false);
                currentState = hornTypeValue.IntValueOrDefault(0);
                
                if (!customHornEnabled)
                {
                    UpdateHornAudio();
                }
                else
                {
                    RevertToOriginalHorn();
                }
                
                Debug.Log($"HornAudioManager: Reinitialized horn audio for state {currentState}, enabled: {customHornEnabled} on {(parentCar != null ? parentCar.DisplayName : "unknown car")}.");
            }
            else
            {
                Debug.LogError("HornAudioManager: KeyValueObject is still null after reinitialization attempt.");
            }
        }

        /// <summary>
        /// Acts only on a change. Turning false reloads the horn type and applies its clips;
        /// turning true restores the stock profile.
        /// </summary>
        private void OnEnabledKeyValueChanged(Value value)
        {
            bool newState = value.BoolValueOrDefault(false);
            if (newState != customHornEnabled)
            {
                customHornEnabled = newState;
                if (!customHornEnabled)
                {
                    var initialHornType = keyValueObject.Get(keyValue);
                    currentState = initialHornType.IntValueOrDefault(0);
                    UpdateHornAudio();
                    Debug.Log($"HornAudioManager: Custom horn enabled for {parentCar.DisplayName}");
                }
                else
                {
                    RevertToOriginalHorn();
                    Debug.Log($"HornAudioManager: Custom horn disabled for {parentCar.DisplayName}");
                }
            }
        }

        private void OnHornTypeChanged(Value value)
        {
            int newState = value.IntValueOrDefault(0);
            if (newState != currentState)
            {
                currentState = newState;
                // While the enabled flag is true the new index is stored but not applied. It is
                // applied when the flag returns to false, through the reload in
                // OnEnabledKeyValueChanged.
                if (!customHornEnabled)
                {
                    UpdateHornAudio();
                }
            }
        }

        public void UpdateHornAudio()
        {
            // Each call with missing components starts another search coroutine.
            if (parentCar == null || hornPlayer == null)
            {
                Debug.LogWarning($"HornAudioManager: Required components are null. Attempting to reinitialize.");
                StartCoroutine(InitializeComponentsCoroutine());
                return;
            }

            if (customHornEnabled)
            {
                return;
            }

            // With 20 clips per array, values 0 to 19 are applied; -1 or 20 falls back to the
            // stock profile.
            if (currentState >= 0 && currentState < lowHornClips.Length && currentState < highHornClips.Length)
            {
                // The one custom profile is edited in place, so every call replaces the clips that
                // the previous call set.
                customProfile.layers[0].clip = lowHornClips[currentState];
                customProfile.layers[1].clip = highHornClips[currentState];

                hornPlayer.profile = customProfile;
                RefreshHornPlayerSources();
            }
            else
            {
                RevertToOriginalHorn();
                Debug.LogWarning($"HornAudioManager: Invalid state {currentState} for {parentCar.DisplayName}. Reverting to original horn profile.");
            }
        }
        
        private void RevertToOriginalHorn()
        {
            if (hornPlayer != null && originalProfile != null)
            {
                hornPlayer.profile = originalProfile;
                RefreshHornPlayerSources();
            }
        }

        /// <summary>
        /// Assigns layer 0's clip to the private _sourceA and layer 1's to _sourceB, found by
        /// reflection. The active profile needs at least two layers.
        /// </summary>
        private void RefreshHornPlayerSources()
        {
            if (hornPlayer == null)
            {
                Debug.LogError("HornAudioManager: hornPlayer is null. Unable to refresh horn player sources.");
                return;
            }

            hornPlayer.value = 0f;
            FieldInfo sourceAField = typeof(HornPlayer).GetField("_sourceA", BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo sourceBField = typeof(HornPlayer).GetField("_sourceB", BindingFlags.Instance | BindingFlags.NonPublic);

            if (sourceAField != null && sourceBField != null)
            {
                // The as cast gives null if a field's value is not an IAudioSource, and that leads
                // to the warning branch.
                var audioSourceA = sourceAField.GetValue(hornPlayer) as Audio.IAudioSource;
                var audioSourceB = sourceBField.GetValue(hornPlayer) as Audio.IAudioSource;

                if (audioSourceA != null && audioSourceB != null)
                {
                    audioSourceA.clip = hornPlayer.profile.layers[0].clip;
                    audioSourceB.clip = hornPlayer.profile.layers[1].clip;
                }
                else
                {
                    Debug.LogWarning($"HornAudioManager: Unable to access HornPlayer audio sources for {parentCar.DisplayName}");
                }
            }
            else
            {
                Debug.LogWarning($"HornAudioManager: Unable to find HornPlayer source fields for {parentCar.DisplayName}");
            }
        }

        /// <summary>
        /// Leaves the stock profile in place while disabled; the next OnEnable rebuilds the custom
        /// profile and reapplies the keys.
        /// </summary>
        void OnDisable()
        {
            if (hornPlayer != null && originalProfile != null)
            {
                RevertToOriginalHorn();
                Debug.Log($"HornAudioManager: Reverted to original horn profile for {parentCar.DisplayName}");
            }
        }

        /// <summary>
        /// The profile made with ScriptableObject.CreateInstance is destroyed here along with this
        /// component.
        /// </summary>
        void OnDestroy()
        {
            if (customProfile != null)
            {
                Destroy(customProfile);
            }
        }
    }
}
