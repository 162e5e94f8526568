// Stand-in for the autopilot's orders as a locomotive keeps them: in its key-value object, under "aiOrders".
using System.Collections.Generic;
using KeyValue.Runtime;

namespace Model.AI
{
    /// <summary>A waypoint: a track location as a string (Track.Graph.ResolveLocationString reads it) and the car to couple to there.</summary>
    public readonly struct OrderWaypoint
    {
        public OrderWaypoint(string locationString, string? coupleToCarId)
        {
            LocationString = locationString;
            CoupleToCarId = coupleToCarId;
        }

        public string LocationString { get; }

        public string? CoupleToCarId { get; }

        public override string ToString() => string.IsNullOrEmpty(CoupleToCarId) ? LocationString : $"{LocationString} couple {CoupleToCarId}";
    }

    public readonly struct Orders
    {
        public Orders(AutoEngineerMode mode, bool forward, int maxSpeedMph, float distance, OrderWaypoint? waypoint)
        {
            Mode = mode;
            Forward = forward;
            MaxSpeedMph = maxSpeedMph;
            Distance = distance;
            Waypoint = waypoint;
        }

        public AutoEngineerMode Mode { get; }

        public bool Forward { get; }

        public int MaxSpeedMph { get; }

        public float Distance { get; }

        /// <summary>The waypoint the autopilot drives to in Waypoint mode; it clears it on arrival.</summary>
        public OrderWaypoint? Waypoint { get; }
    }

    public class AutoEngineerPersistence
    {
        private const string Key = "aiOrders";
        private readonly KeyValueObject _keyValueObject;

        public AutoEngineerPersistence(KeyValueObject keyValueObject)
        {
            _keyValueObject = keyValueObject;
        }

        public Orders Orders
        {
            get
            {
                Value value = _keyValueObject[Key];
                Value waypoint = value["waypoint"];
                return new Orders((AutoEngineerMode)value["mode"].IntValue, value["forward"].BoolValue, value["maxSpeedMph"].IntValue,
                    value["distance"].FloatValue,
                    waypoint.IsNull ? null : new OrderWaypoint(waypoint["location"].StringValue, waypoint["coupleToCarId"].StringValue));
            }
            set
            {
                var orders = new Dictionary<string, Value>
                {
                    ["mode"] = (int)value.Mode,
                    ["forward"] = value.Forward,
                    ["maxSpeedMph"] = value.MaxSpeedMph,
                    ["distance"] = value.Distance
                };
                if (value.Waypoint is { } waypoint)
                {
                    orders["waypoint"] = Value.Dictionary(new Dictionary<string, Value>
                    {
                        ["location"] = waypoint.LocationString,
                        ["coupleToCarId"] = waypoint.CoupleToCarId
                    });
                }
                _keyValueObject[Key] = Value.Dictionary(orders);
            }
        }
    }
}
