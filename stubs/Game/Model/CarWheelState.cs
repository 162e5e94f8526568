// Stand-in for the game's wheel state of a car: rolling, slipping under power or locked under braking.
namespace Model
{
    public enum CarWheelState
    {
        Tracking,
        Slipping,
        Locked
    }
}
