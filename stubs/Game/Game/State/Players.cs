// Stand-in for the game's players and railroad: the local player's name, the railroad's reporting mark,
// and its money (the ledger's categories, what an entry refers to).
namespace Game.State
{
    public class Player
    {
        public string Name { get; set; } = "";
    }

    public class PlayersManager
    {
        public Player LocalPlayer { get; } = new();
    }

    /// <summary>The player's railroad's reporting mark, as a car's mark.</summary>
    public readonly struct RailroadMark
    {
        public RailroadMark(string reportingMark)
        {
            ReportingMark = reportingMark;
        }

        public string ReportingMark { get; }

        public static implicit operator string(RailroadMark mark) => mark.ReportingMark;
    }

    public static class Ledger
    {
        public enum Category
        {
            Payroll
        }
    }

    /// <summary>What a ledger entry is about (a car, an industry).</summary>
    public readonly struct EntityReference
    {
    }
}
