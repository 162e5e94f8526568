// Host words for the plugin loader's mod list: the player turns a plugin off or on.
using Railloader;

namespace Host
{
    public sealed partial class Session
    {
        [HostWord("disable")]
        private static string DisablePlugin(string id) => SetPluginEnabled(id, false);

        [HostWord("enable")]
        private static string EnablePlugin(string id) => SetPluginEnabled(id, true);

        private static string SetPluginEnabled(string id, bool enabled)
        {
            if (PluginLoader.FindPlugin(id) is not { } plugin)
            {
                return $"No plugin {id}.";
            }
            plugin.IsEnabled = enabled;
            return $"{id} {(enabled ? "enabled" : "disabled")}.";
        }
    }
}
