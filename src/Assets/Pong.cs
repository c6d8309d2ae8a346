using System;
using UnityEngine;

namespace Blocks
{
    [Serializable]
    public class Pong
    {
        public static Pong I;

        public bool update;
        public string version;
        public string entry;
        public string pre_download;
        public string ios_download_url;
        public string android_download_url;
        public string assets_url;

        public static void FromJson(string json)
        {
            try
            {
                I = JsonUtility.FromJson<Pong>(json);
            }
            catch (ArgumentException)
            {
                I = null;
            }
        }

        /// <summary>
        /// Compares the dot-separated numbers in order and pads the shorter version with zeros. App
        /// 1.0.0 against server 1.0.1 gives -1 (the server is newer), against 1.0 gives 0, and
        /// against 0.9 gives 1. A part that is not a number makes int.Parse throw.
        /// </summary>
        public int CheckVersion()
        {
            var client = Application.version.Split('.');
            var server = version.Split('.');
            for (var i = 0; i < Math.Max(client.Length, server.Length); i++)
            {
                var c = i < client.Length ? int.Parse(client[i]) : 0;
                var s = i < server.Length ? int.Parse(server[i]) : 0;
                if (c != s)
                {
                    return c < s ? -1 : 1;
                }
            }
            return 0;
        }
    }
}
