/*
 * Plays a positional reverser clip through the "Locomotive" mixer group whenever the "reverser"
 * key changes. Start creates the AudioSource and finds a KeyValueObject on this object, its
 * children or its parents, then subscribes to the key. Each real change records the position being
 * left and picks a clip from the old and new positions. The subscription is disposed in OnDestroy.
 */
using UnityEngine;
using UnityEngine.Audio;
using KeyValue.Runtime;
using System;

namespace GP38Scripts
{
    /// <summary>
    /// Plays a reverser clip each time the "reverser" key changes, chosen from the new position and
    /// the position it leaves.
    /// </summary>
    public class LocomotiveReverserAudio : MonoBehaviour
    {
        [SerializeField] private AudioClip RevF;
        [SerializeField] private AudioClip RevR;
        [SerializeField] private AudioClip FortoC;
        [SerializeField] private AudioClip RevtoC;
        [SerializeField] private AudioClip CtoFor;
        [SerializeField] private AudioClip CtoRev;

        private AudioSource audioSource;
        private KeyValueObject keyValueObject;
        private IDisposable keyValueObserver;

        /// <summary>
        /// Both start at 0, so the first clip is chosen as if the reverser left position 0.
        /// </summary>
        private float currentPosition = 0;
        private float lastPosition = 0;

        void Start()
        {
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.spatialBlend = 1f;
            // This fails only when AudioController.Shared is null, and the source then keeps its
            // default output.
            if (!SetOutputToLocomotiveGroup())
            {
                Debug.LogError("Failed to set the audio source output mixer group.");
            }
            currentPosition = lastPosition = 0;
            keyValueObject = GetComponent<KeyValueObject>();
            if (keyValueObject == null) keyValueObject = GetComponentInChildren<KeyValueObject>();
            if (keyValueObject == null) keyValueObject = GetComponentInParent<KeyValueObject>();
            if (keyValueObject != null)
            {
                keyValueObserver = keyValueObject.Observe("reverser", OnReverserValueChanged, true);
            }
            else
            {
                Debug.LogError("KeyValueObject not found on the GameObject or its hierarchy");
            }
        }

        private void OnReverserValueChanged(Value value)
        {
            float newPosition = value.FloatValueOrDefault(0f);
            // Repeats of the same value are ignored, so a clip plays once per actual move.
            if (!Mathf.Approximately(newPosition, currentPosition))
            {
                // lastPosition is the position being left, which the clip is chosen against.
                lastPosition = currentPosition;
                PlaySoundBasedOnMovement(newPosition);
                currentPosition = newPosition;
            }
        }

        private void PlaySoundBasedOnMovement(float newPosition)
        {
            AudioClip clipToPlay = null;

            // The checks are exact, so any value other than 1 or -1 takes the last branch; a value
            // of 0.5 is handled like the centre.
            if (newPosition == 1)
            {
                // From 0 to 1 plays RevF and from -1 to 1 plays RevR; any other previous value,
                // such as 0.5, plays CtoFor.
                if (lastPosition == 0) clipToPlay = RevF;
                else if (lastPosition == -1) clipToPlay = RevR;
                else clipToPlay = CtoFor;
            }
            else if (newPosition == -1)
            {
                // From 0 to -1 plays RevR and from 1 to -1 plays RevF; any other previous value
                // plays CtoRev.
                if (lastPosition == 0) clipToPlay = RevR;
                else if (lastPosition == 1) clipToPlay = RevF;
                else clipToPlay = CtoRev;
            }
            else
            {
                // Leaving 1 plays FortoC; leaving any other value, including -1, plays RevtoC.
                if (lastPosition == 1) clipToPlay = FortoC;
                else clipToPlay = RevtoC;
            }

            if (clipToPlay != null)
            {
                audioSource.clip = clipToPlay;
                audioSource.Play();
                Debug.Log("Playing " + clipToPlay.name);
            }
        }

        private bool SetOutputToLocomotiveGroup()
        {
            if (Audio.AudioController.Shared != null)
            {
                // FindMatchingGroups returns every group matching the path, and the first one is
                // used.
                AudioMixerGroup group = Audio.AudioController.Shared.mixer.FindMatchingGroups("Locomotive")[0];
                audioSource.outputAudioMixerGroup = group;
                return true;
            }
            return false;
        }

        void OnDestroy()
        {
            keyValueObserver?.Dispose();
        }
    }
}
