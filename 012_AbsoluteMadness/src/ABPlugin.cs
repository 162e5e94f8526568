/*
 * Loads as a Railloader plugin, applying all Harmony patches in its assembly; its mod tab shows
 * nothing.
 */
using HarmonyLib;
using Railloader;
using UI.Builder;

namespace AbsoluteMadness;

public class ABPlugin : SingletonPluginBase<ABPlugin>, IModTabHandler
{
    public ABPlugin(IModDefinition self) => new Harmony(self.Id).PatchAll(GetType().Assembly);

    public void ModTabDidOpen(UIPanelBuilder builder)
    {
    }

    public void ModTabDidClose()
    {
    }
}
