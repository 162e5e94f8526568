// Stand-in for the game's notices: a message posted on a car under a key (a later one replaces it), shown to the player.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Model;
using Serilog;

namespace Game.Notices
{
    public static class NoticeExtensions
    {
        private static readonly ConditionalWeakTable<Car, Dictionary<string, string>> Posted = new();

        public static void PostNotice(this Car car, string key, string message)
        {
            Posted.GetOrCreateValue(car)[key] = message;
            Log.Information("Notice on {Car}: {Message}", car.DisplayName, message);
        }

        /// <summary>The notices on the car, by key.</summary>
        public static IReadOnlyDictionary<string, string> Notices(this Car car) => Posted.GetOrCreateValue(car);
    }
}
