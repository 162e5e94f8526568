// Stand-in placeholder for the engine's UI namespace, which 010 imports without using a type of it.
namespace UnityEngine.UI
{
    internal static class Placeholder
    {
    }
}
