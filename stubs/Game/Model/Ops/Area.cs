// Stand-in for an area of the map: its industries are its children; its name is the game object's.
using UnityEngine;

namespace Model.Ops
{
    public class Area : MonoBehaviour
    {
        public string identifier = "";
    }
}
