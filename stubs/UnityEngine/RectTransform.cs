// Stand-in for UnityEngine.RectTransform: the transform of a UI element, a named placeholder.
namespace UnityEngine
{
    public class RectTransform : Transform
    {
    }
}
