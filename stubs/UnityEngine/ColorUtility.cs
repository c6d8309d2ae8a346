// Stand-in for Unity's ColorUtility: "#RRGGBB" and "#RRGGBBAA".
using System.Globalization;

namespace UnityEngine
{
    public static class ColorUtility
    {
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(1, 1, 1, 1);
            // Only #RRGGBB and #RRGGBBAA parse here; Unity also takes #RGB, #RGBA and color names.
            if (htmlString == null || htmlString.Length != 7 && htmlString.Length != 9 || htmlString[0] != '#' ||
                !uint.TryParse(htmlString.Substring(1), NumberStyles.HexNumber, null, out var value))
            {
                return false;
            }
            if (htmlString.Length == 7)
            {
                value = value << 8 | 0xff;
            }
            color = new Color((value >> 24) / 255f, (value >> 16 & 0xff) / 255f, (value >> 8 & 0xff) / 255f, (value & 0xff) / 255f);
            return true;
        }
    }
}
