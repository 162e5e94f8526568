using UnityEngine;
using Game.Messages;
using Serilog;
using Model;

namespace GP38Scripts.RealisticPrimeMover
{
    /// <summary>
    /// Example script showing how to dynamically control tractive effort
    /// This demonstrates the simplest way to override the game's TE calculations
    /// </summary>
    public class TractiveEffortController : MonoBehaviour
    {
        /// <summary>
        /// Each frame, this pushes a computed tractive effort into a TractiveEffortOverride found
        /// on this object or a parent.
        /// </summary>
        [Header("Control Settings")]
        [Tooltip("The TractiveEffortOverride component to control")]
        public TractiveEffortOverride overrideComponent;

        [Tooltip("Base tractive effort value")]
        public float baseTractiveEffort = 0f;

        [Tooltip("Enable dynamic updates")]
        public bool enableDynamicControl = true;

        void Start()
        {
            // Auto-find the override component if not assigned
            if (overrideComponent == null)
            {
                overrideComponent = GetComponentInParent<TractiveEffortOverride>();
            }

            if (overrideComponent == null)
            {
                Debug.LogWarning($"[TractiveEffortController] No TractiveEffortOverride component found on {gameObject.name}");
                // Update checks for null too, so disabling here just stops per-frame work.
                enabled = false;
            }
        }

        /// <summary>
        /// While dynamic control is on, every frame replaces any value set through
        /// SetTractiveEffort.
        /// </summary>
        void Update()
        {
            if (overrideComponent != null && enableDynamicControl)
            {
                // Calculate your custom tractive effort here
                float customTE = CalculateMyTractiveEffort();

                // Set it directly on the component
                overrideComponent.SetTractiveEffort(customTE);
            }
        }

        /// <summary>
        /// Your custom tractive effort calculation logic
        /// This example adjusts TE based on some sine wave pattern
        /// </summary>
        private float CalculateMyTractiveEffort()
        {
            // Example: varying tractive effort over time
            float variation = Mathf.Sin(Time.time) * 10000f; // 10K lb variation

            // Apply your formula here
            float calculatedValue = baseTractiveEffort + variation;

            return calculatedValue;
        }

        /// <summary>
        /// You can also add public methods to control it from other scripts
        /// </summary>
        public void EnableOverride()
        {
            if (overrideComponent != null)
            {
                overrideComponent.SetOverrideEnabled(true);
            }
        }

        public void DisableOverride()
        {
            if (overrideComponent != null)
            {
                overrideComponent.SetOverrideEnabled(false);
            }
        }

        public void SetTractiveEffort(float value)
        {
            if (overrideComponent != null)
            {
                overrideComponent.SetTractiveEffort(value);
            }
        }
    }
}
