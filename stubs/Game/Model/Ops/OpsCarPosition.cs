// Stand-in for the game's ops place of a car: a named place on the track (an industry component's spans).
using System;
using Track;

namespace Model.Ops
{
    /// <summary>Two places are the same when their identifiers are.</summary>
    public readonly struct OpsCarPosition : IEquatable<OpsCarPosition>
    {
        public OpsCarPosition(string displayName, string identifier, TrackSpan[] spans)
        {
            DisplayName = displayName;
            Identifier = identifier;
            Spans = spans;
        }

        public string DisplayName { get; }

        public string Identifier { get; }

        public TrackSpan[] Spans { get; }

        public static implicit operator OpsCarPosition(IndustryComponent component) =>
            new(component.subIdentifier, component.subIdentifier, component.trackSpans);

        public bool Equals(OpsCarPosition other) => Identifier == other.Identifier;

        public override bool Equals(object? obj) => obj is OpsCarPosition other && Equals(other);

        public override int GetHashCode() => Identifier?.GetHashCode() ?? 0;

        public static bool operator ==(OpsCarPosition a, OpsCarPosition b) => a.Equals(b);

        public static bool operator !=(OpsCarPosition a, OpsCarPosition b) => !a.Equals(b);

        public override string ToString() => DisplayName;
    }
}
