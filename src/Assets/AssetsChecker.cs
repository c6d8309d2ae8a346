/*
 * Makes sure each named asset bundle has a folder under the local assets path. Missing bundles are
 * downloaded as zip archives from the server's assets URL and unpacked there. The check runs as a
 * coroutine on a lazily created singleton component that is kept across scene loads. It reports
 * through a listener: a waiting call first, then download progress each frame, then a call per
 * unpacked entry, and a finishing call with the outcome on each path it handles. Pong.I must hold
 * the server's answer before any bundle has to be fetched.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.Networking;

namespace Blocks
{
    public class AssetsChecker : MonoBehaviour
    {
        private static AssetsChecker instance;

        public static AssetsChecker I
        {
            // Unity's overloaded == also treats a destroyed component as null, so a destroyed
            // checker is replaced by a new one.
            get
            {
                if (instance == null)
                {
                    var go = new GameObject("AssetsChecker");
                    DontDestroyOnLoad(go);
                    instance = go.AddComponent<AssetsChecker>();
                }
                return instance;
            }
        }

        /// <summary>
        /// Returns at once and results arrive through the listener on later frames; calling again
        /// while a check runs starts a second check alongside it.
        /// </summary>
        public void CheckAssetEntities(string[] entities, IAssetsCheckListener listener)
        {
            StartCoroutine(ICheckAssetEntities(entities, listener));
        }

        /// <summary>
        /// Deletes all unpacked bundles and clears the build-in version, so
        /// AssetsBuildInProcessor.CheckBuildIn copies the built-in files again on its next run.
        /// </summary>
        public void RepairAll()
        {
            if (Directory.Exists(AssetsConst.LocalAssetsPath))
            {
                Directory.Delete(AssetsConst.LocalAssetsPath, true);
            }
            PlayerPrefs.SetString(AssetsBuildInProcessor.BuildInVersion, "");
        }

        /// <summary>
        /// Stops every running check; the listener gets no finishing call.
        /// </summary>
        public void ResetAssetsCheck()
        {
            StopAllCoroutines();
        }

        private IEnumerator ICheckAssetEntities(string[] entities, IAssetsCheckListener listener)
        {
            listener.OnWaittingUpdate();
            foreach (var entity in entities)
            {
                var folder = Path.Combine(AssetsConst.LocalAssetsPath, entity);
                // A bundle counts as present when its folder exists, whatever that folder holds.
                if (Directory.Exists(folder))
                {
                    continue;
                }
                // Checked only when a download is needed, so a complete local set works without
                // any server answer.
                if (Pong.I == null)
                {
                    listener.OnCheckFinished(AssetsCheckError.DownloadError, "No server answer to download " + entity);
                    yield break;
                }

                var fileName = entity + ".zip";
                byte[] data;
                // For entity "ui" the URL is the assets URL, a slash, then "ui.zip".
                using (var request = UnityWebRequest.Get(Pong.I.assets_url + "/" + fileName))
                {
                    var begin = Time.realtimeSinceStartup;
                    // The returned operation is not awaited; the loop below polls isDone once per
                    // frame and reports progress each time.
                    request.SendWebRequest();
                    while (!request.isDone)
                    {
                        ReportDownload(listener, fileName, request, begin);
                        yield return null;
                    }
                    // A failed download ends the whole check, and later bundles are not tried.
                    if (request.isNetworkError || request.isHttpError)
                    {
                        listener.OnCheckFinished(AssetsCheckError.DownloadError, request.error);
                        yield break;
                    }
                    // One more report after completion, so the listener sees the final byte count
                    // and progress.
                    ReportDownload(listener, fileName, request, begin);
                    data = request.downloadHandler.data;
                }

                try
                {
                    using (var archive = new ZipArchive(new MemoryStream(data)))
                    {
                        for (var i = 0; i < archive.Entries.Count; i++)
                        {
                            var entry = archive.Entries[i];
                            var target = Path.Combine(folder, entry.FullName);
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            // Directory entries have an empty Name, so only their folder is
                            // created; for a file entry the line above has already made its parent
                            // folders.
                            if (entry.Name.Length > 0)
                            {
                                entry.ExtractToFile(target, true);
                            }
                            // Progress counts entries, not bytes: with 4 entries it goes 0.25,
                            // 0.5, 0.75, 1.
                            listener.OnDecompressFiles(entry.FullName, (i + 1f) / archive.Entries.Count);
                        }
                    }
                }
                catch (Exception e) when (e is InvalidDataException || e is IOException)
                {
                    // The partly unpacked folder is removed, because an existing folder would make
                    // the next check skip this bundle.
                    if (Directory.Exists(folder))
                    {
                        Directory.Delete(folder, true);
                    }
                    listener.OnCheckFinished(AssetsCheckError.DecompressError, e.Message);
                    yield break;
                }
            }
            // Reached only when every bundle was already present or has been unpacked.
            listener.OnCheckFinished(AssetsCheckError.Finished, null);
        }

        /// <summary>
        /// A missing or unparsable Content-Length leaves total at 0, shown as 0B. Speed is bytes
        /// received over seconds since the request began, with at least 0.001 s to avoid dividing
        /// by zero; for example, 2,097,152 bytes after 2 s gives 1.00MB/S.
        /// </summary>
        private static void ReportDownload(IAssetsCheckListener listener, string fileName, UnityWebRequest request, float begin)
        {
            ulong.TryParse(request.GetResponseHeader("Content-Length"), out var total);
            var speed = request.downloadedBytes / Math.Max(Time.realtimeSinceStartup - begin, 0.001f);
            listener.OnUpdateAssets(fileName, request.downloadProgress, AssetsConst.AssetsSizeToString(request.downloadedBytes),
                AssetsConst.AssetsSizeToString(total), AssetsConst.AssetsSizeToString((ulong) speed) + "/S");
        }
    }
}
