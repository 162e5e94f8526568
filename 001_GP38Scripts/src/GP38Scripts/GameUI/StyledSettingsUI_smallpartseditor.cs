/*
 * Data holders that group parts, paint and presets by section, plus an extension that copies a
 * car's paint onto coupled cars. Only coupled cars that the player owns and that carry a
 * CustomizableGP38Base are painted. The copy runs as a coroutine on a supplied MonoBehaviour and
 * yields a frame after each source colorizer and each coupled car, so the work spreads over
 * frames. Source and target colorizers are matched by colorizerName.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Model;
using Serilog;
using UnityEngine;
using UnityEngine.UI;

namespace GP38Scripts.GameUI;

public class PartsSection
{
    public string Name { get; set; }
    public List<HandlerInfo> Handlers { get; set; } = new List<HandlerInfo>();
}

public class PaintSection
{
    public string Name { get; set; }
    public List<CustomColorizer> Colorizers { get; set; } = new List<CustomColorizer>();
}

public class PresetSection
{
    public string Name { get; set; }
    public string Type { get; set; }
}

public class HandlerInfo
{
    public int Order { get; set; }
    public string Section { get; set; }
    public MonoBehaviour Handler { get; set; }
    public string Type { get; set; }
}

public static class CarExtensions
{
    public static void CopyPaintSchemeToConnected(this Car car, MonoBehaviour behaviour)
    {
        if (car == null)
        {
            return;
        }
        // The coroutine runs on the given behaviour, so its lifetime follows that behaviour's
        // GameObject.
        behaviour.StartCoroutine(CopyPaintSchemeCoroutine(car));
    }

    private static IEnumerator CopyPaintSchemeCoroutine(Car car)
    {
        List<CustomColorizer> sourceColorizers = car.GetComponentsInChildren<CustomColorizer>().ToList();
        RollingStock.CarColorScheme carColorScheme = RollingStock.CarColorScheme.From(car.KeyValueObject["_colorScheme"]);
        foreach (Car coupledCar in car.EnumerateCoupled())
        {
            // A skipped car still costs one frame before moving on.
            if (!coupledCar.IsOwnedByPlayer || null == coupledCar.GetComponentInChildren<CustomizableGP38Base>())
            {
                yield return null;
                continue;
            }

            // Targets are grouped by name because a car may hold several colorizers with the same
            // name; each of them receives the colour.
            Dictionary<string, List<CustomColorizer>> targetColorizers = new Dictionary<string, List<CustomColorizer>>();
            foreach (CustomColorizer colorizer in coupledCar.GetComponentsInChildren<CustomColorizer>())
            {
                if (!targetColorizers.ContainsKey(colorizer.colorizerName))
                {
                    targetColorizers[colorizer.colorizerName] = new List<CustomColorizer>();
                }

                targetColorizers[colorizer.colorizerName].Add(colorizer);
            }

            foreach (CustomColorizer sourceColorizer in sourceColorizers)
            {
                if (targetColorizers.TryGetValue(sourceColorizer.colorizerName, out List<CustomColorizer> targetList))
                {
                    // The colour is read from the source car as a hex string. If it does not
                    // parse, the targets with that name are left unchanged.
                    string colorHex = sourceColorizer.GetCurrentColorString(car);

                    if (ColorUtility.TryParseHtmlString(colorHex, out Color color))
                    {
                        foreach (CustomColorizer targetColorizer in targetList)
                        {
                            // Each target gets both the parsed Color and the hex string set
                            // against the coupled car.
                            targetColorizer.ApplyColor(color);

                            targetColorizer.SetColor(coupledCar, colorHex);
                        }
                    }
                }

                yield return null;
            }

            yield return null;
        }
    }
}
