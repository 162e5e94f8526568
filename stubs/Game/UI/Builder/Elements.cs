// Stand-in for what the game's panel builder hands back and takes: elements to configure, kept
// selections, message severities and the builder's assets (a blank placeholder).
using UnityEngine;

namespace UI.Builder
{
    public interface IConfigurableElement
    {
        RectTransform RectTransform { get; }
    }

    public static class ConfigurableElementExtensions
    {
        public static RectTransform Tooltip(this RectTransform element, string title, string message)
        {
            if (PanelLine.Of.TryGetValue(element, out var line))
            {
                line.Tooltip = (title, message);
            }
            return element;
        }

        public static IConfigurableElement Tooltip(this IConfigurableElement element, string title, string message)
        {
            element.RectTransform.Tooltip(title, message);
            return element;
        }

        public static IConfigurableElement Height(this IConfigurableElement element, float height)
        {
            if (PanelLine.Of.TryGetValue(element.RectTransform, out var line))
            {
                line.Height = height;
            }
            return element;
        }
    }

    /// <summary>A value a panel keeps across rebuilds, such as the identifier of a list's selected item.</summary>
    public class UIState<T>
    {
        public UIState(T value)
        {
            Value = value;
        }

        public T Value { get; set; }
    }

    public enum MessageSeverity
    {
        Warning
    }

    public class UIBuilderAssets
    {
    }
}
