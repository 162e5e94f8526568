// The host's load context for the parts: the engine, game, loaders and packages come from the host,
// a part's assembly from its Mods/ folder, so that another part that references it finds it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Runtime.Loader;

namespace Host
{
    public class ModLoadContext : AssemblyLoadContext
    {
        private readonly string _modsDirectory;
        private readonly Dictionary<string, Assembly> _loaded = new();

        public ModLoadContext(string modsDirectory) : base("Mods")
        {
            _modsDirectory = modsDirectory;
        }

        public Assembly LoadMod(string path)
        {
            var name = AssemblyName.GetAssemblyName(path).Name!;
            if (!_loaded.TryGetValue(name, out var assembly))
            {
                assembly = LoadFromStream(new MemoryStream(WithNewModuleId(File.ReadAllBytes(path))));
                _loaded[name] = assembly;
            }
            return assembly;
        }

        /// <summary>
        /// Each start loads its own copy of a part (tests start the game many times in one process). Harmony
        /// finds a patch method again by its module's id, so each copy gets an id of its own; else an
        /// unpatch may look in an earlier start's copy and leave the patch in place.
        /// </summary>
        private static byte[] WithNewModuleId(byte[] image)
        {
            int offset;
            using (var pe = new PEReader(new MemoryStream(image)))
            {
                var reader = pe.GetMetadataReader();
                var mvid = reader.GetModuleDefinition().Mvid;
                offset = pe.PEHeaders.MetadataStartOffset + reader.GetHeapMetadataOffset(HeapIndex.Guid) + (MetadataTokens.GetHeapOffset(mvid) - 1) * 16;
            }
            Guid.NewGuid().TryWriteBytes(image.AsSpan(offset, 16));
            return image;
        }

        protected override Assembly? Load(AssemblyName assemblyName)
        {
            if (_loaded.TryGetValue(assemblyName.Name!, out var assembly))
            {
                return assembly;
            }
            var inMods = Directory.GetDirectories(_modsDirectory)
                .Select(dir => Path.Combine(dir, assemblyName.Name + ".dll"))
                .FirstOrDefault(File.Exists);
            return inMods == null ? null : LoadMod(inMods);
        }
    }
}
