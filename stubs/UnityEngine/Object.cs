// Stand-in for UnityEngine.Object: a named engine object that compares equal to null once destroyed.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; } = "";

        public static void Destroy(Object? obj)
        {
            switch (obj)
            {
                case GameObject gameObject:
                    gameObject.DestroyNow();
                    break;
                case Component component:
                    component.gameObject.RemoveComponent(component);
                    break;
            }
        }

        public static bool operator ==(Object? a, Object? b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object? a, Object? b) => !(a == b);

        public static implicit operator bool(Object? obj) => obj != null;

        public override bool Equals(object? other) => other is Object o ? this == o : other is null && destroyed;

        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        public override string ToString() => name;

        /// <summary>There is one scene; nothing is unloaded, so every object already stays.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>The components of that type on active objects (enabled, for behaviours), in the order the objects were made.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<T>())
                .Where(c => c is not Behaviour b || b.enabled).ToArray();

        /// <summary>The first component of the type on an active GameObject, or null.</summary>
        public static T? FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        private static int lastInstanceId;
        private int instanceId;

        public int GetInstanceID() => instanceId != 0 ? instanceId : instanceId = ++lastInstanceId;

        /// <summary>A copy of a game object: its name with "(Clone)", its children copied the same way, placed under the parent.</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform? parent = null) where T : Object
        {
            var copy = Copy((GameObject)(Object)original, parent);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return (T)(Object)copy;
        }

        private static GameObject Copy(GameObject original, Transform? parent)
        {
            var copy = new GameObject(original.name + "(Clone)");
            copy.transform.SetParent(parent);
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            foreach (var child in original.transform.children)
            {
                Copy(child.gameObject, copy.transform).name = child.gameObject.name;
            }
            return copy;
        }

        /// <summary>A copy of a component's game object under the parent, with a fresh component of the same type.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Component
        {
            var copy = Copy(original.gameObject, parent);
            return (T)copy.AddComponent(original.GetType());
        }

        /// <summary>The components of the type, on inactive GameObjects too when asked; in no particular order.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            Engine.objects.Where(o => findObjectsInactive == FindObjectsInactive.Include || o.activeInHierarchy)
                .SelectMany(o => o.components.OfType<T>()).ToArray();
    }
}
