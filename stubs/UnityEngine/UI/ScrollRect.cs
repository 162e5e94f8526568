// Stand-in for the engine's UI scroll view: where it is scrolled to, 1 at the top and 0 at the bottom.
namespace UnityEngine.UI
{
    public class ScrollRect : Behaviour
    {
        public float verticalNormalizedPosition { get; set; } = 1f;
    }
}
