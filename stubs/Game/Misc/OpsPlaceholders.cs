// Stand-in placeholders for game types that the ops parts name or whose namespaces they import.
namespace Model
{
    public class CarDescriptor
    {
    }
}

namespace Track.Search
{
    internal class Placeholder
    {
    }
}

namespace UI.Common
{
    public class Window : UnityEngine.MonoBehaviour
    {
    }
}
