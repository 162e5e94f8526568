// Stand-in for the game's request to throw a switch, and the local player who sends requests.
namespace Game.Messages
{
    public readonly struct RequestSetSwitch
    {
        public RequestSetSwitch(string nodeId, bool thrown)
        {
            this.nodeId = nodeId;
            this.thrown = thrown;
        }

        public readonly string nodeId;

        public readonly bool thrown;
    }
}

namespace Game
{
    public readonly struct LocalPlayer
    {
    }
}
