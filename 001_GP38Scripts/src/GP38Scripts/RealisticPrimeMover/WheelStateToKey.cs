using Model;
using UnityEngine;

namespace GP38Scripts.RealisticPrimeMover
{
    /// <summary>
    /// Monitors wheel state changes on a locomotive and publishes slip/lock information
    /// to the KeyValue system for use by automation scripts.
    /// 
    /// This script should be attached as a child object to a BaseLocomotive and uses
    /// GetComponentInParent to find the locomotive component automatically.
    /// 
    /// This addresses the issue where BaseLocomotive.WheelState isn't published as a
    /// BaseControlsKeyValue like other engine properties, making it difficult for
    /// automation scripts to detect wheel slip and apply sanding.
    /// </summary>
    public class WheelStateToKey : MonoBehaviour
    {
        [Header("KeyValue Keys Configuration")]
        [Tooltip("KeyValue key name for the wheel slip state")]
        [SerializeField] private string slipKeyName = "wheelSlip";
        
        [Tooltip("KeyValue key name for the wheel lock state")]
        [SerializeField] private string lockKeyName = "wheelLock";
        
        [Tooltip("KeyValue key name for the wheel tracking state (optional)")]
        [SerializeField] private string trackingKeyName = "wheelTracking";
        
        [Tooltip("Enable tracking state monitoring (optional, adds wheelTracking KeyValue)")]
        [SerializeField] private bool enableTrackingMonitoring = false;
        
        [Header("Debug Information")]
        [Tooltip("Show current wheel state in inspector for debugging")]
        [SerializeField] private CarWheelState currentWheelState = CarWheelState.Tracking;
        
        // Private fields
        private BaseLocomotive locomotive;
        private CarWheelState previousWheelState;
        private bool isInitialized = false;
        
        private void Awake()
        {
            // Find the BaseLocomotive component in parent objects
            locomotive = GetComponentInParent<BaseLocomotive>();
            
            if (locomotive == null)
            {
                Serilog.Log.Information($"WheelStateToKey: No BaseLocomotive found in parent objects of {gameObject.name}. " +
                                      "This script must be attached to a child of a BaseLocomotive.");
                // Turning the component off stops Start and Update from running, so no keys are
                // published for a car that is not a locomotive.
                enabled = false;
                return;
            }
            
            Serilog.Log.Information($"WheelStateToKey: Successfully found BaseLocomotive: {locomotive.DisplayName}");
        }
        
        private void Start()
        {
            if (locomotive == null) return;
            
            // Initialize previous state and set initial KeyValues
            previousWheelState = locomotive.WheelState;
            // The first state is published at once in Start, so scripts can read the keys before
            // any change happens.
            currentWheelState = previousWheelState;
            
            // Set initial KeyValue states
            UpdateKeyValues(previousWheelState);
            
            // Update and RefreshKeyValueStates do nothing until this flag is set, which keeps them
            // from publishing before the first state is captured.
            isInitialized = true;
            Serilog.Log.Information($"WheelStateToKey: Initialized with wheel state: {previousWheelState}");
        }
        
        private void Update()
        {
            if (locomotive == null || !isInitialized) return;
            
            // Check for wheel state changes
            CarWheelState currentState = locomotive.WheelState;
            currentWheelState = currentState; // Update inspector display
            
            // Keys are written only when the state changes, not on every frame; nothing outside
            // this component can change previousWheelState.
            if (currentState != previousWheelState)
            {
                Serilog.Log.Information($"WheelStateToKey: Wheel state changed from {previousWheelState} to {currentState}");
                UpdateKeyValues(currentState);
                previousWheelState = currentState;
            }
        }
        
        /// <summary>
        /// Updates the KeyValue system with the current wheel state information
        /// </summary>
        private void UpdateKeyValues(CarWheelState wheelState)
        {
            // Access the locomotive's KeyValue object (inherited from Car class)
            if (locomotive?.KeyValueObject == null)
            {
                // If there is no key value object, nothing is published and previousWheelState
                // still moves forward in Update, so this change is not retried.
                return;
            }
            
            // Update slip state - true when wheels are slipping
            bool isSlipping = wheelState == CarWheelState.Slipping;
            // Slip and lock are both written each time, so a change from Slipping to Locked also
            // clears the slip key.
            locomotive.KeyValueObject[slipKeyName] = KeyValue.Runtime.Value.Bool(isSlipping);
            
            // Update lock state - true when wheels are locked  
            bool isLocked = wheelState == CarWheelState.Locked;
            locomotive.KeyValueObject[lockKeyName] = KeyValue.Runtime.Value.Bool(isLocked);
            
            // Optionally update tracking state
            if (enableTrackingMonitoring)
            {
                // The tracking key is never written while monitoring is off, so scripts should not
                // expect it to exist.
                bool isTracking = wheelState == CarWheelState.Tracking;
                locomotive.KeyValueObject[trackingKeyName] = KeyValue.Runtime.Value.Bool(isTracking);
            }
            
            Debug.Log($"WheelStateToKey: Updated KeyValues - Slip: {isSlipping}, Lock: {isLocked}" +
                     (enableTrackingMonitoring ? $", Tracking: {wheelState == CarWheelState.Tracking}" : ""));
        }
        
        /// <summary>
        /// Manual refresh of KeyValue states (useful for debugging or external calls)
        /// </summary>
        [ContextMenu("Refresh KeyValue States")]
        public void RefreshKeyValueStates()
        {
            if (locomotive != null && isInitialized)
            {
                UpdateKeyValues(locomotive.WheelState);
                Serilog.Log.Information("WheelStateToKey: Manually refreshed KeyValue states");
            }
        }
        
        /// <summary>
        /// Get the current wheel state from the locomotive
        /// </summary>
        public CarWheelState GetCurrentWheelState()
        {
            // With no locomotive this returns Tracking, while IsTracking returns false, because a
            // null-conditional comparison with null gives false.
            return locomotive?.WheelState ?? CarWheelState.Tracking;
        }
        
        /// <summary>
        /// Check if wheels are currently slipping
        /// </summary>
        public bool IsSlipping()
        {
            return locomotive?.WheelState == CarWheelState.Slipping;
        }
        
        /// <summary>
        /// Check if wheels are currently locked
        /// </summary>
        public bool IsLocked()
        {
            return locomotive?.WheelState == CarWheelState.Locked;
        }
        
        /// <summary>
        /// Check if wheels are currently tracking normally
        /// </summary>
        public bool IsTracking()
        {
            return locomotive?.WheelState == CarWheelState.Tracking;
        }
    }
}
