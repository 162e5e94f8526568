// Stand-in for the engine's mesh holder: the mesh art is absent, so it holds nothing.
namespace UnityEngine
{
    public class MeshFilter : Component
    {
    }
}
