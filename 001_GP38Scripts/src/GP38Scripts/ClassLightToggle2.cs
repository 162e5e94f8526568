/*
 * Cycles a class light through a list of textures when the light is clicked or picked. The choice
 * is kept in a KeyValueObject so the stored state carries it. Index 0 is the off state and is
 * drawn with offMaterial; every other index uses coloredMaterial with its own texture. Start loads
 * the stored index and applies it, and only then observes the key for remote changes. Every
 * change, local or remote, goes through ApplyState. ApplyState skips an unchanged index; otherwise
 * it redraws the light and writes the index back.
 */
using UnityEngine;
using Model;
using KeyValue.Runtime;
using System;
using UI.Builder;

namespace GP38Scripts
{
    public class ClassLightToggle2 : MonoBehaviour, IPickable
    {
        /// <summary>
        /// Element 0 is the off texture; the tooltip shows the name of any other element.
        /// </summary>
        public Texture[] textures;
        // -1 until Start applies the loaded (or off) index, so that index 0 is applied too.
        private int currentTextureIndex = -1;

        public Material offMaterial;      // Material to use when in the "Off" state
        public Material coloredMaterial;  // Material to use in the colored states

        private KeyValueObject keyValueObject;
        /// <summary>
        /// Built from the GameObject name, so lights with the same name under one KeyValueObject
        /// share one stored index.
        /// </summary>
        private string keyBase;
        private IDisposable _stateObserver;

        // IPickable implementation
        public float MaxPickDistance => 100;
        public int Priority => 1;
        public TooltipInfo TooltipInfo
        {
            get
            {
                // Get the name of the current texture or "Off" if index is 0 or out of range
                string currentTextureName = "Off";
                // Index 0 is reported as Off even though textures[0] has its own name.
                if (currentTextureIndex > 0 && currentTextureIndex < textures.Length)
                {
                    currentTextureName = textures[currentTextureIndex].name;
                }
                return new TooltipInfo("Class Light", "Current Color: " + currentTextureName);
            }
        }
        public PickableActivationFilter ActivationFilter => PickableActivationFilter.All;

        /// <summary>
        /// A mouse click builds the same event a pick would, reading Shift and Control from the
        /// keyboard.
        /// </summary>
        private void OnMouseDown()
        {
            Activate(
                new PickableActivateEvent()
                {
                    IsShiftDown = Input.GetKey(KeyCode.LeftShift) ||
                                  Input.GetKey(KeyCode.RightShift),
                    IsControlDown = Input.GetKey(KeyCode.LeftControl) ||
                                    Input.GetKey(KeyCode.RightControl)
                });
        }

        public void Activate(PickableActivateEvent evt)
        {
            int newTextureIndex;

            // Shift wins when Shift and Control are both held.
            if (evt.IsShiftDown)
            {
                // Move backward in the texture array
                newTextureIndex = (currentTextureIndex - 1 + textures.Length) % textures.Length;
                Debug.Log($"Activated with Shift: Now showing {textures[newTextureIndex].name}");
            }
            else if (evt.IsControlDown)
            {
                // Set to "Off" state (index 0)
                newTextureIndex = 0;
                Debug.Log($"Activated with Control: Set to Off");
            }
            else
            {
                // Move forward in the texture array
                newTextureIndex = (currentTextureIndex + 1) % textures.Length;
                Debug.Log($"Activated: Now showing {textures[newTextureIndex].name}");
            }

            ApplyState(newTextureIndex);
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

            keyBase = "ClassLight_" + gameObject.name;
            LoadState();
            _stateObserver = keyValueObject.Observe(keyBase, OnStateChange);
            Debug.Log($"ClassLightToggle2 Initialized for {gameObject.name}. Click to change textures.");
        }

        private void OnDestroy()
        {
            if (_stateObserver != null)
            {
                _stateObserver.Dispose();
            }
        }

        private void ApplyState(int newTextureIndex)
        {
            // An unchanged index is neither redrawn nor saved, so repeated picks of the same value
            // write nothing.
            if (newTextureIndex == currentTextureIndex)
            {
                return;
            }

            currentTextureIndex = newTextureIndex;
            ApplyTextureAndMaterial();
            SaveState();
            Debug.Log($"State applied: Texture changed to index {currentTextureIndex}: {textures[currentTextureIndex].name}");
        }

        private void ApplyTextureAndMaterial()
        {
            Renderer renderer = GetComponent<Renderer>();
            if (renderer == null)
            {
                Debug.LogError("No Renderer component found on this GameObject.");
                return;
            }

            // Use offMaterial if in the "Off" state (index 0), otherwise use coloredMaterial
            renderer.material = (currentTextureIndex == 0) ? offMaterial : coloredMaterial;

            // Apply the texture regardless of the material
            renderer.material.mainTexture = textures[currentTextureIndex];
        }

        private void SaveState()
        {
            // Stored as an int, which LoadState and OnStateChange read back with IntValue.
            keyValueObject.Set(keyBase, Value.Int(currentTextureIndex));
            Debug.Log($"State saved: {keyBase} = {currentTextureIndex}");
        }

        private void LoadState()
        {
            Value savedValue = keyValueObject.Get(keyBase);
            if (!savedValue.IsNull)
            {
                int savedTextureIndex = savedValue.IntValue;
                // A stored index outside the texture list resets the light to Off instead of
                // indexing past the array.
                if (savedTextureIndex >= 0 && savedTextureIndex < textures.Length)
                {
                    ApplyState(savedTextureIndex);
                    Debug.Log($"State loaded: {keyBase} = {savedTextureIndex}");
                }
                else
                {
                    Debug.LogWarning($"Loaded invalid texture index: {savedTextureIndex}. Resetting to 0.");
                    ApplyState(0);
                }
            }
            else
            {
                Debug.Log("No saved state found. Starting with default state (Off).");
                ApplyState(0);
            }
        }

        private void OnStateChange(Value value)
        {
            // Remote values are applied as they arrive; the equality check skips an index this
            // light already shows.
            int newTextureIndex = value.IntValue;
            if (newTextureIndex != currentTextureIndex)
            {
                ApplyState(newTextureIndex);
                Debug.Log($"Remote change detected: Texture changed to index {newTextureIndex}: {textures[newTextureIndex].name}");
            }
        }
    }
}
