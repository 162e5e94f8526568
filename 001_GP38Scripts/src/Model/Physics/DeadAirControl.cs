using UnityEngine;
using KeyValue.Runtime;
using Model.Physics;

namespace Model.Physics
{
    /// <summary>
    /// Sets the compressor limits from the engine-state keys, and while equalizing holds the brake
    /// cylinder at main reservoir pressure when it drops lower.
    /// </summary>
    public class DeadAirControl : MonoBehaviour
    {
        private LocomotiveAirSystem _airSystem;
        private KeyValueObject _keyValueObject;

        // Constants for compressor limits
        private const float ENGINE_ON_COMPRESSOR_LOWER = 128f;
        private const float ENGINE_ON_COMPRESSOR_UPPER = 140f;
        /// <summary>
        /// With both limits at 0, the compressor has no range while the engine is off.
        /// </summary>
        private const float ENGINE_OFF_COMPRESSOR_LIMIT = 0f;
        private const float PRESSURE_THRESHOLD = 0.25f; // Pressure threshold for re-equalization
        private const float WAIT_TIME = 2f; // Wait time in seconds when re-equalization is required

        // Boolean flags for tracking state
        private bool _isEqualizing = false; // Used for pressure equalization
        private float _waitTimer = 0f;       // Timer for waiting after re-equalization breaks
        private bool _isWaiting = false;     // Flag indicating whether the system is in a waiting period
        private bool _engineShuttingDown = false; // Flag to track if engine is in the shutdown process
        private bool _hasReceivedEngStart = false; // Track if we've received at least one EngStart signal

        private void Awake()
        {
            // Get the LocomotiveAirSystem and KeyValueObject from parent components
            _airSystem = GetComponentInParent<LocomotiveAirSystem>();
            _keyValueObject = GetComponentInParent<KeyValueObject>();

            // Check if required components are found
            if (_airSystem == null || _keyValueObject == null)
            {
                Debug.LogError("DeadAirControl requires LocomotiveAirSystem and KeyValueObject components in parent hierarchy");
                // Disabling the component stops FixedUpdate from using the missing air system.
                enabled = false;
                return;
            }

            // Observe changes in the KeyValue flags
            _keyValueObject.Observe("EngRun", OnEngineRunningChanged);
            _keyValueObject.Observe("EngStart", OnEngineStartChanged);
            _keyValueObject.Observe("EngStop", OnEngineStopChanged);

            // Initial state setup - only set compressor limits if engine is running and not in shutdown
            if (_keyValueObject["EngRun"].BoolValue && !_engineShuttingDown)
            {
                SetCompressorLimits(true);
            }
        }

        private void OnEngineStartChanged(Value value)
        {
            if (value.BoolValue)
            {
                _hasReceivedEngStart = true;
                _engineShuttingDown = false;
            }
        }

        private void OnEngineStopChanged(Value value)
        {
            if (value.BoolValue)
            {
                // The shutdown flag blocks the engine-on limits until EngRun goes false or a new
                // EngStart arrives.
                _engineShuttingDown = true;
                _hasReceivedEngStart = false;
                SetCompressorLimits(false);
            }
        }

        private void OnEngineRunningChanged(Value value)
        {
            bool engineRunning = value.BoolValue;
            
            // Only set engine-on limits if we've properly gone through the startup sequence
            // and we're not in the shutdown process
            if (engineRunning && !_engineShuttingDown && 
                (_hasReceivedEngStart || (!_hasReceivedEngStart && Time.timeSinceLevelLoad < 1.0f)))
            {
                SetCompressorLimits(true);
            }
            else if (!engineRunning)
            {
                SetCompressorLimits(false);
                // Shutdown ends once the engine has stopped, so a later start is accepted again.
                _engineShuttingDown = false;
            }
        }

        private void SetCompressorLimits(bool engineRunning)
        {
            if (engineRunning)
            {
                _airSystem.compressorLimitLower = ENGINE_ON_COMPRESSOR_LOWER;
                _airSystem.compressorLimitUpper = ENGINE_ON_COMPRESSOR_UPPER;
            }
            else
            {
                _airSystem.compressorLimitLower = ENGINE_OFF_COMPRESSOR_LIMIT;
                _airSystem.compressorLimitUpper = ENGINE_OFF_COMPRESSOR_LIMIT;
            }
        }
        
        private bool ArePressuresEqual()
        {
            float mainReservoirPressure = _airSystem.MainReservoir.Pressure;
            float brakeCylinderPressure = _airSystem.BrakeCylinder.Pressure;
            
            // Equal if the difference is within the threshold
            float pressureDifference = Mathf.Abs(mainReservoirPressure - brakeCylinderPressure);
            // Pressures within 0.25 of each other count as equal.
            return pressureDifference <= PRESSURE_THRESHOLD;
        }

        private void FixedUpdate()
        {
            float mainReservoirPressure = _airSystem.MainReservoir.Pressure;
            float brakeCylinderPressure = _airSystem.BrakeCylinder.Pressure;

            // Equalization is paused for 2 s after a break, counted in fixed steps.
            if (_isWaiting)
            {
                _waitTimer -= Time.fixedDeltaTime;
                if (_waitTimer <= 0f)
                {
                    _isWaiting = false; // Resume after waiting period
                }
            }

            // If not waiting, proceed with the normal dead air control logic
            else if (!_isEqualizing)
            {
                if (ArePressuresEqual())
                {
                    _isEqualizing = true; // Start pressure equalization
                }
            }
            else
            {
                // Equalization breaks only when the cylinder falls below the reservoir by more
                // than the threshold.
                if (!ArePressuresEqual() && brakeCylinderPressure < mainReservoirPressure)
                {
                    _isEqualizing = false; // Break out of equalization if conditions are not met
                    _isWaiting = true;     // Begin waiting period
                    _waitTimer = WAIT_TIME; // Set the wait time to 2 seconds
                }
                // Only the brake cylinder is ever lowered, and only when it exceeds the reservoir
                // by more than 0.25. For example, a cylinder at 60 with a reservoir at 50 is set
                // to 50.
                if (_isEqualizing && mainReservoirPressure < brakeCylinderPressure - PRESSURE_THRESHOLD)
                {
                    // Equalize the brake cylinder to the main reservoir pressure
                    _airSystem.BrakeCylinder.Pressure = mainReservoirPressure;
                }
            }
        }
    }
}
