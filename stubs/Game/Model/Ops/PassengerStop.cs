// Stand-in for the game's passenger stop: passengers waiting by destination; every few game seconds each
// passenger car standing on its span is unloaded a passenger at a time, else loaded; fares paid with the car's bonus.
using System;
using System.Collections.Generic;
using System.Linq;
using Game;
using KeyValue.Runtime;
using Serilog;
using Track;
using UnityEngine;

namespace Model.Ops
{
    public class PassengerStop : MonoBehaviour
    {
        public readonly struct DistanceInfo
        {
            public DistanceInfo(float distanceInMiles)
            {
                DistanceInMiles = distanceInMiles;
            }

            public float DistanceInMiles { get; }
        }

        /// <summary>Game seconds between two steps of serving the cars at the stop.</summary>
        private const double StepSeconds = 10;

        /// <summary>A passenger's fare for each mile of the trip.</summary>
        private const float FarePerMile = 1f;

        private readonly List<PassengerGroup> _waiting = new();
        private double _lastStep;
        private int _queuedPayment;
        private int _queuedPassengers;

        public string identifier = "";

        /// <summary>Where the stop lies along the line, in miles; trips are measured between mileposts.</summary>
        public float milepost;

        /// <summary>The track where cars stand to be served.</summary>
        public TrackSpan span = null!;

        public IReadOnlyList<PassengerGroup> Waiting => _waiting;

        /// <summary>Fares paid at this stop.</summary>
        public int Revenue { get; private set; }

        public static event Action<PassengerStop, int, float>? PassengerStopServed;

        public static event Action<PassengerStop, string>? PassengerStopEdgeMoved;

        public static IEnumerable<PassengerStop> FindAll() => FindObjectsOfType<PassengerStop>();

        public static bool TryCalculateMilesBetweenPassengerStops(string a, string b, out DistanceInfo distanceInfo)
        {
            var from = FindAll().FirstOrDefault(stop => stop.identifier == a);
            var to = FindAll().FirstOrDefault(stop => stop.identifier == b);
            distanceInfo = from == null || to == null ? default : new DistanceInfo(Math.Abs(to.milepost - from.milepost));
            return from != null && to != null;
        }

        private void Awake()
        {
            gameObject.AddComponent<KeyValueObject>();
        }

        /// <summary>Passengers come to the stop for a destination (the world's save gives them).</summary>
        public void AddWaiting(string destination, int count, GameDateTime since) => OffsetWaiting(destination, identifier, since, count);

        /// <summary>Sends home the passengers waiting since before the cutoff; how many went.</summary>
        public int ExpirePassengers(GameDateTime cutoff)
        {
            int count = _waiting.Where(g => g.Boarded < cutoff).Sum(g => g.Count);
            _waiting.RemoveAll(g => g.Boarded < cutoff);
            if (count > 0)
            {
                SaveState();
            }
            return count;
        }

        private void Update()
        {
            if (TimeWeather.Now.TotalSeconds - _lastStep < StepSeconds)
            {
                return;
            }
            _lastStep = TimeWeather.Now.TotalSeconds;
            foreach (var car in TrainController.Shared.Cars.Where(StandsHere).ToList())
            {
                if (!UnloadCar(car))
                {
                    LoadCar(car);
                }
            }
            if (_queuedPassengers > 0)
            {
                Revenue += _queuedPayment;
                Log.Information("{Stop}: fares {Payment} for {Count} passengers", name, _queuedPayment, _queuedPassengers);
                (_queuedPayment, _queuedPassengers) = (0, 0);
            }
        }

        private bool StandsHere(Car car) => PassengerCapacity(car) > 0 && car.VelocityMphAbs < 0.1f
            && span.Contains(car.LocationA) && span.Contains(car.LocationB);

        private PassengerMarker MarkerForCar(Car car) => car.GetPassengerMarker() ?? new PassengerMarker();

        private int PassengerCapacity(Car car) => car.Definition.Seats;

        private bool LoadCar(Car car)
        {
            PassengerMarker marker = MarkerForCar(car);
            int free = PassengerCapacity(car) - marker.TotalPassengers;
            if (free <= 0)
            {
                return false;
            }
            int count = AllocateWaitingPassengersForDestinations(free, marker.Destinations, out string destination, out string origin, out GameDateTime boarded);
            if (count <= 0)
            {
                return false;
            }
            float condition = car.Condition;
            marker.AddPassengers(origin, destination, count, boarded);
            car.SetPassengerMarker(marker);
            SaveState();
            FirePassengerStopServed(count, condition);
            return true;
        }

        private bool UnloadCar(Car car)
        {
            float multiplier = CalculateBonusMultiplier(car);
            PassengerMarker marker = MarkerForCar(car);
            if (!string.IsNullOrEmpty(marker.LastStopIdentifier) && marker.LastStopIdentifier != identifier)
            {
                FirePassengerStopEdgeMoved(marker.LastStopIdentifier);
            }
            marker.LastStopIdentifier = identifier;
            bool removed = marker.TryRemovePassenger(identifier, out string destination, out string origin, out GameDateTime boarded);
            car.SetPassengerMarker(marker);
            if (!removed)
            {
                return false;
            }
            if (destination == identifier)
            {
                QueuePayment(1, origin, identifier, multiplier);
            }
            else
            {
                OffsetWaiting(destination, origin, boarded, 1);
                SaveState();
            }
            FirePassengerStopServed(-1, car.Condition);
            return true;
        }

        /// <summary>The base fare multiplier for passengers riding the car.</summary>
        private float CalculateBonusMultiplier(Car car) => 1f;

        /// <summary>Takes up to count passengers of the first waiting group bound for one of the destinations; how many it took.</summary>
        private int AllocateWaitingPassengersForDestinations(int count, HashSet<string> destinations, out string destination, out string origin, out GameDateTime boarded)
        {
            int index = _waiting.FindIndex(g => destinations.Contains(g.Destination));
            if (index < 0)
            {
                (destination, origin, boarded) = ("", "", default);
                return 0;
            }
            var group = _waiting[index];
            (destination, origin, boarded) = (group.Destination, group.Origin, group.Boarded);
            int taken = Math.Min(count, group.Count);
            OffsetWaiting(destination, origin, boarded, -taken);
            return taken;
        }

        private void OffsetWaiting(string destination, string origin, GameDateTime boarded, int offset) =>
            PassengerGroup.Offset(_waiting, origin, destination, boarded, offset);

        /// <summary>Keeps the waiting counts by destination in the stop's key-value object.</summary>
        private void SaveState()
        {
            var counts = _waiting.GroupBy(g => g.Destination).ToDictionary(g => g.Key, g => (Value)g.Sum(p => p.Count));
            GetComponent<KeyValueObject>()!.Set("waiting", Value.Dictionary(counts));
        }

        private void FirePassengerStopServed(int count, float condition) => PassengerStopServed?.Invoke(this, count, condition);

        private void FirePassengerStopEdgeMoved(string lastStopIdentifier) => PassengerStopEdgeMoved?.Invoke(this, lastStopIdentifier);

        /// <summary>Queues the fares of count passengers from origin to destination, paid at the end of this step.</summary>
        private void QueuePayment(int count, string origin, string destination, float multiplier)
        {
            if (TryCalculateMilesBetweenPassengerStops(origin, destination, out var distance))
            {
                _queuedPayment += (int)Math.Round(count * distance.DistanceInMiles * FarePerMile * multiplier);
                _queuedPassengers += count;
            }
        }
    }
}
