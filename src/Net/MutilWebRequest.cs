/*
 * Downloads a set of URLs concurrently with `UnityWebRequest` GET requests and can be yielded from
 * a Unity coroutine until all have finished or the time limit passes. URLs are collected through
 * the constructor or `Add`, then `Send` starts one request per URL. Each completion check, made
 * through `MoveNext` or `isDone`, removes finished requests. It stores successful bodies in
 * `datas` by URL, counts failures in `ErrorNum` and keeps the byte counters current. Reading
 * `isDone` therefore changes state rather than just reporting it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Blocks.Net
{
    public class MutilWebRequest : IEnumerator
    {
        /// <summary>
        /// Holds only successful downloads, keyed by the request's URL. Failed or aborted URLs have
        /// no entry.
        /// </summary>
        public Dictionary<string, byte[]> datas = new Dictionary<string, byte[]>();
        List<UnityWebRequest> requests = new List<UnityWebRequest>();
        List<string> urls = new List<string>();
        float beginTime;
        float timeOut;

        public object Current { get; set; }
        /// <summary>
        /// Counts requests that finished with a network or HTTP error, or without a download
        /// handler. Requests aborted by the timeout are not counted.
        /// </summary>
        public int ErrorNum { get; set; }

        /// <summary>
        /// Progress total: bytes of finished requests plus the bytes received so far by those still
        /// running, recomputed on each check.
        /// </summary>
        public ulong downloadBytes { get; set; }

        /// <summary>
        /// Running total of bytes from finished requests only. `Send` sets it back to 0.
        /// </summary>
        public ulong downloaded { get; set; }

        /// <summary>
        /// Each read runs `CheckDone`, which may dispose finished requests and update `datas`,
        /// `ErrorNum` and the counters.
        /// </summary>
        public bool isDone
        {
            get
            {
                return CheckDone();
            }
        }

        /// <summary>
        /// `timeOut` is in seconds, measured with `Time.realtimeSinceStartup`; 0 means no deadline.
        /// </summary>
        public MutilWebRequest(float timeOut = 0, params string[] urls)
        {
            this.timeOut = timeOut;
            this.urls.AddRange(urls);
            ErrorNum = 0;
        }

        public MutilWebRequest(float timeOut = 0)
        {
            this.timeOut = timeOut;
            ErrorNum = 0;
        }

        public void Add(string url)
        {
            urls.Add(url);
        }

        /// <summary>
        /// Builds and starts the downloads in one step, so the returned object can be yielded at
        /// once.
        /// </summary>
        public static MutilWebRequest Send(float timeOut, params string[] urls)
        {
            MutilWebRequest mutilWebRequest = new MutilWebRequest(timeOut, urls);
            mutilWebRequest.Send();
            return mutilWebRequest;
        }

        /// <summary>
        /// Until `Send` runs, `CheckDone` reports not done, so a coroutine that yields this object
        /// before `Send` keeps waiting.
        /// </summary>
        bool sending = false;

        /// <summary>
        /// 发送请求
        /// </summary>
        public void Send()
        {
            // Only URLs already added are requested. URLs added after this call are not sent
            // unless `Send` is called again.
            downloaded = 0;
            beginTime = Time.realtimeSinceStartup;
            for (int i = 0; i < urls.Count; i++)
            {
                var request = UnityWebRequest.Get(urls[i]);
                request.SendWebRequest();
                requests.Add(request);
            }
            sending = true;
        }

        /// <summary>
        /// Stays true until every request has finished or the deadline has passed.
        /// </summary>
        public bool MoveNext()
        {
            return !CheckDone();
        }

        public void Reset()
        {
        }

        /// <summary>
        /// 检查是否完成
        /// </summary>
        bool CheckDone()
        {
            // Before `Send` nothing is running, so nothing can finish yet.
            if (!sending)
                return false;

            // A timeOut of 0 disables the deadline; on timeout requests still running are aborted
            // and removed.
            if (timeOut != 0 && Time.realtimeSinceStartup - beginTime >= timeOut)
            {
                for (int i = 0; i < requests.Count; i++)
                {
                    requests[i].Abort();
                    requests[i].Dispose();
                }
                requests.Clear();
                return true;
            }

            // Starts from the finished total and then adds in-progress bytes. Example: 300
            // finished bytes plus one request at 50 gives 350. Bytes of a request that finishes
            // during this pass appear in `downloadBytes` only from the next check.
            downloadBytes = downloaded;
            // Walks backwards so that `RemoveAt(i)` does not shift entries still to be visited.
            for (int i = requests.Count - 1; i >= 0; i--)
            {
                var request = requests[i];
                if (request.isDone)
                {
                    // A missing download handler counts as a failure, so there is never a null
                    // body to store.
                    if (request.isNetworkError || request.isHttpError || request.downloadHandler == null)
                    {
                        Debug.LogErrorFormat("UnityWebRequest Error:{0}", request.error);
                        ErrorNum++;
                    }
                    else
                    {
                        // The same URL added twice keeps one entry, because the dictionary key is
                        // the URL.
                        datas[request.url] = request.downloadHandler.data;
                    }

                    requests.RemoveAt(i);
                    downloaded += request.downloadedBytes;
                    request.Dispose();
                }
                else
                {
                    downloadBytes += request.downloadedBytes;
                }
            }
            // Done once every request has been removed. An empty URL list is done on the first
            // check after `Send`.
            if (requests.Count == 0)
                return true;
            return false;
        }
    }
}
