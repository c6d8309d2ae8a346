/*
 * Checks client startup and the unpacking of built-in assets. StartClient creates the client
 * objects, and the test waits until the lobby script logs that it started, then checks the
 * unpacked file, the progress log and the entry view's text. The second test drives
 * AssetsBuildInProcessor.CheckBuildIn by hand twice in one client version.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

namespace Blocks.Tests
{
    public class StartTests : Scene
    {
        [Fact]
        public void StartUnpacksBuiltInAssetsAndLaunchesLobbyMain()
        {
            StartClient();
            RunUntil(() => Count("LobbyMain: lobby started") == 1);

            Assert.True(File.Exists(Path.Combine(AssetsConst.LocalAssetsPath, "Lobby", "LobbyMain.lua")));
            // Exactly one log line must carry the 100% unpack message.
            Assert.Equal(1, Count("正在解压资源，此过程不消耗流量...100%"));
            var view = Object.FindObjectOfType<UIGameEntryView>();
            Assert.Equal("资源检查完成，正在启动游戏...", view.R_ProgressTxt.text);
            Assert.Equal(Application.version, view.R_VersionCodeTxt.text);
        }

        [Fact]
        public void BuildInCopiesOncePerClientVersion()
        {
            var first = new List<float>();
            var unpack = AssetsBuildInProcessor.CheckBuildIn((file, progress) => first.Add(progress));
            // CheckBuildIn is an enumerator, run to the end here by MoveNext without the player
            // loop; the last progress reported must be 1.
            while (unpack.MoveNext())
            {
            }
            Assert.Equal(1f, first[^1]);
            Directory.Delete(AssetsConst.LocalAssetsPath, true);

            var second = new List<float>();
            unpack = AssetsBuildInProcessor.CheckBuildIn((file, progress) => second.Add(progress));
            while (unpack.MoveNext())
            {
            }
            // After the files are deleted, a second run reports no progress and recreates nothing,
            // so the skip does not depend on the unpacked files being present.
            Assert.Empty(second);
            Assert.False(Directory.Exists(AssetsConst.LocalAssetsPath));
        }
    }
}
