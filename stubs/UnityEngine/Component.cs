// Stand-in for UnityEngine.Component and Behaviour: parts of a GameObject.
using System.Linq;

namespace UnityEngine
{
    public class Component : Object
    {
        private GameObject? gameObject_;

        public GameObject gameObject => gameObject_!;

        public Transform transform => gameObject.transform;

        internal void Attach(GameObject owner)
        {
            gameObject_ = owner;
            // The name is copied once, here; Unity's Component.name reads and writes the
            // GameObject's name, so a later rename shows on the component there but not in this
            // stub.
            name = owner.name;
        }

        public T? GetComponent<T>() => gameObject.GetComponent<T>();

        public T? GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T? GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public Component? GetComponentInChildren(System.Type type) =>
            GetComponentsInChildren<Component>().FirstOrDefault(type.IsInstanceOfType);

        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
    }

    public class Behaviour : Component
    {
        private bool enabled_ = true;

        public bool enabled
        {
            get => enabled_;
            set
            {
                if (enabled_ == value)
                {
                    return;
                }
                enabled_ = value;
                if (this is MonoBehaviour behaviour && gameObject.activeInHierarchy)
                {
                    if (value)
                    {
                        behaviour.Activate();
                    }
                    else
                    {
                        behaviour.Deactivate();
                    }
                }
            }
        }

        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }
}
