// Host words for the player's look at the map and at car tags: open the map (or click an icon on it), read a car's tag.
using System.Collections.Generic;
using System.Linq;
using Model;
using Model.Ops;
using UI.Map;
using UI.Tags;
using UnityEngine;

namespace Host
{
    public sealed partial class Session
    {
        private MapBuilder? _mapBuilder;
        private TagCallout? _tagCallout;

        /// <summary>`map`: builds the map and lists its icons (station icons, then cars' icons with their text);
        /// `map &lt;icon&gt;`: clicks that station icon.</summary>
        [HostWord("map")]
        private string Map(string icon)
        {
            if (icon.Length > 0)
            {
                return _mapBuilder != null && _mapBuilder.Click(icon) ? $"Clicked {icon}.\n{Screen("")}" : $"No icon {icon}.";
            }
            _mapBuilder ??= new GameObject("Map").AddComponent<MapBuilder>();
            _mapBuilder.Rebuild();
            var lines = _mapBuilder.MapIcons.Select(i => $"icon {i.name}{(i.OnClick != null ? " (clickable)" : "")}").ToList();
            lines.AddRange(TrainController.Shared.Cars.Where(car => car.MapIcon != null).Select(car => $"car {car.id}: icon {car.MapIcon!.Text}"));
            return string.Join("\n", lines);
        }

        /// <summary>The car's tag as the game updates it.</summary>
        [HostWord("tag")]
        private string Tag(string name)
        {
            var car = FindCar(name);
            if (car == null)
            {
                return $"No car {name}.";
            }
            _tagCallout ??= new GameObject("Tag").AddComponent<TagCallout>();
            var controller = _tagCallout.GetComponent<TagController>() ?? _tagCallout.gameObject.AddComponent<TagController>();
            controller.UpdateTag(car, _tagCallout, OpsController.Shared);
            return _tagCallout.callout.Text;
        }
    }
}
