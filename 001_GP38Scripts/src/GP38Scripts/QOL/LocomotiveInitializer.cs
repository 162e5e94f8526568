/*
 * Starts a locomotive's engine automatically once, by writing switch values into the
 * KeyValueObject found on a parent object. Start finds that object and checks a local guard, the
 * mod settings and the stored HasInitialized value. If all allow it, it runs a coroutine with
 * three steps: write the startup switches and EngStart, poll EngRun, then write the running
 * switches and set HasInitialized. Because HasInitialized is stored on the object and not in this
 * component, a locomotive that has finished once is skipped by later Start calls. The two
 * context-menu methods let a run be forced or the stored flag be cleared.
 */
using System.Collections;
using KeyValue.Runtime;
using UnityEngine;

namespace GP38Scripts.QOL
{
    public class LocomotiveInitializer : MonoBehaviour
    {
        private KeyValueObject locomotiveKeyValueObject;
        
        [Header("Initialization Settings")]
        [Tooltip("Delay in seconds before starting initialization")]
        public float initializationDelay = 3f;
        [Tooltip("Enable/disable this initializer")]
        public bool enableInitializer = true;
        
        /// <summary>
        /// Set as soon as a run begins, before the delay, not when it succeeds, so a failed run is
        /// not retried on this instance unless ForceInitialize or ResetInitializationFlag clears
        /// it.
        /// </summary>
        private bool hasRunInitialization = false;
        
        private void Start()
        {
            // Get the KeyValueObject from the parent
            locomotiveKeyValueObject = GetComponentInParent<KeyValueObject>();
            
            // With no parent KeyValueObject the field stays null, so both context-menu methods
            // below also do nothing for this component.
            if (locomotiveKeyValueObject == null)
            {
                Debug.LogError("[GP38Scripts] LocomotiveInitializer: Could not find KeyValueObject on parent locomotive!");
                return;
            }
            
            // Check if we should initialize
            if (enableInitializer && ShouldInitialize())
            {
                StartCoroutine(InitializeLocomotive());
            }
        }
        
        /// <summary>
        /// Returns true only if no run has started, the mod settings are absent or allow it, and
        /// HasInitialized is missing or false. For example, a missing HasInitialized key gives
        /// IsNull true, so initialization runs.
        /// </summary>
        private bool ShouldInitialize()
        {
            // Catches a second call on the same instance once a run has started.
            if (hasRunInitialization) return false;
            
            // Check mod settings if available
            if (ModLoader.settings != null && !ModLoader.settings.enableLocomotiveInitializer)
            {
                Debug.Log("[GP38Scripts] Locomotive initialization disabled in mod settings");
                return false;
            }
            
            // Check if already initialized
            var hasInitializedValue = locomotiveKeyValueObject.Get("HasInitialized");
            bool shouldInit = hasInitializedValue.IsNull || !hasInitializedValue.BoolValue;
            Debug.Log($"[GP38Scripts] Locomotive initialization check: HasInitialized = {hasInitializedValue.BoolValue}, ShouldInit = {shouldInit}");
            return shouldInit;
        }
        
        private IEnumerator InitializeLocomotive()
        {
            hasRunInitialization = true;
            
            Debug.Log($"[GP38Scripts] Starting locomotive initialization for {gameObject.name}");
            
            // Wait for initialization delay
            yield return new WaitForSeconds(initializationDelay);
            
            // Check if KeyValueObject is still valid
            if (locomotiveKeyValueObject == null)
            {
                Debug.LogWarning("[GP38Scripts] KeyValueObject became null during initialization wait");
                yield break;
            }
            
            // Phase 1: Set initial startup values
            bool phase1Success = SetInitialStartupValues();
            // Returning here leaves HasInitialized unset, so the next Start on a fresh component
            // tries the whole sequence again.
            if (!phase1Success) yield break;
            
            // Phase 2: Wait for EngRun to become true
            Debug.Log("[GP38Scripts] Phase 2: Waiting for EngRun to become true...");
            // The nested coroutine ends when EngRun is true, when the KeyValueObject is null, or
            // after its timeout. In every case control comes back here and phase 3 still runs.
            yield return StartCoroutine(WaitForEngRun());
            
            // Phase 3: Set final running values
            bool phase3Success = SetFinalRunningValues();
            if (!phase3Success) yield break;
            
            Debug.Log($"[GP38Scripts] Locomotive initialization complete for {gameObject.name}!");
        }
        
        /// <summary>
        /// Writes the startup switch set: isoswitchkv on, CSGF off, CSER and CSCFP on, then
        /// EngStart. If one write throws, the writes before it remain and the coroutine stops.
        /// </summary>
        private bool SetInitialStartupValues()
        {
            try
            {
                Debug.Log("[GP38Scripts] Phase 1: Setting initial startup values");
                
                // isoswitchkv = true
                locomotiveKeyValueObject["isoswitchkv"] = Value.Bool(true);
                
                // CSER = true
                locomotiveKeyValueObject["CSER"] = Value.Bool(true);
                
                // CSGF = false
                locomotiveKeyValueObject["CSGF"] = Value.Bool(false);
                
                // CSCFP = true
                locomotiveKeyValueObject["CSCFP"] = Value.Bool(true);
                
                // EngStart = true (start engine)
                locomotiveKeyValueObject["EngStart"] = Value.Bool(true);
                
                Debug.Log("[GP38Scripts] Phase 1 complete: Initial startup values set");
                return true;
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[GP38Scripts] Error in Phase 1 initialization: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Writes the running set by turning isoswitchkv off and CSGF on. HasInitialized is written
        /// last, so it is only set once every switch write before it has succeeded.
        /// </summary>
        private bool SetFinalRunningValues()
        {
            try
            {
                Debug.Log("[GP38Scripts] Phase 3: Setting final running values");
                
                // isoswitchkv = false (turn off isolation switch)
                locomotiveKeyValueObject["isoswitchkv"] = Value.Bool(false);
                
                // CSER = true
                locomotiveKeyValueObject["CSER"] = Value.Bool(true);
                
                // CSGF = true
                locomotiveKeyValueObject["CSGF"] = Value.Bool(true);
                
                // CSCFP = true
                locomotiveKeyValueObject["CSCFP"] = Value.Bool(true);
                
                // Mark as initialized
                locomotiveKeyValueObject["HasInitialized"] = Value.Bool(true);
                
                return true;
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[GP38Scripts] Error in Phase 3 initialization: {ex.Message}");
                return false;
            }
        }
        
        private IEnumerator WaitForEngRun()
        {
            // Each pass adds a fixed 0.5 to elapsed instead of measuring real time. The 30 s
            // timeout therefore allows at most 60 checks, each about 0.5 s of scaled game time
            // apart.
            float timeout = 30f; // Maximum time to wait for EngRun
            float elapsed = 0f;
            
            while (elapsed < timeout)
            {
                if (locomotiveKeyValueObject == null)
                {
                    Debug.LogWarning("[GP38Scripts] KeyValueObject became null while waiting for EngRun");
                    yield break;
                }
                
                var engRunValue = locomotiveKeyValueObject.Get("EngRun");
                if (!engRunValue.IsNull && engRunValue.BoolValue)
                {
                    Debug.Log("[GP38Scripts] EngRun detected as true, proceeding to final phase");
                    yield break;
                }
                
                elapsed += 0.5f;
                yield return new WaitForSeconds(0.5f);
            }
            
            Debug.LogWarning($"[GP38Scripts] Timeout waiting for EngRun after {timeout} seconds, proceeding anyway");
        }
        
        /// <summary>
        /// Skips ShouldInitialize, so the mod setting and the stored HasInitialized value are both
        /// ignored here.
        /// </summary>
        [ContextMenu("Force Initialize")]
        public void ForceInitialize()
        {
            if (locomotiveKeyValueObject != null)
            {
                // Clears only the local guard; HasInitialized is not checked on this path, so a
                // forced run repeats every phase. A run still under way is stopped first, so the
                // two do not write the switches side by side.
                hasRunInitialization = false;
                StopAllCoroutines();
                StartCoroutine(InitializeLocomotive());
            }
        }
        
        /// <summary>
        /// Only clears the flags and starts no run. Start runs once per component, so the cleared
        /// stored flag takes effect when a later component's Start reads it, or through
        /// ForceInitialize.
        /// </summary>
        [ContextMenu("Reset Initialization Flag")]
        public void ResetInitializationFlag()
        {
            if (locomotiveKeyValueObject != null)
            {
                locomotiveKeyValueObject["HasInitialized"] = Value.Bool(false);
                hasRunInitialization = false;
                Debug.Log("[GP38Scripts] Reset HasInitialized flag");
            }
        }
    }
}
