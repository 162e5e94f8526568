using Model;
using System;
using System.Collections;
using UnityEngine;

namespace GP38Scripts.RealisticPrimeMover
{
    /// <summary>
    /// SD40-2 Speed Transition Audio System
    /// 
    /// Companion script that monitors the SD40EnhancedPrimeMover for speed transitions
    /// and plays directional audio when crossing the 22 mph threshold.
    /// Separate audio clips for transitions UP (series-parallel → parallel) and DOWN (parallel → series-parallel).
    /// </summary>
    [Serializable]
    public class SD40SpeedTransitionAudio : MonoBehaviour
    {
        [Header("Speed Transition Audio Settings")]
        [Tooltip("Audio clip to play when transitioning UP (Series-Parallel to Parallel)")]
        [SerializeField] private AudioClip speedTransitionUpClip;
        
        [Tooltip("Audio clip to play when transitioning DOWN (Parallel to Series-Parallel)")]
        [SerializeField] private AudioClip speedTransitionDownClip;
        
        [Header("Audio Configuration")]
        [Tooltip("Volume level for transition audio (0.0 to 1.0)")]
        [SerializeField] private float audioVolume = 1.0f;
        
        [Tooltip("Enable debug logging for audio events")]
        [SerializeField] private bool enableDebugLogging = false;
        
        // Component references
        private SD40EnhancedPrimeMover primeMover;
        /// <summary>
        /// Assigned only at the end of initialization, so Update stays idle until then.
        /// </summary>
        private AudioSource audioSource;
        
        // Audio state tracking
        private bool wasInSpeedTransition = false;
        /// <summary>
        /// Written on every transition start but never read in this file.
        /// </summary>
        private bool lastTransitionWasUp = false;
        private SD40EnhancedPrimeMover.SpeedTransitionPhase lastTransitionPhase = SD40EnhancedPrimeMover.SpeedTransitionPhase.None;

        void Start()
        {
            // Initialization runs as a coroutine so it can wait for the prime mover before looking
            // it up.
            StartCoroutine(InitializeAudioSystem());
        }

        /// <summary>
        /// Initialize the audio system, finding the prime mover and setting up AudioSource
        /// </summary>
        private IEnumerator InitializeAudioSystem()
        {
            // Wait briefly for the prime mover to fully initialize
            yield return new WaitForSeconds(0.5f);
            
            // Find the SD40EnhancedPrimeMover component in the parent hierarchy
            primeMover = GetComponentInParent<SD40EnhancedPrimeMover>();
            
            // Only a missing prime mover disables the component; a missing clip is reported when
            // playback is tried.
            if (primeMover == null)
            {
                // GetComponentInParent also searches parents, so the prime mover may sit above
                // this object, not only on it.
                Debug.LogError($"[SD40-Audio] No SD40EnhancedPrimeMover found on {gameObject.name}. This script must be on the same GameObject as the prime mover script.");
                enabled = false;
                yield break;
            }
            
            // Setup AudioSource component
            audioSource = GetComponent<AudioSource>();
            // An existing AudioSource is used with its own 3D settings; those settings are applied
            // only to one created here.
            if (audioSource == null)
            {
                audioSource = gameObject.AddComponent<AudioSource>();
                audioSource.playOnAwake = false;
                audioSource.loop = false;
                audioSource.spatialBlend = 1.0f; // Full 3D spatial audio
                // With min 10 and max 500, volume stays full within 10 units and falls off beyond
                // that.
                audioSource.rolloffMode = AudioRolloffMode.Logarithmic; // Standard distance-based falloff
                audioSource.minDistance = 10f;
                audioSource.maxDistance = 500f;
                
                if (enableDebugLogging)
                    Debug.Log($"[SD40-Audio] Created new AudioSource component with 3D settings");
            }
            
            // Apply volume setting
            audioSource.volume = audioVolume;
            
            if (enableDebugLogging)
            {
                Debug.Log($"[SD40-Audio] Audio system initialized on {gameObject.name}");
                Debug.Log($"[SD40-Audio] Transition UP clip: {(speedTransitionUpClip != null ? speedTransitionUpClip.name : "Not assigned")}");
                Debug.Log($"[SD40-Audio] Transition DOWN clip: {(speedTransitionDownClip != null ? speedTransitionDownClip.name : "Not assigned")}");
            }
        }

        /// <summary>
        /// Monitor the prime mover for speed transition state changes
        /// </summary>
        void Update()
        {
            // Skip if not ready
            if (primeMover == null || audioSource == null)
                return;
            
            // Check current transition state
            bool currentlyInTransition = primeMover.IsInSpeedTransition();
            // The phase is read every frame even outside a transition, so lastTransitionPhase
            // always holds the previous frame's value.
            SD40EnhancedPrimeMover.SpeedTransitionPhase currentPhase = primeMover.GetSpeedTransitionPhase();
            
            // Detect transition start
            if (currentlyInTransition && !wasInSpeedTransition)
            {
                // Sound plays only on the frame the transition starts; phase changes inside one
                // transition never replay it.
                HandleTransitionStart(currentPhase);
            }
            // Detect phase changes during transition
            else if (currentlyInTransition && currentPhase != lastTransitionPhase)
            {
                if (enableDebugLogging)
                    Debug.Log($"[SD40-Audio] Transition phase changed to: {currentPhase}");
            }
            
            // Update state tracking
            wasInSpeedTransition = currentlyInTransition;
            // Both flags are updated after the checks so the next frame compares against this
            // frame's values.
            lastTransitionPhase = currentPhase;
        }

        /// <summary>
        /// Handle transition start and determine direction
        /// </summary>
        private void HandleTransitionStart(SD40EnhancedPrimeMover.SpeedTransitionPhase phase)
        {
            // Determine transition direction based on current speed
            Car locomotive = primeMover.GetComponentInParent<Car>();
            // GetComponentInParent already checks the prime mover's own object, so this second
            // lookup finds a Car only in rare cases.
            if (locomotive == null)
                locomotive = primeMover.GetComponent<Car>();
                
            if (locomotive == null)
            {
                Debug.LogWarning($"[SD40-Audio] Could not find Car component to determine transition direction");
                return;
            }
            
            // Direction comes from speed at the start of the transition; 22 mph or more counts as
            // UP, anything below as DOWN.
            float currentSpeedMph = locomotive.VelocityMphAbs;
            
            // Determine if this is transitioning UP or DOWN based on current speed
            // Using 22 mph as the transition threshold
            bool isTransitionUp = currentSpeedMph >= 22f;
            
            PlayTransitionAudio(isTransitionUp);
            lastTransitionWasUp = isTransitionUp;
        }

        /// <summary>
        /// Play the appropriate transition audio based on direction
        /// </summary>
        private void PlayTransitionAudio(bool isTransitionUp)
        {
            // Each direction has its own clip; either may be unassigned, and that case is skipped
            // quietly unless logging is on.
            AudioClip clipToPlay = isTransitionUp ? speedTransitionUpClip : speedTransitionDownClip;
            string direction = isTransitionUp ? "UP" : "DOWN";
            
            if (clipToPlay == null)
            {
                if (enableDebugLogging)
                    Debug.LogWarning($"[SD40-Audio] No audio clip assigned for transition {direction}");
                return;
            }
            
            // Play the transition audio once (no looping for transitions)
            // The source's volume is already audioVolume, so the clip plays at full scale.
            audioSource.PlayOneShot(clipToPlay);
            
            if (enableDebugLogging)
                Debug.Log($"[SD40-Audio] Playing transition {direction} audio: {clipToPlay.name}");
        }

        /// <summary>
        /// Test method to manually trigger transition UP audio (for debugging)
        /// </summary>
        public void TestTransitionUpAudio()
        {
            if (speedTransitionUpClip != null)
            {
                PlayTransitionAudio(true);
                Debug.Log("[SD40-Audio] Manual test: Transition UP audio");
            }
            else
            {
                Debug.LogWarning("[SD40-Audio] Cannot test: No transition UP clip assigned");
            }
        }

        /// <summary>
        /// Test method to manually trigger transition DOWN audio (for debugging)
        /// </summary>
        public void TestTransitionDownAudio()
        {
            if (speedTransitionDownClip != null)
            {
                PlayTransitionAudio(false);
                Debug.Log("[SD40-Audio] Manual test: Transition DOWN audio");
            }
            else
            {
                Debug.LogWarning("[SD40-Audio] Cannot test: No transition DOWN clip assigned");
            }
        }

        /// <summary>
        /// Get current audio system status for debugging
        /// </summary>
        public bool IsAudioSystemReady => primeMover != null && audioSource != null;

        /// <summary>
        /// Set transition audio volume at runtime
        /// </summary>
        public void SetVolume(float newVolume)
        {
            // Runtime changes are clamped to 0..1, but the inspector value is applied unclamped at
            // startup.
            audioVolume = Mathf.Clamp01(newVolume);
            if (audioSource != null)
                audioSource.volume = audioVolume;
        }

        /// <summary>
        /// Get status information for debugging
        /// </summary>
        public string GetAudioStatus()
        {
            if (!IsAudioSystemReady)
                return "Audio system not ready";
                
            return $"Audio System Ready | " +
                   $"UP Clip: {(speedTransitionUpClip != null ? speedTransitionUpClip.name : "None")} | " +
                   $"DOWN Clip: {(speedTransitionDownClip != null ? speedTransitionDownClip.name : "None")} | " +
                   $"Volume: {audioVolume:F1} | " +
                   $"Currently Playing: {audioSource.isPlaying}";
        }

        void OnDestroy()
        {
            if (enableDebugLogging)
                Debug.Log($"[SD40-Audio] Speed transition audio component destroyed");
        }
    }
}
