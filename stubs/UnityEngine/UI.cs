// Stand-in placeholders for the engine's UI namespaces, which 010 and 005 import without using a type of them.
namespace UnityEngine.UI
{
    internal static class Placeholder
    {
    }
}

namespace UnityEngine.UIElements
{
    internal static class Placeholder
    {
    }
}
