/*
 * Shows a running number of up to four digits. Under each of four digit positions it creates a
 * hidden copy of every digit mesh 0–9, then activates only the copies matching the current number.
 * Awake finds the KeyValueObject in the parents, builds the 4×10 grid and observes the configured
 * key. Each change is clamped to 0–9999 before redrawing. SetNumber writes through that same key,
 * so the display is updated through the observer.
 */
using KeyValue.Runtime;
using Model.Definition;
using RollingStock;
using UnityEngine;

namespace RollingStock
{
    public class RunningNumberRenderer : MonoBehaviour
    {
        [Header("Configuration")]
        [Tooltip("Parent objects for each digit position (thousands, hundreds, tens, ones)")]
        public Transform[] digitParents = new Transform[4];
        
        [Tooltip("Meshes for digits 0-9")]
        public GameObject[] digitMeshes = new GameObject[10];
        
        [Tooltip("The KeyValue property name to observe for the running number")]
        public string runningNumberKey = "RunningNumber";
        
        private KeyValueObject _keyValueObject;
        private System.IDisposable _observer;
        /// <summary>
        /// Indexed by [position, value]; a slot stays null when its parent or mesh was not
        /// assigned.
        /// </summary>
        private readonly GameObject[,] _instantiatedDigits = new GameObject[4, 10];
        /// <summary>
        /// Starting at -1 ensures the first value, even 0, differs and triggers a redraw.
        /// </summary>
        private int _currentNumber = -1; // Initialize to invalid state

        private void Awake()
        {
            // No null check is made, so a KeyValueObject must exist in the parents.
            _keyValueObject = GetComponentInParent<KeyValueObject>();
            
            InitializeDigits();
            // The subscription is kept so that OnDestroy can end it.
            _observer = _keyValueObject.Observe(
                runningNumberKey,
                OnRunningNumberChanged
            );
        }

        private void OnDestroy()
        {
            _observer?.Dispose();
        }

        /// <summary>
        /// Creates up to 40 instances, each placed at its parent's position and rotation, parented
        /// to it and hidden. A missing parent skips a whole position; a missing mesh skips that
        /// digit value in every position.
        /// </summary>
        private void InitializeDigits()
        {
            for (int digitIndex = 0; digitIndex < 4; digitIndex++)
            {
                if (digitParents[digitIndex] == null)
                {
                    Debug.LogError($"Digit parent {digitIndex} not assigned!");
                    continue;
                }

                for (int digitValue = 0; digitValue < 10; digitValue++)
                {
                    if (digitMeshes[digitValue] == null)
                    {
                        Debug.LogError($"Digit mesh {digitValue} not assigned!");
                        continue;
                    }

                    _instantiatedDigits[digitIndex, digitValue] = Instantiate(
                        digitMeshes[digitValue],
                        digitParents[digitIndex].position,
                        digitParents[digitIndex].rotation,
                        digitParents[digitIndex]
                    );
                    _instantiatedDigits[digitIndex, digitValue].SetActive(false);
                }
            }
        }

        private void OnRunningNumberChanged(Value value)
        {
            // A value that is not an integer falls back to the current number and so causes no
            // redraw. The exception is the very first call, where -1 clamps to 0 and shows 0.
            // Example: 12345 clamps to 9999, and -5 clamps to 0.
            int newNumber = value.IntValueOrDefault(_currentNumber);
            newNumber = Mathf.Clamp(newNumber, 0, 9999);
            
            if (newNumber == _currentNumber) return;
            
            _currentNumber = newNumber;
            UpdateDigitDisplay();
        }

        private void UpdateDigitDisplay()
        {
            // For 407 this gives 0, 4, 0 and 7. The branch for 100 and above shows positions 1–3,
            // so the inner zero appears while position 0 stays blank.
            int thousands = (_currentNumber / 1000) % 10;
            int hundreds = (_currentNumber / 100) % 10;
            int tens = (_currentNumber / 10) % 10;
            int ones = _currentNumber % 10;

            // Everything is hidden first, so digits left over from a longer previous number
            // disappear.
            HideAllDigits();

            if (_currentNumber >= 1000)
            {
                ShowDigit(0, thousands);
                ShowDigit(1, hundreds);
                ShowDigit(2, tens);
                ShowDigit(3, ones);
            }
            else if (_currentNumber >= 100)
            {
                // Skip thousands digit (position 0)
                ShowDigit(1, hundreds);
                ShowDigit(2, tens);
                ShowDigit(3, ones);
            }
            else if (_currentNumber >= 10)
            {
                // Skip thousands and hundreds digits
                ShowDigit(2, tens);
                ShowDigit(3, ones);
            }
            else
            {
                // Only show ones digit
                ShowDigit(3, ones);
            }
        }

        /// <summary>
        /// A null slot is skipped, leaving that position blank.
        /// </summary>
        private void ShowDigit(int position, int value)
        {
            if (_instantiatedDigits[position, value] != null)
            {
                _instantiatedDigits[position, value].SetActive(true);
            }
        }

        private void HideAllDigits()
        {
            for (int pos = 0; pos < 4; pos++)
            {
                for (int val = 0; val < 10; val++)
                {
                    if (_instantiatedDigits[pos, val] != null)
                    {
                        _instantiatedDigits[pos, val].SetActive(false);
                    }
                }
            }
        }

        /// <summary>
        /// Manually set the displayed number through the KeyValue system
        /// </summary>
        /// <param name="number">Number between 0-9999 to display</param>
        public void SetNumber(int number)
        {
            // Update through KeyValue system for consistency
            _keyValueObject[runningNumberKey] = (Value)number;
        }
    }
}
