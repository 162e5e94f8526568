/*
 * Harmony postfixes on PrimeMoverAudioPlayer that give each player its own slightly randomized
 * pitch and, for players under a SpecialPrimeMoverModifier, swap in a
 * CustomPrimeMoverAudioProfile. When OnEnable runs, the player gets a fresh pitch in a
 * RandomPitchHolder, all its sources are stopped, clips are loaded for the current notch, and one
 * FuelStateManager is attached to the locomotive. After the Notch setter runs, the stored pitch is
 * written back onto the sources. The private loop sources _loopSourceA and _loopSourceB are
 * reached by reflection. FuelStateManager calls PostfixOnEnable, StartPlaying and
 * StopAllAudioSources directly when fuel returns or runs out.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Serilog;
using Audio;

namespace GP38Scripts;
[HarmonyPatch(typeof(PrimeMoverAudioPlayer))]
public class PrimeMoverAudioPlayerPatches
{
    private static readonly System.Random random = new(); // To generate random pitch offsets

    [HarmonyPatch("OnEnable")]
    [HarmonyPostfix]
    public static void PostfixOnEnable(PrimeMoverAudioPlayer __instance)
    {
        // Apply a slight randomized pitch offset to the base pitch
        var offset = (float)(0.98 + random.NextDouble() * (1.02 - 0.98)); // Offset between 0.98 and 1.02
        var pitchHolder = __instance.gameObject.GetComponent<RandomPitchHolder>();
        
        if (pitchHolder == null)
        {
            pitchHolder = __instance.gameObject.AddComponent<RandomPitchHolder>();
        }
        // The Pitch setter sets both BasePitch and CurrentPitch, so every OnEnable starts from a
        // new random base. SetupInitialAudioState and ChangeAudioClips read CurrentPitch from this
        // holder without a null check, so the holder must exist before they run.
        pitchHolder.Pitch = offset;

        // Stop all audio sources
        StopAllAudioSources(__instance);
        
        // Only apply custom functionality to PrimeMovers marked with SpecialPrimeMoverModifier
        var specialPrimeMover = __instance.GetComponentInParent<SpecialPrimeMoverModifier>();
        if (specialPrimeMover != null)
        {
            // Assign the custom audio profile
            var customProfile = __instance.GetComponentInParent<CustomPrimeMoverAudioProfile>();
            if (customProfile != null)
            {
                // The assignment compiles, so the custom profile can be assigned to the player's
                // profile field. From here on the player uses the custom profile in place of its
                // own.
                __instance.profile = customProfile;

                // Set up the initial clips and pitch
                SetupInitialAudioState(__instance, customProfile);
            }
            else
            {
                Debug.LogError("CustomPrimeMoverAudioProfile component is missing on the GameObject.");
            }
            var locomotive = __instance.GetComponentInParent<Model.BaseLocomotive>();
            // OnEnable runs on every reactivation and for every player under the locomotive. The
            // GetComponent check keeps the locomotive to one FuelStateManager, and so to one
            // subscription to the fuel event.
            if (locomotive != null && locomotive.GetComponent<FuelStateManager>() == null)
            {
                var fuelManager = locomotive.gameObject.AddComponent<FuelStateManager>();
                fuelManager.Initialize(locomotive);
            }
        }

        LogCurrentState(__instance);
    }

    /// <summary>
    /// This is a postfix, so it runs after the original Notch setter. Whatever pitch remains on the
    /// sources after a notch change is then the holder's.
    /// </summary>
    [HarmonyPatch("Notch", MethodType.Setter)]
    [HarmonyPostfix]
    public static void PostfixNotchSetter(PrimeMoverAudioPlayer __instance)
    {
        // Only apply custom functionality to PrimeMovers marked with SpecialPrimeMoverModifier
        var specialPrimeMover = __instance.GetComponentInParent<SpecialPrimeMoverModifier>();
        if (specialPrimeMover != null)
        {
            ApplyStoredPitch(__instance);
        }
    }

    /// <summary>
    /// The pitch goes onto both reflected loop sources through IAudioSource, and then onto every
    /// active Unity AudioSource in the player's children. A missing holder only logs a warning and
    /// leaves the pitches unchanged.
    /// </summary>
    private static void ApplyStoredPitch(PrimeMoverAudioPlayer player)
    {
        var pitchHolder = player.gameObject.GetComponent<RandomPitchHolder>();
        if (pitchHolder == null)
        {
            Debug.LogWarning("RandomPitchHolder not found, cannot apply stored pitch.");
            return;
        }

        var storedPitch = pitchHolder.CurrentPitch;

        // Apply the stored pitch to the audio sources
        var loopSourceA = GetPrivateField<IAudioSource>(player, "_loopSourceA");
        var loopSourceB = GetPrivateField<IAudioSource>(player, "_loopSourceB");

        if (loopSourceA != null)
            loopSourceA.pitch = storedPitch;

        if (loopSourceB != null)
            loopSourceB.pitch = storedPitch;

        // Apply pitch to all AudioSources
        var allAudioSources = player.GetComponentsInChildren<AudioSource>();
        foreach (var source in allAudioSources) source.pitch = storedPitch;
    }

    /// <summary>
    /// Both loop sources get the clip for the current notch from profile.notchLoops, plus the
    /// holder's pitch. Playback is not started here.
    /// </summary>
    private static void SetupInitialAudioState(PrimeMoverAudioPlayer player, CustomPrimeMoverAudioProfile profile)
    {
        var loopSourceA = GetPrivateField<IAudioSource>(player, "_loopSourceA");
        var loopSourceB = GetPrivateField<IAudioSource>(player, "_loopSourceB");
        var pitch = player.gameObject.GetComponent<RandomPitchHolder>().CurrentPitch;

        if (loopSourceA != null)
        {
            loopSourceA.clip = profile.notchLoops[player.Notch];
            loopSourceA.pitch = pitch;
        }

        if (loopSourceB != null)
        {
            loopSourceB.clip = profile.notchLoops[player.Notch];
            loopSourceB.pitch = pitch;
        }
    }

    /// <summary>
    /// Returns true if either loop source reports that it is playing. A source whose field is
    /// missing or null counts as not playing.
    /// </summary>
    private static bool IsAnyAudioSourcePlaying(PrimeMoverAudioPlayer player)
    {
        var loopSourceA = GetPrivateField<IAudioSource>(player, "_loopSourceA");
        var loopSourceB = GetPrivateField<IAudioSource>(player, "_loopSourceB");
        return (loopSourceA != null && loopSourceA.isPlaying) || (loopSourceB != null && loopSourceB.isPlaying);
    }

    /// <summary>
    /// Does the same as SetupInitialAudioState and then calls Play on each source. This restarts
    /// the source with the clip for the new notch.
    /// </summary>
    private static void ChangeAudioClips(PrimeMoverAudioPlayer player, CustomPrimeMoverAudioProfile profile)
    {
        var loopSourceA = GetPrivateField<IAudioSource>(player, "_loopSourceA");
        var loopSourceB = GetPrivateField<IAudioSource>(player, "_loopSourceB");
        var pitch = player.gameObject.GetComponent<RandomPitchHolder>().CurrentPitch;

        // Change the audio clips for both sources and restart playback
        if (loopSourceA != null)
        {
            loopSourceA.clip = profile.notchLoops[player.Notch];
            loopSourceA.pitch = pitch;
            loopSourceA.Play(); // Restart playback with the new clip
        }

        if (loopSourceB != null)
        {
            loopSourceB.clip = profile.notchLoops[player.Notch];
            loopSourceB.pitch = pitch;
            loopSourceB.Play(); // Restart playback with the new clip
        }
    }

    /// <summary>
    /// StartPlaying is non-public, so it is looked up by name on each call and invoked with no
    /// arguments. If it is not found, an error is logged and nothing plays.
    /// </summary>
    internal static void StartPlaying(PrimeMoverAudioPlayer player)
    {
        // Reflection to call StartPlaying
        var startPlayingMethod = typeof(PrimeMoverAudioPlayer).GetMethod("StartPlaying",
            BindingFlags.Instance | BindingFlags.NonPublic);
        if (startPlayingMethod != null)
            startPlayingMethod.Invoke(player, null);
        else
            Debug.LogError("Failed to access the StartPlaying method.");
    }

    /// <summary>
    /// Reads a non-public instance field by name. If no such field exists, it logs an error and
    /// returns default, which is null for IAudioSource. Callers null-check the result.
    /// </summary>
    private static T GetPrivateField<T>(object obj, string fieldName)
    {
        var field = obj.GetType().GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance);
        if (field != null) return (T)field.GetValue(obj);

        Debug.LogError($"Field '{fieldName}' not found in object of type {obj.GetType()}");
        return default;
    }

    /// <summary>
    /// Calls Stop only on sources that are playing. Clip, volume and pitch are left as they are, so
    /// a later StartPlaying resumes with the same settings.
    /// </summary>
    public static void StopAllAudioSources(PrimeMoverAudioPlayer player)
    {
        // Get all AudioSource components attached to this object or its children
        var audioSources = player.GetComponentsInChildren<AudioSource>();
        
        foreach (var source in audioSources)
        {
            if (source.isPlaying) 
                source.Stop();
        }
    }

    private static void LogCurrentState(PrimeMoverAudioPlayer player)
    {
        var loopSourceA = GetPrivateField<IAudioSource>(player, "_loopSourceA");
        var loopSourceB = GetPrivateField<IAudioSource>(player, "_loopSourceB");

    }
}
