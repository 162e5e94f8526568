/*
 * Holds the mod's user settings: a minimum and a maximum count for each kind of rolling stock
 * offered for sale, each drawn as a labelled field by Unity Mod Manager, plus a kilometres flag.
 */
using UnityEngine;
using UnityEngine.UIElements;
using UnityModManagerNet;

namespace PelviZa;

public class Settings : UnityModManager.ModSettings, IDrawable
{
    [Draw("Minimum number of steam locos for sale")] public int minOfSteam = 15;
    [Draw("Maximum number of steam locos for sale")] public int maxOfSteam = 25;
    [Draw("Minimum number of diesel locos for sale")] public int minOfDiesel = 3;
    [Draw("Maximum number of diesel locos for sale")] public int maxOfDiesel = 8;
    [Draw("Minimum number of passenger cars for sale")] public int minOfPassenger = 5;
    [Draw("Maximum number of passenger cars for sale")] public int maxOfPassenger = 15;
    [Draw("Minimum number of freight cars for sale")] public int minOfFreight = 10;
    [Draw("Maximum number of freight cars for sale")] public int maxOfFreight = 20;
    [Draw("Minimum number of cabeese for sale")] public int minOfMisc = 1;
    [Draw("Maximum number of cabeese for sale")] public int maxOfMisc = 3;
    // The market shows kilometres instead of miles; kept in the settings file, not drawn.
    public bool useKilos;
    



    public override void Save(UnityModManager.ModEntry modEntry)
    {
        // Calls the base class's static Save with this instance, which writes these fields to the
        // mod's settings file.
        Save(this, modEntry);
    }

    /// <summary>
    /// Required by IDrawable; a change in a drawn field triggers nothing extra here.
    /// </summary>
    public void OnChange()
    {
    }
}
