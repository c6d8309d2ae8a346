/*
 * Drives the asset-check, repair, restart and alert-dialog flows end to end on the host player
 * loop, using the Scene base's file server, client start-up, RunUntil frame pumping and output
 * counts. Tests that need assets seed Pong from JSON to point the checker at the local server,
 * then either call OnCheckFinished directly or run a real check. Zip builds the served archives in
 * memory, Dialog and Click reach the shared alert view, and Listener records checker callbacks
 * without any UI.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Blocks.Lua;
using UnityEngine;
using Xunit;

namespace Blocks.Tests
{
    public class AssetsTests : Scene
    {
        /// <summary>
        /// The writer and archive are disposed before ToArray so the entry and the zip's central
        /// directory are flushed; ToArray still works after the archive closes the stream.
        /// </summary>
        static byte[] Zip(string name, string text)
        {
            var stream = new MemoryStream();
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
            {
                writer.Write(text);
            }
            return stream.ToArray();
        }

        static UIGameAlertView Dialog()
        {
            return Object.FindObjectOfType<UIGameAlertView>();
        }

        /// <summary>
        /// Runs a frame before invoking onClick so behaviours created since the last frame have
        /// received Start, as they would before a real click.
        /// </summary>
        static void Click(UnityEngine.UI.Button button)
        {
            PlayerLoop.RunFrame();
            button.onClick.Invoke();
        }

        [Fact]
        public void DecompressErrorRepairsByDownloadingEntryAndPreDownload()
        {
            // Lobby.zip replaces the entry script so the rerun after repair prints a line distinct
            // from the first start's; Extra.zip nests its file in a folder, and the entry path is
            // kept on extraction.
            using var server = ServeFiles(out var url,
                ("Lobby.zip", Zip("LobbyMain.lua", "print('LobbyMain: from server')")),
                ("Extra.zip", Zip("dir/Extra.lua", "return {}")));
            StartClient();
            RunUntil(() => Count("LobbyMain: lobby started") == 1);
            Pong.FromJson("{\"entry\":\"Lobby\",\"pre_download\":\"Extra\",\"assets_url\":\"" + url + "\"}");

            GameEntry.I.OnCheckFinished(AssetsCheckError.DecompressError, "bad");
            Assert.Equal("资源格式错误，点击确定按钮尝试修复！", Dialog().R_ContentTxt.text);
            Click(Dialog().R_ConfirmBtn);
            RunUntil(() => Count("LobbyMain: from server") == 1);

            Assert.True(Count("[R_ProgressTxt] 正在为您修复资源...请稍等，马上即可进入游戏") > 0);
            Assert.True(Count("[R_ProgressTxt] 正在解压资源，此过程不消耗流量..") > 0);
            Assert.True(File.Exists(Path.Combine(AssetsConst.LocalAssetsPath, "Extra", "dir", "Extra.lua")));
            // GetString's default is null here, so equality with "" shows the built-in version key
            // was written as empty rather than left missing.
            Assert.Equal("", PlayerPrefs.GetString(AssetsBuildInProcessor.BuildInVersion, null));
            Assert.Equal("资源检查完成，正在启动游戏...", Object.FindObjectOfType<UIGameEntryView>().R_ProgressTxt.text);
        }

        [Fact]
        public void CheckFailureShowsErrorAndRetryChecksAgain()
        {
            using var server = ServeFiles(out var url, ("Extra.zip", Zip("Extra.lua", "return {}")));
            StartClient();
            RunUntil(() => Count("LobbyMain: lobby started") == 1);
            Pong.FromJson("{\"entry\":\"Lobby\",\"pre_download\":\"Extra\",\"assets_url\":\"" + url + "\"}");

            // A download error shows the enum's name in the progress text and turns the confirm
            // button into a retry that runs the whole check again, so the lobby starts a second
            // time.
            GameEntry.I.OnCheckFinished(AssetsCheckError.DownloadError, "lost");
            var view = Object.FindObjectOfType<UIGameEntryView>();
            Assert.Equal("资源检查失败：DownloadError", view.R_ProgressTxt.text);
            Assert.Equal("重试", Dialog().R_ConfirmTxt.text);
            Click(Dialog().R_ConfirmBtn);
            RunUntil(() => Count("LobbyMain: lobby started") == 2);

            Assert.True(Count("[R_ProgressTxt] 正在为您下载更新资源..马上即可进入游戏") > 0);
            Assert.True(Directory.Exists(Path.Combine(AssetsConst.LocalAssetsPath, "Extra")));
        }

        /// <summary>
        /// Records callbacks as short strings in call order; Error stays null until the check
        /// finishes, which is what the tests wait on.
        /// </summary>
        class Listener : IAssetsCheckListener
        {
            public readonly List<string> Events = new List<string>();
            public AssetsCheckError? Error;
            public string Message;

            public void OnWaittingUpdate() => Events.Add("wait");
            public void OnUpdateAssets(string filename, float progress, string downloaded, string total, string speed) => Events.Add("update " + filename);
            public void OnDecompressFiles(string fileName, float progress) => Events.Add("decompress " + fileName);

            public void OnCheckFinished(AssetsCheckError error, string errorMsg)
            {
                Error = error;
                Message = errorMsg;
            }
        }

        [Fact]
        public void CheckerReportsDownloadAndDecompressErrors()
        {
            using var server = ServeFiles(out var url, ("Bad.zip", Encoding.UTF8.GetBytes("no zip")));
            // Before Pong is seeded in this test, the check fails with a download error without
            // any frame being run, so it is asserted straight away.
            var noServer = new Listener();
            AssetsChecker.I.CheckAssetEntities(new[] {"Missing"}, noServer);
            Assert.Equal(AssetsCheckError.DownloadError, noServer.Error);

            Pong.FromJson("{\"assets_url\":\"" + url + "\"}");
            var missing = new Listener();
            AssetsChecker.I.CheckAssetEntities(new[] {"Missing"}, missing);
            RunUntil(() => missing.Error != null);
            Assert.Equal(AssetsCheckError.DownloadError, missing.Error);
            // The server has no Missing.zip, so the 404 status ends up in the message.
            Assert.Contains("404", missing.Message);

            var bad = new Listener();
            AssetsChecker.I.CheckAssetEntities(new[] {"Bad"}, bad);
            RunUntil(() => bad.Error != null);
            Assert.Equal(AssetsCheckError.DecompressError, bad.Error);
            Assert.Equal("wait", bad.Events[0]);
            Assert.Contains("update Bad.zip", bad.Events);
            // A body that is not a zip fails only at extraction, after the wait and download
            // events, and leaves no Bad folder behind.
            Assert.False(Directory.Exists(Path.Combine(AssetsConst.LocalAssetsPath, "Bad")));
        }

        [Fact]
        public void PongReadsJsonAndComparesVersions()
        {
            Pong.FromJson("{\"update\":true,\"version\":\"1.0.0\",\"entry\":\"Lobby\"}");
            Assert.True(Pong.I.update);
            Assert.Equal("Lobby", Pong.I.entry);
            Assert.Equal(0, Pong.I.CheckVersion());
            Pong.I.version = "1.0.10";
            // With 1.0.0 giving 0, a higher server version (1.0.10) gives -1 and a lower one (0.9)
            // gives 1.
            Assert.Equal(-1, Pong.I.CheckVersion());
            Pong.I.version = "0.9";
            Assert.Equal(1, Pong.I.CheckVersion());

            Pong.FromJson("not json");
            // Unparseable JSON leaves Pong.I null rather than throwing out of FromJson.
            Assert.Null(Pong.I);
        }

        [Fact]
        public void RestartDestroysViewsAndRunsEntryInFreshLuaState()
        {
            StartClient();
            RunUntil(() => Count("LobbyMain: lobby started") == 1);
            var view = Object.FindObjectOfType<UIGameEntryView>();
            view.ShowDialog("hello");

            GameManager.I.Restart();
            RunUntil(() => Count("LobbyMain: lobby started") == 2);

            // Assert.True on == is used because a destroyed view compares equal to null through
            // UnityEngine.Object's operator while the reference itself is still set, which
            // Assert.Null would not see.
            Assert.True(view == null);
            Assert.Null(Dialog());
            Assert.Single(Object.FindObjectsOfType<UIGameEntryView>());
        }

        [Fact]
        public void RestartWithoutCanvasCreatesUi()
        {
            StartClient(false);
            RunUntil(() => Count("LobbyMain: lobby started") == 1);

            GameManager.I.Restart();
            RunUntil(() => Count("LobbyMain: lobby started") == 2);

            Assert.True(Object.FindObjectOfType<Canvas>().isRootCanvas);
            Assert.NotNull(Object.FindObjectOfType<UnityEngine.EventSystems.EventSystem>());
        }

        [Fact]
        public void AlertDialogButtonsRunTheirActionAndClose()
        {
            StartClient();
            PlayerLoop.RunFrame();
            var view = Object.FindObjectOfType<UIGameEntryView>();
            var confirmed = 0;
            view.ShowDialog("content", () => confirmed++);
            var dialog = Dialog();
            Assert.Equal(("提示", "content", "确认"), (dialog.R_TitleTxt.text, dialog.R_ContentTxt.text, dialog.R_ConfirmTxt.text));
            // With no cancel action given, the dialog hides its cancel button and uses the default
            // title and confirm label.
            Assert.False(dialog.R_CancelBtn.gameObject.activeSelf);
            Click(dialog.R_ConfirmBtn);
            // A frame runs before checking, since a destroyed object only drops out of
            // FindObjectOfType once RunFrame has processed pending destructions.
            PlayerLoop.RunFrame();
            Assert.Equal(1, confirmed);
            Assert.Null(Dialog());

            var cancelled = 0;
            view.ShowDialog("again", () => confirmed++, () => cancelled++, "yes", "no");
            dialog = Dialog();
            Assert.Equal(("yes", "no"), (dialog.R_ConfirmTxt.text, dialog.R_CancelTxt.text));
            Assert.True(dialog.R_CancelBtn.gameObject.activeSelf);
            Click(dialog.R_CancelBtn);
            PlayerLoop.RunFrame();
            Assert.Equal((1, 1), (confirmed, cancelled));
            Assert.Null(Dialog());
        }

        [Fact]
        public void LuaListenerHandsCheckEventsToModuleTable()
        {
            var zip = Zip("a.txt", "a");
            using var server = ServeFiles(out var url, ("Net.zip", zip));
            Pong.FromJson("{\"assets_url\":\"" + url + "\"}");
            var ui = Path.Combine(AssetsConst.LocalAssetsPath, "Ui");
            Directory.CreateDirectory(ui);
            File.WriteAllText(Path.Combine(ui, "CheckView.lua"), @"
                local M = {}
                function M:OnWaittingUpdate() print('lua wait', self == M) end
                function M:OnUpdateAssets(file, progress, downloaded, total, speed) print('lua update', file, total) end
                function M:OnDecompressFiles(file, progress) print('lua decompress', file, progress) end
                function M:OnCheckFinished(err, msg) print('lua finished', err, msg) end
                return M");
            AssetsLoader.I.LoadEntity("Ui", true, false);
            LuaMain.I.Launch("CheckView");
            var go = new GameObject("CheckView");
            go.AddComponent<LuaUIBehavior>().luaScript = "CheckView";
            var listener = go.AddComponent<LuaAssetsCheckBehavior>();
            // One frame gives both behaviours their Start before the check reports to them.
            PlayerLoop.RunFrame();

            AssetsChecker.I.CheckAssetEntities(new[] {"Net"}, listener);
            RunUntil(() => Count("lua finished") == 1);

            // Lua's print joins values with tabs; self == M being true shows each callback is
            // called on the module table itself, the total arrives as the byte count with a B
            // suffix, a finished progress prints as 1.0, and success prints error 0 with a nil
            // message.
            Assert.Equal(1, Count("lua wait\ttrue"));
            Assert.True(Count("lua update\tNet.zip\t" + zip.Length + "B") > 0);
            Assert.Equal(1, Count("lua decompress\ta.txt\t1.0"));
            Assert.Equal(1, Count("lua finished\t0\tnil"));
        }
    }
}
