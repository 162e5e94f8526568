// Stand-in for the engine's data asset: an object made by CreateInstance, not attached to a game object.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true)!;
    }
}
