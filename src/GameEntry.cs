/*
 * Drives client startup from a persistent singleton. Start runs Entry, which finds or opens the
 * entry view, extracts built-in assets while showing a percentage, then loads the "Lobby" entity
 * and hands control to Lua through LaunchGame. Connect builds a query string and pings candidate
 * servers in order through PingServer, which stores the first successful reply body in pongJson;
 * once a Pong parses, it moves on to CheckAssetsUpdate. As an IAssetsCheckListener it receives
 * progress and completion from AssetsChecker, routes them to the view, and retries, repairs or
 * loads depending on the result. The view, pongJson and the assetsChecking and assetsRepairing
 * flags are the state these paths share.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Blocks.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Blocks
{
    /// <summary>
    /// Order -100 makes this Awake run before scripts with higher order, including UIGameEntryView
    /// at -99, so GameEntry.I is assigned before they start.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public class GameEntry : MonoBehaviour, IAssetsCheckListener
    {
        /// <summary>
        /// Set in Awake; GameManager.IRestart uses it to rerun Entry after a restart.
        /// </summary>
        public static GameEntry I;

        public bool skipPing;
        public bool openReporter;
        public string loginIp;
        public int loginPort;
        public string officalPing;
        public string nativePing;
        /// <summary>
        /// Base ping URLs that PingServer tries in order; Connect removes duplicates before use.
        /// </summary>
        public string[] pingList;
        /// <summary>
        /// URLs whose response body is a list of ping addresses separated by Environment.NewLine;
        /// these are fetched only when every primary ping has failed.
        /// </summary>
        public string[] pingListSever;

        /// <summary>
        /// True from CheckAssets until OnCheckFinished; OnRepairAssets refuses to start a repair
        /// while it is set.
        /// </summary>
        private bool assetsChecking;
        /// <summary>
        /// Set by RepairAssets; it makes OnUpdateAssets show repair wording instead of update
        /// wording.
        /// </summary>
        private bool assetsRepairing;

        /// <summary>
        /// Written by PingServer and read by Connect; it is reset to null before pinging, so a null
        /// or empty value afterwards means no server answered.
        /// </summary>
        private string pongJson;

        /// <summary>
        /// Seconds per ping request; PingServer also multiplies it by the address count to scale
        /// its progress bar.
        /// </summary>
        private const int PingTimeOut = 5;

        /// <summary>
        /// PlayerPrefs key holding the base URL, without the query string, of the last server that
        /// answered a ping.
        /// </summary>
        private const string PingCache = "SERVER_PING_CACHE";
        private const string PingSaved = "SERVER_PING_SVAED";
        private const string  ServiceWeChat = "SERVICE_WECHAT_NO";

        private UIGameEntryView view;

        private void Awake()
        {
            I = this;
            // Keeps this object, with its coroutines and the static reference, alive across scene
            // loads.
            DontDestroyOnLoad(this);
            Telromex.Init();
        }

        private void Start()
        {
            StartCoroutine(Entry());
        }

        /// <summary>
        /// Public so GameManager can run it again after tearing down the UI; it reuses an existing
        /// UIGameEntryView if one is found.
        /// </summary>
        public IEnumerator Entry()
        {
            view = FindObjectOfType<UIGameEntryView>();
            if (view == null)
            {
                view = UIManager.OpenView<UIGameEntryView>();
            }

            view.DisplayProgressText(false);
            var servicWeChat = PlayerPrefs.GetString(ServiceWeChat, "");
            // The callback gets a fraction from 0 to 1; for example p = 0.456 displays 45, because
            // the cast to int truncates.
            yield return AssetsBuildInProcessor.CheckBuildIn((f, p) =>
            {
                view.ShowProgress(string.Format("正在解压资源，此过程不消耗流量...{0}%", (int) (p * 100f)), p);
            });
            // Runs only after the built-in extraction coroutine has finished.
            LoadAssets();
        }

        private IEnumerator Connect(Dictionary<string, string> referrerInfo)
        {
            view.ShowProgress("正在尝试连接服务器...", 1);
            // Produces, for example, "?version=1.2&identifier=<id>&plat=Android", with a "&sign=1"
            // pair added when sign info exists and each referrer pair appended after that.
            var urlValues = "?version=" + Application.version;
            urlValues += "&identifier=" + Application.identifier;
            urlValues += "&plat=" + Application.platform;

            if (PackageInfo.signInfo != null)
            {
                urlValues += "&sign=1";
            }

            foreach (var referrer in referrerInfo)
            {
                urlValues += "&" + referrer.Key + "=" + referrer.Value;
            }

            // A random value on the end makes each request URL distinct between attempts.
            urlValues += "&r=" + UnityEngine.Random.value;
            Debug.Log("Ping Url :" + urlValues);

            // Keeps the first occurrence of each address in order. The cached address is appended
            // without a duplicate check, so pingList {A, B, A} with cache B becomes {A, B, B}.
            var pingClone = new List<string>();

            for (var i = 0; i < pingList.Length; ++i)
            {
                if (!pingClone.Contains(pingList[i]))
                {
                    pingClone.Add(pingList[i]);
                }
            }

            var cache = PlayerPrefs.GetString(PingCache, "");

            if (!string.IsNullOrEmpty(cache))
            {
                pingClone.Add(cache);
            }
            

            // When the device is offline, Retry starts a fresh Connect coroutine and the other
            // button quits.
            if (Application.internetReachability == NetworkReachability.NotReachable)
            {
                view.ShowDialog("无法访问网络,请检查您的网络链接是否可用", () => { StartCoroutine(Connect(referrerInfo)); },
                    () => { Application.Quit(); }, "重试", "退出");
            }
            else
            {
                pongJson = null;
                yield return PingServer(pingClone.ToArray(), urlValues);
                
                // Fallback pass: each list URL gets a 3-second timeout, its body is split into
                // lines, and those lines are pinged; the loop stops at the first list that
                // produces a pong.
                if (string.IsNullOrEmpty(pongJson))
                {
                    view.ShowProgress("正在重新尝试连接服务器...", 1);
                    for (int i = 0; i < pingListSever.Length; i++)
                    {
                        var url = pingListSever[i];
                        using (var req = UnityWebRequest.Get(url))
                        {
                            req.timeout = 3;
                            yield return req.SendWebRequest();
                            if (req.isDone && !req.isHttpError && !req.isNetworkError)
                            {
                                var txt = req.downloadHandler.text;
                                if (!string.IsNullOrEmpty(txt))
                                {
                                    var addr = txt.Split(new string[] {Environment.NewLine},  StringSplitOptions.None);
                                    yield return PingServer(addr, urlValues);
                                    if (!string.IsNullOrEmpty(pongJson))
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
               
                // With no pong at all, the only option offered is to quit.
                if (string.IsNullOrEmpty(pongJson))
                {
                    view.ShowDialog("连接服务器失败，请检查网络或联系客服人员！", () => { Application.Quit(); }, null, null, null);
                }
                else
                {
                    Debug.Log("Server Pong:" + pongJson);
                    Pong.FromJson(pongJson);
                    // Pong.I is checked after parsing; if it is null, the user is asked to update
                    // and the app quits.
                    if (Pong.I == null)
                    {
                        view.ShowDialog("数据获取失败，请尝试更新客户端！", () => { Application.Quit(); }, null, null, null);
                    }
                    else
                    {
                        CheckAssetsUpdate();
                    }
                }
            }
            
        }

        /// <summary>
        /// Tries each non-empty address in turn, polling once per frame. The progress bar shows
        /// elapsed time since the call began divided by the total timeout budget; with 3 addresses
        /// that budget is 15 s, so after 6 s the bar reads 0.4. On the first success it stores the
        /// body, caches the base address and stops.
        /// </summary>
        private IEnumerator PingServer(string[] pings, string values)
        {
            var begin = Time.realtimeSinceStartup;
            var totalTime = PingTimeOut * pings.Length;
            for (var i = 0; i < pings.Length; i++)
            {
                var ping = pings[i];
                
                if (!string.IsNullOrEmpty(ping))
                {
                    ping += values;
                    
                    {
                        var request = UnityWebRequest.Get(ping);
                        request.timeout = PingTimeOut;
                        Debug.Log("Try Ping Server:" + ping);
                        request.SendWebRequest();
                        while (!request.isDone)
                        {
                            var passTime = Time.realtimeSinceStartup - begin;
                            view.ShowProgress("正在尝试连接服务器...", passTime / totalTime);
                            yield return null;
                        }

                        if (!request.isDone || request.isHttpError || request.isNetworkError)
                        {
                            Debug.LogError("Ping Server Failed:" + request.error);
                            request.Dispose();
                        }
                        else
                        {
                            pongJson = request.downloadHandler.text;
                            request.Dispose();
                            // Saves pings[i], the address without the query string, so the next
                            // Connect can append its own parameters.
                            PlayerPrefs.SetString(PingCache, pings[i]);
                            break;
                        }
                    }
                }
            }
        }

        private void CheckAssetsUpdate()
        {
        }

        /// <summary>
        /// Returns false, meaning startup may continue, only when Pong says no update is required
        /// and CheckVersion is not -1. Otherwise it returns what UpdateClient returns, where true
        /// means an update flow has taken over.
        /// </summary>
        private bool CheckVersionUpdate()
        {
            if (!Pong.I.update && Pong.I.CheckVersion() != -1) return false;
            return UpdateClient();
        }

        /// <summary>
        /// In the editor it returns false so startup continues. Any platform other than Android or
        /// iOS gets a dialog whose confirm button quits.
        /// </summary>
        private bool UpdateClient()
        {
            switch (Application.platform)
            {
                case RuntimePlatform.Android:
                {
                    CheckAndroidUpdate();
                    return true;
                }
                case RuntimePlatform.IPhonePlayer:
                {
                    CheckIOSUpdate();
                    return true;
                }
                case RuntimePlatform.OSXEditor:
                case RuntimePlatform.WindowsEditor:
                case RuntimePlatform.LinuxEditor:
                {
                    return false;
                }
                default:
                {
                    view.ShowDialog("您的版本过低，请更新版本", Application.Quit);
                    return true;
                }
            }
        }

        private void CheckIOSUpdate()
        {
            view.ShowDialog("新版本已经发布，点击确定为您更新到最新版本！", () =>
            {
                var url = Pong.I.ios_download_url;

                if (PackageInfo.signInfo != null)
                {
                    // When sign info exists, ios_download_url is used as a format string, and
                    // team_id fills its {0} placeholder.
                    url = string.Format(url, PackageInfo.signInfo.team_id);
                }

                Application.OpenURL(url);
               
                Application.Quit();
            });
        }

        /// <summary>
        /// The out variable packagePath is used on both branches. When a package for Pong.I.version
        /// already exists, the user is offered install or browser download; otherwise the new
        /// package is downloaded to packagePath.
        /// </summary>
        private void CheckAndroidUpdate()
        {
            var url = Pong.I.android_download_url;

            if (ApkInstaller.CheckPackageFileExist(Pong.I.version, out var packagePath))
            {
                view.ShowDialog("您已下载最新安装包，点击确定进行安装，请确认打开系统【允许未知来源安装】选项，如果仍然无法安装，请选择浏览器下载，并进行手动安装。", () =>
                {
                    AndroidTools.I.InstallApk(packagePath, ret =>
                    {
                        InstallApkRet(url, ret);
                    });
                    
                }, () =>
                {
                    AndroidBrowserDownload(url);
                }, "安装", "浏览器下载");
            }
            else
            {
                view.ShowDialog("您的版本过低，需要更新。您可以点击【直接下载】按钮，程序将自动下载并安装最新版本，如果直接下载失败，请选择浏览器下载，下载完成后如果系统未自动安装，请找到下载文件进行手动安装。",
                    () =>
                    {
                        StartCoroutine(IDownloadAndroid(url, packagePath));
                    }, () =>
                    {
                        Application.OpenURL(Pong.I.android_download_url);
                    }, "直接下载", "浏览器下载");
            }
        }

        /// <summary>
        /// The handler writes to downloadPath while progress, sizes and speed are refreshed each
        /// frame. The using declaration disposes the request when the coroutine ends, including
        /// through the yield break.
        /// </summary>
        private IEnumerator IDownloadAndroid(string url, string downloadPath)
        {
            view.DisplayProgressText(true);
            using var request = UnityWebRequest.Get(url);
            var handler = new ContinuableDownloadHandler(request, downloadPath);
            request.downloadHandler = handler;
            request.SendWebRequest();

            while (!request.isDone)
            {
                var size = AssetsConst.AssetsSizeToString((ulong) handler.downloaded);
                var total = AssetsConst.AssetsSizeToString((ulong) handler.contentLength);
                var speed = AssetsConst.AssetsSizeToString((ulong) handler.speed) + "/S";
                view.OnDownloadInstallPackage(request.downloadProgress, size, total, speed);
                yield return 0;
            }

            if (request.isHttpError || request.isNetworkError)
            {
                view.ShowDialog("下载失败，点击确定将使用使用浏览器下载。", () => { AndroidBrowserDownload(url); });
                yield break;
            }

            view.DisplayProgressText(false);
            AndroidTools.I.InstallApk(downloadPath, ret => { InstallApkRet(url, ret); });
        }

        /// <summary>
        /// UNAUTHORIZED reruns CheckAndroidUpdate, so the user is offered the install dialog again
        /// if the package file is present. OK shows a toast and quits. Every other result falls
        /// back to the browser.
        /// </summary>
        private void InstallApkRet(string url, AndroidTools.InstallResult ret)
        {
            if (ret == AndroidTools.InstallResult.UNAUTHORIZED)
            {
                CheckAndroidUpdate();
                return;
            }

            if (ret == AndroidTools.InstallResult.OK)
            {
                AndroidTools.I.ShowShortToast("安装成功");
                Application.Quit();
                return;
            }

            view.ShowDialog("自动安装失败，点击确定将选择浏览器下载。", () =>
            {
                AndroidBrowserDownload(url);
            });
        }

        /// <summary>
        /// Opens the URL, then shows a dialog whose only button quits.
        /// </summary>
        private void AndroidBrowserDownload(string url)
        {
            Application.OpenURL(url);
            view.ShowDialog("您已通过浏览器下载安装包，下载完成之后，系统如果没有自动安装，请找到下载文件手动进行安装。", () =>
            {
                Application.Quit();
            });
        }

        public void OnWaittingUpdate()
        {
            
        }

        public void OnUpdateAssets(string filename, float progress, string downloaded, string total, string speed)
        {
            if (assetsRepairing)
            {
                view.OnRepairAssets(filename, progress, downloaded, total, speed);
                return;
            }

            
            view.OnUpdateAssets(filename, progress, downloaded, total, speed);
        }

        public void OnDecompressFiles(string fileName, float progress)
        {
            view.OnDecompressFiles(fileName, progress);
        }

        /// <summary>
        /// The checking flag is cleared first so that a repair can be started from the dialogs
        /// below. An iOS focus loss retries the check immediately, and a decompress error offers a
        /// repair. Any other error offers a retry; choosing Cancel closes the dialog and leaves the
        /// screen as it is.
        /// </summary>
        public void OnCheckFinished(AssetsCheckError error, string errorMsg)
        {
            assetsChecking = false;
            if (error == AssetsCheckError.Finished)
            {
                LoadAssets();
            }
            else if (error == AssetsCheckError.IOSLoseFocus)
            {
                Debug.LogError("ios Lose Focus,自动重试");
                CheckAssets();
            }
            else if (error == AssetsCheckError.DecompressError)
            {
                view.ShowDialog("资源格式错误，点击确定按钮尝试修复！", () => { RepairAssets(); });
            }
            else
            {
              
                var errorStr = "资源检查失败：" + error;
                view.ShowProgress(errorStr, 0);
                Debug.LogError(error + " Message:" + errorMsg);
                view.ShowDialog("资源下载失败，请检查网络后重试，或者退出再次打开程序。如果仍然无法进入游戏，可点击右上角【修复】按钮尝试进行修复操作。",
                    () => { CheckAssets(); }, () => { }, "重试", "取消");
            }
        }
        
        private void CheckAssets()
        {
            assetsChecking = true;
            view.DisplayProgressText(true);
            view.ShowProgress("正在检查资源更新，请稍等...", 1);
            // Pong.I.entry comes first, followed by the non-empty comma-separated pre_download
            // names; for example, "a,,b" yields {entry, "a", "b"}.
            var assets = new List<string> {Pong.I.entry};
            if (!string.IsNullOrEmpty(Pong.I.pre_download))
            {
                var pre = Pong.I.pre_download.Split(',');
                for (int i = 0; i < pre.Length; ++i)
                {
                    if (!string.IsNullOrEmpty(pre[i]))
                    {
                        assets.Add(pre[i]);
                    }
                }
            }
            AssetsChecker.I.CheckAssetEntities(assets.ToArray(), this);
        }

        private void LoadAssets()
        {
            // The game launches only when LoadEntity returns true; otherwise this method does
            // nothing further.
            if (AssetsLoader.I.LoadEntity("Lobby", true, false))
            {
                view.ShowProgress("资源检查完成，正在启动游戏...", 1f);
                LaunchGame();
            }
        }

        private void OnRepairAssets()
        {
            if (assetsChecking)
            {
                view.ShowDialog("正在检查资源中，不能使用修复功能！");
                return;
            }

            // Confirm runs RepairAssets; Cancel is an empty action, which keeps the cancel button
            // visible but does nothing when pressed.
            view.ShowDialog("修复功能将为您删除现有数据，并重新下载，确认开始修复吗？", RepairAssets, () => { });
        }

        private void RepairAssets()
        {
            view.ShowProgress("正在修复资源，请稍等...", 0f);
            // RepairAll runs before the flag is set. A new check starts only when a Pong with an
            // entry exists; otherwise the screen just shows the repair progress text.
            AssetsChecker.I.RepairAll();
            assetsRepairing = true;
            if (Pong.I != null && !string.IsNullOrEmpty(Pong.I.entry))
            {
                CheckAssets();
            }
        }

        private void LoadAssetsEnd(bool succ)
        {
            if (succ)
            {
                LaunchGame();
            }
            else
            {
                view.ShowDialog("加载资源失败，点击确定退出游戏！", () =>
                {
                    Application.Quit();
                }, null, null, null);
            }
        }

        private void LaunchGame()
        {
            // The name is non-empty, so the string passed to Lua is "LobbyMain".
            var dll = "Lobby";
            if (!string.IsNullOrEmpty(dll))
            {
                dll += "Main";
            }
            Lua.LuaMain.I.Launch(dll);
        }

        [Serializable]
        private class SavedPing
        {
            public string[] pingList;
        }
    }
}
