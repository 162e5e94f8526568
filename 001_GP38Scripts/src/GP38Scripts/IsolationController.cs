/*
 * Silences the diesel prime mover's sound while an isolation key is on or an engine-run key is
 * off, and leaves the throttle itself alone. Start finds the PrimeMover, KeyValueObject,
 * locomotive and air system in the parent hierarchy and seeds the two state flags from the keys.
 * For a DieselLocomotive it also uses reflection to reach the private audio player and its Notch
 * property. Update then polls both keys every frame and runs the activate or deactivate step when
 * a key changes. It also writes 0 to the audio player's Notch whenever isolation is on or the
 * engine is off. Leaving isolation with the engine running puts the audio back on the throttle
 * notch and, with multi-unit enabled, copies the lead unit's notch.
 */
using UnityEngine;
using Model;
using Model.Physics;
using KeyValue.Runtime;

namespace GP38Scripts
{
    public class IsolationController : MonoBehaviour
    {
        private PrimeMover primeMover;
        private KeyValueObject keyValueObject;
        private BaseLocomotive locomotive;
        private LocomotiveAirSystem locomotiveAirSystem;
        private DieselLocomotive dieselLocomotive;
        /// <summary>
        /// These flags hold the state last applied, and they change only through the Activate and
        /// Deactivate methods, each of which guards against running twice.
        /// </summary>
        private bool isIsolationActive = false;
        private bool isEngRunActive = false;
        /// <summary>
        /// These are the last raw values read from the keys, compared each frame so actions run
        /// only on a change; both start at 0, the value an unset key also reads as.
        /// </summary>
        private int lastKnownIsoState = 0;
        private int lastKnownEngRunState = 0;

        // Audio player override
        private object primeMoverAudioPlayer;
        /// <summary>
        /// SetupAudioPlayerReflection fills these handles; if any stays null, both the notch
        /// override and the throttle sync do nothing.
        /// </summary>
        private System.Reflection.FieldInfo audioPlayerField;
        private System.Reflection.PropertyInfo audioPlayerNotchProperty;

        // Key value keys
        private const string IsoSwitchKey = "isoswitchkv";
        /// <summary>
        /// Both keys are read as ints, and only 1 counts as on, so 0 or any other number, such as
        /// 2, counts as off.
        /// </summary>
        private const string EngRunKey = "CSER";

        private void Start()
        {
            Debug.Log("Isolation Controller Active");
            primeMover = GetComponentInParent<PrimeMover>();
            if (primeMover == null)
            {
                Debug.LogError("PrimeMover component not found.");
            }

            keyValueObject = GetComponentInParent<KeyValueObject>();
            // Without a KeyValueObject no keys are read and both flags stay false, so the "engine
            // not running" half of the override condition holds every frame.
            if (keyValueObject == null)
            {
                Debug.LogError("KeyValueObject not found.");
            }
            else
            {
                // Initialize state on startup
                LoadIsolationState();
                // Seeding runs before the reflection setup, which is fine because the activate
                // calls only set flags. With an engine-run value of 0, DeactivateEngineRun does
                // nothing, since isEngRunActive already starts false.
                LoadEngineRunState();
            }

            locomotive = GetComponentInParent<BaseLocomotive>();
            dieselLocomotive = GetComponentInParent<DieselLocomotive>();
            if (locomotive != null)
            {
                // The cast yields null if air is not a LocomotiveAirSystem, and the check below
                // logs that case.
                locomotiveAirSystem = locomotive.air as LocomotiveAirSystem;
            }

            if (locomotiveAirSystem == null)
            {
                Debug.LogError("LocomotiveAirSystem not found.");
            }

            // Set up audio player reflection for diesel locomotives
            if (dieselLocomotive != null)
            {
                SetupAudioPlayerReflection();
            }
        }

        private void Update()
        {
            // Isolation is checked before engine run, so if both keys change in the same frame,
            // DeactivateIsolation still sees the old engine-run flag and may skip its syncs.
            CheckAndUpdateIsolationState();
            CheckAndUpdateEngineRunState();

            // If isolation is active or engine is not running, continuously enforce audio player to 0
            if ((isIsolationActive || !isEngRunActive) && primeMoverAudioPlayer != null)
            {
                // The notch is written every frame rather than once, so the zero holds for as long
                // as the condition does; for example, isolation 0 with engine run 0 still forces
                // 0.
                OverrideAudioPlayerNotch();
            }
        }

        private void SetupAudioPlayerReflection()
        {
            try
            {
                // Get the audio player field
                audioPlayerField = typeof(DieselLocomotive).GetField("_primeMoverAudioPlayer",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                // The field is looked up as a non-public instance field declared on
                // DieselLocomotive. Its value is read only here at Start, so a null player at that
                // moment disables the override for good.
                if (audioPlayerField != null)
                {
                    primeMoverAudioPlayer = audioPlayerField.GetValue(dieselLocomotive);

                    if (primeMoverAudioPlayer != null)
                    {
                        // Get the Notch property from the audio player
                        audioPlayerNotchProperty = primeMoverAudioPlayer.GetType()
                            .GetProperty("Notch");

                        // GetProperty with only a name matches public members, so a non-public
                        // Notch is not found.
                        if (audioPlayerNotchProperty != null)
                        {
                            Debug.Log("Successfully set up audio player reflection");
                        }
                        else
                        {
                            Debug.LogError("Could not find Notch property on audio player");
                        }
                    }
                }
                else
                {
                    Debug.LogError("Could not find _primeMoverAudioPlayer field");
                }
            }
            catch (System.Exception e)
            {
                // After any reflection exception, the handles not yet assigned stay null, which
                // turns the override and the sync into no-ops.
                Debug.LogError($"Error setting up audio player reflection: {e.Message}");
            }
        }

        private void OverrideAudioPlayerNotch()
        {
            try
            {
                if (audioPlayerNotchProperty != null && primeMoverAudioPlayer != null)
                {
                    // The 0 is passed as a boxed int, and because this runs every frame, a failing
                    // SetValue logs once per frame while the condition lasts.
                    audioPlayerNotchProperty.SetValue(primeMoverAudioPlayer, 0);
                }
            }
            catch (System.Exception e)
            {
                Debug.LogError($"Error overriding audio player notch: {e.Message}");
            }
        }

        private void CheckAndUpdateIsolationState()
        {
            if (keyValueObject != null)
            {
                int currentState = GetIsolationState();
                if (currentState != lastKnownIsoState)
                {
                    // Any value other than 1, such as 2, takes the deactivate branch.
                    if (currentState == 1)
                    {
                        ActivateIsolation();
                    }
                    else
                    {
                        DeactivateIsolation();
                    }
                    // The stored value is updated after acting, so a change from 0 to 2 still
                    // counts as a change even though the flag was already off.
                    lastKnownIsoState = currentState;
                }
            }
        }

        private void CheckAndUpdateEngineRunState()
        {
            if (keyValueObject != null)
            {
                int currentState = GetEngineRunState();
                if (currentState != lastKnownEngRunState)
                {
                    if (currentState == 1)
                    {
                        ActivateEngineRun();
                    }
                    else
                    {
                        DeactivateEngineRun();
                    }
                    lastKnownEngRunState = currentState;
                }
            }
        }

        private int GetIsolationState()
        {
            if (keyValueObject != null)
            {
                return keyValueObject[IsoSwitchKey].IntValueOrDefault(0);
            }
            return 0; // Default to 0 if keyValueObject is null
        }

        private int GetEngineRunState()
        {
            if (keyValueObject != null)
            {
                return keyValueObject[EngRunKey].IntValueOrDefault(0);
            }
            return 0; // Default to 0 if keyValueObject is null
        }

        private void ActivateIsolation()
        {
            if (!isIsolationActive)
            {
                isIsolationActive = true;
                Debug.Log("Isolation Activated - Audio will stay at idle, throttle lever remains functional");
                // In isolation mode, audio players stay at idle, throttle lever still works
                // This makes the locomotive quiet while you move it around the yard
            }
        }

        private void ActivateEngineRun()
        {
            if (!isEngRunActive)
            {
                isEngRunActive = true;
                Debug.Log("Engine Run Activated - Engine is running");
            }
        }

        private void DeactivateIsolation()
        {
            if (isIsolationActive)
            {
                // Sync audio player back with throttle position before exiting isolation (only if engine is running)
                if (isEngRunActive)
                {
                    // The audio follows the throttle only while the engine runs; when it is off,
                    // Update keeps forcing 0 anyway. This sync happens before the flag clears, so
                    // its value is in place before the override stops.
                    SyncAudioPlayerWithThrottle();
                }

                isIsolationActive = false;
                Debug.Log("Isolation Deactivated");

                // If connected to another locomotive, sync back with lead unit (only if engine is running)
                if (ShouldSyncWithLeadLocomotive() && isEngRunActive)
                {
                    // This step changes the prime mover's real notch, not just the audio, and
                    // needs multi-unit enabled on the air system as well as a running engine.
                    SyncWithLeadLocomotive();
                }
            }
        }

        private void DeactivateEngineRun()
        {
            if (isEngRunActive)
            {
                isEngRunActive = false;
                Debug.Log("Engine Run Deactivated - Engine is shut down, audio will stay at idle");
                // When engine run is deactivated, we keep overriding the audio player to 0
                // This affects both isolation mode and engine shutdown scenarios
            }
        }

        private void SyncAudioPlayerWithThrottle()
        {
            try
            {
                // All three objects must exist, or the sync is skipped without a log.
                if (audioPlayerNotchProperty != null && primeMoverAudioPlayer != null && primeMover != null)
                {
                    // Set audio player to match current throttle position
                    audioPlayerNotchProperty.SetValue(primeMoverAudioPlayer, primeMover.notch);
                    Debug.Log($"Audio player synced to throttle position: notch {primeMover.notch}");
                }
            }
            catch (System.Exception e)
            {
                Debug.LogError($"Error syncing audio player with throttle: {e.Message}");
            }
        }

        /// <summary>
        /// This only checks that multi-unit is enabled; SyncWithLeadLocomotive treats a null from
        /// its reflected call as "no lead unit".
        /// </summary>
        private bool ShouldSyncWithLeadLocomotive()
        {
            // Check if multi-unit valve is enabled and there's a lead unit
            return locomotive != null && locomotiveAirSystem != null && locomotiveAirSystem.IsMuEnabled;
        }

        private void SyncWithLeadLocomotive()
        {
            // Use reflection to call the private FindMuSourceLocomotive method
            var findMuSourceMethod = locomotive.GetType().GetMethod("FindMuSourceLocomotive",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

            // The method is looked up on the locomotive's runtime type as a non-public instance
            // method; if it is not found, nothing happens and nothing is logged.
            if (findMuSourceMethod != null)
            {
                // The method is invoked with no arguments, and its result is cast to
                // BaseLocomotive; null means there is no source unit to follow.
                var muSourceLocomotive = (BaseLocomotive)findMuSourceMethod.Invoke(locomotive, null);
                if (muSourceLocomotive != null)
                {
                    // The lead's PrimeMover is searched from the lead's own object upward.
                    var leadPrimeMover = muSourceLocomotive.GetComponentInParent<PrimeMover>();
                    if (leadPrimeMover != null && primeMover != null)
                    {
                        primeMover.notch = leadPrimeMover.notch;
                        Debug.Log($"Synced notch with lead locomotive: {leadPrimeMover.notch}");
                    }
                }
            }
        }

        private void LoadIsolationState()
        {
            if (keyValueObject != null)
            {
                int state = GetIsolationState();
                // Sync the initial state without triggering actions
                lastKnownIsoState = state;
                // lastKnownIsoState is set first, so Update's first poll sees no change. Only the
                // activate path is taken here, so loading never runs the exit-isolation syncs.
                if (state == 1)
                {
                    ActivateIsolation();
                }
            }
        }

        private void LoadEngineRunState()
        {
            if (keyValueObject != null)
            {
                int state = GetEngineRunState();
                // Sync the initial state without triggering actions
                lastKnownEngRunState = state;
                if (state == 1)
                {
                    ActivateEngineRun();
                }
                else
                {
                    DeactivateEngineRun();
                }
            }
        }
    }
}
