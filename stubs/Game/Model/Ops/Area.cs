// Stand-in for an area of the map (its industries are its children; its name is the game object's) and the track
// groupings an industry shows.
using System.Collections.Generic;
using System.Linq;
using Track;
using UnityEngine;

namespace Model.Ops
{
    public class Area : MonoBehaviour
    {
        public string identifier = "";

        public IEnumerable<Industry> Industries => GetComponentsInChildren<Industry>();
    }

    public interface IIndustryTrackDisplayable
    {
        TrackSpan[] TrackSpans { get; }

        string DisplayName { get; }

        string TrackGrouping();

        string ShortName(Industry industry);
    }
}
