// Stand-in for the game's retained panel: its build action, the controls the build added (listed on
// screen through DrawnControls), built again on Rebuild or when a rebuild interval falls due.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace UI.Builder
{
    public class UIPanel : IDisposable
    {
        private readonly Action<UIPanelBuilder> _build;
        private readonly Func<IEnumerable<DrawnControl>> _source;
        private readonly List<float> _rebuildsDue = new();
        private bool _disposed;

        internal readonly List<PanelLine> Lines = new();

        /// <summary>Builds the panel and shows it until Dispose.</summary>
        public UIPanel(Action<UIPanelBuilder> build)
        {
            _build = build;
            _source = () => Lines.Select(line => line.ToDrawn()).ToList();
            DrawnControls.RetainedSources.Add(_source);
            Engine.FrameUpdate += RebuildIfDue;
            Rebuild();
        }

        internal RectTransform Container { get; } = new RectTransform { name = "Panel" };

        internal void RebuildAfter(float seconds) => _rebuildsDue.Add(Time.time + seconds);

        /// <summary>Clears the controls and runs the build action again.</summary>
        internal void Rebuild()
        {
            if (_disposed)
            {
                return;
            }
            Lines.Clear();
            _rebuildsDue.Clear();
            _build(new UIPanelBuilder(this));
        }

        private void RebuildIfDue()
        {
            if (_rebuildsDue.Any(due => Time.time >= due))
            {
                Rebuild();
            }
        }

        public void Dispose()
        {
            _disposed = true;
            Lines.Clear();
            DrawnControls.RetainedSources.Remove(_source);
            Engine.FrameUpdate -= RebuildIfDue;
        }

        /// <summary>A window's panel is listed by its window, only while shown.</summary>
        internal IEnumerable<DrawnControl> ListedBy(object window)
        {
            DrawnControls.RetainedSources.Remove(_source);
            return _source();
        }
    }

    /// <summary>One control of a panel: a line on screen, its element and RectTransform, and its input.</summary>
    internal sealed class PanelLine : IConfigurableElement
    {
        internal static readonly ConditionalWeakTable<RectTransform, PanelLine> Of = new();

        private readonly string _kind;
        private string _text;
        private Func<string?> _value;
        private readonly Action<string?> _input;

        public PanelLine(string kind, string text, Func<string?>? value, Action<string?>? input)
        {
            _kind = kind;
            _text = text;
            _value = value ?? (() => null);
            _input = input ?? (_ => { });
            RectTransform = new RectTransform { name = text };
            Of.Add(RectTransform, this);
        }

        public RectTransform RectTransform { get; }

        public (string Title, string Message)? Tooltip { get; set; }

        public float? Height { get; set; }

        /// <summary>Put in a field: the field's label names the line; a control's own text becomes its value.</summary>
        public void Label(string label)
        {
            if (label.Length == 0)
            {
                return;
            }
            if (_value() == null && _text.Length > 0)
            {
                string own = _text;
                _value = () => own;
            }
            _text = label;
        }

        public DrawnControl ToDrawn() => new(_kind, _text, _value(), _input);
    }
}
