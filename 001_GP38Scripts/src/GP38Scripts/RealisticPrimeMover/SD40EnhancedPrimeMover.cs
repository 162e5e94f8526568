using System;
using System.Collections;
using System.Reflection;
using UnityEngine;
using Model;
using Model.Physics;
using KeyValue.Runtime;

namespace GP38Scripts.RealisticPrimeMover
{
    /// <summary>
    /// Enhanced prime mover controller for EMD SD40-2 units with 3,000 HP limit
    /// EMD 645E3 turbocharged prime mover
    /// Two-phase speed transition system: 23-20mph transition capability with wheelslip integration
    /// Wheelslip control: I/R drop management during slip events and recovery
    /// </summary>
    [Serializable]
    public class SD40EnhancedPrimeMover : MonoBehaviour
    {
        [Header("Enhanced Prime Mover")]
        [SerializeField] private bool enableEnhancement = true;
        [SerializeField] private bool showDebugInfo = false;
        [SerializeField] private float debugUpdateInterval = 2f;

        [Header("Horsepower Settings")]
        [SerializeField] private float maxHorsepower = 3000f;
        [SerializeField] private bool enforceHorsepowerLimit = true;
        [SerializeField] private float minimumSpeedForHPLimit = 5f;  // Only enforce HP limit above this speed
        [SerializeField] private bool showHorsepowerDebug = false;

        [Header("Dynamic Braking")]
        [SerializeField] private bool dynBrakeActive = false;
        [SerializeField] private bool showDynBrakeDebug = false;

        [Header("Enhanced Wheelslip Control")]
        [SerializeField] private bool enableWheelslipControl = true;
        [SerializeField] private float adhesionSafetyFactor = 0.75f;  // Use 75% of calculated adhesion limit
        [SerializeField] private float slipRecoveryTime = 8f;  // Seconds to recover from slip
        [SerializeField] private float hysteresisDelay = 3f;  // Seconds before allowing recovery
        [SerializeField] private float sandingDuration = 8f;  // Seconds of sanding after slip
        [SerializeField] private bool showWheelslipDebug = false;

        // Component references
        private PrimeMover originalPrimeMover;
        private Car trainCar;
        private BaseLocomotive locomotive;
        private TractiveEffortOverride tractiveEffortOverride;
        private WheelStateToKey wheelStateMonitor;  // Reference to game's wheelslip detection
        private KeyValueObject keyValueObject;

        // Performance tracking
        private float engineRPM = 315f;
        private float currentTractiveEffort = 0f;
        private float currentAmps = 0f;
        private float lastDebugTime = 0f;
        private float currentHorsepower = 0f;
        private float horsepowerLimitedTE = 0f;
        private float tableLimitedTE = 0f;

        // State tracking for smooth transitions
        private bool inNotchTransition = false;
        private float notchTransitionStartTime = 0f;
        private float notchTransitionDuration = 0f;
        private float notchStartTractiveEffort = 0f;
        private float notchStartAmps = 0f;

        // Speed transition state tracking
        private bool inSpeedTransition = false;
        private float speedTransitionStartTime = 0f;
        private SpeedTransitionPhase speedTransitionPhase = SpeedTransitionPhase.None;
        private float lastSpeed = 0f;
        private bool hasTransitionedUp = false;
        private bool hasTransitionedDown = false;

        // Target values for transitions
        private float targetTractiveEffort = 0f;
        private float targetAmps = 0f;
        private int lastNotch = 0;
        private bool notchChanged = false;

        // Speed transition constants
        private const float TRANSITION_UP_SPEED = 23f;  // mph
        private const float TRANSITION_DOWN_SPEED = 20f;  // mph
        private const float TRANSITION_HYSTERESIS = 1f;  // mph - prevents oscillation

        // Wheelslip control state tracking
        private WheelslipControlState wheelslipState = WheelslipControlState.Normal;
        private bool gameSlipDetected = false;
        private bool wasGameSlipping = false;
        private float slipStartTime = 0f;
        private float slipEndTime = 0f;
        private float recoveryStartTime = 0f;
        private float sandingStartTime = 0f;
        private float adhesionEstimate = 1.0f;  // Current adhesion coefficient estimate
        private float maxSafeTE = float.MaxValue;  // Maximum TE to prevent I/R drop
        private float preSlipTE = 0f;  // TE before slip occurred
        private bool isSanding = false;

        // KeyValueObject references
        private bool CSGF = false;  // Generator field status
        private bool CSER = false;  // Engine running status
        private bool CSCFP = false;  // Control fuel power
        private bool isoswitchkv = false;  // Isolation switch
        private bool sandwheelslipcontrol = false;  // Sanding control

        // Observer management
        private readonly System.Collections.Generic.List<IDisposable> observers = new System.Collections.Generic.List<IDisposable>();

        // Reflection cache for wheel velocity
        private FieldInfo wheelVelocityField;

        // Speed transition phases
        public enum SpeedTransitionPhase
        {
            None,
            Dropping,      // Phase 1: Gradually dropping values as train slows through transition
            Waiting,       // Phase 2: Brief wait at zero
            Rebuilding     // Phase 3: Rebuilding values as train exits transition
        }
        
        // Wheelslip control states for I/R drop management
        public enum WheelslipControlState
        {
            Normal,                // Normal operation
            InitialReduction,      // Immediately reducing TE on slip detection
            Controlled,            // Maintaining slip control
            Recovery              // Smooth recovery after slip ends
        }
        
        // Public properties for external access
        public bool IsSanding => isSanding;
        public WheelslipControlState CurrentWheelslipState => wheelslipState;
        public float AdhesionEstimate => adhesionEstimate;

        private void Start()
        {
            StartCoroutine(InitializeDelayed());
        }

        /// <summary>
        /// Waits one second before looking up components, so the parent objects' components and
        /// key-value state already exist when they are read.
        /// </summary>
        private IEnumerator InitializeDelayed()
        {
            yield return new WaitForSeconds(1.0f);

            // Find components
            originalPrimeMover = GetComponentInParent<PrimeMover>() ?? GetComponent<PrimeMover>();
            trainCar = GetComponentInParent<Car>() ?? GetComponent<Car>();
            locomotive = trainCar as BaseLocomotive;
            tractiveEffortOverride = GetComponentInParent<TractiveEffortOverride>() ?? GetComponent<TractiveEffortOverride>();
            keyValueObject = GetComponentInParent<KeyValueObject>();
            
            // Find wheelslip monitor for enhanced wheelslip control
            if (enableWheelslipControl)
            {
                wheelStateMonitor = GetComponentInParent<WheelStateToKey>() ?? GetComponent<WheelStateToKey>();
                if (wheelStateMonitor != null)
                {
                    Serilog.Log.Information($"[SD40-2] Found WheelStateToKey component - wheelslip control enabled");
                }
                else
                {
                    Serilog.Log.Warning($"[SD40-2] WheelStateToKey component not found - wheelslip control will use direct locomotive access");
                }
            }

            // The wheelslip monitor and key-value object are optional, but these three are
            // required. Without them the component disables itself, and Update never runs.
            if (originalPrimeMover == null || trainCar == null || locomotive == null)
            {
                Debug.LogError($"[SD40-2] Missing required components on {gameObject.name}");
                enabled = false;
                yield break;
            }
            
            // Set up KeyValueObject observers
            if (keyValueObject != null)
            {
                SetupKeyValueObservers();
            }
            else
            {
                Debug.LogError($"KeyValueObject not found!");
            }

            // Get wheel velocity field for direct access
            wheelVelocityField = typeof(BaseLocomotive).GetField("_wheelVelocity", 
                BindingFlags.NonPublic | BindingFlags.Instance);

            if (tractiveEffortOverride != null)
            {
                Serilog.Log.Information($"[SD40-2] Found TractiveEffortOverride component - will sync tractive effort values");
            }

            // Apply SD40 specifications
            ApplyEMDSpecifications();

            // Initial state
            lastNotch = originalPrimeMover.notch;
            engineRPM = GetTargetRPM(originalPrimeMover.notch);

            Serilog.Log.Information($"[SD40-2] Simplified prime mover initialized on {gameObject.name} with {maxHorsepower} HP limit");
        }

        private void Update()
        {
            if (!enableEnhancement || originalPrimeMover == null)
                return;

            float deltaTime = Time.deltaTime;

            // DYNAMIC BRAKE OVERRIDE: When DB is active, bypass normal operation
            if (dynBrakeActive)
            {
                // Update RPM during DB (same as normal operation)
                UpdateEngineRPM(deltaTime);
                
                // DO NOT touch tractive effort or amperage - let DynamicBrakePhysics control them
                // Just apply the RPM to the prime mover
                ApplyDynamicBrakeOutputs();
                
                if (showDynBrakeDebug && Time.time - lastDebugTime > debugUpdateInterval)
                {
                    Debug.Log($"[SD40-2] DYNAMIC BRAKE ACTIVE - TE: {currentTractiveEffort:F0} lbs, Amps: {currentAmps:F0}");
                    lastDebugTime = Time.time;
                }
                
                return; // Skip all normal operation calculations
            }

            // Check for notch changes
            if (originalPrimeMover.notch != lastNotch)
            {
                notchChanged = true;
            }

            // Get wheel velocity for speed calculations
            float wheelVelocity = GetWheelVelocity();
            // Converts m/s to mph, for example 10 m/s × 2.23694 = 22.4 mph. Abs makes reverse
            // running use the same chart rows.
            float speed = Mathf.Abs(wheelVelocity * 2.23694f); // Convert m/s to mph

            // Check for speed transitions at 23 and 20 mph
            CheckSpeedTransitions(speed);

            // Update engine RPM with faster startup for SD40
            UpdateEngineRPM(deltaTime);

            // Calculate target tractive effort and amps
            CalculateTargetValues(originalPrimeMover.notch, speed);

            // Enhanced wheelslip control
            if (enableWheelslipControl)
            {
                UpdateEnhancedWheelslipControl(deltaTime, speed);
            }

            // Handle smooth transitions
            UpdateSmoothTransitions(deltaTime);

            // Apply outputs to the prime mover
            ApplyOutputs();

            // Update debug info
            if (showDebugInfo && Time.time - lastDebugTime > debugUpdateInterval)
            {
                LogDebugInfo(speed);
                lastDebugTime = Time.time;
            }

            // Update state tracking
            lastSpeed = speed;
        }
        
        private void UpdateEnhancedWheelslipControl(float deltaTime, float currentSpeed)
        {
            // Detect wheelslip state from game
            DetectGameSlipState();
            
            // Calculate adhesion estimate based on speed and conditions
            UpdateAdhesionEstimate(currentSpeed);
            
            // Update wheelslip control state machine
            UpdateWheelslipStateMachine(deltaTime);
            
            // Handle sanding control
            UpdateSandingState(deltaTime);
        }
        
        private void DetectGameSlipState()
        {
            bool gameSlipping = false;
            
            if (wheelStateMonitor != null)
            {
                gameSlipping = wheelStateMonitor.IsSlipping();
            }
            else if (locomotive != null)
            {
                gameSlipping = locomotive.WheelState == CarWheelState.Slipping;
            }
            
            // Detect slip start
            if (gameSlipping && !gameSlipDetected)
            {
                gameSlipDetected = true;
                slipStartTime = Time.time;
                preSlipTE = currentTractiveEffort;
                
                // Start immediate TE reduction
                if (wheelslipState == WheelslipControlState.Normal)
                {
                    wheelslipState = WheelslipControlState.InitialReduction;
                    if (showWheelslipDebug)
                    {
                        Debug.Log($"[SD40-2] Wheelslip detected - starting initial reduction from {preSlipTE:F0} lbs");
                    }
                }
            }
            // Detect slip end
            else if (!gameSlipping && gameSlipDetected)
            {
                gameSlipDetected = false;
                slipEndTime = Time.time;
                // wasGameSlipping latches the end of a slip, so Controlled waits hysteresisDelay
                // seconds from slipEndTime before recovery starts.
                wasGameSlipping = true;
                
                if (showWheelslipDebug)
                {
                    Debug.Log($"[SD40-2] Game slip ended - waiting {hysteresisDelay}s before recovery");
                }
            }
        }
        
        private void SetupKeyValueObservers()
        {
            // Observe generator field status
            observers.Add(keyValueObject.Observe("CSGF", (value) =>
            {
                CSGF = value.BoolValue;
            }, true));
            
            // Observe engine running status
            observers.Add(keyValueObject.Observe("CSER", (value) =>
            {
                CSER = value.BoolValue;
            }, true));
            
            // Observe control fuel power
            observers.Add(keyValueObject.Observe("CSCFP", (value) =>
            {
                CSCFP = value.BoolValue;
            }, true));
            
            // Observe isolation switch
            observers.Add(keyValueObject.Observe("isoswitchkv", (value) =>
            {
                isoswitchkv = value.BoolValue;
            }, true));
            
            // Observe sanding control
            observers.Add(keyValueObject.Observe("sandwheelslipcontrol", (value) =>
            {
                sandwheelslipcontrol = value.BoolValue;
            }, true));
        }
        
        private void UpdateAdhesionEstimate(float currentSpeed)
        {
            // Estimate adhesion based on speed and typical SD40-2 adhesion curve
            
            float locomotiveWeight = 368000f; // SD40-2 typical weight in lbs (184 tons)
            
            // Simple adhesion curve - decreases with speed
            float baseAdhesion = 0.25f;
            // Mathf.Lerp clamps t to 0..1, so the factor stays 0.9 at any speed above 60 mph.
            float speedFactor = Mathf.Lerp(1.0f, 0.9f, currentSpeed / 60f); // 10% reduction at 60mph
            
            adhesionEstimate = baseAdhesion * speedFactor;
            maxSafeTE = locomotiveWeight * adhesionEstimate * adhesionSafetyFactor;
        }
        
        private void UpdateWheelslipStateMachine(float deltaTime)
        {
            switch (wheelslipState)
            {
                case WheelslipControlState.Normal:
                    // Normal operation - no intervention
                    break;
                    
                case WheelslipControlState.InitialReduction:
                    // Immediate TE reduction upon slip detection (I/R drop protection)
                    float slipDuration = Time.time - slipStartTime;
                    float initialReductionTime = 1.0f; // 1 second for initial reduction
                    
                    // Aggressive initial reduction
                    float reductionProgress = Mathf.Clamp01(slipDuration / initialReductionTime);
                    // The target is the lower of half the safe limit and 30% of the pre-slip
                    // effort. For example, preSlipTE 60000 gives min(34500, 18000) = 18000 lbs,
                    // reached after 1 s.
                    float reducedTE = Mathf.Min(maxSafeTE * 0.5f, preSlipTE * 0.3f); // Reduce to 30% or safe limit
                    
                    // Writes tractive effort directly. The notch and speed smoothing steps leave
                    // tractive effort alone while the state is not Normal, so this value survives
                    // to ApplyOutputs.
                    currentTractiveEffort = Mathf.Lerp(preSlipTE, reducedTE, reductionProgress);
                    
                    // Turn on sanding during slip
                    if (!isSanding)
                    {
                        StartSanding();
                    }
                    
                    if (reductionProgress >= 1f)
                    {
                        wheelslipState = WheelslipControlState.Controlled;
                    }
                    break;
                    
                case WheelslipControlState.Controlled:
                    // Maintain controlled TE while slipping continues
                    float timeSinceSlipEnd = Time.time - slipEndTime;
                    
                    // Recovery needs three things: no slip now, a slip that has actually ended
                    // (the latch is set), and at least hysteresisDelay seconds since it ended.
                    if (!gameSlipDetected && wasGameSlipping && timeSinceSlipEnd >= hysteresisDelay)
                    {
                        // Start recovery phase
                        wheelslipState = WheelslipControlState.Recovery;
                        recoveryStartTime = Time.time;
                        wasGameSlipping = false;
                        
                        if (showWheelslipDebug)
                        {
                            Debug.Log($"[SD40-2] Starting wheelslip recovery");
                        }
                    }
                    else
                    {
                        // Continue reduced TE operation
                        currentTractiveEffort = Mathf.Min(currentTractiveEffort, maxSafeTE);
                    }
                    break;
                    
                case WheelslipControlState.Recovery:
                    // Smooth TE recovery after slip ends
                    float recoveryDuration = Time.time - recoveryStartTime;
                    float recoveryProgress = Mathf.Clamp01(recoveryDuration / slipRecoveryTime);
                    
                    // Recovery ramps from the same reduced level used in InitialReduction up to
                    // the current target, still capped at maxSafeTE. For example, over 8 s with
                    // smoothstep, halfway through (4 s) it is at 50% of the gap.
                    float normalTE = Mathf.Min(targetTractiveEffort, maxSafeTE);
                    float minimalTE = Mathf.Min(maxSafeTE * 0.5f, preSlipTE * 0.3f);
                    
                    // Smooth recovery curve
                    currentTractiveEffort = Mathf.Lerp(minimalTE, normalTE, SmoothStep(recoveryProgress));
                    
                    // Check if new slip occurred during recovery
                    if (gameSlipDetected)
                    {
                        // A slip during recovery starts the reduction again from the effort
                        // reached so far, not from the original pre-slip value.
                        wheelslipState = WheelslipControlState.InitialReduction;
                        slipStartTime = Time.time;
                        preSlipTE = currentTractiveEffort;
                    }
                    else if (recoveryProgress >= 1.0f)
                    {
                        wheelslipState = WheelslipControlState.Normal;
                        
                        if (showWheelslipDebug)
                        {
                            Debug.Log($"[SD40-2] Wheelslip recovery complete");
                        }
                    }
                    break;
            }
        }
        
        private void StartSanding()
        {
            isSanding = true;
            sandingStartTime = Time.time;
            
            // Trigger game's sanding system
            locomotive.KeyValueObject["sandwheelslipcontrol"] = Value.Bool(true);
            
            if (showWheelslipDebug)
            {
                Debug.Log($"[SD40-2] Sanding activated");
            }
        }
        
        private void UpdateSandingState(float deltaTime)
        {
            if (isSanding)
            {
                float sandingElapsed = Time.time - sandingStartTime;
                
                // Maintain sanding during slip and recovery
                if (sandingElapsed >= sandingDuration && 
                    wheelslipState != WheelslipControlState.InitialReduction && !gameSlipDetected)
                {
                    isSanding = false;
                    locomotive.KeyValueObject["sandwheelslipcontrol"] = Value.Bool(false);
                    
                    if (showWheelslipDebug)
                    {
                        Debug.Log($"[SD40-2] Sanding deactivated");
                    }
                }
            }
        }

        private void CalculateTargetValues(int notch, float speed)
        {
            // Notch 0 or a stopped engine zeroes every target and the horsepower readout, so the
            // smoothing steps ramp down toward zero.
            if (notch == 0 || !originalPrimeMover.running)
            {
                // Idle or off
                targetTractiveEffort = 0f;
                targetAmps = 0f;
                tableLimitedTE = 0f;
                horsepowerLimitedTE = 0f;
                currentHorsepower = 0f;
            }
            else
            {
                // Get base tractive effort from EMD performance chart
                tableLimitedTE = CalculateTractiveEffortFromChart(notch, speed);
                
                // Calculate horsepower limit for current notch
                float availableHP = GetAvailableHorsepower(notch);
                
                // Apply horsepower limit with smooth transition for low speeds
                if (enforceHorsepowerLimit && speed > minimumSpeedForHPLimit)
                {
                    // HP-based TE limit: TE = (HP × 375) / speed_mph
                    // This is the physics equation for tractive effort from horsepower
                    horsepowerLimitedTE = (availableHP * 375f) / speed;
                }
                else
                {
                    horsepowerLimitedTE = tableLimitedTE; // No HP limit at very low speeds
                }
                
                // Final TE is limited by both table chart and horsepower
                targetTractiveEffort = Mathf.Min(tableLimitedTE, horsepowerLimitedTE);
                
                // Get amperage from EMD performance chart
                targetAmps = CalculateAmpsFromChart(notch, speed);
                
                // Calculate current actual horsepower being produced
                if (speed > 0.1f) // Avoid division by zero
                {
                    // The same relation inverted: 28125 lbs × 40 mph / 375 = 3000 HP.
                    currentHorsepower = (targetTractiveEffort * speed) / 375f;
                }
                else
                {
                    currentHorsepower = 0f;
                }
                
                // Debug HP limiting
                if (showHorsepowerDebug && Time.time - lastDebugTime > debugUpdateInterval)
                {
                    bool hpLimited = horsepowerLimitedTE < tableLimitedTE;
                    Debug.Log($"[SD40-2 HP] Notch: {notch}, Speed: {speed:F1} mph | " +
                             $"Table TE: {tableLimitedTE:F0} lbs | " +
                             $"HP-Limited TE: {horsepowerLimitedTE:F0} lbs | " +
                             $"Final TE: {targetTractiveEffort:F0} lbs | " +
                             $"Available HP: {availableHP:F0} | " +
                             $"Actual HP: {currentHorsepower:F0} | " +
                             $"HP Limited: {(hpLimited ? "YES" : "NO")}");
                }
            }
        }
        
        private float GetAvailableHorsepower(int notch)
        {
            // EMD SD40-2 horsepower by notch
            // At notch 8 (full): 3000 HP total output
            float[] notchHorsepower = { 0f, 135f, 375f, 675f, 1020f, 1440f, 1920f, 2460f, 3000f };
            
            if (notch < 0 || notch >= notchHorsepower.Length)
            {
                return 0f; // Safety check
            }
            
            return notchHorsepower[notch];
        }
        
        /// <summary>
        /// Set dynamic braking state for SD40 prime mover
        /// </summary>
        public void SetDynamicBraking(bool active)
        {
            if (dynBrakeActive == active) return;

            dynBrakeActive = active;
            
            if (active)
            {
                Serilog.Log.Information($"[SD40-2] Dynamic braking activated on {gameObject.name}");
            }
            else
            {
                Serilog.Log.Information($"[SD40-2] Dynamic braking deactivated on {gameObject.name} - returning to normal operation");
            }
            
            // Leaving dynamic braking clears both transitions and starts power from zero amps and
            // zero effort. The next notch or target update then ramps from there.
            if (!active)
            {
                // When deactivating, ensure we properly transition back to power
                // Reset any DB-related state
                inNotchTransition = false;
                inSpeedTransition = false;
                speedTransitionPhase = SpeedTransitionPhase.None;
                currentTractiveEffort = 0f;
                currentAmps = 0f;
            }
        }

        /// <summary>
        /// Get current dynamic braking state
        /// </summary>
        public bool IsDynamicBrakingActive()
        {
            return dynBrakeActive;
        }

        /// <summary>
        /// Set tractive effort override from external systems (like DynamicBrake)
        /// </summary>
        public void SetTractiveEffort(float tractiveEffort)
        {
            currentTractiveEffort = tractiveEffort;
        }

        /// <summary>
        /// Set amperage override from external systems (like DynamicBrake)
        /// </summary>
        public void SetAmps(float amps)
        {
            currentAmps = amps;
        }
        
        public float GetCurrentTractiveEffort()
        {
            return currentTractiveEffort;
        }
        
        public float GetCurrentAmps()
        {
            return currentAmps;
        }
        
        /// <summary>
        /// Check if locomotive is currently wheelslipping
        /// </summary>
        public bool IsWheelslipping()
        {
            return gameSlipDetected;
        }
        
        /// <summary>
        /// Get current horsepower being produced
        /// </summary>
        public float GetCurrentHorsepower()
        {
            return currentHorsepower;
        }
        
        /// <summary>
        /// Get available horsepower for current notch
        /// </summary>
        public float GetAvailableHorsepowerForNotch()
        {
            return GetAvailableHorsepower(originalPrimeMover.notch);
        }
        
        /// <summary>
        /// Check if currently HP limited
        /// </summary>
        public bool IsHorsepowerLimited()
        {
            // Reports limited only when a nonzero chart value was actually cut by the horsepower
            // curve.
            return enforceHorsepowerLimit && horsepowerLimitedTE < tableLimitedTE && tableLimitedTE > 0f;
        }

        private float GetWheelVelocity()
        {
            try
            {
                return (float)wheelVelocityField.GetValue(locomotive);
            }
            catch (Exception e)
            {
                Debug.LogError($"Error accessing wheel velocity: {e.Message}");
                return 0f;
            }
        }

        private void UpdateEngineRPM(float deltaTime)
        {
            // Faster RPM transition for SD40 turbocharged engine
            float targetRPM = GetTargetRPM(originalPrimeMover.notch);
            
            // SD40-2 RPM response: from idle to full in ~25 seconds
            float rpmRange = 900f - 315f; // Full range: 585 RPM
            float transitionTime = 25f; // seconds for full range
            float rpmChangePerSecond = rpmRange / transitionTime;
            float maxRPMChange = rpmChangePerSecond * deltaTime;

            engineRPM = Mathf.MoveTowards(engineRPM, targetRPM, maxRPMChange);
        }

        private void CheckSpeedTransitions(float currentSpeed)
        {
            // Check for transition triggers with hysteresis
            if (!inSpeedTransition && !inNotchTransition && wheelslipState == WheelslipControlState.Normal)
            {
                // Check for 23 mph crossing (up or down)
                if (!hasTransitionedUp && lastSpeed < TRANSITION_UP_SPEED && currentSpeed >= TRANSITION_UP_SPEED)
                {
                    // Speeding up through 23 mph
                    StartSpeedTransition(true);
                    hasTransitionedUp = true;
                    hasTransitionedDown = false; // Reset down state
                }
                else if (!hasTransitionedDown && lastSpeed > TRANSITION_DOWN_SPEED && currentSpeed <= TRANSITION_DOWN_SPEED)
                {
                    // Slowing down through 20 mph
                    StartSpeedTransition(false);
                    hasTransitionedDown = true;
                    hasTransitionedUp = false; // Reset up state
                }
                // Reset transition flags when well clear of transition band
                else if (currentSpeed > TRANSITION_UP_SPEED + TRANSITION_HYSTERESIS)
                {
                    hasTransitionedDown = false;
                }
                else if (currentSpeed < TRANSITION_DOWN_SPEED - TRANSITION_HYSTERESIS)
                {
                    hasTransitionedUp = false;
                }
            }
        }

        private void StartSpeedTransition(bool transitioningUp)
        {
            inSpeedTransition = true;
            speedTransitionStartTime = Time.time;
            speedTransitionPhase = SpeedTransitionPhase.Dropping;
            
            // Don't modify targets - let transition calculations handle it
        }

        private void UpdateSmoothTransitions(float deltaTime)
        {
            if (inSpeedTransition)
            {
                UpdateSpeedTransition();
            }
            else
            {
                // Handle regular notch transitions
                UpdateNotchTransitions(deltaTime);
            }
        }

        private void UpdateSpeedTransition()
        {
            // The timer restarts at each phase change, so the whole transition takes 0.5 + 1 + 3 =
            // 4.5 s.
            float transitionTimer = Time.time - speedTransitionStartTime;
            
            switch (speedTransitionPhase)
            {
                case SpeedTransitionPhase.Dropping:
                    // Phase 1: Gradually drop values over 0.5 seconds
                    float dropProgress = Mathf.Clamp01(transitionTimer / 0.5f);
                    // Lerps from the current value, not a stored start value. Because the value
                    // shrinks each frame, the drop is faster than linear, and it reaches exactly 0
                    // when progress hits 1.
                    currentAmps = Mathf.Lerp(currentAmps, 0f, dropProgress);
                    // Only modify tractive effort if not in wheelslip control mode
                    if (wheelslipState == WheelslipControlState.Normal)
                    {
                        currentTractiveEffort = Mathf.Lerp(currentTractiveEffort, 0f, dropProgress);
                    }
                    
                    if (dropProgress >= 1f)
                    {
                        // Move to phase 2 (waiting)
                        speedTransitionPhase = SpeedTransitionPhase.Waiting;
                        speedTransitionStartTime = Time.time;
                    }
                    break;
                    
                case SpeedTransitionPhase.Waiting:
                    // Phase 2: Stay at zero for 1 second (transition through PWM band)
                    currentAmps = 0f;
                    if (wheelslipState == WheelslipControlState.Normal)
                    {
                        currentTractiveEffort = 0f;
                    }
                    
                    if (transitionTimer >= 1.0f)
                    {
                        // Move to phase 3 (rebuilding)
                        speedTransitionPhase = SpeedTransitionPhase.Rebuilding;
                        speedTransitionStartTime = Time.time;
                    }
                    break;
                    
                case SpeedTransitionPhase.Rebuilding:
                    // Phase 3: Rebuild values over 3 seconds as train exits transition
                    float rebuildProgress = Mathf.Clamp01(transitionTimer / 3.0f);
                    float smoothRebuild = SmoothStep(rebuildProgress);
                    
                    // Rebuilds toward targets that are recomputed every frame, so the end point
                    // follows speed changes during the 3 s.
                    currentAmps = Mathf.Lerp(0f, targetAmps, smoothRebuild);
                    if (wheelslipState == WheelslipControlState.Normal)
                    {
                        currentTractiveEffort = Mathf.Lerp(0f, targetTractiveEffort, smoothRebuild);
                    }
                    
                    if (rebuildProgress >= 1f)
                    {
                        // Transition complete
                        inSpeedTransition = false;
                        speedTransitionPhase = SpeedTransitionPhase.None;
                        
                        // Ensure final values are exact
                        currentAmps = targetAmps;
                        if (wheelslipState == WheelslipControlState.Normal)
                        {
                            currentTractiveEffort = targetTractiveEffort;
                        }
                    }
                    break;
            }
        }

        private void UpdateNotchTransitions(float deltaTime)
        {
            // Handle notch change initiation
            if (notchChanged)
            {
                // Calculate transition duration based on notch increments
                int previousNotch = lastNotch;
                int currentNotch = originalPrimeMover.notch;
                int notchChange = Mathf.Abs(currentNotch - previousNotch);

                // Realistic transition timing based on physics
                float secondsPerNotch = currentNotch > previousNotch ? 7f : 0.5f;
                notchTransitionDuration = notchChange * secondsPerNotch;

                inNotchTransition = true;
                notchTransitionStartTime = Time.time;
                // The ramp starts from whatever is being output now. This makes a notch change in
                // the middle of a transition continue smoothly.
                notchStartTractiveEffort = currentTractiveEffort;
                notchStartAmps = currentAmps;
                lastNotch = currentNotch;
                notchChanged = false;
            }

            // Update notch transition
            if (inNotchTransition)
            {
                float elapsedTime = Time.time - notchTransitionStartTime;
                float progress = Mathf.Clamp01(elapsedTime / notchTransitionDuration);
                float smoothedProgress = SmoothStep(progress);

                // Interpolate between start values and target values
                // Only modify tractive effort if not in wheelslip control mode
                if (wheelslipState == WheelslipControlState.Normal)
                {
                    currentTractiveEffort = Mathf.Lerp(notchStartTractiveEffort, targetTractiveEffort, smoothedProgress);
                }
                currentAmps = Mathf.Lerp(notchStartAmps, targetAmps, smoothedProgress);

                // Check if transition is complete
                if (progress >= 1f)
                {
                    inNotchTransition = false;
                    if (wheelslipState == WheelslipControlState.Normal)
                    {
                        currentTractiveEffort = targetTractiveEffort;
                    }
                    currentAmps = targetAmps;
                }
            }
            else if (!notchChanged && wheelslipState == WheelslipControlState.Normal)
            {
                // No transition in progress, but values still need updating
                currentTractiveEffort = targetTractiveEffort;
                currentAmps = targetAmps;
            }
        }

        /// <summary>
        /// Hermite smoothstep, 3t² − 2t³. It gives 0 at 0, 0.5 at 0.5 and 1 at 1, with zero slope
        /// at both ends.
        /// </summary>
        private float SmoothStep(float t)
        {
            // Smooth step function for realistic acceleration/deceleration
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Target RPM calculation for SD40 turbocharged 645E3 engine
        /// Based on EMD specification: 315-900 RPM range with turbocharged performance
        /// </summary>
        private float GetTargetRPM(int notch)
        {
            // SD40-2 EMD 645E3 specific RPM values (315-900 RPM range)
            int[] notchRPMs = {
                315,  // Notch 0 - IDLE
                362,  // Notch 1
                425,  // Notch 2
                487,  // Notch 3
                550,  // Notch 4
                613,  // Notch 5
                675,  // Notch 6
                738,  // Notch 7
                900   // Notch 8 - FULL
            };

            // The notch is used directly as the index, so it must be 0–8.
            return notchRPMs[notch];
        }

        /// <summary>
        /// Tractive effort calculation using SD40 EMD performance chart values
        /// </summary>
        private float CalculateTractiveEffortFromChart(int notch, float speed)
        {
            // EMD SD40-2 tractive effort values by notch
            // Speed points: 0, 10, 20, 30, 40, 50, 60 mph
            float[,] tractiveEffortTable = {
                {0f,     0f,     0f,     0f,     0f,     0f,     0f},        // Notch 0
                {40000f, 25000f, 18000f, 15000f, 13000f, 12500f, 12000f},    // Notch 1
                {55000f, 38000f, 28000f, 23000f, 20000f, 18000f, 16000f},    // Notch 2
                {70000f, 50000f, 38000f, 31000f, 26000f, 23000f, 20000f},    // Notch 3
                {85000f, 62000f, 47000f, 38000f, 32000f, 27000f, 24000f},    // Notch 4
                {100000f, 73000f, 55000f, 44000f, 37000f, 32000f, 28000f},   // Notch 5
                {115000f, 84000f, 63000f, 50000f, 42000f, 36000f, 31000f},   // Notch 6
                {125000f, 91000f, 68000f, 54000f, 45000f, 39000f, 34000f},   // Notch 7
                {135000f, 95000f, 70000f, 55000f, 46000f, 40000f, 35000f}   // Notch 8
            };
            
            // Speed interpolation points (mph)
            float[] speedPoints = {0f, 10f, 20f, 30f, 40f, 50f, 60f};
            
            // Get base values for current notch
            float[] baseTEValues = new float[7];
            for (int i = 0; i < 7; i++)
            {
                baseTEValues[i] = tractiveEffortTable[notch, i];
            }
            
            return InterpolateSmooth(speed, speedPoints, baseTEValues);
        }

        /// <summary>
        /// Amperage calculation using SD40 EMD performance chart values
        /// Amperage values from EMD SD40-2 performance chart (notches 0-8)
        /// </summary>
        private float CalculateAmpsFromChart(int notch, float speed)
        {
            // NO POWER PATHWAY: Force 0 amps when power is off regardless of notch position
            if (notch == 0 || !originalPrimeMover.running)
            {
                return 0f;
            }
            
            // Amperage values from EMD SD40-2 performance chart (notch 1 and 3 without wheel slip)
            // Notch 1: 186A @ 0mph - Notch 3: 561A @ 0mph
            // Notch 1: 130A @ 10mph - Notch 3: 393A @ 10mph
            // Notch 1: 105A @ 15mph - Notch 3: 320A @ 15mph
            // Notch 1: 88A @ 20mph  - Notch 3: 262A @ 20mph
            // Notch 1: 75A @ 25mph  - Notch 3: 225A @ 25mph
            // Notch 1: 65A @ 30mph  - Notch 3: 205A @ 30mph
            // Notch 1: 60A @ 35mph  - Notch 3: 180A @ 35mph
            // Notch 1: 54A @ 40mph  - Notch 3: 165A @ 40mph
            // Notch 1: 46A @ 50mph  - Notch 3: 137A @ 50mph
            // Notch 1: 39A @ 60mph  - Notch 3: 118A @ 60mph
            
            float[,] amperageTable = {
                // Speed breakdown for notch 1-8 from EMD performance chart
                // Format: {0, 10, 15, 20, 25, 30, 35, 40, 50, 60} mph
                {0f,    0f,    0f,    0f,    0f,    0f,    0f,    0f,    0f,    0f},     // Notch 0 - No power
                {186f,  130f,  105f,  88f,   75f,   65f,   60f,   54f,   46f,   39f},     // Notch 1
                {373f,  262f,  213f,  175f,  150f,  140f,  120f,  110f,  91f,   78f},    // Notch 2
                {561f,  393f,  320f,  262f,  225f,  205f,  180f,  165f,  137f,  118f},    // Notch 3
                {748f,  525f,  420f,  350f,  300f,  275f,  240f,  220f,  182f,  156f},    // Notch 4
                {936f,  660f,  532f,  440f,  375f,  343f,  300f,  270f,  230f,  195f},    // Notch 5
                {1123f, 790f,  635f,  525f,  450f,  413f,  360f,  327f,  273f,  235f},    // Notch 6
                {1300f, 920f,  744f,  610f,  510f,  478f,  420f,  381f,  319f,  275f},    // Notch 7
                {1500f, 1050f, 850f,  700f,  600f,  550f,  480f,  435f,  365f,  312f}     // Notch 8
            };
            
            // Speed interpolation points (mph)
            float[] speedPoints = {0f, 10f, 15f, 20f, 25f, 30f, 35f, 40f, 50f, 60f};
            
            // Get base amperage values for current notch
            float[] baseAmpValues = new float[10];
            for (int i = 0; i < 10; i++)
            {
                // Only this table uses ten speed points, including the 5 mph steps from 10 to 40.
                // The tractive effort table uses seven.
                baseAmpValues[i] = amperageTable[notch, i];
            }
            
            return InterpolateSmooth(speed, speedPoints, baseAmpValues);
        }

        /// <summary>
        /// Get wheelslip-adjusted amperage to maintain smooth electrical load during slip
        /// </summary>
        private float GetWheelslipAdjustedAmps()
        {
            if (wheelslipState == WheelslipControlState.Normal)
            {
                return currentAmps;
            }
            
            // During wheelslip control, reduce amperage proportionally to TE reduction
            // This prevents current spikes and maintains smooth electrical load
            if (targetTractiveEffort > 0f)
            {
                float teRatio = currentTractiveEffort / targetTractiveEffort;
                float adjustedAmps = currentAmps * teRatio;
                
                if (showWheelslipDebug)
                {
                    Debug.Log($"[SD40-2] Wheelslip amp adjustment - TE Ratio: {teRatio:F2}, " +
                             $"Base Amps: {currentAmps:F0}, Adjusted Amps: {adjustedAmps:F0}");
                }
                
                return adjustedAmps;
            }
            
            return currentAmps;
        }

        private float InterpolateSmooth(float speed, float[] speedPoints, float[] values)
        {
            // At or below the first point, the first value is returned. Speed is never negative
            // here.
            if (speed <= speedPoints[0])
                return values[0];

            if (speed >= speedPoints[speedPoints.Length - 1])
            {
                // Ensure proper falloff at high speeds
                float lastValue = values[values.Length - 1];
                // Above the last point, the value falls as last speed / speed, floored at 30%. For
                // example, 35000 lbs at 120 mph gives 35000 × 0.5 = 17500 lbs, and the 0.3 floor
                // applies from 200 mph up.
                float powerFalloff = Mathf.Max(0.3f, speedPoints[speedPoints.Length - 1] / speed);
                return lastValue * powerFalloff;
            }

            // Linear interpolation between speed points
            for (int i = 0; i < speedPoints.Length - 1; i++)
            {
                if (speed >= speedPoints[i] && speed <= speedPoints[i + 1])
                {
                    float t = (speed - speedPoints[i]) / (speedPoints[i + 1] - speedPoints[i]);
                    return Mathf.Lerp(values[i], values[i + 1], t);
                }
            }

            return values[values.Length - 1];
        }

        private void ApplyOutputs()
        {
            // Check for power control switches and engine conditions
            bool powerAvailable = !isoswitchkv && CSER && CSGF;
            bool engineRunning = originalPrimeMover.running && originalPrimeMover.HasFuel;
            
            // Fuel is checked here, not in CalculateTargetValues. With an empty tank, targets are
            // still computed each frame and then zeroed here.
            if (powerAvailable && engineRunning)
            {
                // Apply prime mover outputs when power is available
                // Use wheelslip-adjusted amperage for smooth electrical load
                originalPrimeMover.amps = GetWheelslipAdjustedAmps();
                originalPrimeMover.rpms = engineRPM;

                // Use TractiveEffortOverride system for proper integration if available
                if (tractiveEffortOverride != null)
                {
                    // Set the SD40-2 calculated tractive effort in the override system
                    // This allows the original TractiveEffort.cs to use accurate EMD SD40-2 values
                    tractiveEffortOverride.SetTractiveEffort(currentTractiveEffort);
                    
                    // Enable override to use SD40-2 calculations instead of GP38-2 calculations
                    if (!tractiveEffortOverride.enableOverride)
                    {
                        tractiveEffortOverride.SetOverrideEnabled(true);
                    }
                }
                else
                {
                    // Fallback: Direct prime mover control if override system not found
                    originalPrimeMover.tractiveEffort = currentTractiveEffort;
                }
            }
            else
            {
                // Power unavailable (switches off or engine stopped)
                originalPrimeMover.amps = 0f;
                originalPrimeMover.rpms = 315f; // Idle RPM
                
                // Force zero tractive effort through override system if available
                if (tractiveEffortOverride != null)
                {
                    tractiveEffortOverride.SetTractiveEffort(0f);
                }
                else
                {
                    originalPrimeMover.tractiveEffort = 0f;
                }
                
                // Reset internal values
                currentTractiveEffort = 0f;
                currentAmps = 0f;
                targetTractiveEffort = 0f;
                targetAmps = 0f;
            }
        }
        
        private void ApplyDynamicBrakeOutputs()
        {
            // Update RPM for visual consistency but don't modify tractive effort or amps
            // The DynamicBrake system has full control over those values
            originalPrimeMover.rpms = engineRPM;
            
            // Apply tractive effort through the TractiveEffortOverride system if available
            if (tractiveEffortOverride != null)
            {
                // Set the SD40-2 calculated tractive effort in the override system
                // This allows the original TractiveEffort.cs to use accurate EMD SD40-2 values
                tractiveEffortOverride.SetTractiveEffort(currentTractiveEffort);
                
                // Enable override to use SD40-2 calculations instead of GP38-2 calculations
                if (!tractiveEffortOverride.enableOverride)
                {
                    tractiveEffortOverride.SetOverrideEnabled(true);
                }
            }
            else
            {
                // Fallback: Direct prime mover control if override system not found
                originalPrimeMover.tractiveEffort = currentTractiveEffort;
            }
            
            // Main amperage control for real-world amp draw during DB
            originalPrimeMover.amps = currentAmps;
        }

        private void ApplyEMDSpecifications()
        {
            try
            {
                // Set RPMs with proper EMD 645E3 specifications
                FieldInfo rpmField = typeof(PrimeMover).GetField("_notchToRpm", 
                    BindingFlags.NonPublic | BindingFlags.Instance);
                // Each table is written only if the private field exists. A missing field is
                // skipped silently, and reflection exceptions are logged without stopping
                // initialisation.
                if (rpmField != null)
                {
                    // Matches the table in GetTargetRPM, so the prime mover's own notch-to-RPM
                    // mapping agrees with the RPM ramp computed here.
                    int[] emdRPMs = { 
                        315,  // Notch 0 - EMD 645E3 idle
                        362,  // Notch 1
                        425,  // Notch 2
                        487,  // Notch 3
                        550,  // Notch 4
                        613,  // Notch 5
                        675,  // Notch 6
                        738,  // Notch 7
                        900   // Notch 8
                    };
                    rpmField.SetValue(originalPrimeMover, emdRPMs);
                    Serilog.Log.Information($"[SD40-2] Applied EMD 645E3 RPM specifications");
                }

                // Set power percentages based on EMD SD40-2 performance for gradual increases
                FieldInfo percentField = typeof(PrimeMover).GetField("_notchToPowerPercent", 
                    BindingFlags.NonPublic | BindingFlags.Instance);
                if (percentField != null)
                {
                    // SD40-2 power percentages by notch
                    float[] realisticPercentages = { 
                        0.000f,  // Notch 0 - No power
                        0.045f,  // Notch 1
                        0.125f,  // Notch 2
                        0.225f,  // Notch 3
                        0.340f,  // Notch 4
                        0.480f,  // Notch 5
                        0.640f,  // Notch 6
                        0.820f,  // Notch 7
                        1.000f   // Notch 8 - Full power
                    };
                    percentField.SetValue(originalPrimeMover, realisticPercentages);
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[SD40-2] Error applying EMD specifications: {e.Message}");
            }
        }

        private void LogDebugInfo(float currentSpeed)
        {
            string transitionInfo = "";
            if (inSpeedTransition)
            {
                transitionInfo = $" | Speed Transition: {speedTransitionPhase}";
            }
            else if (inNotchTransition)
            {
                transitionInfo = $" | Notch Transition: Active";
            }
            
            string dynBrakeInfo = dynBrakeActive ? " | Dynamic Brake: ACTIVE" : "";
            
            string wheelslipInfo = "";
            if (enableWheelslipControl)
            {
                if (wheelslipState != WheelslipControlState.Normal)
                {
                    wheelslipInfo = $" | Wheelslip: {wheelslipState}";
                }
                if (isSanding)
                {
                    wheelslipInfo += " | SANDING";
                }
            }
            
            string overrideInfo = "";
            if (tractiveEffortOverride != null)
            {
                overrideInfo = $" | Override: {(tractiveEffortOverride.enableOverride ? "Active" : "Disabled")}";
            }
            
            string hpInfo = "";
            if (enforceHorsepowerLimit)
            {
                bool hpLimited = IsHorsepowerLimited();
                hpInfo = $" | HP: {currentHorsepower:F0}/{GetAvailableHorsepowerForNotch():F0} ({(hpLimited ? "LIMITED" : "OK")})";
            }
            
            Debug.Log($"[SD40-2] {gameObject.name} - " +
                      $"Engine: {(originalPrimeMover.running ? "Running" : "Stopped")} | " +
                      $"Notch: {originalPrimeMover.notch} | " +
                      $"RPM: {engineRPM:F0} | Speed: {currentSpeed:F1} mph | " +
                      $"TE: {currentTractiveEffort:F0} lbs | Amps: {currentAmps:F0}" +
                      dynBrakeInfo + wheelslipInfo + transitionInfo + overrideInfo + hpInfo);
        }

        // Public interface methods
        public float GetTractiveEffort()
        {
            return currentTractiveEffort;
        }

        public float GetEstimatedAmps()
        {
            return currentAmps;
        }

        public float GetEngineRPM()
        {
            return engineRPM;
        }

        public bool IsEnhancementActive()
        {
            return enableEnhancement && originalPrimeMover != null;
        }

        public bool IsInSpeedTransition()
        {
            return inSpeedTransition;
        }

        public bool IsInNotchTransition()
        {
            return inNotchTransition;
        }

        public SpeedTransitionPhase GetSpeedTransitionPhase()
        {
            return speedTransitionPhase;
        }

        public bool HasTractiveEffortOverride()
        {
            return tractiveEffortOverride != null;
        }

        public string GetDiagnosticString()
        {
            if (!IsEnhancementActive())
            {
                return "Enhancement not active";
            }

            string transitionInfo = "";
            if (inSpeedTransition)
            {
                transitionInfo = $" | Speed Transition: {speedTransitionPhase}";
            }
            else if (inNotchTransition)
            {
                transitionInfo = $" | Notch Transition";
            }

            string dynBrakeInfo = dynBrakeActive ? " | Dynamic Brake: ACTIVE" : "";
            
            string wheelslipInfo = "";
            if (wheelslipState != WheelslipControlState.Normal)
            {
                wheelslipInfo = $" | Wheelslip: {wheelslipState}";
            }
            if (isSanding)
            {
                wheelslipInfo += " | SANDING";
            }
            
            string overrideInfo = "";
            if (tractiveEffortOverride != null)
            {
                overrideInfo = $" | Override: {(tractiveEffortOverride.enableOverride ? "Active" : "Disabled")}";
            }
            
            string hpInfo = "";
            if (enforceHorsepowerLimit)
            {
                bool hpLimited = IsHorsepowerLimited();
                hpInfo = $" | HP: {currentHorsepower:F0}/{GetAvailableHorsepowerForNotch():F0} ({(hpLimited ? "LIMITED" : "OK")})";
            }

            return $"Engine: {(originalPrimeMover.running ? "Running" : "Stopped")} | " +
                   $"Notch: {originalPrimeMover.notch} | " +
                   $"RPM: {engineRPM:F0} | TE: {currentTractiveEffort:F0} lbs | Amps: {currentAmps:F0} | " +
                   $"Speed: {trainCar.VelocityMphAbs:F1} mph" + dynBrakeInfo + wheelslipInfo + transitionInfo + overrideInfo + hpInfo;
        }

        private void OnDestroy()
        {
            observers.ForEach(observer => observer.Dispose());
            Serilog.Log.Information($"[SD40-2] Simplified PrimeMover component destroyed");
        }
    }
}
