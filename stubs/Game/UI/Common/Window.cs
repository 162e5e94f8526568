// Stand-in for the game's windows: a titled window, shown or closed, listed on screen with its panel
// while shown; WindowCreatorHelper makes windows and fills them with a panel.
using System;
using System.Collections.Generic;
using System.Linq;
using Game.State;
using UI.Builder;
using UnityEngine;

namespace UI.Common
{
    public class Window : MonoBehaviour
    {
        public enum Position
        {
            TopLeft,
            Center
        }

        private bool _resizable;
        private readonly Func<IEnumerable<DrawnControl>> _source;

        public Window()
        {
            _source = () => IsShown
                ? Panel?.ListedBy(this).Prepend(new DrawnControl("Window", Title, _resizable ? "resizable" : null)) ?? Enumerable.Empty<DrawnControl>()
                : Enumerable.Empty<DrawnControl>();
        }

        public string Title { get; set; } = "";

        public bool IsShown { get; private set; }

        internal UIPanel? Panel { get; set; }

        public void ShowWindow() => SetShown(true);

        public void CloseWindow() => SetShown(false);

        private void OnEnable() => DrawnControls.RetainedSources.Add(_source);

        private void OnDisable() => DrawnControls.RetainedSources.Remove(_source);

        /// <summary>Raised with the new state when the window is shown or closed.</summary>
        public event Action<bool>? OnShownDidChange;

        public void SetResizable(Vector2 minSize, Vector2 maxSize) => _resizable = true;

        private void SetShown(bool shown)
        {
            if (IsShown == shown)
            {
                return;
            }
            IsShown = shown;
            OnShownDidChange?.Invoke(shown);
        }
    }

    public class WindowCreatorHelper
    {
        public static WindowCreatorHelper Shared { get; } = new();

        /// <summary>Windows are made once a map has loaded (the game's UI is up).</summary>
        public static bool CanCreateWindow => StateManager.Shared != null && StateManager.Shared.IsMapLoaded;

        public Window CreateWindow(int width, int height, Window.Position position) =>
            new GameObject($"Window {width}x{height} {position}").AddComponent<Window>();

        public UIPanel PopulateWindow(Window window, Action<UIPanelBuilder> build)
        {
            var panel = new UIPanel(build);
            window.Panel = panel;
            panel.ListedBy(window);
            return panel;
        }
    }
}
