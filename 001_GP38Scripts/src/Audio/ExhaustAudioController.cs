/*
 * Plays a diesel exhaust sound that follows the prime mover's throttle notch, using two
 * AudioSources that alternate roles: one is audible, and the other is loaded with the next clip
 * and faded in, after which the two swap. OnEnable finds the DieselLocomotive in the parents and
 * takes its prime mover. It reads the engine's audio player by reflection so that clip pitch can
 * match, configures both sources, then starts or stops playback from HasFuel. ExhaustCoroutine
 * polls Notch every frame and, on a change, chains transition clips and then the new notch loop.
 * Volume is recomputed each frame from amps or a fixed level.
 */
using System.Collections;
using Model;
using Model.Physics;
using System;
using System.Reflection;
using UnityEngine;

namespace Audio
{
    public class ExhaustAudioController : MonoBehaviour
    {
        [Header("Exhaust Audio Clips")]
        public AudioClip[] notchLoops;
        /// <summary>
        /// Index n holds the clip for the step from notch n up to n+1, so the index is the lower
        /// notch of the pair.
        /// </summary>
        public AudioClip[] transitionsUp;
        /// <summary>
        /// Index n holds the clip for the step from notch n+1 down to n; for example, leaving notch
        /// 4 for 3 uses transitionsDown[3].
        /// </summary>
        public AudioClip[] transitionsDown;

        [Header("Audio Sources")]
        [SerializeField]
        private AudioSource sourceA;
        [SerializeField]
        private AudioSource sourceB;

        [Header("Volume Settings")]
        public bool useAmpsForVolume = true;
        [SerializeField]
        private float minAmps = 0f;
        [SerializeField]
        private float maxAmps = 1500f;
        [SerializeField]
        private float minVolumePercent = 0f;
        [SerializeField]
        private float maxVolumePercent = 0.75f;
        [SerializeField]
        private float baseVolume = 1f;
        [SerializeField]
        private float staticVolume = 1f;
        /// <summary>
        /// The last computed level, which ApplyVolume scales per source by a crossfade multiplier.
        /// </summary>
        private float volume = 1f;
        public AnimationCurve rolloffCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);

        private PrimeMover _primeMover;
        private Coroutine _coroutine;
        private DieselLocomotive _dieselLocomotive;
        /// <summary>
        /// The audible source; SwapSources exchanges it with _nextSource after each crossfade.
        /// </summary>
        private AudioSource _currentSource;
        private AudioSource _nextSource;
        /// <summary>
        /// Held as object because both its type and its value are reached only through reflection.
        /// </summary>
        private object _primeMoverAudioPlayer;

        /// <summary>
        /// Both fall back to 0 without a prime mover, so playback then uses notchLoops[0].
        /// </summary>
        private int Notch => _primeMover != null ? _primeMover.notch : 0;
        private float Amps => _primeMover != null ? _primeMover.amps : 0f;

        /// <summary>
        /// Order matters here: the audio player must be found before the sources are configured,
        /// because their pitch is read from it, and the roles must be set before UpdatePlayStop,
        /// because the coroutine writes to _nextSource.
        /// </summary>
        private void OnEnable()
        {
            _dieselLocomotive = GetComponentInParent<DieselLocomotive>();

            if (_dieselLocomotive == null)
            {
                Debug.LogError("Exhaust Audio Controller-DieselLocomotive component not found in parent hierarchy.", this);
                // Returning here leaves nothing subscribed and no sources configured.
                return;
            }

            _primeMover = _dieselLocomotive.primeMover;
            // Fuel changes start or stop playback through UpdatePlayStop.
            _dieselLocomotive.OnHasFuelDidChange += UpdatePlayStop;

            FindPrimeMoverAudioPlayer();
            SetupAudioSources();

            _currentSource = sourceA;
            _nextSource = sourceB;

            UpdatePlayStop();
        }

        private void OnDisable()
        {
            StopPlaying();
            if (_dieselLocomotive != null)
            {
                _dieselLocomotive.OnHasFuelDidChange -= UpdatePlayStop;
            }
        }

        /// <summary>
        /// Reads DieselLocomotive's private _primeMoverAudioPlayer field once, on enable. A null
        /// value or a missing field leaves the player null, and pitch then falls back to 1.
        /// </summary>
        private void FindPrimeMoverAudioPlayer()
        {
            FieldInfo primeMoverAudioPlayerField = typeof(DieselLocomotive).GetField("_primeMoverAudioPlayer", BindingFlags.NonPublic | BindingFlags.Instance);
            if (primeMoverAudioPlayerField != null)
            {
                _primeMoverAudioPlayer = primeMoverAudioPlayerField.GetValue(_dieselLocomotive);
                if (_primeMoverAudioPlayer == null)
                {
                    Debug.LogWarning("Exhaust Audio Player-Engine is stopped or PrimeMoverAudioPlayer is null.");
                }
            }
            else
            {
                Debug.LogError("_primeMoverAudioPlayer field not found in DieselLocomotive.");
            }
        }

        private void SetupAudioSources()
        {
            ConfigureAudioSource(sourceA);
            ConfigureAudioSource(sourceB);
        }

        /// <summary>
        /// Volume 0 keeps the source silent until a crossfade or UpdateVolume raises it. Custom
        /// rolloff is used with a 50–500 unit distance range.
        /// </summary>
        private void ConfigureAudioSource(AudioSource source)
        {
            if (source != null)
            {
                source.volume = 0f;
                source.loop = true;
                source.playOnAwake = false;
                source.rolloffMode = AudioRolloffMode.Custom;
                source.minDistance = 50f;
                source.maxDistance = 500f;
                source.pitch = GetPitchFromPrimeMoverAudioPlayer();
            }
            else
            {
                Debug.LogError("Audio source not assigned in the inspector!", this);
            }
        }

        /// <summary>
        /// Reads _loopSourceA and then _loopSourceB from the player by reflection and returns the
        /// pitch of the first one that is non-null. Any missing field, null value or exception
        /// yields 1. This runs on every PlayNext, so each new clip picks up the engine sound's
        /// current pitch.
        /// </summary>
        private float GetPitchFromPrimeMoverAudioPlayer()
        {
            if (_primeMoverAudioPlayer != null)
            {
                try
                {
                    Type playerType = _primeMoverAudioPlayer.GetType();
                    FieldInfo loopSourceAField = playerType.GetField("_loopSourceA", BindingFlags.NonPublic | BindingFlags.Instance);
                    FieldInfo loopSourceBField = playerType.GetField("_loopSourceB", BindingFlags.NonPublic | BindingFlags.Instance);

                    if (loopSourceAField != null && loopSourceBField != null)
                    {
                        IAudioSource loopSourceA = loopSourceAField.GetValue(_primeMoverAudioPlayer) as IAudioSource;
                        IAudioSource loopSourceB = loopSourceBField.GetValue(_primeMoverAudioPlayer) as IAudioSource;

                        if (loopSourceA != null)
                        {
                            return loopSourceA.pitch;
                        }
                        else if (loopSourceB != null)
                        {
                            return loopSourceB.pitch;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError("Error accessing PrimeMoverAudioPlayer fields: " + ex.Message);
                }
            }
            return 1f;
        }

        private void UpdatePlayStop()
        {
            var hasFuel = _dieselLocomotive.HasFuel;
            // A non-null coroutine handle is the only record that playback is running.
            var isPlaying = _coroutine != null;
            // Returns when already in the wanted state, so repeated fuel events never start a
            // second coroutine.
            if (hasFuel == isPlaying)
            {
                return;
            }
            if (hasFuel)
            {
                StartPlaying();
            }
            else
            {
                StopPlaying();
            }
        }

        private void StartPlaying()
        {
            _coroutine = StartCoroutine(ExhaustCoroutine());
        }

        /// <summary>
        /// Cancels any fade partway through and silences both sources.
        /// </summary>
        private void StopPlaying()
        {
            if (_coroutine != null)
            {
                StopCoroutine(_coroutine);
            }
            _coroutine = null;
            sourceA.Stop();
            sourceB.Stop();
        }

        private IEnumerator ExhaustCoroutine()
        { 
            // The first loop goes into the next source and is swapped in at once, with no fade; it
            // becomes audible when UpdateVolume sets the current source to full.
            PlayNext(notchLoops[Notch], true);
            SwapSources();
            var lastNotch = Notch;
            while (true)
            {
                UpdateVolume();
                // A notch change is handled once per pass; otherwise the loop waits one frame
                // below.
                if (lastNotch != Notch)
                {
                    var nextNotch = Notch;
                    var delta = nextNotch - lastNotch;
                    var crossfadeDuration = 0.25f;

                    // This branch handles a one-notch step. Example: a step from 3 to 4 with a 4 s
                    // transitionsUp[3] fades in by 0.25 s and is held until 3.75 s. The 4 loop's
                    // 0.25 s fade then ends at the clip's end, ignoring pitch.
                    if(Mathf.Abs(delta) == 1)
                    {
                        var transition = 
                            delta > 0 ? 
                            transitionsUp[lastNotch] : 
                            transitionsDown[lastNotch - 1];
                        if (transition != null)
                        {
                            PlayNext(transition);
                            
                            yield return CrossfadeThenSwap(crossfadeDuration);
                            // A clip shorter than 0.5 s gives a negative duration, so the wait
                            // ends at once. A further notch change also ends the wait early.
                            yield return WaitForSecondsOrUntilNotchChanges(transition.length - 0.5f, nextNotch);
                        }
                        else
                        {
                            // Without a transition clip, the new loop fades in over 1 s instead.
                            crossfadeDuration = 1f;
                        }

                        // Updated before the loop's crossfade, so a change made during the fade is
                        // treated as a new change on the next pass.
                        lastNotch = nextNotch;  

                    } else {
                        var transition = 
                            delta > 0 ? 
                            transitionsUp[lastNotch] : 
                            transitionsDown[lastNotch - 1];
                        if (transition != null)
                        {
                            PlayNext(transition);
                            
                            yield return CrossfadeThenSwap(crossfadeDuration);
                            yield return WaitForSecondsOrUntilNotchChanges(transition.length * 0.25f -0.5f, nextNotch);
                        }

                        lastNotch = nextNotch;

                        var nextClip = 
                            delta > 0 ? 
                            transitionsUp[nextNotch - 1] : 
                            transitionsDown[nextNotch];
                        if (nextClip != null)
                        {
                            PlayNext(nextClip, normalizedTime: 0.25f);
                            yield return CrossfadeThenSwap(1f);
                            // The clip starts at 25%, so 0.75 of its length remains. With an 8 s
                            // clip it starts at 2 s, finishes fading in at 3 s and waits until
                            // 7.75 s, so the 0.25 s loop fade ends near 8 s.
                            yield return WaitForSecondsOrUntilNotchChanges(nextClip.length * 0.75f - 1.25f, nextNotch);
                        } else {
                            crossfadeDuration = 1f;
                        }
                    }

                    // Every handled change ends on the loop for the new notch, even when
                    // transition clips are missing or a wait was cut short.
                    PlayNext(notchLoops[nextNotch], true);
                    yield return CrossfadeThenSwap(crossfadeDuration);
                }
                else
                {
                    yield return null;
                }
            }
        }

        /// <summary>
        /// The clip must be non-null because its length is read. It starts at normalizedTime times
        /// its length and is silenced at once, so it is heard only as a crossfade raises it.
        /// </summary>
        private void PlayNext(AudioClip clip, bool loop = false, float normalizedTime = 0f)
        {
            _nextSource.clip = clip;
            _nextSource.loop = loop;
            _nextSource.time = clip.length * normalizedTime;
            _nextSource.pitch = GetPitchFromPrimeMoverAudioPlayer();
            _nextSource.Play();
            ApplyVolume(_nextSource, 0f);
        }
        
        /// <summary>
        /// Times on AudioSettings.dspTime, the audio clock, and returns early as soon as Notch
        /// differs from currentNotch. Volume keeps tracking amps while it waits.
        /// </summary>
        private IEnumerator WaitForSecondsOrUntilNotchChanges(float duration, int currentNotch)
        {
            var stopAfter = AudioSettings.dspTime + duration;
            while (Notch == currentNotch && AudioSettings.dspTime < stopAfter)
            {
                UpdateVolume();
                yield return null;
            }
        }

        private void SwapSources()
        {
            var temp = _currentSource;
            _currentSource = _nextSource;
            _nextSource = temp;
        }

        /// <summary>
        /// Fades linearly by Time.time: at t = 0.5 both sources sit at half the volume. Final
        /// values of 0 and 1 are then forced, and the swap leaves the faded-in source as
        /// _currentSource. A zero duration skips the loop and jumps straight there.
        /// </summary>
        private IEnumerator CrossfadeThenSwap(float duration)
        {
            float startTime = Time.time;
            float endTime = startTime + duration;

            while (Time.time < endTime)
            {
                float t = (Time.time - startTime) / duration;
                ApplyVolume(_currentSource, Mathf.Lerp(1f, 0f, t));
                ApplyVolume(_nextSource, Mathf.Lerp(0f, 1f, t));
                yield return null;
            }

            ApplyVolume(_currentSource, 0f);
            ApplyVolume(_nextSource, 1f);
            SwapSources();
        }

        /// <summary>
        /// Recomputes volume and applies it at full level to the current source only. It is called
        /// from Update and from the coroutine's loops.
        /// </summary>
        private void UpdateVolume()
        {
            if (useAmpsForVolume)
            {
                // InverseLerp clamps to 0–1. With the defaults, 750 amps gives 0.5, so
                // volumePercent is 0.375 and volume is 0.375 times baseVolume.
                var ampsRatio = Mathf.InverseLerp(minAmps, maxAmps, Amps);
                var volumePercent = Mathf.Lerp(minVolumePercent, maxVolumePercent, ampsRatio);
                volume = volumePercent * baseVolume;
            }
            else
            {
                volume = staticVolume * baseVolume;
            }
            ApplyVolume(_currentSource, 1f);
        }

        private void ApplyVolume(AudioSource source, float multiplier)
        {
            if (source != null)
            {
                source.volume = volume * multiplier;
            }
        }

        /// <summary>
        /// Keeps the current source following amps even when no coroutine is running.
        /// </summary>
        private void Update()
        {
            UpdateVolume();
        }
    }
}
