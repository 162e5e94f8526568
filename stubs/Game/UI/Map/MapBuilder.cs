// Stand-in for the game's map: the builder that makes an icon for each locomotive and each station area,
// and the icons, which keep their text and what a click on them does.
using System;
using System.Collections.Generic;
using System.Linq;
using Model.Ops;
using UnityEngine;

namespace UI.Map
{
    public class MapIcon : MonoBehaviour
    {
        public string Text { get; private set; } = "";

        public Action? OnClick { get; set; }

        public void SetText(string text) => Text = text;
    }

    public class MapBuilder : MonoBehaviour
    {
        private HashSet<MapIcon> _mapIcons = new();

        public static MapBuilder? Shared { get; private set; }

        public IEnumerable<MapIcon> MapIcons => _mapIcons;

        private void Awake() => Shared = this;

        /// <summary>Makes the map's icons again: one "&lt;area&gt; Station" icon per station area, with a sphere collider
        /// switched off, under this builder.</summary>
        public void Rebuild()
        {
            foreach (var icon in _mapIcons)
            {
                Destroy(icon.gameObject);
            }
            _mapIcons.Clear();
            foreach (var agent in FindObjectsByType<StationAgent>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                var go = new GameObject($"{agent.Area.name} Station");
                go.transform.SetParent(transform);
                var icon = go.AddComponent<MapIcon>();
                icon.SetText(agent.Area.name);
                var colliderObject = new GameObject("Collider");
                colliderObject.transform.SetParent(go.transform);
                colliderObject.AddComponent<SphereCollider>().enabled = false;
                _mapIcons.Add(icon);
            }
        }

        /// <summary>The player's click on the icon of that name; false when no icon has it.</summary>
        public bool Click(string name)
        {
            var icon = _mapIcons.FirstOrDefault(i => string.Equals(i.name, name, StringComparison.OrdinalIgnoreCase));
            icon?.OnClick?.Invoke();
            return icon != null;
        }
    }
}
