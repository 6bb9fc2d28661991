// Stand-in for UnityEngine.ColorUtility: colours to and from HTML hex strings ("#RRGGBB", "#RRGGBBAA", "RGB").
using System.Globalization;

namespace UnityEngine
{
    public static class ColorUtility
    {
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            if (string.IsNullOrEmpty(htmlString)) return false;
            string s = htmlString[0] == '#' ? htmlString.Substring(1) : htmlString;
            if (s.Length == 3 || s.Length == 4)
            {
                var wide = new System.Text.StringBuilder();
                foreach (char ch in s) wide.Append(ch).Append(ch);
                s = wide.ToString();
            }
            // Only hex digits are read here. Unity's TryParseHtmlString also accepts colour names
            // such as red.
            if (s.Length != 6 && s.Length != 8) return false;
            if (!uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            if (s.Length == 6) v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }

        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }

        public static string ToHtmlStringRGBA(Color color)
        {
            Color32 c = color;
            return ToHtmlStringRGB(color) + c.a.ToString("X2");
        }
    }
}
