/*
 * Mod settings type that saves itself through UnityModManager's static ModSettings.Save. OnChange
 * does nothing.
 */
using UnityEngine;
using UnityModManagerNet;

namespace UMM_RAILROADER_TEMPLATE;

public class Settings : UnityModManager.ModSettings, IDrawable
{
    public override void Save(UnityModManager.ModEntry modEntry)
    {
        UnityModManager.ModSettings.Save(this, modEntry);
    }

    public void OnChange()
    {
    }
}
