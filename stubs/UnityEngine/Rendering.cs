// Stand-in for the engine's rendering: shaders are named placeholders; a material keeps its shader and the colours,
// textures and numbers set on it by property name; a renderer keeps its materials and property block; colliders,
// primitives and asset bundles (a bundle is a text file naming its assets, "<Type> <name>" a line). Nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly List<string> Ids = new();

        public Shader()
        {
        }

        public Shader(string name)
        {
            this.name = name;
        }

        public static int PropertyToID(string name)
        {
            // Here IDs count up from 0 in the order names are first asked for, and NameOf knows
            // only IDs made this way; Unity's IDs are arbitrary ints that stay the same for a name
            // for the whole session.
            int id = Ids.IndexOf(name);
            if (id < 0)
            {
                Ids.Add(name);
                id = Ids.Count - 1;
            }
            return id;
        }

        internal static string NameOf(int id) => Ids[id];
    }

    /// <summary>Property values by name: colours, textures and numbers.</summary>
    public class MaterialProperties
    {
        public Dictionary<string, object?> Values { get; } = new();

        public void SetColor(string name, Color value) => Values[name] = value;

        public void SetColor(int id, Color value) => SetColor(Shader.NameOf(id), value);

        public void SetTexture(string name, Texture? value) => Values[name] = value;

        public void SetTexture(int id, Texture? value) => SetTexture(Shader.NameOf(id), value);

    }

    public class Material : Object
    {
        public Material()
        {
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var pair in source.Properties.Values)
            {
                Properties.Values[pair.Key] = pair.Value;
            }
        }

        public Shader shader { get; set; } = new("Standard");

        public MaterialProperties Properties { get; } = new();

        public Texture? mainTexture
        {
            get => Properties.Values.GetValueOrDefault("_MainTex") as Texture;
            set => Properties.SetTexture("_MainTex", value);
        }

        public void SetColor(string name, Color value) => Properties.SetColor(name, value);

        public void SetTexture(string name, Texture? value) => Properties.SetTexture(name, value);

    }

    public class MaterialPropertyBlock : MaterialProperties
    {
        public void Clear() => Values.Clear();
    }

    public class Texture : Object
    {
    }

    /// <summary>A texture of a size; pixels set are not kept.</summary>
    public class Texture2D : Texture
    {
        public Texture2D()
        {
        }

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; }

        public int height { get; }

        /// <summary>
        /// SetPixel and Apply do nothing in this stub; Unity stores the pixel in the texture and
        /// Apply sends the pixels to the GPU.
        /// </summary>
        public void SetPixel(int x, int y, Color color)
        {
        }

        public void Apply()
        {
        }
    }

    public class Renderer : Component
    {
        private Material?[] _shared = Array.Empty<Material>();
        private bool _instanced;
        private MaterialPropertyBlock? _block;

        public bool enabled { get; set; } = true;

        public Material?[] sharedMaterials
        {
            get => _shared.ToArray();
            set
            {
                _shared = value.ToArray();
                _instanced = false;
            }
        }

        public Material? sharedMaterial
        {
            get => _shared.FirstOrDefault();
            set => sharedMaterials = new[] { value };
        }

        /// <summary>This renderer's own copies of its materials, made on first use, as the engine does.</summary>
        public Material?[] materials
        {
            get
            {
                if (!_instanced)
                {
                    _shared = _shared.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
                    _instanced = true;
                }
                return _shared.ToArray();
            }
            set => sharedMaterials = value;
        }

        public Material? material
        {
            get => materials.FirstOrDefault();
            set => sharedMaterial = value;
        }

        /// <summary>The values of the block last set on this renderer, copied into the given block.</summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (_block != null)
            {
                foreach (var pair in _block.Values)
                {
                    properties.Values[pair.Key] = pair.Value;
                }
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock? properties)
        {
            _block = null;
            if (properties != null)
            {
                _block = new MaterialPropertyBlock();
                foreach (var pair in properties.Values)
                {
                    _block.Values[pair.Key] = pair.Value;
                }
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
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
        /// <summary>
        /// Only Cube exists in this stub; Unity also has Sphere, Capsule, Cylinder, Plane and Quad.
        /// </summary>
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
            // This stub reads a text file of "<Type> <name>" lines; Unity reads a built binary
            // bundle.
            return new AssetBundle { name = Path.GetFileName(path), _lines = File.ReadAllLines(path) };
        }

        /// <summary>A blank placeholder object for each asset of the type the bundle names.</summary>
        public T[] LoadAllAssets<T>() where T : Object => _lines
            .Select(line => line.Split(' ', 2, StringSplitOptions.TrimEntries))
            .Where(parts => parts.Length == 2 && parts[0] == typeof(T).Name)
            .Select(parts =>
            {
                // Each asset is an empty object with only its name set; Unity returns the real
                // assets stored in the bundle.
                var asset = (T)Activator.CreateInstance(typeof(T), true)!;
                asset.name = parts[1];
                return asset;
            })
            .ToArray();
    }
}

namespace UnityEngine.Rendering
{
    public class LensFlareComponentSRP : Behaviour
    {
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

namespace UnityEngine
{
    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
    }

    public enum FindObjectsInactive
    {
        Exclude,
        Include
    }

    public enum FindObjectsSortMode
    {
        None,
        InstanceID
    }
}
