/*
 * Shows the locomotive's wheel speed in mph on two digit quads and a decimal point by swapping
 * their textures, and stays blank while the EngRun key is false. Start resolves the car, the
 * BaseLocomotive, its KeyValueObject and a reflected handle to the non-public _wheelVelocity
 * field, then observes EngRun. engineRunning starts false and only that observer sets it, so
 * nothing is drawn until EngRun reports true. Below 10 mph one decimal place is shown; from 10 up,
 * two whole digits capped at 99.
 */
using UnityEngine;
using Model;
using KeyValue.Runtime;
using System;
using System.Reflection;

namespace GP38Scripts
{
    public class DigitalSpeedometer : MonoBehaviour
    {
        public GameObject digit1;
        public GameObject digit2;
        public GameObject decimalPoint;
        public Texture[] numberTextures;
        public Texture decimalTexture;

        private Renderer digit1Renderer;
        private Renderer digit2Renderer;
        private Renderer decimalRenderer;
        private string carId;
        private Car attachedCar;
        private BaseLocomotive locomotive;
        private KeyValueObject keyValueObject;
        private bool engineRunning = false;
        private IDisposable engineRunObserver;
        private Texture blankTexture;

        private FieldInfo wheelVelocityField;

        void Start()
        {
            InitializeComponents();
            SetupKeyValueObserver();
        }

        void InitializeComponents()
        {
            attachedCar = GetComponentInParent<Car>();
            if (attachedCar == null)
            {
                Debug.LogError("DigitalSpeedometer is not attached to a Car!");
                return;
            }

            locomotive = attachedCar as BaseLocomotive;
            if (locomotive == null)
            {
                Debug.LogError("DigitalSpeedometer is not attached to a BaseLocomotive!");
                return;
            }

            carId = attachedCar.id;
            keyValueObject = attachedCar.KeyValueObject;

            // If the field is absent, setup stops here, leaving the renderers and the blank
            // texture unset.
            wheelVelocityField = typeof(BaseLocomotive).GetField("_wheelVelocity", BindingFlags.NonPublic | BindingFlags.Instance);
            if (wheelVelocityField == null)
            {
                Debug.LogError("Could not find _wheelVelocity field in BaseLocomotive!");
                return;
            }

            digit1Renderer = digit1.GetComponent<Renderer>();
            digit2Renderer = digit2.GetComponent<Renderer>();
            decimalRenderer = decimalPoint.GetComponent<Renderer>();

            // Create blank texture instead of using null
            blankTexture = new Texture2D(1, 1);
            ((Texture2D)blankTexture).SetPixel(0, 0, Color.clear);
            ((Texture2D)blankTexture).Apply();
        }

        void SetupKeyValueObserver()
        {
            if (keyValueObject == null) return;

            engineRunObserver = keyValueObject.Observe("EngRun", (Value value) =>
            {
                engineRunning = value.BoolValue;
                if (!engineRunning)
                {
                    ClearDisplay();
                }
            });
        }

        void OnDestroy()
        {
            if (engineRunObserver != null)
            {
                engineRunObserver.Dispose();
            }
            if (blankTexture != null)
            {
                // A texture created at runtime is not freed with the component, so it is destroyed
                // here.
                Destroy(blankTexture);
            }
        }

        void Update()
        {
            if (locomotive == null || wheelVelocityField == null || !engineRunning) return;

            float wheelVelocity = GetWheelVelocity();
            // 2.23694 converts metres per second to miles per hour; for example, 4.47 gives about
            // 10.0. Abs makes reverse read the same as forward.
            float speedMPH = Mathf.Abs(wheelVelocity * 2.23694f);
            UpdateSpeedometerDisplay(speedMPH);
        }

        float GetWheelVelocity()
        {
            try
            {
                // The cast unboxes the field value; any failure is caught and the display reads
                // 0.0.
                return (float)wheelVelocityField.GetValue(locomotive);
            }
            catch (System.Exception e)
            {
                Debug.LogError($"Error accessing wheel velocity: {e.Message}");
                return 0f;
            }
        }

        void UpdateSpeedometerDisplay(float speed)
        {
            if (!engineRunning)
            {
                ClearDisplay();
                return;
            }

            if (speed < 10f)
            {
                int wholeNumber = Mathf.FloorToInt(speed);
                // For example, 7.38 mph gives 7 and floor(3.8) = 3, shown as 7.3. The clamps keep
                // indices inside a texture array shorter than 10.
                int fraction = Mathf.FloorToInt((speed - wholeNumber) * 10);

                wholeNumber = Mathf.Clamp(wholeNumber, 0, numberTextures.Length - 1);
                fraction = Mathf.Clamp(fraction, 0, numberTextures.Length - 1);

                digit1Renderer.material.mainTexture = numberTextures[wholeNumber];
                digit2Renderer.material.mainTexture = numberTextures[fraction];
                decimalRenderer.material.mainTexture = decimalTexture;
                decimalPoint.SetActive(true);
            }
            else
            {
                // For example, 57.9 mph floors to 57 and shows 5 and 7; anything above 99 shows
                // 99.
                int speedRounded = Mathf.Clamp(Mathf.FloorToInt(speed), 10, 99);
                int number1 = speedRounded / 10;
                int number2 = speedRounded % 10;

                number1 = Mathf.Clamp(number1, 0, numberTextures.Length - 1);
                number2 = Mathf.Clamp(number2, 0, numberTextures.Length - 1);

                digit1Renderer.material.mainTexture = numberTextures[number1];
                digit2Renderer.material.mainTexture = numberTextures[number2];
                decimalPoint.SetActive(false);
            }
        }

        private void ClearDisplay()
        {
            // All three quads get the 1x1 blank texture and the decimal point object is hidden;
            // the next running Update redraws the digits.
            digit1Renderer.material.mainTexture = blankTexture;
            digit2Renderer.material.mainTexture = blankTexture;
            decimalRenderer.material.mainTexture = blankTexture;
            decimalPoint.SetActive(false);
        }
    }
}
