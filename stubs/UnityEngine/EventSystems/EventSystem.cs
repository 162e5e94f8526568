// Stand-in for the engine's UI event system: the current one and the object the player has selected.
namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; } = null!;

        public GameObject? currentSelectedGameObject { get; set; }

        private void OnEnable()
        {
            current = this;
        }
    }
}
