// The map-data mod's part of the map: stubs/Host/map.json, read by its stand-in (StrangeCustoms), which creates
// the areas, industries and custom industry components (part 003's yards) it names.
using System;
using System.IO;

namespace Host
{
    public static partial class World
    {
        private static void LoadMapData(Func<string, Type?> partType)
        {
            string path = Path.Combine(Session.RepoRoot(), "stubs", "Host", "map.json");
            if (File.Exists(path))
            {
                StrangeCustoms.MapData.Load(path, partType);
            }
        }
    }
}
