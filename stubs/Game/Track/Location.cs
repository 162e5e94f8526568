// Stand-in for the game's track location: a track segment, a distance along it and the end it is measured towards.
namespace Track
{
    public class TrackSegment
    {
        public enum End
        {
            A,
            B
        }

        public string id = "";
    }

    public readonly struct Location
    {
        public readonly TrackSegment segment;
        private readonly float _distance;
        public readonly TrackSegment.End end;

        public Location(TrackSegment segment, float distance, TrackSegment.End end)
        {
            this.segment = segment;
            _distance = distance;
            this.end = end;
        }

        public float Distance => _distance;
    }
}
