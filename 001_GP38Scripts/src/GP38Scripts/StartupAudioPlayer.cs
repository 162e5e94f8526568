/*
 * Runs a locomotive engine's start and stop cycles. It is driven by the momentary EngStart and
 * EngStop keys on the parent KeyValueObject, and it stores the result in EngRun. During startup
 * and shutdown, the prime-mover audio player's GameObject is deactivated while this component's
 * own AudioSource plays the startup, shutdown or throttle-down clip. PrimeMover.running and notch
 * are then set at the end of each sequence. On load, EngRun decides the initial state. The
 * isStarting and isStopping flags stop a sequence from running twice at once. While the engine is
 * off, a polling loop keeps forcing running to false.
 */
using KeyValue.Runtime;
using Model.Physics;
using System.Collections;
using UnityEngine;
using Audio;

namespace GP38Scripts;

public class StartupAudioPlayer : MonoBehaviour
{
    public AudioClip startupClip;
    public AudioClip shutdownClip;
    /// <summary>
    /// Indexed by notch − 2. Notch 2 uses index 0 and notch 8 uses index 6, so the seven slots
    /// cover notches 2 to 8. Notches 0 and 1 play no throttle-down clip.
    /// </summary>
    public AudioClip[] throttleToShutdownClips = new AudioClip[7];
    public AudioSource audioSource;

    public float delayBeforeStart = 2f;
    public float fadeDuration = 2f;
    /// <summary>
    /// Added to the startup clip's length to find when the prime-mover audio comes back. With a 10
    /// s clip, it returns at 8.5 s, overlapping the last 1.5 s of the clip.
    /// </summary>
    public float engineAudioDelay = -1.5f;

    private PrimeMover primeMover;
    private IPrimeMoverAudioPlayer primeMoverAudioPlayer;
    private KeyValueObject keyValueObject;

    private bool isStarting = false;
    private bool isStopping = false;
    private bool engineRunning = false;

    private const string ENGINE_RUN_KEY = "EngRun";
    private const string ENGINE_START_KEY = "EngStart";
    private const string ENGINE_STOP_KEY = "EngStop";
    private const string THROTTLE_KEY = "throttle";

    private void Start()
    {
        // The search order is this object, then its children, then its parents. The first
        // PrimeMover found is used.
        primeMover = GetComponent<PrimeMover>() ?? 
                    GetComponentInChildren<PrimeMover>() ?? 
                    GetComponentInParent<PrimeMover>();

        keyValueObject = GetComponentInParent<KeyValueObject>();

        if (primeMover == null || keyValueObject == null)
        {
            Debug.LogError("Required components not found.");
            return;
        }

        // A missing EngRun value counts as off. The observers are registered only after the
        // initial state has been set up.
        engineRunning = keyValueObject[ENGINE_RUN_KEY].BoolValueOrDefault(false);
        HandleInitialState();

        keyValueObject.Observe(ENGINE_START_KEY, OnEngineStartRequested, true);
        keyValueObject.Observe(ENGINE_STOP_KEY, OnEngineStopRequested, true);
    }

    private void HandleInitialState()
    {
        primeMoverAudioPlayer = GetComponent<IPrimeMoverAudioPlayer>() ?? 
                               GetComponentInChildren<IPrimeMoverAudioPlayer>() ?? 
                               GetComponentInParent<IPrimeMoverAudioPlayer>();

        if (engineRunning)
        {
            // Engine is meant to be running
            UnmutePrimeMoverAudio();
            primeMover.running = true;
            
            // Only set to idle if we're at notch 0
            if (primeMover.notch == 0)
            {
                // A short pulse to notch 1 and back to 0 sets the engine to idle. A locomotive
                // restored at a higher notch keeps that notch.
                StartCoroutine(RestoreIdleState());
            }
            else
            {
                Debug.Log($"Locomotive restored at notch {primeMover.notch}, maintaining state");
            }
        }
        else
        {
            // Engine is meant to be off
            StartCoroutine(InitializeAndDisableAudio());
            primeMover.running = false;
            // Every 0.1 s this loop forces running back to false. It ends only once
            // StartupSequence sets engineRunning.
            StartCoroutine(MaintainShutdownState());
        }
    }

    /// <summary>
    /// A start notch of 0 or 1, an index outside the array, or an empty slot plays nothing, and the
    /// coroutine finishes at once.
    /// </summary>
    private IEnumerator PlayShutdownTransition(int startNotch)
    {
        if (startNotch > 1)
        {
            int clipIndex = startNotch - 2;
            if (clipIndex >= 0 && clipIndex < throttleToShutdownClips.Length && throttleToShutdownClips[clipIndex] != null)
            {
                audioSource.clip = throttleToShutdownClips[clipIndex];
                audioSource.Play();
                yield return new WaitForSeconds(throttleToShutdownClips[clipIndex].length);
            }
        }
    }

    private IEnumerator InitializeAndDisableAudio()
    {
        UnmutePrimeMoverAudio();
        yield return new WaitForSeconds(1f);
        MutePrimeMoverAudio();
        
        Debug.Log("Prime mover audio player initialized and disabled");
    }
    
    private IEnumerator RestoreIdleState()
    {
        Debug.Log("Restoring idle state");
        primeMover.notch = 1;
        yield return new WaitForSeconds(0.25f);
        primeMover.notch = 0;
        Debug.Log("Idle state restored");
    }

    private IEnumerator MaintainShutdownState()
    {
        while (!engineRunning)
        {
            primeMover.running = false;
            yield return new WaitForSeconds(0.1f);
        }
    }

    private void OnEngineStartRequested(Value value)
    {
        // A start request is ignored if the engine is already running or a startup is in progress.
        if (value.BoolValue && !engineRunning && !isStarting)
        {
            StartCoroutine(StartupSequence());
        }
        // Both start and stop keys behave as momentary switches and are set back to false one
        // second later, also when the request is not acted on.
        if (value.BoolValue) StartCoroutine(ResetMomentarySwitch(ENGINE_START_KEY));
    }

    private void OnEngineStopRequested(Value value)
    {
        if (value.BoolValue && engineRunning && !isStopping)
        {
            StartCoroutine(ShutdownSequence());
        }
        // Both keys are reset one second later, whether or not the request was acted on. The reset
        // writes false, which the observers ignore.
        if (value.BoolValue) StartCoroutine(ResetMomentarySwitch(ENGINE_STOP_KEY));
    }

    /// <summary>
    /// Writing false through the indexer turns each key into a momentary switch. The observer sees
    /// that false and does nothing.
    /// </summary>
    private IEnumerator ResetMomentarySwitch(string key)
    {
        yield return new WaitForSeconds(1f);
        keyValueObject[key] = Value.Bool(false);
    }

    private IEnumerator StartupSequence()
    {
        if (isStarting) yield break;
        isStarting = true;

        // The prime-mover audio is silenced before the delay, so only the startup clip is heard.
        MutePrimeMoverAudio();
        yield return new WaitForSeconds(delayBeforeStart);

        // The player is looked up again in case it was not found when the initial state was
        // handled. If it still cannot be found, the startup is abandoned and isStarting is
        // cleared.
        if (primeMoverAudioPlayer == null)
        {
            primeMoverAudioPlayer = GetComponent<IPrimeMoverAudioPlayer>() ?? 
                                   GetComponentInChildren<IPrimeMoverAudioPlayer>() ?? 
                                   GetComponentInParent<IPrimeMoverAudioPlayer>();
        }

        if (primeMoverAudioPlayer == null)
        {
            Debug.LogError("IPrimeMoverAudioPlayer component not found.");
            isStarting = false;
            yield break;
        }

        if (startupClip != null && audioSource != null)
        {
            audioSource.clip = startupClip;
            audioSource.volume = 1f;
            audioSource.Play();
            Debug.Log("Playing startup audio.");

            // Calculate and apply the delay
            float waitTime = startupClip.length + engineAudioDelay;
            // A clip shorter than the negative delay unmutes at once. For a 1 s clip, waitTime is
            // −0.5 s and remainingTime is 1.5 s, so the sequence waits 1.5 s in total.
            if (waitTime > 0)
            {
                yield return new WaitForSeconds(waitTime);
                UnmutePrimeMoverAudio();
            }
            else
            {
                // If delay is negative, unmute immediately
                UnmutePrimeMoverAudio();
            }

            // Wait for remaining clip duration if any
            float remainingTime = startupClip.length - waitTime;
            if (remainingTime > 0)
            {
                yield return new WaitForSeconds(remainingTime);
            }
        }
        else
        {
            UnmutePrimeMoverAudio();
        }

        // Complete startup sequence
        primeMover.notch = 1;
        yield return new WaitForSeconds(0.25f);
        primeMover.notch = 0;

        primeMover.running = true;
        // Setting engineRunning ends any MaintainShutdownState loop at its next check. EngRun is
        // written so a reload restores the engine as running.
        engineRunning = true;
        keyValueObject[ENGINE_RUN_KEY] = Value.Bool(true);
        isStarting = false;
    }

    private IEnumerator ShutdownSequence()
    {
        if (isStopping) yield break;
        isStopping = true;

        // The notch is captured before it is zeroed, so the throttle-down clip matches the notch
        // the engine had. From notch 5, the clip at index 3 plays.
        int startingNotch = primeMover.notch;
        Debug.Log($"Starting shutdown sequence from notch {startingNotch}");

        primeMover.notch = 0;
        MutePrimeMoverAudio();

        // Yielding on the nested coroutine makes the shutdown clip wait until the throttle-down
        // clip has finished.
        yield return StartCoroutine(PlayShutdownTransition(startingNotch));

        if (shutdownClip != null && audioSource != null)
        {
            audioSource.clip = shutdownClip;
            audioSource.volume = 1f;
            audioSource.Play();
            Debug.Log("Playing shutdown audio.");

            yield return new WaitForSeconds(shutdownClip.length);
        }

        primeMover.running = false;
        engineRunning = false;
        keyValueObject[ENGINE_RUN_KEY] = Value.Bool(false);

        // A new polling loop starts for each shutdown, because the previous loop ended when the
        // engine was started.
        StartCoroutine(MaintainShutdownState());
        isStopping = false;
    }
    private void MutePrimeMoverAudio()
    {
        // Only acts when the found player is the concrete PrimeMoverAudioPlayer. Deactivating its
        // GameObject silences every source on it. Reactivating it triggers the OnEnable postfix
        // again, which draws a new random pitch.
        if (primeMoverAudioPlayer is PrimeMoverAudioPlayer audioPlayer)
        {
            audioPlayer.gameObject.SetActive(false);
            Debug.Log("PrimeMoverAudioPlayer deactivated.");
        }
    }

    private void UnmutePrimeMoverAudio()
    {
        if (primeMoverAudioPlayer is PrimeMoverAudioPlayer audioPlayer)
        {
            audioPlayer.gameObject.SetActive(true);
            Debug.Log("PrimeMoverAudioPlayer reactivated.");
        }
    }

    private IEnumerator FadeOutAudio()
    {
        float startVolume = audioSource.volume;

        while (audioSource.volume > 0)
        {
            // Lowers the volume by a fixed share of the starting volume each second. With a start
            // volume of 1 and fadeDuration 2, that is 0.5 per second, reaching 0 after about 2 s.
            // Afterwards the source is stopped and its volume restored for the next clip.
            audioSource.volume -= startVolume * Time.deltaTime / fadeDuration;
            yield return null;
        }

        audioSource.Stop();
        audioSource.volume = startVolume;
    }
}
