// Stand-in for Unity's Application on a Linux player. persistentDataPath may be pointed elsewhere by the
// host or a test.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>
        /// Fixed here; Unity reports the version set in the player settings.
        /// </summary>
        public static string version => "1.0.0";

        public static string identifier => "com.blocks.client";

        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;

        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;

        public static string persistentDataPath { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Blocks");

        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");

        public static ThreadPriority backgroundLoadingPriority { get; set; }

        public static void Quit()
        {
            PlayerLoop.Quit();
        }

        public static void OpenURL(string url)
        {
            Debug.Log("OpenURL: " + url);
        }
    }
}
