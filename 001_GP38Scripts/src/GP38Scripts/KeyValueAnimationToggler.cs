/*
 * Drives a two-state handbrake from a boolean key: picking or clicking flips the key, and each
 * observed change plays the set or release animation on a named child along with the matching
 * audio clip. Start finds the KeyValueObject on this object, a child or a parent, subscribes to
 * the key and reads its stored value into currentState. OnKeyValueChanged acts only when the value
 * differs from currentState, so writing the same value again plays nothing. Activate plays nothing
 * itself; it writes the inverted state with user origin and relies on the observer to do the rest.
 */
using UnityEngine;
using KeyValue.Runtime;

namespace GP38Scripts
{
    public class KeyValueAnimationToggler : MonoBehaviour, IPickable
    {
        [Header("KeyValue Settings")]
        public string keyValue;

        [Header("Set Handbrake Settings")]
        public string setHandbrakeChildName;
        public AnimationClip setHandbrakeAnimation;
        public AudioClip setHandbrakeClip;

        [Header("Release Handbrake Settings")]
        public string releaseHandbrakeChildName;
        public AnimationClip releaseHandbrakeAnimation;
        public AudioClip releaseHandbrakeClip;

        private AudioSource audioSource;
        private KeyValueObject keyValueObject;
        private bool currentState = false;
        private System.IDisposable keyValueObserver;

        private void Start()
        {
            keyValueObject = GetComponent<KeyValueObject>() ?? GetComponentInChildren<KeyValueObject>() ?? GetComponentInParent<KeyValueObject>();
            audioSource = GetComponent<AudioSource>();

            if (keyValueObject != null)
            {
                keyValueObserver = keyValueObject.Observe(keyValue, OnKeyValueChanged, true);
                // InitializeState runs after Observe and overwrites currentState with the key's
                // stored value, so a later change is compared against that value.
                InitializeState();
            }
            else
            {
                Debug.LogError("KeyValueObject not found on the GameObject or its hierarchy.");
            }
        }

        void OnDestroy() {
            if (keyValueObserver != null) {
                keyValueObserver.Dispose();
            }
        }

        private void InitializeState()
        {
            Value value = keyValueObject.Get(keyValue);
            // A missing or unreadable value counts as false, which means released.
            currentState = value.BoolValueOrDefault(false);
        }

        private void OnKeyValueChanged(Value value)
        {
            bool newState = value.BoolValueOrDefault(false);

            if (newState != currentState)
            {
                currentState = newState;
                if (newState)
                {
                    PlayAnimation(setHandbrakeChildName, setHandbrakeAnimation);
                    PlayAudioClip(setHandbrakeClip);
                }
                else
                {
                    PlayAnimation(releaseHandbrakeChildName, releaseHandbrakeAnimation);
                    PlayAudioClip(releaseHandbrakeClip);
                }
            }
        }

        private void PlayAnimation(string childName, AnimationClip clip)
        {
            if (!string.IsNullOrEmpty(childName) && clip != null)
            {
                // transform.Find matches a direct child by name or a slash-separated path, not a
                // deeper descendant by bare name.
                Transform childTransform = transform.Find(childName);
                if (childTransform != null)
                {
                    Animation anim = childTransform.GetComponent<Animation>();
                    if (anim == null)
                    {
                        // An Animation component is added on first use if the child has none.
                        anim = childTransform.gameObject.AddComponent<Animation>();
                    }
                    // Each clip is registered once under its own name, so later plays reuse that
                    // entry.
                    if (!anim.GetClip(clip.name))
                    {
                        anim.AddClip(clip, clip.name);
                    }
                    anim.clip = clip;
                    anim.Play(clip.name);
                }
                else
                {
                    Debug.LogError($"Child object with name '{childName}' not found.");
                }
            }
            else
            {
                Debug.LogError("Child name or animation clip is missing.");
            }
        }

        private void PlayAudioClip(AudioClip clip)
        {
            // With no AudioSource the sound is skipped without a log; the one source is shared, so
            // Play restarts it with the new clip and cuts off any clip still sounding.
            if (audioSource != null && clip != null)
            {
                audioSource.clip = clip;
                audioSource.Play();
            }
        }

        public float MaxPickDistance => 5f;
        public int Priority => 1;
        /// <summary>
        /// The tooltip offers the opposite of the current state, such as "Release Handbrake" while
        /// it is set.
        /// </summary>
        public TooltipInfo TooltipInfo => new TooltipInfo("Handbrake", currentState ? "Release Handbrake" : "Set Handbrake");
        public PickableActivationFilter ActivationFilter => PickableActivationFilter.Any;

        public void Activate(PickableActivateEvent evt)
        {
            bool newState = !currentState;
            // Only the key is written here; the animation and sound follow when the change comes
            // back through OnKeyValueChanged.
            keyValueObject.Set(keyValue, (Value)newState, SetValueOrigin.User);
        }

        public void Deactivate()
        {
        }

        /// <summary>
        /// The Shift and Control flags gathered here are not read by Activate.
        /// </summary>
        void OnMouseDown() {
            var evt = new PickableActivateEvent {
                IsShiftDown = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift),
                IsControlDown = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
            };
            Activate(evt);
        }
    }
}
