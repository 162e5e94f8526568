/*
 * Drives the compressor sound and the air compressor rate from the locomotive's "compressor" key
 * and its prime mover notch. When the key turns on, a coroutine waits startDelay. It then plays
 * the loop clip for the current notch and sets the compressor rate from a per-notch table. After
 * that, Update repeats both steps whenever the notch changes. When the key turns off, any pending
 * start is cancelled and the end clip plays once. previousCompressorState and startCoroutine hold
 * the state that gates these steps.
 */
using System;
using UnityEngine;
using Model;
using Model.Physics;
using KeyValue.Runtime;
using System.Collections;

namespace GP38Scripts
{
    public class CompressorAudioController : MonoBehaviour
    {
        public AudioClip[] loopClips;
        public AudioClip endClip;
        public float startDelay = 1.0f;

        [Header("Compressor Rate Settings")]
        public float[] compressorRatesByNotch = new float[] { 0.5f, 0.5f, 0.8f, 1.0f, 1.2f, 1.4f, 1.45f, 1.48f, 1.485f };
        public float baseCompressorRate = 0.5f;
        
        private AudioSource audioSource;
        private KeyValueObject keyValueObject;
        private IDisposable compressorObserver;
        private PrimeMover primeMover;
        private LocomotiveAirSystem locomotiveAirSystem;
        private bool previousCompressorState = false;
        /// <summary>
        /// The notch whose clip and rate were last applied; -1 before any has been applied.
        /// </summary>
        private int lastNotch = -1;
        private Coroutine startCoroutine;

        void Start()
        {
            audioSource = GetComponent<AudioSource>();
            if (audioSource == null)
            {
                Debug.LogError("UnityEngine.AudioSource component not found on the GameObject.");
                return;
            }

            primeMover = GetComponentInParent<PrimeMover>();
            if (primeMover == null)
            {
                Debug.LogError("PrimeMover component not found in parent hierarchy.");
                return;
            }

            var locomotive = GetComponentInParent<BaseLocomotive>();
            if (locomotive != null)
            {
                locomotiveAirSystem = locomotive.air as LocomotiveAirSystem;
                if (locomotiveAirSystem == null)
                {
                    Debug.LogError("LocomotiveAirSystem not found on locomotive.");
                }
            }
            else
            {
                Debug.LogError("BaseLocomotive component not found in parent hierarchy.");
            }

            keyValueObject = GetComponentInParent<KeyValueObject>();
            if (keyValueObject != null)
            {
                compressorObserver = keyValueObject.Observe("compressor", OnCompressorValueChanged);
            }
            else
            {
                Debug.LogError("KeyValueObject not found on the GameObject or its hierarchy.");
            }
        }

        void Update()
        {
            // Only monitor notch changes when compressor is on
            if (previousCompressorState && primeMover != null && startCoroutine == null)
            {
                int currentNotch = primeMover.notch;
                if (currentNotch != lastNotch)
                {
                    lastNotch = currentNotch;
                    // Restarts playback with the new notch's clip, then sets the matching rate.
                    ChangeNotch(lastNotch);
                    UpdateCompressorRate(lastNotch);
                }
            }
        }

        private void UpdateCompressorRate(int notch)
        {
            if (locomotiveAirSystem == null) return;

            // Use notch-specific rate or fall back to base rate
            if (notch >= 0 && notch < compressorRatesByNotch.Length)
            {
                locomotiveAirSystem.compressorRate = compressorRatesByNotch[notch];
            }
            else
            {
                locomotiveAirSystem.compressorRate = baseCompressorRate;
            }
            
            Debug.Log($"Compressor rate set to {locomotiveAirSystem.compressorRate} for notch {notch}");
        }

        private void OnCompressorValueChanged(Value value)
        {
            // Falls back to off when the value holds no bool.
            bool compressorOn = value.BoolValueOrDefault(false);

            // Only transitions act; a repeated on or off value falls through and just stores the
            // same flag.
            if (compressorOn && !previousCompressorState)
            {
                audioSource.Stop();
                if (startCoroutine != null)
                {
                    StopCoroutine(startCoroutine);
                }
                // Replaces any earlier pending start, so at most one delayed start is waiting.
                startCoroutine = StartCoroutine(DelayedLoopStart());
            }
            else if (!compressorOn && previousCompressorState)
            {
                if (startCoroutine != null)
                {
                    StopCoroutine(startCoroutine);
                    // Cleared so that Update does not treat a stopped coroutine as a start still
                    // in progress.
                    startCoroutine = null;
                }
                StopCompressor();
            }

            previousCompressorState = compressorOn;
        }

        private IEnumerator DelayedLoopStart()
        {
            audioSource.Stop();
            // The flag is read after the wait because the compressor may have been switched off
            // meanwhile.
            yield return new WaitForSeconds(startDelay);
            
            if (previousCompressorState)
            {
                if (primeMover != null)
                {
                    int currentNotch = primeMover.notch;
                    lastNotch = currentNotch;
                    ChangeNotch(lastNotch);
                    UpdateCompressorRate(currentNotch);
                }
                else
                {
                    PlayLoop();
                }
            }
            
            // Clearing this lets Update begin tracking notch changes.
            startCoroutine = null;
        }

        private void PlayLoop()
        {
            if (!previousCompressorState) return;

            // Falls back to the first clip for a notch outside the loop clips.
            if (lastNotch >= 0 && lastNotch < loopClips.Length)
            {
                audioSource.clip = loopClips[lastNotch];
                audioSource.loop = true;
                audioSource.Play();
            }
            else
            {
                audioSource.clip = loopClips[0];
                audioSource.loop = true;
                audioSource.Play();
            }
        }


        private void StopCompressor()
        {
            // Looping is turned off so the end clip plays once and the source then stops on its
            // own.
            audioSource.loop = false;
            audioSource.clip = endClip;
            audioSource.Play();
        }

        public void ChangeNotch(int newNotch)
        {
            // An out-of-range notch leaves the current clip playing, while UpdateCompressorRate
            // still applies the base rate for it.
            if (newNotch < 0 || newNotch >= loopClips.Length)
            {
                Debug.LogError($"Invalid notch index: {newNotch}. Clip array length: {loopClips.Length}");
                return;
            }

            audioSource.clip = loopClips[newNotch];
            audioSource.loop = true;
            audioSource.Play();
        }

        void OnDestroy()
        {
            // Null when Start returned before subscribing.
            compressorObserver?.Dispose();
        }
    }
}
