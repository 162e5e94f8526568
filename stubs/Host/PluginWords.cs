// Host word for the plugin loader's mod list: the player turns a plugin off.
using Railloader;

namespace Host
{
    public sealed partial class Session
    {
        [HostWord("disable")]
        private static string Disable(string id)
        {
            if (PluginLoader.FindPlugin(id) is not { } plugin)
            {
                return $"No plugin {id}.";
            }
            plugin.IsEnabled = false;
            return $"{id} disabled.";
        }
    }
}
