/*
 * Plays a start, loop and end clip sequence tied to a boolean key, using two AudioSources so one
 * clip can crossfade into the next. Start finds the KeyValueObject on this object or a parent,
 * sets up the sources, marks itself ready and subscribes. Each real change of the value cancels
 * the running sequence and starts PlayAudioSequence for true or StopAudioSequence for false. On
 * true, the start clip fades in on the primary source and crossfades into the loop on the
 * secondary. On false, the end clip on the primary crossfades out the loop, plays, then fades out.
 * Both sequences share the two sources, so StopAudioSequence picks its path by which source is
 * still playing.
 */
using UnityEngine;
using KeyValue.Runtime;
using System.Collections;
using Serilog;

namespace GP38Scripts
{
    public class KeyValueAudioEmitterEnhanced : MonoBehaviour
    {
        private static readonly Serilog.ILogger Log = Serilog.Log.ForContext<KeyValueAudioEmitterEnhanced>();
        [Header("KeyValue Settings")]
        public string keyValue;

        [Header("Audio Clips")]
        public AudioClip startClip;          // Played once when turning ON
        public AudioClip loopClip;           // Loops while ON
        public AudioClip endClip;            // Played once when turning OFF

        [Header("Fade Settings")]
        public float fadeInDuration = 1.0f;
        public float fadeOutDuration = 1.0f;
        public float crossfadeDuration = 0.5f;

        [Header("Audio Sources (Optional - will create if null)")]
        public AudioSource primaryAudioSource;
        public AudioSource secondaryAudioSource;

        private KeyValueObject keyValueObject;
        private System.IDisposable keyValueObserver;
        private Coroutine audioCoroutine;
        /// <summary>
        /// Because currentState starts false, a false value at load is ignored as no change and
        /// plays nothing.
        /// </summary>
        private bool currentState = false;
        /// <summary>
        /// Set once the sources exist, before the immediate callback from Observe, so a key already
        /// true at load starts the sound.
        /// </summary>
        private bool isInitialized = false;

        private void Start()
        {
            keyValueObject = GetComponentInParent<KeyValueObject>();
            if (keyValueObject == null)
            {
                Log.Error("KeyValueObject not found on GameObject or hierarchy for {GameObject}", gameObject.name);
                // Returning here leaves isInitialized false and the sources unset, and no observer
                // is created.
                return;
            }

            SetupAudioSources();

            isInitialized = true;
            keyValueObserver = keyValueObject.Observe(keyValue, OnKeyValueChanged, true);
        }

        private void SetupAudioSources()
        {
            var baseAudioSource = GetComponent<AudioSource>();
            
            // An assigned primary is kept; otherwise an AudioSource already on the object is
            // reused before a new one is added.
            if (primaryAudioSource == null)
            {
                if (baseAudioSource != null)
                {
                    primaryAudioSource = baseAudioSource;
                }
                else
                {
                    primaryAudioSource = gameObject.AddComponent<AudioSource>();
                    primaryAudioSource.playOnAwake = false;
                }
            }

            if (secondaryAudioSource == null)
            {
                secondaryAudioSource = gameObject.AddComponent<AudioSource>();
                secondaryAudioSource.playOnAwake = false;
                
                // Copy settings from primary
                CopyAudioSourceSettings(primaryAudioSource, secondaryAudioSource);
            }
        }

        /// <summary>
        /// Clip, loop and volume are not copied, since the sequences set those on each use.
        /// </summary>
        private void CopyAudioSourceSettings(AudioSource source, AudioSource target)
        {
            target.outputAudioMixerGroup = source.outputAudioMixerGroup;
            target.mute = source.mute;
            target.bypassEffects = source.bypassEffects;
            target.bypassListenerEffects = source.bypassListenerEffects;
            target.bypassReverbZones = source.bypassReverbZones;
            target.priority = source.priority;
            target.pitch = source.pitch;
            target.panStereo = source.panStereo;
            target.spatialBlend = source.spatialBlend;
            target.reverbZoneMix = source.reverbZoneMix;
            target.dopplerLevel = source.dopplerLevel;
            target.spread = source.spread;
            target.rolloffMode = source.rolloffMode;
            target.minDistance = source.minDistance;
            target.maxDistance = source.maxDistance;
            
            // The custom rolloff curve is copied only in Custom mode; the other three curves are
            // always copied.
            if (source.rolloffMode == AudioRolloffMode.Custom)
            {
                target.SetCustomCurve(AudioSourceCurveType.CustomRolloff, source.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
            }
            
            target.SetCustomCurve(AudioSourceCurveType.SpatialBlend, source.GetCustomCurve(AudioSourceCurveType.SpatialBlend));
            target.SetCustomCurve(AudioSourceCurveType.ReverbZoneMix, source.GetCustomCurve(AudioSourceCurveType.ReverbZoneMix));
            target.SetCustomCurve(AudioSourceCurveType.Spread, source.GetCustomCurve(AudioSourceCurveType.Spread));
        }

        private void OnDestroy()
        {
            keyValueObserver?.Dispose();
            
            if (audioCoroutine != null)
            {
                StopCoroutine(audioCoroutine);
            }
        }

        private void OnKeyValueChanged(Value value)
        {
            if (!isInitialized) return;
            
            bool newValue = value.BoolValueOrDefault(false);
            if (newValue == currentState) return;
            
            currentState = newValue;
            
            // Stopping the running sequence leaves the sources as they were, possibly mid-fade or
            // still playing, and the new sequence works from that state.
            if (audioCoroutine != null)
            {
                StopCoroutine(audioCoroutine);
            }
            
            audioCoroutine = StartCoroutine(newValue ? PlayAudioSequence() : StopAudioSequence());
        }

        private IEnumerator PlayAudioSequence()
        {
            // Start clip (if provided)
            if (startClip != null)
            {
                // The start clip goes on the primary source, non-looping, from volume 0.
                primaryAudioSource.clip = startClip;
                primaryAudioSource.loop = false;
                primaryAudioSource.volume = 0f;
                primaryAudioSource.Play();
                
                // Yielding the fade runs it as a nested coroutine. For example, with a 4 s start
                // clip, a fadeIn of 1 and a crossfade of 0.5, it fades in until 1 s, waits 2.5 s,
                // then crossfades over the last 0.5 s. If the state turned false during the wait,
                // the sequence ends there.
                yield return FadeIn(primaryAudioSource, fadeInDuration);
                
                // Wait for start clip to finish minus crossfade time
                yield return new WaitForSeconds(startClip.length - fadeInDuration - crossfadeDuration);
                
                // Check if still should be playing
                if (!currentState) yield break;
            }

            // Loop clip
            if (loopClip != null)
            {
                // The loop goes on the secondary source so it can overlap the start clip's tail.
                secondaryAudioSource.clip = loopClip;
                secondaryAudioSource.loop = true;
                secondaryAudioSource.volume = 0f;
                secondaryAudioSource.Play();
                
                if (startClip != null)
                {
                    // Crossfade from start to loop
                    yield return Crossfade(primaryAudioSource, secondaryAudioSource, crossfadeDuration);
                }
                else
                {
                    // Just fade in loop
                    yield return FadeIn(secondaryAudioSource, fadeInDuration);
                }
                
                // Keep loop playing until state changes
                while (currentState && isInitialized)
                {
                    // The coroutine idles until the state turns false; the loop source keeps
                    // playing after this coroutine stops, and StopAudioSequence finds it there.
                    yield return null;
                }
            }
        }

        private IEnumerator StopAudioSequence()
        {
            // The path is chosen by what is still playing, and the end clip is used only when the
            // loop is on the secondary; for example, switched off during the start clip, only the
            // primary plays and it just fades out.
            if (endClip != null && secondaryAudioSource.isPlaying)
            {
                // Play end clip
                primaryAudioSource.clip = endClip;
                primaryAudioSource.loop = false;
                primaryAudioSource.volume = 0f;
                // The end clip takes over the primary, cutting off any start clip left on it. With
                // a 3 s end clip, a crossfade of 0.5 and a fadeOut of 1, it crossfades for 0.5 s,
                // waits 1.5 s, then fades out over the last 1 s.
                primaryAudioSource.Play();
                
                // Crossfade from loop to end
                yield return Crossfade(secondaryAudioSource, primaryAudioSource, crossfadeDuration);
                
                // Wait for end clip to finish minus remaining fade out
                yield return new WaitForSeconds(endClip.length - crossfadeDuration - fadeOutDuration);
                
                // Fade out
                yield return FadeOut(primaryAudioSource, fadeOutDuration);
            }
            else if (secondaryAudioSource.isPlaying)
            {
                // Just fade out the loop
                yield return FadeOut(secondaryAudioSource, fadeOutDuration);
            }
            else if (primaryAudioSource.isPlaying)
            {
                // Fade out the start clip if no loop is playing
                yield return FadeOut(primaryAudioSource, fadeOutDuration);
            }
            
            // Stop all audio
            primaryAudioSource.Stop();
            // Both sources are stopped at the end, whichever branch ran.
            secondaryAudioSource.Stop();
        }

        private IEnumerator FadeIn(AudioSource source, float duration)
        {
            float timer = 0f;
            while (timer < duration)
            {
                // The timer advances before the lerp, so the first frame is already above 0; a
                // duration of 0 skips the loop and sets 1 at once.
                timer += Time.deltaTime;
                source.volume = Mathf.Lerp(0f, 1f, timer / duration);
                yield return null;
            }
            source.volume = 1f;
        }

        private IEnumerator FadeOut(AudioSource source, float duration)
        {
            // The fade starts from the current volume, so it carries on smoothly from a fade-in
            // that was cut short, and it ends by stopping the source.
            float startVolume = source.volume;
            float timer = 0f;
            while (timer < duration)
            {
                timer += Time.deltaTime;
                source.volume = Mathf.Lerp(startVolume, 0f, timer / duration);
                yield return null;
            }
            source.volume = 0f;
            source.Stop();
        }

        private IEnumerator Crossfade(AudioSource fromSource, AudioSource toSource, float duration)
        {
            float timer = 0f;
            // The outgoing source fades from its own current volume while the incoming one rises
            // from 0; for example, with a duration of 0.5 and a start volume of 1, at 0.25 s both
            // are at 0.5. The outgoing source is stopped at the end.
            float fromStartVolume = fromSource.volume;
            
            while (timer < duration)
            {
                timer += Time.deltaTime;
                float progress = timer / duration;
                
                fromSource.volume = Mathf.Lerp(fromStartVolume, 0f, progress);
                toSource.volume = Mathf.Lerp(0f, 1f, progress);
                
                yield return null;
            }
            
            fromSource.volume = 0f;
            fromSource.Stop();
            toSource.volume = 1f;
        }
    }
}
