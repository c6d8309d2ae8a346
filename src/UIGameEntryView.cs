/*
 * The startup loading screen. Awake resets all text, shows the application version and sets the
 * asset version to "0". Its methods write a message and a 0–1 fraction to one progress slider,
 * with download size and speed text for the download paths. ShowDialog reuses an alert that is
 * already open or opens a new one. Execution order -99 places its Awake just after GameEntry's.
 */
using System;
using Blocks.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Blocks
{
    [DefaultExecutionOrder(-99)]
    public class UIGameEntryView : UIBaseView
    {
        public Text R_VersionCodeTxt;
        public Text R_AssetVersionTxt;
        public Slider R_ProgressSli;
        public Text R_ProgressTxt;
        public Text R_DownloadedTxt;
        public Text R_SpeedTxt;

        private void Awake()
        {
            R_ProgressSli.value = 1.0f;
            R_ProgressTxt.text = "";
            R_SpeedTxt.text = "";
            R_DownloadedTxt.text = "";
            R_VersionCodeTxt.text = Application.version;
            R_AssetVersionTxt.text = "0";
        }

        public void SetAssetsVersion(string assetsVersion)
        {
            R_AssetVersionTxt.SetText(assetsVersion);
        }

        /// <summary>
        /// This re-activates the progress text even after DisplayProgressText(false). The slider
        /// clamps the value to its range.
        /// </summary>
        public void ShowProgress(string content, float progress)
        {
            R_ProgressTxt.gameObject.SetActive(true);
            R_ProgressTxt.SetText(content);
            R_ProgressSli.value = progress;
        }

        /// <summary>
        /// Toggles the three status texts together; the slider itself stays visible.
        /// </summary>
        public void DisplayProgressText(bool display)
        {
            R_ProgressTxt.gameObject.SetActive(display);
            R_DownloadedTxt.gameObject.SetActive(display);
            R_SpeedTxt.gameObject.SetActive(display);
        }

        /// <summary>
        /// The filename argument is not shown; only the byte counts and speed are displayed, as
        /// "downloaded/total".
        /// </summary>
        public void OnUpdateAssets(string filename, float progress, string downloaded, string total, string speed)
        {
            R_ProgressSli.value = progress;
            R_ProgressTxt.text = "正在为您下载更新资源..马上即可进入游戏";
            R_DownloadedTxt.text = downloaded + "/" + total;
            R_SpeedTxt.text = "下载速度" + speed;
        }

        public void OnRepairAssets(string filename, float progress, string downloaded, string total, string speed)
        {
            R_ProgressSli.value = progress;
            R_ProgressTxt.text = "正在为您修复资源...请稍等，马上即可进入游戏";
            R_DownloadedTxt.text = downloaded + "/" + total;
            R_SpeedTxt.text = "下载速度" + speed;
        }

        public void OnDecompressFiles(string fileName, float progress)
        {
            R_ProgressSli.value = progress;
            R_ProgressTxt.text = "正在解压资源，此过程不消耗流量..";
            R_DownloadedTxt.text = "";
            R_SpeedTxt.text = "";
        }

        public void OnDownloadInstallPackage(float progress, string downloaded, string total, string speed)
        {
            R_ProgressSli.value = progress;
            R_ProgressTxt.text = "正在下载最新安装包，下载完成后，将自动安装...";
            R_DownloadedTxt.text = downloaded + "/" + total;
            R_SpeedTxt.text = "下载速度" + speed;
        }

        /// <summary>
        /// The title is passed as null, so the default title appears; confirmTxt and cancelTxt map
        /// to the confirm and cancel buttons in that order. For example, ("...", retry, quit, "重试",
        /// "退出") labels confirm "重试" and cancel "退出".
        /// </summary>
        public void ShowDialog(string content, Action confirmFunc = null, Action cancelFunc = null,
            string confirmTxt = null, string cancelTxt = null)
        {
            var dialog = FindObjectOfType<UIGameAlertView>();
            if (dialog == null)
            {
                dialog = UIManager.OpenView<UIGameAlertView>();
            }

            dialog.ShowDialog(content, confirmFunc, cancelFunc, null, confirmTxt, cancelTxt);
        }
    }
}
