// Stand-in for the engine's colour text helpers: "#RRGGBB" or "#RRGGBBAA" (the '#' optional) to and from a colour.
using System.Globalization;

namespace UnityEngine
{
    public static class ColorUtility
    {
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            string hex = (htmlString ?? "").TrimStart('#');
            // Only six or eight hex digits parse here; Unity also accepts "#RGB", "#RGBA" and
            // names such as "red".
            if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value))
            {
                return false;
            }
            if (hex.Length == 6)
            {
                value = value << 8 | 0xFF;
            }
            color = new Color32((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
            return true;
        }

        public static string ToHtmlStringRGB(Color color) => $"{Byte(color.r):X2}{Byte(color.g):X2}{Byte(color.b):X2}";

        public static string ToHtmlStringRGBA(Color color) => ToHtmlStringRGB(color) + $"{Byte(color.a):X2}";

        private static byte Byte(float channel) => (byte)Mathf.Round(Mathf.Clamp01(channel) * 255f);
    }
}
