// The host's load context for the parts: the engine, game, loaders and packages come from the host,
// a part's assembly from its Mods/ folder, so that another part that references it finds it.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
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
                assembly = LoadFromAssemblyPath(Path.GetFullPath(path));
                _loaded[name] = assembly;
            }
            return assembly;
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
