/*
 * Tests the networking layer end to end against local servers: HTTP and WebSocket endpoints from
 * Scene.Serve, a raw TcpListener echo loop, and in-process ISimulatorServer stubs bound to
 * NetSimulator components. Each test loads a transport into NetWrapper, sends through Send or
 * NetWrapper.SendRequest, and pumps the player loop with RunUntil until the callbacks fire. It
 * then asserts on what was recorded. Replies gather in the shared replies list as (error,
 * comma-joined bytes) pairs, so whole payloads compare as strings. Frames built by Packet hold a
 * 2-byte total length, a 4-byte opcode and the body, in BitConverter's byte order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Blocks.Net;
using UnityEngine;
using Xunit;

namespace Blocks.Tests
{
    public class NetTests : Scene
    {
        /// <summary>
        /// Filled by Send's callback: a null byte array is stored as null, otherwise the bytes are
        /// joined with commas, so {1, 2, 3} becomes "1,2,3".
        /// </summary>
        readonly List<(NetError error, string bytes)> replies = new List<(NetError, string)>();

        /// <summary>
        /// xunit builds a new instance for each test, so this runs before every test and sets the
        /// global error handler back to null; one test below registers such a handler.
        /// </summary>
        public NetTests()
        {
            NetWrapper.Init();
            NetWrapper.SetGlobalNetErorrHandler(null);
        }

        /// <summary>
        /// The length field counts the 6 header bytes too: opcode 5 with body {7, 8} gives an
        /// 8-byte packet whose first field is 8. The 40000-byte body used for opcode 8 gives 40006,
        /// which still fits a ushort.
        /// </summary>
        static byte[] Packet(uint opcode, byte[] body)
        {
            var packet = new byte[6 + body.Length];
            BitConverter.GetBytes((ushort) packet.Length).CopyTo(packet, 0);
            BitConverter.GetBytes(opcode).CopyTo(packet, 2);
            body.CopyTo(packet, 6);
            return packet;
        }

        /// <summary>
        /// Returns only after net.Avaliable reports true; RunUntil fails the test if that takes
        /// more than 10 seconds.
        /// </summary>
        NetWork Dial(NetWorkMethod method, string address, int port, string args = "")
        {
            PlayerLoop.RunFrame(); // the session's async loops then run on the player loop's thread, not xunit's
            var net = new GameObject("net").AddComponent<NetWork>();
            net.method = method;
            NetWrapper.Load(net);
            net.Dial(address, port, args);
            RunUntil(net.Avaliable);
            return net;
        }

        void Send(NetWorkBase net, uint opcode, byte[] data)
        {
            // The cast selects the SendRequest overload whose callback also receives the NetError,
            // so failures are recorded alongside payloads.
            NetWrapper.SendRequest(net, opcode, data, (NetWrapper.ResponseHandlerWithError) ((error, bytes) => replies.Add((error, bytes == null ? null : string.Join(",", bytes)))));
        }

        // Answers each PUT: opcode 6 with the error opcode, 8 with a body of 40 KiB, others with their payload.
        HttpListener HttpServer(out int port)
        {
            // The whole request body is read first. Its first 4 bytes are the opcode and the rest
            // is payload, so HTTP requests carry no length prefix, while replies are full packets:
            // Send(net, 5, {1, 2, 3}) arrives as 05 00 00 00 01 02 03 and is answered with
            // Packet(5, {1, 2, 3}).
            var server = Serve(out var url, async context =>
            {
                var body = new MemoryStream();
                await context.Request.InputStream.CopyToAsync(body);
                var request = body.ToArray();
                var opcode = BitConverter.ToUInt32(request, 0);
                // The client is expected to report opcode 10000 as NetError.RESPONSE_ERROR, which
                // the first HTTP test asserts.
                var reply = opcode == 6 ? Packet(10000, new byte[0])
                    : opcode == 8 ? Packet(8, new byte[40000])
                    : Packet(opcode, request.Skip(4).ToArray());
                await context.Response.OutputStream.WriteAsync(reply);
            });
            port = new Uri(url).Port;
            return server;
        }

        [Fact]
        public void HttpRepliesReachRequestsWithErrorOpcodeAndLag()
        {
            using var server = HttpServer(out var port);
            var net = Dial(NetWorkMethod.HTTP, "127.0.0.1", port, "/");
            Send(net, 5, new byte[] {1, 2, 3});
            RunUntil(() => replies.Count == 1);
            // A null payload is accepted; the server then gets only the 4 opcode bytes.
            Send(net, 6, null);
            RunUntil(() => replies.Count == 2);
            Assert.Equal((NetError.OK, "1,2,3"), replies[0]);
            Assert.Equal(NetError.RESPONSE_ERROR, replies[1].error);

            // With lag set to 0.5, the reply is expected no sooner than half a second later,
            // measured in real time rather than scaled game time.
            net.lag = 0.5f;
            var begin = Time.realtimeSinceStartup;
            Send(net, 5, new byte[] {4});
            RunUntil(() => replies.Count == 3);
            Assert.True(Time.realtimeSinceStartup - begin >= 0.5f);
        }

        [Fact]
        public void HttpRedialReusesAddressAndReadsLongBodies()
        {
            using var server = HttpServer(out var port);
            var net = Dial(NetWorkMethod.HTTP, "127.0.0.1", port, "/");
            // Dialling again with no arguments must reuse the address, port and path given first,
            // since the sends that follow still reach the server.
            net.Dial();
            Send(net, 5, new byte[] {1});
            RunUntil(() => replies.Count == 1);
            Send(net, 8, null);
            RunUntil(() => replies.Count == 2);
            Assert.Equal((NetError.OK, "1"), replies[0]);
            // The 40000-byte body must arrive whole, compared as 40000 zeros joined with commas.
            Assert.Equal((NetError.OK, string.Join(",", new byte[40000])), replies[1]);
        }

        [Fact]
        public void TcpRequestsAndRepliesArePackets()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var received = new List<byte[]>();
            // Echo server: it reads the 6-byte header, takes the body length as the total length
            // minus 6 (8 gives a 2-byte body), records the full frame and answers with the same
            // opcode and body.
            Task.Run(async () =>
            {
                using var client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                var head = new byte[6];
                while (true)
                {
                    await stream.ReadExactlyAsync(head);
                    var body = new byte[BitConverter.ToUInt16(head, 0) - 6];
                    await stream.ReadExactlyAsync(body);
                    received.Add(head.Concat(body).ToArray());
                    await stream.WriteAsync(Packet(BitConverter.ToUInt32(head, 2), body));
                }
            });

            var net = Dial(NetWorkMethod.TCP, "127.0.0.1", ((IPEndPoint) listener.LocalEndpoint).Port);
            Send(net, 5, new byte[] {7, 8});
            RunUntil(() => replies.Count == 1);
            // Stopping the listener once the reply has arrived ends the accept side; the
            // assertions need only the first frame.
            listener.Stop();
            Assert.Equal((NetError.OK, "7,8"), replies[0]);
            // Over TCP the client's outgoing frame is a full packet, length prefix included,
            // unlike the HTTP and WebSocket requests.
            Assert.Equal(Packet(5, new byte[] {7, 8}), received[0]);
        }

        [Fact]
        public void WebSocketMessageCarriesSeveralReplies()
        {
            var requests = new List<byte[]>();
            using var server = Serve(out var url, async context =>
            {
                var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                var buffer = new byte[1024];
                // One ReceiveAsync reads a single request of up to 1024 bytes, enough for the
                // 5-byte frame sent here.
                var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                var request = buffer.Take(result.Count).ToArray();
                requests.Add(request);
                // One binary message carries two packets, the echo and an unrequested opcode 9
                // with body {42}, so the client must split a message using the length fields.
                var reply = Packet(BitConverter.ToUInt32(request, 0), request.Skip(4).ToArray()).Concat(Packet(9, new byte[] {42}));
                await socket.SendAsync(reply.ToArray(), WebSocketMessageType.Binary, true, CancellationToken.None);
                // Waiting for another message keeps the handler, and so the connection, open until
                // the client closes it.
                await socket.ReceiveAsync(buffer, CancellationToken.None);
            });
            byte[] pushed = null;
            // Opcode 9 is never requested, so it can only arrive through this registered handler.
            NetWrapper.RegisterResponseHandler(9, bytes => pushed = bytes);

            var net = Dial(NetWorkMethod.WEBSOCKET, "127.0.0.1", new Uri(url).Port, "/");
            Send(net, 5, new byte[] {3});
            RunUntil(() => replies.Count == 1 && pushed != null);
            net.Close();
            Assert.Equal((NetError.OK, "3"), replies[0]);
            Assert.Equal(new byte[] {42}, pushed);
            // A WebSocket request is the opcode followed by the payload, with no length prefix.
            Assert.Equal(new byte[] {5, 0, 0, 0, 3}, requests[0]);
        }

        /// <summary>
        /// Test double for the simulator: Requests records only the opcodes it receives, and Reply
        /// holds the handler the simulator passes in, which tests call to inject responses.
        /// </summary>
        class Server : ISimulatorServer
        {
            public NetResponseHandler Reply;
            public readonly List<uint> Requests = new List<uint>();

            public void SetResponseHandler(NetResponseHandler handler) => Reply = handler;
            public void OnReceiveRequest(uint opcode, byte[] data) => Requests.Add(opcode);
        }

        /// <summary>
        /// Loads the simulator into NetWrapper, then binds the stub so requests sent to it reach
        /// Server.OnReceiveRequest.
        /// </summary>
        NetSimulator Simulator(Server server)
        {
            var net = new GameObject("simulator").AddComponent<NetSimulator>();
            NetWrapper.Load(net);
            net.BindingServer(server);
            return net;
        }

        [Fact]
        public void SimulatorServerAnswersRequests()
        {
            var server = new Server();
            var net = Simulator(server);
            Send(net, 5, new byte[] {1});
            // The request is recorded right away, before any frame of the player loop runs.
            Assert.Equal(new uint[] {5}, server.Requests);
            server.Reply(5, NetError.OK, new byte[] {2});
            RunUntil(() => replies.Count == 1);
            Assert.Equal((NetError.OK, "2"), replies[0]);
        }

        [Fact]
        public void RouterPairsRepliesAndReportsTimeoutRepeatsAndWarnings()
        {
            var server = new Server();
            var net = Simulator(server);
            var warnings = new List<bool>();
            NetWrapper.RegisterWarningHandler(warnings.Add);
            NetError? paired = null, repeated = null, repeatable = null, timedOut = null;
            // The router tracks pending requests by resCode: the first request waits on code 2,
            // and one reply with code 2 is expected to complete it.
            NetWrapper.SendRequest(net, new NetWrapper.NetRequest {opCode = 1, resCode = 2, warningTime = 0, resWithError = (e, b) => paired = e});
            // A second request waiting on the same code 2 is rejected with REQUEST_REPEATED and
            // never reaches the server, so Requests ends as {1, 4}.
            NetWrapper.SendRequest(net, new NetWrapper.NetRequest {opCode = 3, resCode = 2, resWithError = (e, b) => repeated = e});
            // Even with forbidRepeat false, this request for pending code 2 is expected to be
            // rejected as repeated, though it uses a different opCode.
            NetWrapper.SendRequest(net, new NetWrapper.NetRequest {opCode = 7, resCode = 2, forbidRepeat = false, resWithError = (e, b) => repeatable = e});
            // Nothing ever answers opcode 4, so its 0.2-second timeOut yields TIMEOUT.
            NetWrapper.SendRequest(net, new NetWrapper.NetRequest {opCode = 4, timeOut = 0.2f, warningTime = -2, resWithError = (e, b) => timedOut = e});
            server.Reply(2, NetError.OK, new byte[0]);
            RunUntil(() => paired != null && timedOut != null);

            Assert.Equal(NetError.OK, paired);
            Assert.Equal(NetError.REQUEST_REPEATED, repeated);
            Assert.Equal(NetError.REQUEST_REPEATED, repeatable);
            Assert.Equal(NetError.TIMEOUT, timedOut);
            // The warning handler is expected to receive true and then false, in that order.
            Assert.Equal(new[] {true, false}, warnings);
            Assert.Equal(new uint[] {1, 4}, server.Requests);
        }

        [Fact]
        public void RouterAnswersRepeatableRequestsInSendOrder()
        {
            var server = new Server();
            var net = Simulator(server);
            var answers = new List<string>();
            for (var i = 0; i < 2; i++)
            {
                // Each iteration declares its own name, so each closure keeps its own label.
                var name = "request" + i;
                NetWrapper.SendRequest(net, new NetWrapper.NetRequest {opCode = 5, forbidRepeat = false, res = b => answers.Add(name + ":" + b[0])});
            }
            server.Reply(5, NetError.OK, new byte[] {10});
            server.Reply(5, NetError.OK, new byte[] {20});
            RunUntil(() => answers.Count == 2);
            // Two pending repeatable requests with the same opcode are answered first in, first
            // out: the first reply, 10, goes to request0.
            Assert.Equal(new[] {"request0:10", "request1:20"}, answers);
        }

        [Fact]
        public void RouterRoutesByFilterAndHandsOnUnrequestedReplies()
        {
            var lowServer = new Server();
            var highServer = new Server();
            var low = new GameObject("low").AddComponent<NetSimulator>();
            var high = new GameObject("high").AddComponent<NetSimulator>();
            // The filter routes by opcode: below 100 to low, otherwise to high, so 5 goes to low
            // and 150 to high.
            NetWrapper.Load(new NetWorkBase[] {low, high}, op => op < 100 ? low : high);
            low.BindingServer(lowServer);
            high.BindingServer(highServer);

            NetWrapper.SendMessage(5, null);
            NetWrapper.SendRequest(150, null, (NetWrapper.ResponseHandlerWithError) ((e, b) => { }));
            Assert.Equal(new uint[] {5}, lowServer.Requests);
            Assert.Equal(new uint[] {150}, highServer.Requests);

            NetError? withError = null;
            byte[] plain = null;
            var chain = new List<uint>();
            var global = new List<(NetError, uint)>();
            NetWrapper.RegisterResponseHandler(20, (e, b) => withError = e);
            NetWrapper.RegisterResponseHandler(21, b => plain = b);
            // The catch-all handler runs only for replies that no opcode-specific handler takes:
            // 20 and 21 are handled, so chain ends as {22}.
            NetWrapper.RegisterResponseHandler((op, e, b) => { chain.Add(op); return true; });
            NetWrapper.SetGlobalNetErorrHandler((e, op, b) => global.Add((e, op)));
            lowServer.Reply(20, NetError.OK, new byte[0]);
            lowServer.Reply(21, NetError.RESPONSE_ERROR, new byte[0]);
            // The byte-only handler for 21 is skipped when the reply carries an error; that error
            // goes to the global handler instead.
            Assert.Null(plain);
            lowServer.Reply(21, NetError.OK, new byte[] {1});
            lowServer.Reply(22, NetError.OK, new byte[0]);
            Assert.Equal(NetError.OK, withError);
            Assert.Equal(new byte[] {1}, plain);
            Assert.Equal(new uint[] {22}, chain);

            var timedOut = false;
            // With no NetWorkBase given, the request goes through the filter to low. On timeout
            // the byte-only callback gets null, and the global handler records TIMEOUT for opcode
            // 6.
            NetWrapper.SendRequest(new NetWrapper.NetRequest {opCode = 6, timeOut = 0.1f, res = b => timedOut = b == null});
            RunUntil(() => timedOut);
            Assert.Equal(new[] {(NetError.RESPONSE_ERROR, 21u), (NetError.TIMEOUT, 6u)}, global);

            // A NetWork that was never loaded or dialled fails at once with NETWORK_DISABLE,
            // without running the player loop.
            Send(new GameObject("idle").AddComponent<NetWork>(), 1, null);
            Assert.Equal(NetError.NETWORK_DISABLE, replies[0].error);
        }

        [Fact]
        public void MutilWebRequestFetchesAllAndCountsErrors()
        {
            using var server = ServeFiles(out var url, ("a", new byte[] {1}), ("b", new byte[] {2, 3}));
            // datas is keyed by the full URL. The 404 for "missing" adds one to ErrorNum while the
            // other two are still fetched.
            var request = MutilWebRequest.Send(0, url + "/a", url + "/b", url + "/missing");
            RunUntil(() => request.isDone);
            Assert.Equal(new byte[] {1}, request.datas[url + "/a"]);
            Assert.Equal(new byte[] {2, 3}, request.datas[url + "/b"]);
            Assert.Equal(1, request.ErrorNum);
        }
    }
}
