/*
 * Shows a texture on this object's renderer and keeps it in step with other clients through a
 * KeyValueObject, using two keys: a color index key built from the GameObject name, and a switch
 * key set in the inspector. A click, or Activate from the picking system, moves the index forward,
 * back with Shift, or resets it to 1 with Control, then redraws and writes the index back to its
 * key. Start loads both keys once and then observes them, so changes from elsewhere redraw the
 * light. Texture 0 is the off look, shown only while the switch is off; selectable colors run from
 * 1 to textures.Length - 1.
 */
using UnityEngine;
using KeyValue.Runtime;

namespace GP38Scripts.Lights
{
    public class ClassLightAdvanced : MonoBehaviour, IPickable
    {
        [Header("Class Light Switch")]
        public string switchKeyValueName = "ClassLightSwitch";

        public Texture[] textures;
        public Material offMaterial;
        public Material coloredMaterial;

        private KeyValueObject keyValueObject;
        /// <summary>
        /// Starts at 1, the first selectable color, until Start reads the stored key.
        /// </summary>
        private int selectedColorIndex = 1;
        private string colorKeyBase;

        private bool switchState = false;
        private Material displayMaterial;

        private System.IDisposable _colorStateObserver;
        private System.IDisposable _switchStateObserver;

        public float MaxPickDistance => 100.0f;
        public int Priority => 1;

        /// <summary>
        /// Both branches name the selected color by its texture's name and fall back to "Red" when
        /// the index is outside 1..textures.Length-1; only the wording depends on the switch.
        /// </summary>
        public TooltipInfo TooltipInfo
        {
            get
            {
                if (!switchState)
                {
                    string colorName = "Red";
                    if (selectedColorIndex > 0 && selectedColorIndex < textures.Length)
                    {
                        colorName = textures[selectedColorIndex].name;
                    }
                    return new TooltipInfo(
                        "Class Light",
                        "Class Light Switch is off, toggle switch on\n" +
                        "Color to be displayed when toggled on: " + colorName
                    );
                }
                else
                {
                    string colorName = "Red";
                    if (selectedColorIndex > 0 && selectedColorIndex < textures.Length)
                    {
                        colorName = textures[selectedColorIndex].name;
                    }
                    return new TooltipInfo(
                        "Class Light",
                        "Current Color: " + colorName
                    );
                }
            }
        }

        public PickableActivationFilter ActivationFilter => PickableActivationFilter.Left;

        private void OnMouseDown()
        {
            PickableActivateEvent evt = new PickableActivateEvent
            {
                IsShiftDown = Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.LeftShift),
                IsControlDown = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
            };
            Activate(evt);
        }

        public void Activate(PickableActivateEvent evt)
        {
            int newIndex;
            // Backward wraps from 1 to the last texture and forward wraps past the last back to 1.
            // With 4 textures, backward from 1 gives 3 and forward from 3 gives 1, so index 0 is
            // never picked.
            if (evt.IsShiftDown)
            {
                // BackWards Color
                newIndex = selectedColorIndex - 1;
                if (newIndex < 1) newIndex = textures.Length - 1;
            }
            else if (evt.IsControlDown)
            {
                // Reset to default
                newIndex = 1;
            }
            else
            {
                // ForwardsColor
                newIndex = selectedColorIndex + 1;
                if (newIndex >= textures.Length) newIndex = 1;
            }

            SetSelectedColor(newIndex);
        }

        public void Deactivate()
        {
        }


        void Start()
        {
            keyValueObject = GetComponentInParent<KeyValueObject>();
            if (keyValueObject == null)
            {
                Debug.LogError("No KeyValueObject found in parent hierarchy. Multiplayer synchronization will not work.");
                return;
            }

            // The base key for storing color state. The switch will use its own independent key.
            colorKeyBase = "ClassLightColor_" + gameObject.name;

            // The stored values are read and drawn once before the observers are registered.
            LoadState();

            // Register observers so that state changes are reflected in real time.
            _colorStateObserver = keyValueObject.Observe(colorKeyBase, OnColorStateChange);
            _switchStateObserver = keyValueObject.Observe(switchKeyValueName, OnSwitchStateChange);
        }

        private void OnDestroy()
        {
            // Clean up observers when the GameObject is destroyed
            _colorStateObserver?.Dispose();
            _switchStateObserver?.Dispose();
        }

        private void SetSelectedColor(int newColorIndex)
        {
            // Setting the field before the key is written means the echo of this write through
            // OnColorStateChange matches the current index and returns without redrawing.
            if (newColorIndex == selectedColorIndex)
                return;

            selectedColorIndex = newColorIndex;
            UpdateDisplay();
            SaveColorState();
        }

        private void UpdateDisplay()
        {
            var renderer = GetComponent<Renderer>();
            if (renderer == null)
            {
                Debug.LogError("No Renderer component found on this GameObject.");
                return;
            }

            // Decide which color to display: use selectedColorIndex if the switch is on; otherwise, use 0 (OFF)
            int displayColorIndex = switchState ? selectedColorIndex : 0;
            // Assigning renderer.material makes a per-renderer material instance, so changing
            // mainTexture does not affect other objects using the same material; the instance
            // made last time is destroyed, as this one replaces it.
            if (displayMaterial != null) Destroy(displayMaterial);
            // offMaterial is used for index 0 and coloredMaterial for every other index; each then
            // takes textures[displayColorIndex] as its main texture.
            renderer.material = (displayColorIndex == 0) ? offMaterial : coloredMaterial;
            renderer.material.mainTexture = textures[displayColorIndex];
            // Kept so the next call can destroy this instance before it makes another.
            displayMaterial = renderer.material;
        }

        private void SaveColorState()
        {
            // Persist the selected color index in multiplayer
            keyValueObject.Set(colorKeyBase, Value.Int(selectedColorIndex));
        }

        private void LoadState()
        {
            // Load color state
            Value colorValue = keyValueObject.Get(colorKeyBase);
            if (!colorValue.IsNull)
            {
                int index = colorValue.IntValue;
                // A stored index outside 1..textures.Length-1 falls back to 1 here, while
                // OnColorStateChange ignores such values and keeps the current color.
                if (index >= 1 && index < textures.Length)
                    selectedColorIndex = index;
                else
                    selectedColorIndex = 1; // Fallback to first valid color
            }
            else
            {
                selectedColorIndex = 1;
            }

            // Load switch state
            Value switchValue = keyValueObject.Get(switchKeyValueName);
            if (!switchValue.IsNull)
            {
                switchState = switchValue.BoolValue;
            }
            else
            {
                switchState = false;
            }

            UpdateDisplay();
        }

        //Sync Methods

        private void OnColorStateChange(Value value)
        {
            // Only the display is updated here, and the key is not written back, so a remote
            // change does not start another write.
            int newColor = value.IntValue;
            if (newColor == selectedColorIndex)
                return;

            if (newColor >= 1 && newColor < textures.Length)
            {
                selectedColorIndex = newColor;
                UpdateDisplay();
            }
        }

        private void OnSwitchStateChange(Value value)
        {
            // The switch key is only read in this class; it only changes whether the selected
            // color or texture 0 is shown.
            bool newSwitchState = value.BoolValue;
            if (newSwitchState == switchState)
                return;

            switchState = newSwitchState;
            UpdateDisplay();
        }
    }
}
