// Stand-in for the game's text styles for panel labels; colours do not show in the text screen.
using TMPro;

namespace UI
{
    public static class UIExtensions
    {
        public static void SecondaryTextColor(TMP_Text text)
        {
        }
    }
}
