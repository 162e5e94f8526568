// Stand-in for the engine's rendering parts: materials, renderers, colliders, primitives and asset
// bundles. Nothing is drawn; a bundle is a text file naming its assets ("<Type> <name>" a line).
using System;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class Material : Object
    {
    }

    public class Renderer : Component
    {
        public Material? material { get; set; }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class BoxCollider : Collider
    {
    }

    public enum PrimitiveType
    {
        Cube
    }

    public sealed class AssetBundle : Object
    {
        private string[] _lines = Array.Empty<string>();

        /// <summary>The bundle in that file; null when there is none, as the engine answers.</summary>
        public static AssetBundle? LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            return new AssetBundle { name = Path.GetFileName(path), _lines = File.ReadAllLines(path) };
        }

        /// <summary>A blank placeholder object for each asset of the type the bundle names.</summary>
        public T[] LoadAllAssets<T>() where T : Object => _lines
            .Select(line => line.Split(' ', 2, StringSplitOptions.TrimEntries))
            .Where(parts => parts.Length == 2 && parts[0] == typeof(T).Name)
            .Select(parts =>
            {
                var asset = (T)Activator.CreateInstance(typeof(T), true)!;
                asset.name = parts[1];
                return asset;
            })
            .ToArray();
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class DecalProjector : Behaviour
    {
        public Vector3 size { get; set; }

        public Vector3 pivot { get; set; }

        public float drawDistance { get; set; }

        public Material? material { get; set; }
    }
}
