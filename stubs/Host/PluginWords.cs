// Host words for the mod lists of both loaders: the player turns a plugin or a mod manager mod off or on.
using Railloader;
using UnityModManagerNet;

namespace Host
{
    public sealed partial class Session
    {
        [HostWord("disable")]
        private static string DisablePlugin(string id) => SetModEnabled(id, false);

        [HostWord("enable")]
        private static string EnablePlugin(string id) => SetModEnabled(id, true);

        private static string SetModEnabled(string id, bool enabled)
        {
            if (PluginLoader.FindPlugin(id) is { } plugin)
            {
                plugin.IsEnabled = enabled;
            }
            else if (UnityModManager.FindMod(id) is { Loaded: true } entry)
            {
                entry.Toggle(enabled);
            }
            else
            {
                return $"No mod {id}.";
            }
            return $"{id} {(enabled ? "enabled" : "disabled")}.";
        }
    }
}
