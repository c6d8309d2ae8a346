/*
 * Holds the folder where asset bundles are kept and formats byte counts for progress text.
 */
using System.IO;
using UnityEngine;

namespace Blocks
{
    public static class AssetsConst
    {
        public static string LocalAssetsPath => Path.Combine(Application.persistentDataPath, "assets");

        /// <summary>
        /// Uses binary units with two decimals: 1023 gives 1023B, 1536 gives 1.50KB, 5,242,880
        /// gives 5.00MB, and anything from 1 GiB up is shown in GB.
        /// </summary>
        public static string AssetsSizeToString(ulong size)
        {
            if (size < 1024)
            {
                return size + "B";
            }
            if (size < 1024 * 1024)
            {
                return string.Format("{0:F2}KB", size / 1024.0);
            }
            if (size < 1024 * 1024 * 1024)
            {
                return string.Format("{0:F2}MB", size / (1024.0 * 1024));
            }
            return string.Format("{0:F2}GB", size / (1024.0 * 1024 * 1024));
        }
    }
}
