/*
 * Builds the path of the version's .apk under the persistent data folder and reports whether that
 * file exists; the path is set either way.
 */
using System.IO;
using UnityEngine;

namespace Blocks
{
    public static class ApkInstaller
    {
        public static bool CheckPackageFileExist(string version, out string path)
        {
            path = Path.Combine(Application.persistentDataPath, version + ".apk");
            return File.Exists(path);
        }
    }
}
