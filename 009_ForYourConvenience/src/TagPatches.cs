/*
 * After the game builds a car's tag, this appends a line per load slot, the speed in mph, or both,
 * as the CarTagMode flags in the enabled plugin's settings select.
 */
using HarmonyLib;
using Model.Ops;
using System.Text;
using UI.Tags;

namespace ForYourConvenience;
[HarmonyPatch(typeof(TagController), nameof(TagController.UpdateTag))]
static class TagPatches
{
    /// <summary>
    /// The builder is reused across calls and cleared at the start of each postfix.
    /// </summary>
    static readonly StringBuilder sb = new StringBuilder();
    static void Postfix(Model.Car car, TagCallout tagCallout, Model.Ops.OpsController opsController)
    {
        // A disabled or absent plugin falls back to None, which leaves the tag untouched.
        var settings = FYCPlugin.Shared is { IsEnabled: true } plugin ? plugin.Settings : null;
        var tagMode = settings?.CarTagMode ?? CarTagMode.None;
        if (tagMode == CarTagMode.None) return;
        sb.Clear();
        sb.Append(tagCallout.callout.Text);
        if (tagMode.HasFlag(CarTagMode.Loads))
        {
            var slots = car.Definition.LoadSlots;
            for (var i = 0; i < slots.Count; i++)
            {
                // A slot without load info prints "Empty", so there is one line per slot.
                if (car.GetLoadInfo(i) is not { } loadInfo)
                {
                    sb.Append("\nEmpty");
                    continue;
                }
                sb.AppendFormat("\n{0} {1}", TextSprites.PiePercent(loadInfo.Quantity, slots[i].MaximumCapacity), loadInfo.LoadString(Model.CarPrototypeLibrary.instance.LoadForId(loadInfo.LoadId)!));
            }
        }
        if (tagMode.HasFlag(CarTagMode.Mph))
        {
            // The factor 2.23694 converts metres per second to mph, so 10 becomes 22.4. Abs keeps
            // reverse travel positive.
            sb.Append($"\n{UnityEngine.Mathf.Abs(car.velocity * 2.23694f):0.0} mph");
        }
        tagCallout.callout.Text = sb.ToString();
        tagCallout.callout.Layout(300);
    }
}
