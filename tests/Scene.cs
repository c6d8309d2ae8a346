/*
 * Base class for the tests. The constructor and Dispose reset the player loop, and the constructor
 * points persistentDataPath at a new temporary folder, clears Pong.I and sends console output into
 * Log. Since these are process-wide statics, the assembly attribute turns off parallel test runs.
 * Helpers start the client objects, pump the loop until a condition holds, count logged lines and
 * run local HTTP servers.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Blocks;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Blocks.Tests
{
    // Each test starts on an empty scene, a new user folder and a fresh console.
    public abstract class Scene : IDisposable
    {
        protected readonly StringWriter Log = new StringWriter();
        /// <summary>
        /// The console writer in place before the test, restored in Dispose.
        /// </summary>
        readonly TextWriter console = Console.Out;

        protected Scene()
        {
            PlayerLoop.Clear();
            Application.persistentDataPath = Directory.CreateTempSubdirectory("blocks").FullName;
            Pong.I = null;
            // Synchronized because output can come from the player loop's thread as well as
            // xunit's.
            Console.SetOut(TextWriter.Synchronized(Log));
        }

        public void Dispose()
        {
            Console.SetOut(console);
            PlayerLoop.Clear();
        }

        protected static void StartClient(bool canvas = true)
        {
            if (canvas)
            {
                new GameObject("Canvas").AddComponent<Canvas>();
            }
            new GameObject("GameManager").AddComponent<GameManager>();
            new GameObject("GameEntry").AddComponent<GameEntry>();
        }

        protected static void RunUntil(Func<bool> condition, float seconds = 10)
        {
            // Stops pumping at the first frame where the condition holds or the deadline passes.
            // The final Assert checks the condition once more, so a timeout fails with a message
            // naming the wait.
            var end = Time.realtimeSinceStartup + seconds;
            PlayerLoop.Run(() => condition() || Time.realtimeSinceStartup > end);
            Assert.True(condition(), "condition not met in " + seconds + "s");
        }

        protected int Count(string text)
        {
            // Counts lines, so a line containing the text twice counts once.
            return Log.ToString().Split('\n').Count(line => line.Contains(text));
        }

        protected static int FreePort()
        {
            // Port 0 makes the OS pick a free port; the listener is stopped at once so Serve can
            // bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // An HTTP server on 127.0.0.1 that answers each request through handle.
        protected static HttpListener Serve(out string url, Func<HttpListenerContext, Task> handle)
        {
            url = "http://127.0.0.1:" + FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add(url + "/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    // Each request is handled on its own task, and the response is closed after
                    // handle returns, including early returns such as the 404 path.
                    _ = Task.Run(async () =>
                    {
                        await handle(context);
                        context.Response.Close();
                    });
                }
            });
            return listener;
        }

        // Serves the given files by name, 404 for others.
        protected static HttpListener ServeFiles(out string url, params (string name, byte[] data)[] files)
        {
            return Serve(out url, async context =>
            {
                // No match gives the default tuple, whose data is null; that is how a missing file
                // is detected.
                var file = files.FirstOrDefault(f => "/" + f.name == context.Request.Url.AbsolutePath);
                if (file.data == null)
                {
                    context.Response.StatusCode = 404;
                    return;
                }
                context.Response.ContentLength64 = file.data.Length;
                await context.Response.OutputStream.WriteAsync(file.data);
            });
        }
    }
}
