// Stand-in for the map-data mod's serialized component and patching context.
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace StrangeCustoms.Tracks
{
    public class SerializedComponent
    {
        public string Type = "";
        public string[] TrackSpans = new string[0];
        public Dictionary<string, JToken>? ExtraData;
    }

    public class PatchingContext
    {
    }
}

namespace StrangeCustoms.Tracks.Industries
{
    using StrangeCustoms.Tracks;

    public interface ICustomIndustryComponent
    {
        void SerializeComponent(SerializedComponent serializedComponent);

        void DeserializeComponent(SerializedComponent serializedComponent, PatchingContext ctx);
    }
}
