// Stand-in for the game's text sprites: a pie of how full, written as the percent.
namespace UI.Tags
{
    public static class TextSprites
    {
        public static string PiePercent(float value, float max) => $"{(max > 0f ? value * 100f / max : 0f):0}%";
    }
}
