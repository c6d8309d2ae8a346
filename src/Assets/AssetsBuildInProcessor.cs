/*
 * Copies every file under the streaming-assets folder into the local assets folder, once per app
 * version. It runs as a coroutine that yields a frame after each file and reports the file's
 * relative path and the fraction done. A PlayerPrefs key records the version whose copy finished,
 * so later runs skip the copy; clearing that key forces a new copy.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace Blocks
{
    public static class AssetsBuildInProcessor
    {
        public const string BuildInVersion = "ASSETS_BUILD_IN_VERSION";

        public static IEnumerator CheckBuildIn(Action<string, float> progress)
        {
            if (PlayerPrefs.GetString(BuildInVersion, "") == Application.version)
            {
                yield break;
            }

            var root = Application.streamingAssetsPath;
            var files = Directory.Exists(root) ? Directory.GetFiles(root, "*", SearchOption.AllDirectories) : new string[0];
            for (var i = 0; i < files.Length; i++)
            {
                var relativePath = Path.GetRelativePath(root, files[i]);
                var target = Path.Combine(AssetsConst.LocalAssetsPath, relativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Existing files are overwritten, so a copy that was cut short is completed on the
                // next run.
                File.Copy(files[i], target, true);
                progress(relativePath, (i + 1f) / files.Length);
                yield return null;
            }

            // Stored only after the last file is copied, so an interrupted copy starts over next
            // time.
            PlayerPrefs.SetString(BuildInVersion, Application.version);
        }
    }
}
