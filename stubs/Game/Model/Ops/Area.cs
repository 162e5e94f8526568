// Stand-in for the game's areas (groups of industries) and the track groupings an industry shows.
using System.Collections.Generic;
using System.Linq;
using Track;
using UnityEngine;

namespace Model.Ops
{
    public class Area : MonoBehaviour
    {
        public string identifier = "";

        public List<Industry> Industries { get; } = new();
    }

    public interface IIndustryTrackDisplayable
    {
        TrackSpan[] TrackSpans { get; }

        string DisplayName { get; }

        string TrackGrouping();

        string ShortName(Industry industry);
    }
}
