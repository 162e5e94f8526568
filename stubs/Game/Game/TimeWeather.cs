// Stand-in for the game clock: game time runs at TimeMultiplier times the engine's frame time.
using UnityEngine;

namespace Game
{
    public readonly struct GameDateTime
    {
        public static readonly GameDateTime Zero = new(0);

        public GameDateTime(double totalSeconds)
        {
            TotalSeconds = totalSeconds;
        }

        public double TotalSeconds { get; }

        public int Day => (int)(TotalSeconds / 86400);

        public float Hours => (float)(TotalSeconds % 86400 / 3600);

        public GameDateTime AddingSeconds(double seconds) => new(TotalSeconds + seconds);

        public override string ToString() => $"Day {Day + 1} {(int)Hours:00}:{(int)(TotalSeconds % 3600 / 60):00}";

        public float TotalDays => (float)(TotalSeconds / 86400);

        public GameDateTime AddingDays(float days) => AddingSeconds(days * 86400.0);

        public GameDateTime AddingHours(float hours) => AddingSeconds(hours * 3600.0);

        /// <summary>Days (and their fraction) from the other time to this one.</summary>
        public float DaysSince(GameDateTime other) => (float)((TotalSeconds - other.TotalSeconds) / 86400);

        public static bool operator <(GameDateTime a, GameDateTime b) => a.TotalSeconds < b.TotalSeconds;

        public static bool operator >(GameDateTime a, GameDateTime b) => a.TotalSeconds > b.TotalSeconds;

        public static bool operator <=(GameDateTime a, GameDateTime b) => a.TotalSeconds <= b.TotalSeconds;

        public static bool operator >=(GameDateTime a, GameDateTime b) => a.TotalSeconds >= b.TotalSeconds;
    }

    public class TimeWeather : MonoBehaviour
    {
        public static GameDateTime Now { get; set; }

        /// <summary>Game seconds per real second.</summary>
        public static float TimeMultiplier { get; set; } = 60;

        private void Update()
        {
            Now = Now.AddingSeconds(Time.deltaTime * TimeMultiplier);
        }
    }
}
