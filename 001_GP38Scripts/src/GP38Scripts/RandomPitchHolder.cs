/*
 * Holds one prime-mover audio player's base and current pitch and moves the pitch in step with a
 * speed-transition phase. That phase is read by reflection from a component named
 * SD40EnhancedPrimeMover, found further up the hierarchy. Update polls the phase every frame. When
 * the phase changes, a coroutine eases the pitch over TRANSITION_DURATION with smoothstep: to 5 %
 * above base for "Dropping", and back to base for any other phase. Each step writes the pitch onto
 * the player's loop sources and child AudioSources. PrimeMoverAudioPlayerPatches sets the base
 * through Pitch and reads CurrentPitch.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;
using Serilog;

namespace GP38Scripts;

public class RandomPitchHolder : MonoBehaviour
{
    private Audio.PrimeMoverAudioPlayer audioPlayer;
    private object sd40EnhancedPrimeMover;
    private MethodInfo getSpeedTransitionPhaseMethod;
    /// <summary>
    /// Starts as null, so a non-null phase returned on the first frame counts as a change and
    /// starts a transition. With phase "None", that transition runs from base to base.
    /// </summary>
    private object lastTransitionPhase = null;
    private Coroutine pitchTransitionCoroutine;
    
    // Pitch transition settings
    private const float PITCH_CHANGE_PERCENT = 0.05f; // ±5%
    /// <summary>
    /// Length of each pitch ease in seconds, passed to TransitionPitch as its duration.
    /// </summary>
    private const float TRANSITION_DURATION = 0.75f; // 0.75 seconds for transition
    
    public float BasePitch { get; set; }
    public float CurrentPitch { get; private set; }

    /// <summary>
    /// Start runs after PostfixOnEnable has already set Pitch on the newly added holder, so copying
    /// BasePitch here keeps the same value.
    /// </summary>
    private void Start()
    {
        audioPlayer = GetComponent<Audio.PrimeMoverAudioPlayer>();
        CurrentPitch = BasePitch;
        
        // Find SD40EnhancedPrimeMover in parent hierarchy
        FindSD40Component();
    }

    private void Update()
    {
        // Without the component or its method, Update does nothing and the pitch stays wherever
        // Pitch last set it.
        if (sd40EnhancedPrimeMover != null && getSpeedTransitionPhaseMethod != null)
        {
            // The phase comes back as an object. Equals compares boxed enum values by value, so an
            // unchanged phase does not restart the transition.
            var currentPhase = getSpeedTransitionPhaseMethod.Invoke(sd40EnhancedPrimeMover, null);
            
            // Check if phase has changed
            if (!Equals(currentPhase, lastTransitionPhase))
            {
                // HandlePhaseChange runs before lastTransitionPhase is updated, so a phase change
                // triggers exactly one new transition.
                HandlePhaseChange(currentPhase);
                lastTransitionPhase = currentPhase;
            }
        }
    }

    /// <summary>
    /// Matching by the simple type name lets this file find the component without referencing its
    /// type. The search starts at the parent, not at this object, and climbs to the root.
    /// </summary>
    private void FindSD40Component()
    {
        // Look up through parent hierarchy
        try
        {
            Transform currentTransform = transform.parent;
            while (currentTransform != null)
            {
                // Get all components on this transform level
                var components = currentTransform.GetComponents<Component>();
                
                foreach (var component in components)
                {
                    if (component != null && component.GetType().Name == "SD40EnhancedPrimeMover")
                    {
                        sd40EnhancedPrimeMover = component;
                        Log.Information("Found SD40EnhancedPrimeMover component: " + component.GetType().FullName);
                        
                        // Get the method for phase checking
                        Type type = component.GetType();
                        getSpeedTransitionPhaseMethod = type.GetMethod("GetSpeedTransitionPhase", 
                            BindingFlags.Public | BindingFlags.Instance);
                        
                        // If the component has no such method, the loop carries on upward. A later
                        // match overwrites sd40EnhancedPrimeMover. If there is no later match, the
                        // method stays null and Update does nothing.
                        if (getSpeedTransitionPhaseMethod != null)
                        {
                            Log.Information("Successfully found GetSpeedTransitionPhase method");
                            // Test call to verify method signature
                            try {
                                // The test call only logs the result. If it throws, the exception
                                // is caught, and the method is kept for Update anyway.
                                var testResult = getSpeedTransitionPhaseMethod.Invoke(sd40EnhancedPrimeMover, null);
                                Log.Information($"Test call returned: {testResult} (Type: {testResult?.GetType()})");
                            } catch (Exception ex) {
                                Debug.LogError("Error calling GetSpeedTransitionPhase: " + ex.Message);
                            }
                            return;
                        }
                        else
                        {
                            Debug.LogWarning("Found SD40EnhancedPrimeMover but couldn't find GetSpeedTransitionPhase method");
                            // List all available methods for debugging
                            Log.Information("=== All Public Methods ===");
                            var methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance);	
                            foreach (var method in methods)
                            {
                                Log.Information($"Method: {method.Name} (Return Type: {method.ReturnType})");
                            }
                        }
                    }
                }
                
                currentTransform = currentTransform.parent;
            }
            
            Log.Information("SD40EnhancedPrimeMover component not found in parent hierarchy");
        }
        catch (Exception ex)
        {
            Debug.LogError("Error finding SD40EnhancedPrimeMover: " + ex.Message);
        }
    }

    private void HandlePhaseChange(object newPhase)
    {
        string phaseName = newPhase.ToString();
        float targetPitch = BasePitch;

        // The names are matched as strings from ToString. Any name not listed keeps the base
        // pitch. With base 1.00, "Dropping" targets 1.05.
        switch (phaseName)
        {
            case "Dropping":
                targetPitch = BasePitch * 1.05f;
                break;
            
            case "Waiting":
            case "Rebuilding":
            case "None":
                targetPitch = BasePitch;
                break;
        }

        StartPitchTransition(targetPitch);
    }

    /// <summary>
    /// Stopping the running coroutine and starting from CurrentPitch means a phase change in
    /// mid-ease carries on from the pitch reached so far, with no jump back.
    /// </summary>
    private void StartPitchTransition(float targetPitch)
    {
        if (pitchTransitionCoroutine != null)
        {
            StopCoroutine(pitchTransitionCoroutine);
        }
        
        pitchTransitionCoroutine = StartCoroutine(TransitionPitch(CurrentPitch, targetPitch, TRANSITION_DURATION));
    }
    
    private IEnumerator TransitionPitch(float startPitch, float endPitch, float duration)
    {
        float elapsedTime = 0f;
        Log.Information($"Starting pitch transition from {startPitch:F3} to {endPitch:F3} over {duration} seconds");
        
        while (elapsedTime < duration)
        {
            elapsedTime += Time.deltaTime;
            // Use smooth step for more natural transition
            float t = elapsedTime / duration;
            // Smoothstep eases in and out. With 1.00 → 1.05, at 0.375 s t is 0.5 and the pitch is
            // 1.025. On the last frame t can pass 1, for example 0.8 / 0.75 ≈ 1.067, which gives
            // about 0.986. That is why the final pitch is set explicitly after the loop.
            t = t * t * (3f - 2f * t); // Smoothstep formula
            
            CurrentPitch = Mathf.Lerp(startPitch, endPitch, t);
            ApplyCurrentPitch();
            
            yield return null;
        }
        
        // Ensure we end exactly at the target
        CurrentPitch = endPitch;
        ApplyCurrentPitch();
        
        Log.Information($"Pitch transition completed. Final pitch: {CurrentPitch:F3}");
        pitchTransitionCoroutine = null;
    }
    
    /// <summary>
    /// Writes to the same targets as ApplyStoredPitch in the patches: both loop sources, then every
    /// active child AudioSource. If Start found no player on this object, nothing is written.
    /// </summary>
    private void ApplyCurrentPitch()
    {
        if (audioPlayer != null)
        {
            var loopSourceA = GetPrivateField<Audio.IAudioSource>(audioPlayer, "_loopSourceA");
            var loopSourceB = GetPrivateField<Audio.IAudioSource>(audioPlayer, "_loopSourceB");
            
            if (loopSourceA != null)
                loopSourceA.pitch = CurrentPitch;
            
            if (loopSourceB != null)
                loopSourceB.pitch = CurrentPitch;
            
            // Apply pitch to all AudioSources
            var allAudioSources = audioPlayer.GetComponentsInChildren<AudioSource>();
            foreach (var source in allAudioSources) 
                source.pitch = CurrentPitch;
        }
    }

    /// <summary>
    /// Unlike the patches' version, a missing field returns default without logging.
    /// ApplyCurrentPitch runs every frame during a transition.
    /// </summary>
    private T GetPrivateField<T>(object obj, string fieldName)
    {
        var field = obj.GetType().GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance);
        if (field != null)
            return (T)field.GetValue(obj);
        return default;
    }

    // Public property to directly set pitch
    public float Pitch
    {
        get => CurrentPitch;
        // Sets base and current pitch together. A transition that is already running keeps writing
        // CurrentPitch on its next frame, still aiming at its old target.
        set
        {
            BasePitch = value;
            CurrentPitch = value;
        }
    }
}
