// Stand-in for Unity's Time: real time since the program started.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch s_Watch = Stopwatch.StartNew();

        public static float realtimeSinceStartup => (float) s_Watch.Elapsed.TotalSeconds;
    }
}
