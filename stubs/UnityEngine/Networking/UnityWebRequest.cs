// Stand-in for Unity's UnityWebRequest: a real HTTP GET through HttpClient in the background, whose
// outcome reaches the request and its download handler on the player loop's thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        static readonly HttpClient s_Client = new HttpClient {Timeout = System.Threading.Timeout.InfiniteTimeSpan};

        readonly Dictionary<string, string> m_RequestHeaders = new Dictionary<string, string>();
        readonly Dictionary<string, string> m_ResponseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly CancellationTokenSource m_Cancel = new CancellationTokenSource();
        readonly UnityWebRequestAsyncOperation m_Operation = new UnityWebRequestAsyncOperation();
        ulong m_ContentLength;

        public string url { get; set; }
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; } = new DownloadHandlerBuffer();
        public bool isDone => m_Operation.isDone;
        public bool isNetworkError { get; private set; }
        public bool isHttpError => responseCode >= 400;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public ulong downloadedBytes { get; private set; }

        public float downloadProgress => isDone ? 1 : m_ContentLength > 0 ? (float) downloadedBytes / m_ContentLength : 0;

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest {url = uri};
        }

        public void SetRequestHeader(string name, string value)
        {
            m_RequestHeaders[name] = value;
        }

        public string GetResponseHeader(string name)
        {
            return m_ResponseHeaders.TryGetValue(name, out var value) ? value : null;
        }

        /// <summary>
        /// Only GET requests can be built in this stub and nothing is uploaded; Unity's
        /// UnityWebRequest also offers other methods with upload handlers.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (timeout > 0)
            {
                m_Cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            }
            Task.Run(Fetch);
            return m_Operation;
        }

        async Task Fetch()
        {
            try
            {
                var message = new HttpRequestMessage(HttpMethod.Get, url);
                foreach (var header in m_RequestHeaders)
                {
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                using (var response = await s_Client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, m_Cancel.Token))
                {
                    var code = (long) response.StatusCode;
                    var headers = new Dictionary<string, string>();
                    foreach (var header in response.Headers.Concat(response.Content.Headers))
                    {
                        headers[header.Key] = string.Join(", ", header.Value);
                    }
                    var length = (ulong) (response.Content.Headers.ContentLength ?? 0);
                    PlayerLoop.Post(() =>
                    {
                        responseCode = code;
                        foreach (var header in headers)
                        {
                            m_ResponseHeaders[header.Key] = header.Value;
                        }
                        m_ContentLength = length;
                        downloadHandler?.OnContentLength(length);
                    });

                    var stream = await response.Content.ReadAsStreamAsync(m_Cancel.Token);
                    var buffer = new byte[16384];
                    int read;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, m_Cancel.Token)) > 0)
                    {
                        var chunk = new byte[read];
                        Array.Copy(buffer, chunk, read);
                        PlayerLoop.Post(() =>
                        {
                            downloadedBytes += (ulong) chunk.Length;
                            downloadHandler?.OnData(chunk, chunk.Length);
                        });
                    }
                    var status = code >= 400 ? "HTTP/1.1 " + code + " " + response.ReasonPhrase : null;
                    PlayerLoop.Post(() =>
                    {
                        error = status;
                        downloadHandler?.OnComplete();
                        m_Operation.isDone = true;
                    });
                }
            }
            catch (Exception e)
            {
                // Abort cancels the same token as the timeout, so an aborted request reports
                // "Request timeout" here, where Unity reports "Request aborted".
                var message = m_Cancel.IsCancellationRequested ? "Request timeout" : e.Message;
                PlayerLoop.Post(() =>
                {
                    isNetworkError = true;
                    error = message;
                    m_Operation.isDone = true;
                });
            }
        }

        public void Abort()
        {
            m_Cancel.Cancel();
        }

        public void Dispose()
        {
            m_Cancel.Cancel();
            downloadHandler?.Dispose();
        }
    }
}
