// Stand-in for Unity's Random.
namespace UnityEngine
{
    public static class Random
    {
        public static float value => (float) System.Random.Shared.NextDouble();
    }
}
