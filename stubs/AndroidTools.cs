// Stand-in for AndroidTools, the bridge to an Android device: no device installs a package here.
using System;
using UnityEngine;

namespace Blocks
{
    public class AndroidTools
    {
        public enum InstallResult
        {
            OK,
            UNAUTHORIZED,
            FAILED
        }

        public static readonly AndroidTools I = new AndroidTools();

        public void InstallApk(string path, Action<InstallResult> callback)
        {
            callback(InstallResult.FAILED);
        }

        public void ShowShortToast(string text)
        {
            Debug.Log(text);
        }
    }
}
