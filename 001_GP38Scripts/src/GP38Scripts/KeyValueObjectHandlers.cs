using UnityEngine;

namespace GP38Scripts
{
    /// <summary>
    /// A part of the locomotive that follows a string key of its car (attached by the prefab);
    /// the key is one of the car's customizations kept in presets.
    /// </summary>
    public class KeyValueObjectHandler : MonoBehaviour
    {
        public string keyValue;
    }

    /// <summary>A part of the locomotive that follows an int key of its car (attached by the prefab).</summary>
    public class KeyValueIntObjectHandler : MonoBehaviour
    {
        public string keyValue;
    }
}
