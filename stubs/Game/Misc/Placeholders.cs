// Stand-in placeholders for game types whose namespaces parts import; their members come with the parts that call them.
namespace RollingStock
{
    public class CarColorController : UnityEngine.MonoBehaviour
    {
    }
}

namespace UI.Map
{
    public class MapBuilder : UnityEngine.MonoBehaviour
    {
    }
}
