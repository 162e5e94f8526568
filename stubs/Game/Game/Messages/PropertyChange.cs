// Stand-in for the game's car property changes: the key-value key under which each cab control is kept.
namespace Game.Messages
{
    public static class PropertyChange
    {
        public enum Control
        {
            MultipleUnit
        }

        public static string KeyForControl(Control control) => control switch
        {
            Control.MultipleUnit => "mu",
            _ => control.ToString()
        };
    }
}
