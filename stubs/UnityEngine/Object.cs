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

        private static int lastInstanceId;
        private int instanceId;

        public int GetInstanceID() => instanceId != 0 ? instanceId : instanceId = ++lastInstanceId;

        /// <summary>The first component of the type on an active GameObject, or null.</summary>
        public static T? FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        /// <summary>Every component of the type on active GameObjects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<T>()).ToArray();

        /// <summary>There is one scene; nothing is unloaded.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }
}
