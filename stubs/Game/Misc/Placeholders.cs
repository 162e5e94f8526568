// Stand-in placeholders for game types whose namespaces parts import; their members come with the parts that call them.
namespace Game.Events
{
    public class MapDidLoadEvent
    {
    }
}

namespace Game.Messages
{
    public class PropertyChange
    {
    }
}

namespace Game.State
{
    public class StateManager
    {
    }
}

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
