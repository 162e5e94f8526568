// Stand-in for the game's text of a span of game time ("2 hours 5 minutes").
namespace Game
{
    public static class GameDateTimeInterval
    {
        public enum Style
        {
            Short,
            Full
        }

        /// <summary>The span from one time to another.</summary>
        public static string IntervalString(GameDateTime from, GameDateTime to, Style style) =>
            DeltaStringMinutes((int)System.Math.Round((to.TotalSeconds - from.TotalSeconds) / 60.0), style);

        public static string DeltaStringMinutes(int minutes, Style style)
        {
            int hours = minutes / 60, rest = minutes % 60;
            if (style == Style.Short)
            {
                return hours > 0 ? $"{hours}h{rest}m" : $"{rest}m";
            }
            string text = hours > 0 ? $"{hours} hour{(hours == 1 ? "" : "s")}" : "";
            return rest > 0 || hours == 0 ? $"{text}{(text.Length > 0 ? " " : "")}{rest} minute{(rest == 1 ? "" : "s")}" : text;
        }
    }
}
