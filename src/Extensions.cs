/*
 * Small helpers for UI text and sprite color; SetColor leaves the color unchanged when the hex
 * string does not parse.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Blocks
{
    public static class Extensions
    {
        public static void SetText(this Text text, string content)
        {
            text.text = content;
        }

        public static void SetColor(this SpriteRenderer renderer, string hex)
        {
            if (ColorUtility.TryParseHtmlString(hex, out var color))
            {
                renderer.color = color;
            }
        }
    }
}
