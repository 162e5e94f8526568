// Stand-in for the game's autopilot modes.
namespace Model.AI
{
    public enum AutoEngineerMode
    {
        Off,
        Road,
        Yard,
        Waypoint
    }
}
