// The host's load context for the parts: the engine, game, loaders and packages come from the host,
// a part's assembly from its Mods/ folder, so that another part that references it finds it. Each start
// loads its own copy of a part under a new module id: Harmony finds a patch method by module id and token,
// and would otherwise take it from an earlier start's copy in the same process.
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
                assembly = LoadWithNewModuleId(path);
                _loaded[name] = assembly;
            }
            return assembly;
        }

        private Assembly LoadWithNewModuleId(string path)
        {
            byte[] image = File.ReadAllBytes(path);
            using (var pe = new PEReader(new MemoryStream(image)))
            {
                var metadata = pe.GetMetadataReader();
                var mvid = metadata.GetModuleDefinition().Mvid;
                int offset = pe.PEHeaders.MetadataStartOffset + metadata.GetHeapMetadataOffset(HeapIndex.Guid)
                    + (MetadataTokens.GetHeapOffset(mvid) - 1) * 16;
                if (new Guid(image.AsSpan(offset, 16)) != metadata.GetGuid(mvid))
                {
                    throw new BadImageFormatException("Module id not found", path);
                }
                Guid.NewGuid().TryWriteBytes(image.AsSpan(offset, 16));
            }
            string pdb = Path.ChangeExtension(path, ".pdb");
            using var symbols = File.Exists(pdb) ? new MemoryStream(File.ReadAllBytes(pdb)) : null;
            return LoadFromStream(new MemoryStream(image), symbols);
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
