// Stand-in for UnityEngine.GameObject: a named object holding components, with a transform.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        private bool activeSelf_ = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            components.Add(transform);
            Engine.objects.Add(this);
        }

        public Transform transform { get; }

        public GameObject gameObject => this;

        public bool activeSelf => activeSelf_;

        public bool activeInHierarchy => activeSelf_ && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelf_ == value)
            {
                return;
            }
            activeSelf_ = value;
            foreach (var behaviour in GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (value && behaviour.gameObject.activeInHierarchy)
                {
                    behaviour.Activate();
                }
                else if (!value)
                {
                    // Unity sends OnDisable only to enabled behaviours that were active in the
                    // hierarchy; here every behaviour beneath gets it, disabled or already
                    // inactive.
                    behaviour.Deactivate();
                    behaviour.StopAllCoroutines();
                }
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true)!;
            component.Attach(this);
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                behaviour.Added();
            }
            return component;
        }

        public T? GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T? GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        internal void RemoveComponent(Component component)
        {
            if (component is MonoBehaviour behaviour)
            {
                behaviour.Removed();
            }
            components.Remove(component);
            component.destroyed = true;
        }

        internal void DestroyNow()
        {
            foreach (var child in transform.children.ToList())
            {
                child.gameObject.DestroyNow();
            }
            foreach (var component in components.ToList())
            {
                RemoveComponent(component);
            }
            transform.SetParent(null);
            destroyed = true;
            Engine.objects.Remove(this);
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>()!;
            return component != null && !(component is Object o && o == null);
        }

        /// <summary>The first T on this object or a parent (active or not, as called here).</summary>
        public T? GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (t.gameObject.GetComponent<T>() is { } found)
                {
                    return found;
                }
            }
            return default;
        }

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        /// <summary>The first active object with that name.</summary>
        public static GameObject? Find(string name) => Engine.objects.FirstOrDefault(o => o.name == name && o.activeInHierarchy);

        /// <summary>A blank primitive: named, with its collider and renderer.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var primitive = new GameObject(type.ToString());
            // Unity picks the collider by type (a sphere gets a SphereCollider, a plane a
            // MeshCollider) and also adds a MeshFilter; this stub gives every primitive a
            // BoxCollider and no MeshFilter.
            primitive.AddComponent<BoxCollider>();
            primitive.AddComponent<MeshRenderer>();
            return primitive;
        }
    }
}
