// Stand-in for the game's multiplayer messages: a broadcast shows in every player's console (printed here).
using Serilog;

namespace Network
{
    public static class Multiplayer
    {
        public static void Broadcast(string message) => Log.Information("{Broadcast}", message);
    }
}
