/*
 * Drives a cab's digit meshes as a readout for one car: the rate of speed change in mph per
 * minute, a running distance count in feet, or a stored distance. Start runs InitializeComponents,
 * which binds the parent Car's key values, the digit renderers, a blank texture and that car's
 * speedometer. Only if that succeeds does it start the once-a-second UpdateDisplay loop. A button
 * key value cycles the mode. The mode and the stored feet are written back to the car's key values
 * so they can be read again on the next start, and the EngRun key blanks the display whenever it
 * is false.
 */
using System.Collections;
using RollingStock;
using UnityEngine;
using KeyValue.Runtime;
using System;
using Model;

public class MPHChangeDisplay : MonoBehaviour
{
    [Tooltip("Control Button Keyvalue")] 
    public string controlButton = "digitalsbutton";
    
    [Tooltip("Unique KeyValues for State Saving")]
    public string digitalsMode = "digitalsMode";
    public string digitalsFeet = "digitalsFeet";

    public GameObject digitTens;
    public GameObject digitOnes;
    public GameObject digitTenths;
    public GameObject digitHundreds;
    public GameObject negativeSign;
    public Texture[] numberTextures;
    public Texture negativeTexture;
    public GameObject decimalPoint;
    
    private float previousSpeed = 0f;
    private float traveledFeet = 0f;
    private int currentMode = 0;
    private int savedFeet = 0;
    private IGauge speedometer;
    private Renderer tensRenderer;
    private Renderer onesRenderer;
    private Renderer tenthsRenderer;
    private Renderer hundredsRenderer;
    private Renderer negativeRenderer;

    private Car attachedCar;
    private KeyValueObject keyValueObject;
    private IDisposable buttonObserver;
    private IDisposable engineRunObserver;  // Monitors EngRun
    private string carId;
    private bool engineRunning = false;      // Tracks engine state
    private Texture blankTexture;            // Blank texture for clearing display
    private bool isInitialized = false;

    void Start()
    {
        // ClearDisplay checks this flag, so nothing touches the renderers until the whole setup
        // has succeeded.
        isInitialized = InitializeComponents();
        
        // Only start the coroutine if initialization was successful
        if (isInitialized)
        {
            StartCoroutine(UpdateDisplay());
        }
        else
        {
            Debug.LogError("Failed to initialize MPHChangeDisplay");
        }
    }

    private bool InitializeComponents()
    {
        try
        {
            attachedCar = GetComponentInParent<Car>();
            if (attachedCar == null)
            {
                Debug.LogError("MPHChangeDisplay is not attached to a Car!");
                return false;
            }
            
            carId = attachedCar.id;
            keyValueObject = attachedCar.KeyValueObject;

            if (keyValueObject == null)
            {
                Debug.LogError("KeyValueObject not found for Car with ID: " + carId);
                return false;
            }

            // Initialize engine state from KeyValueObject
            engineRunning = keyValueObject["EngRun"].BoolValueOrDefault(false);

            // Observe changes in the control button and "EngRun"
            buttonObserver = keyValueObject.Observe(controlButton, OnButtonPressed, true);
            // Each observer returns an IDisposable that OnDestroy releases.
            engineRunObserver = keyValueObject.Observe("EngRun", OnEngineRunChanged, true);

            // Get renderers for each digit
            tensRenderer = digitTens?.GetComponent <Renderer>();
            onesRenderer = digitOnes?.GetComponent <Renderer>();
            tenthsRenderer = digitTenths?.GetComponent <Renderer>();
            hundredsRenderer = digitHundreds?.GetComponent <Renderer>();
            negativeRenderer = negativeSign?.GetComponent <Renderer>();

            // All five renderers are required because the display code dereferences them without
            // further null checks.
            if (tensRenderer == null || onesRenderer == null || tenthsRenderer == null || hundredsRenderer == null || negativeRenderer == null)
            {
                Debug.LogError("One or more renderers not found!");
                return false;
            }
            
            // Create a blank texture for use when engine is off
            blankTexture = new Texture2D(1, 1);
            ((Texture2D)blankTexture).SetPixel(0, 0, new Color(0, 0, 0, 0));
            ((Texture2D)blankTexture).Apply();

            // Find speedometer
            speedometer = FindGaugeForCurrentLocomotive("speedometer");

            // Without the gauge the loop would have no value to read, so setup fails here instead.
            if (speedometer == null)
            {
                Debug.LogError("Speedometer gauge not found for Car with ID: " + carId);
                return false;
            }

            // Keys never stored yet, as on a new car, start the display in mode 0 with no feet saved.
            currentMode = keyValueObject[digitalsMode].IntValueOrDefault(0);
            savedFeet = keyValueObject[digitalsFeet].IntValueOrDefault(0);

            // Seeds the baseline so the first mode-0 tick measures change since setup, not change
            // from zero.
            previousSpeed = speedometer.Value;
            Debug.Log($"Initialized MPHChangeDisplay for car {carId}, initial EngRun state: {engineRunning}");
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogError("Error initializing MPHChangeDisplay: " + ex.Message);
            return false;
        }
    }
    
    private void OnDestroy()
    {
        if (buttonObserver != null)
        {
            buttonObserver.Dispose();
        }
        
        if (engineRunObserver != null)  // Dispose the engine observer
        {
            engineRunObserver.Dispose();
        }
        
        // Clean up the blank texture
        if (blankTexture != null)
        {
            // A texture created at runtime is not freed with this component, so it is destroyed
            // explicitly.
            Destroy(blankTexture);
        }
    }

    // Handles changes to the EngRun value
    private void OnEngineRunChanged(Value value)
    {
        Debug.Log($"EngRun changed to {value} for car {carId}");
        
        // A missing or null EngRun counts as engine off.
        if (value.IsNull)
        {
            engineRunning = false;
        }
        else
        {
            engineRunning = value.BoolValue;
        }
        
        // If engine is turned off, clear the display immediately
        if (!engineRunning)
        {
            ClearDisplay();
        }
    }

    // Handles the "engine off" state
    private void ClearDisplay()
    {
        // Returns until Start has recorded a successful setup, so an early EngRun callback changes
        // only the flag.
        if (!isInitialized) return;

        // Clear all digit textures
        if (tensRenderer && tensRenderer.material) tensRenderer.material.mainTexture = blankTexture;
        if (onesRenderer && onesRenderer.material) onesRenderer.material.mainTexture = blankTexture;
        if (tenthsRenderer && tenthsRenderer.material) tenthsRenderer.material.mainTexture = blankTexture;
        if (hundredsRenderer && hundredsRenderer.material) hundredsRenderer.material.mainTexture = blankTexture;
        if (negativeRenderer && negativeRenderer.material) negativeRenderer.material.mainTexture = blankTexture;

        // Hide the decimal point and negative sign
        if (negativeSign) negativeSign.SetActive(false);
        if (decimalPoint) decimalPoint.SetActive(false);
        
        // Hide the hundreds digit
        if (hundredsRenderer) hundredsRenderer.gameObject.SetActive(false);
    }

    private void OnButtonPressed(Value value)
    {
        // Writing false back to the button key at the end of this method raises this callback
        // again; this guard makes that echo a no-op, and it lets the next true count as a new
        // press.
        if (!value.BoolValue) return;

        // Each press moves the mode 0→1→2→0. Entering mode 1 restarts the counter, and entering
        // mode 2 freezes the truncated count, so 812.7 ft becomes 812.
        currentMode = (currentMode + 1) % 3; // Cycle through 0, 1, 2

        if (currentMode == 1) { 
            // Reset feet counter
            traveledFeet = 0f;
        }

        if (currentMode == 2) { 
            // Save feet
            savedFeet = (int)traveledFeet;
        }

        keyValueObject[digitalsMode] = Value.Int(currentMode);
        keyValueObject[digitalsFeet] = Value.Int(savedFeet);

        keyValueObject[controlButton] = Value.Bool(false);
    }

    private IEnumerator UpdateDisplay()
    {
        while (true)
        {
            // The fixed one-second tick is what makes a speed difference a per-second rate and a
            // speed value a distance per tick.
            yield return new WaitForSeconds(1f);

            // Check engine state first - don't update display if engine is off
            if (!engineRunning) {
                ClearDisplay();
                continue;
            }

            switch (currentMode)
            {
                // For example, going from 20.0 to 20.5 in one tick gives 0.5 × 60 = 30.0 mph per
                // minute. previousSpeed is refreshed only in this case, so the first reading after
                // returning to mode 0 spans every tick since mode 0 was last shown.
                case 0:
                    float currentSpeed = speedometer.Value;
                    float speedChangePerSecond = currentSpeed - previousSpeed;
                    float mphChangePerMinute = speedChangePerSecond * 60f;
                    UpdateMPHDisplay(mphChangePerMinute);
                    previousSpeed = currentSpeed;
                    break;

                case 1:
                    // 1.46667 converts mph to feet per second, treating the gauge value as mph.
                    // Over a one-second tick, 30 mph adds 44 ft.
                    float speedInFeetPerSecond = speedometer.Value * 1.46667f;
                    traveledFeet += speedInFeetPerSecond;
                    UpdateFeetDisplay((int)traveledFeet);
                    break;

                case 2:
                    UpdateFeetDisplay(savedFeet);
                    break;

                default:
                    break;
            }
        }
    }

    private void UpdateMPHDisplay(float mphChangePerMinute)
    {
        // Skip if engine is off
        if (!engineRunning) {
            ClearDisplay();
            return;
        }

        ShowDecimalPoint(true);

        // Values beyond ±99.9 are capped at 99.9 in magnitude, with the sign kept. The three
        // digits can show at most 99.9.
        bool isOutOfRange = mphChangePerMinute > 99.9f || mphChangePerMinute < -99.9f;

        bool isNegative = mphChangePerMinute < 0;
        float absoluteMPHChange = Mathf.Abs(mphChangePerMinute);

        if (isOutOfRange)
        {
            absoluteMPHChange = Mathf.Min(99.9f, absoluteMPHChange);
        }

        // For example, −12.34 gives isNegative true, magnitude 12.34, and digits 1, 2, 3. Each
        // digit indexes numberTextures, so that array needs entries 0 through 9.
        int digit1 = Mathf.FloorToInt(absoluteMPHChange) / 10; // Tens
        int digit2 = Mathf.FloorToInt(absoluteMPHChange) % 10; // Ones
        int digit3 = Mathf.FloorToInt((absoluteMPHChange - Mathf.Floor(absoluteMPHChange)) * 10); // Tenths

        tensRenderer.material.mainTexture = numberTextures[digit1];
        onesRenderer.material.mainTexture = numberTextures[digit2];
        tenthsRenderer.material.mainTexture = numberTextures[digit3];
        // The fourth digit is unused in this mode.
        hundredsRenderer.gameObject.SetActive(false);

        negativeSign.SetActive(isNegative);
        if (isNegative)
        {
            negativeRenderer.material.mainTexture = negativeTexture;
        }
    }

    private void UpdateFeetDisplay(int feet)
    {
        // Skip if engine is off
        if (!engineRunning) {
            ClearDisplay();
            return;
        }

        // Feet are shown as whole numbers, so the decimal point is hidden.
        ShowDecimalPoint(false);

        // Keep the value within what four digits can show
        feet = Mathf.Clamp(feet, 0, 9999);

        // For example, 1234 splits into 1, 2, 3, 4. A negative count shows 0000, and anything
        // above 9999 shows 9999.
        int thousands = feet / 1000;
        int hundreds = (feet / 100) % 10;
        int tens = (feet / 10) % 10;
        int ones = feet % 10;

        // The four digits shift one place to the left here: the tens, ones and tenths meshes show
        // thousands, hundreds and tens, and the hundreds mesh shows ones.
        tensRenderer.material.mainTexture = numberTextures[thousands];
        onesRenderer.material.mainTexture = numberTextures[hundreds];
        tenthsRenderer.material.mainTexture = numberTextures[tens];

        hundredsRenderer.material.mainTexture = numberTextures[ones];
        hundredsRenderer.gameObject.SetActive(true);

        negativeSign.SetActive(false);
    }

    private void ShowDecimalPoint(bool show)
    {
        if (decimalPoint != null)
        {
            // Tied to engineRunning so a late call cannot light the point while the display is
            // blank.
            decimalPoint.SetActive(show && engineRunning);
        }
    }

    private IGauge FindGaugeForCurrentLocomotive(string gaugeName)
    {
        // Searches every hookup in the scene and keeps only those whose parent Car has this car's
        // id. The first match that has a speedometer wins. Any gaugeName other than "speedometer"
        // returns null.
        LocomotiveCabControlsHookup[] hookups = FindObjectsOfType<LocomotiveCabControlsHookup>();

        foreach (var hookup in hookups)
        {
            var hookupCar = hookup.GetComponentInParent<Car>();
            if (hookupCar?.id != carId)
            {
                continue;
            }

            if (gaugeName == "speedometer" && hookup.speedometer != null)
            {
                return hookup.speedometer;
            }
        }

        return null;
    }
}
