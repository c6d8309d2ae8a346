// Stand-in for Unity's Mathf.
namespace UnityEngine
{
    /// <summary>
    /// Clamps t to 0..1, as Unity does.
    /// </summary>
    public static class Mathf
    {
        public static float Lerp(float a, float b, float t)
        {
            t = t < 0 ? 0 : t > 1 ? 1 : t;
            return a + (b - a) * t;
        }
    }
}
