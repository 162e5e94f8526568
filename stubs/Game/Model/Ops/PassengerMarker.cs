// Stand-in for a passenger car's marker: the stops it takes passengers to and the groups riding it.
using System.Collections.Generic;
using System.Linq;
using Game;

namespace Model.Ops
{
    /// <summary>Passengers from one origin to one destination, waiting or riding since Boarded.</summary>
    public readonly struct PassengerGroup
    {
        public PassengerGroup(string origin, string destination, int count, GameDateTime boarded)
        {
            Origin = origin;
            Destination = destination;
            Count = count;
            Boarded = boarded;
        }

        public string Origin { get; }

        public string Destination { get; }

        public int Count { get; }

        public GameDateTime Boarded { get; }

        /// <summary>The same passengers (origin, destination, since) as the other group.</summary>
        public bool SameAs(string origin, string destination, GameDateTime boarded) =>
            Origin == origin && Destination == destination && Boarded.TotalSeconds == boarded.TotalSeconds;

        public PassengerGroup WithCount(int count) => new(Origin, Destination, count, Boarded);

        public override string ToString() => $"{Count} {Origin}>{Destination} since {Boarded}";

        /// <summary>Adds count to the group of these passengers in the list (a new group when none is); a group left empty goes.</summary>
        internal static void Offset(List<PassengerGroup> groups, string origin, string destination, GameDateTime boarded, int count)
        {
            int index = groups.FindIndex(g => g.SameAs(origin, destination, boarded));
            int now = (index < 0 ? 0 : groups[index].Count) + count;
            if (index < 0 && now > 0)
            {
                groups.Add(new PassengerGroup(origin, destination, now, boarded));
            }
            else if (index >= 0 && now > 0)
            {
                groups[index] = groups[index].WithCount(now);
            }
            else if (index >= 0)
            {
                groups.RemoveAt(index);
            }
        }
    }

    public struct PassengerMarker
    {
        public PassengerMarker() : this(Enumerable.Empty<string>())
        {
        }

        public PassengerMarker(IEnumerable<string> destinations)
        {
            Destinations = new HashSet<string>(destinations);
            Groups = new List<PassengerGroup>();
            LastStopIdentifier = null;
        }

        /// <summary>The stops the car takes passengers to.</summary>
        public HashSet<string> Destinations { get; }

        public List<PassengerGroup> Groups { get; }

        /// <summary>The stop the car was last served at.</summary>
        public string? LastStopIdentifier { get; set; }

        public int TotalPassengers => Groups.Sum(g => g.Count);

        public void AddPassengers(string origin, string destination, int count, GameDateTime boarded) =>
            PassengerGroup.Offset(Groups, origin, destination, boarded, count);

        /// <summary>Takes off one passenger who is at their destination, or whose destination the car no longer goes to.</summary>
        public bool TryRemovePassenger(string stopIdentifier, out string destination, out string origin, out GameDateTime boarded)
        {
            var destinations = Destinations;
            int index = Groups.FindIndex(g => g.Destination == stopIdentifier || !destinations.Contains(g.Destination));
            if (index < 0)
            {
                (destination, origin, boarded) = ("", "", default);
                return false;
            }
            var group = Groups[index];
            (destination, origin, boarded) = (group.Destination, group.Origin, group.Boarded);
            PassengerGroup.Offset(Groups, origin, destination, boarded, -1);
            return true;
        }
    }
}
