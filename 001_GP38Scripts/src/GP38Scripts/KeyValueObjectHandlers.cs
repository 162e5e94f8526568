using UnityEngine;

namespace GP38Scripts
{
    /// <summary>
    /// A part of the locomotive that names a string key of its car (attached by the prefab); it
    /// holds only the name: the key is one of the car's customizations kept in presets.
    /// </summary>
    public class KeyValueObjectHandler : MonoBehaviour
    {
        public string keyValue;
    }

    /// <summary>A part of the locomotive that names an int key of its car (attached by the prefab), kept in presets.</summary>
    public class KeyValueIntObjectHandler : MonoBehaviour
    {
        public string keyValue;
    }
}
