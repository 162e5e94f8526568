/*
 * Links a locomotive's sand button and sand level, both held as "sand" and "sandLevel" keys in its
 * key-value store, to a traction multiplier for other code to read. Start finds the locomotive and
 * store, reads the stored level and subscribes to both keys. Update then drains a local copy of
 * the level while sanding and writes it back to the store. GetTractionMultiplier turns sanding and
 * speed into a factor from 1 up to tractionBoostMultiplier, and OnGUI shows the state for the
 * selected locomotive.
 */
using KeyValue.Runtime;
using Model;
using System;
using System.Linq;
using UnityEngine;

namespace GP38Scripts.RealisticPrimeMover
{
    public class LocomotiveSandSystem : MonoBehaviour
    {
        [Header("Sand System Configuration")]
        public float tractionBoostMultiplier = 1.4f;      // Max 40% tractive effort increase
        public float effectiveSpeedLimit = 25f;            // Above 25mph, minimal boost
        public float sandConsumptionRate = 0f;             // Infinite sand
        public float maxSandCapacity = 100f;               // Initial sand container: 100 units

        private float currentSandLevel;
        private BaseLocomotive locomotive;
        private KeyValueObject keyValueObject;
        private IDisposable sandObserver;
        private IDisposable sandLevelObserver;

        public bool IsSanding { get; private set; }

        void Start()
        {
            locomotive = GetComponentInParent<BaseLocomotive>();
            if (locomotive == null)
            {
                Debug.LogError("LocomotiveSandSystem: No BaseLocomotive found in parent!");
                // Disabling the component stops Update and OnGUI, so later code can assume
                // locomotive and keyValueObject are set.
                enabled = false;
                return;
            }

            keyValueObject = locomotive.KeyValueObject;
            if (keyValueObject == null)
            {
                Debug.LogError("LocomotiveSandSystem: No KeyValueObject found on locomotive!");
                enabled = false;
                return;
            }

            // Initialize sand level from KeyValue or default to max capacity
            currentSandLevel = keyValueObject.Get("sandLevel").FloatValueOrDefault(maxSandCapacity);

            // Subscribe to sand button state changes
            sandObserver = keyValueObject.Observe("sand", OnSandingChanged, true);

            // Subscribe to sand level changes
            sandLevelObserver = keyValueObject.Observe("sandLevel", OnSandLevelChanged, true);

            Debug.Log($"LocomotiveSandSystem initialized on {locomotive.DisplayName}");
        }

        void OnDestroy()
        {
            // The null-conditional calls cover a Start that returned early before subscribing.
            sandObserver?.Dispose();

            sandLevelObserver?.Dispose();
        }

        void Update()
        {
            if (IsSanding && currentSandLevel > 0f)
            {
                ConsumeSand(Time.deltaTime);
            }
        }

        private void OnSandingChanged(KeyValue.Runtime.Value value)
        {
            bool newSandingState = value.BoolValue;

            // Auto-disable sanding if no sand available
            if (newSandingState && currentSandLevel <= 0.1f)
            {
                newSandingState = false;
                // Turn off the sand button automatically
                keyValueObject["sand"] = KeyValue.Runtime.Value.Bool(false);
            }

            // Repeated notifications with an unchanged state return here, so the log below prints
            // only on real changes.
            if (newSandingState == IsSanding)
            {
                return;
            }

            IsSanding = newSandingState;

            Debug.Log($"{locomotive.DisplayName}: Sanding {(IsSanding ? "ON" : "OFF")} - Sand level: {currentSandLevel:F1}");
        }

        private void OnSandLevelChanged(KeyValue.Runtime.Value value)
        {
            currentSandLevel = value.FloatValueOrDefault(maxSandCapacity);
        }

        private void ConsumeSand(float deltaTime)
        {
            if (currentSandLevel > 0f)
            {
                // sandConsumptionRate is per second; multiplying by deltaTime gives this frame's
                // share, and Max keeps the level from going negative.
                currentSandLevel = Mathf.Max(0f, currentSandLevel - (sandConsumptionRate * deltaTime));
                keyValueObject["sandLevel"] = KeyValue.Runtime.Value.Float(currentSandLevel);

                // Auto-disable sanding when out of sand
                if (currentSandLevel <= 0f)
                {
                    // Only the store's "sand" key is cleared here; IsSanding changes through
                    // OnSandingChanged if that notification arrives.
                    keyValueObject["sand"] = KeyValue.Runtime.Value.Bool(false);

                    Debug.Log($"{locomotive.DisplayName}: Out of sand! Sanding disabled.");
                }
            }
        }

        public float GetTractionMultiplier()
        {
            // Without sanding or with an empty container the multiplier is neutral.
            if (!IsSanding || currentSandLevel <= 0f)
            {
                return 1f;
            }

            // Speed-based boost
            float speedMph = Mathf.Abs(locomotive.velocity * 2.23694f); // m/s to mph
            // InverseLerp clamps to 0..1, so with the defaults 0 mph gives factor 1 and boost 1.4,
            // 12.5 mph gives 0.5 and boost 1.2, and 25 mph or faster gives 0 and boost 1.0.
            float speedFactor = Mathf.InverseLerp(effectiveSpeedLimit, 0f, speedMph);
            float speedBasedBoost = Mathf.Lerp(1f, tractionBoostMultiplier, speedFactor);

            return speedBasedBoost;
        }

        public void AddSand(float amount)
        {
            // The sum is capped at maxSandCapacity; the new level is then written to the store.
            currentSandLevel = Mathf.Min(maxSandCapacity, currentSandLevel + amount);
            keyValueObject["sandLevel"] = KeyValue.Runtime.Value.Float(currentSandLevel);
            Debug.Log($"{locomotive.DisplayName}: Added {amount} sand. Total: {currentSandLevel:F1}");
        }

        public float GetSandPercentage()
        {
            // Returns a fraction, e.g. 50 of 100 gives 0.5, shown as 50% by the P0 format in
            // OnGUI.
            return currentSandLevel / maxSandCapacity;
        }

        public float GetSandLevel()
        {
            return currentSandLevel;
        }

        void OnGUI()
        {
            // Only show sand info for the selected locomotive
            if (locomotive == TrainController.Shared.SelectedLocomotive)
            {
                // Three labels at fixed screen positions, stacked 20 pixels apart.
                GUI.Label(new Rect(10, 200, 300, 20), $"Sand System: {(IsSanding ? "ACTIVE" : "inactive")}");
                GUI.Label(new Rect(10, 220, 300, 20), $"Sand Level: {currentSandLevel:F1} / {maxSandCapacity} ({GetSandPercentage():P0})");
                GUI.Label(new Rect(10, 240, 300, 20), $"Traction Multiplier: {GetTractionMultiplier():F2}x");
            }
        }
    }
}
