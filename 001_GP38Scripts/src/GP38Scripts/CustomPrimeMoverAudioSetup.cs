/*
 * Declares an empty MonoBehaviour that adds no fields or behaviour.
 */
using UnityEngine;

namespace GP38Scripts
{
    public class CustomPrimeMoverAudioSetup : MonoBehaviour
    {
    }
}
