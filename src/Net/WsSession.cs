/*
 * Carries the TcpSession protocol over a WebSocket. Requests go out as binary messages without the
 * length field. Each complete message received is replayed through ReadPackets, so replies keep
 * the length-prefixed layout and land in the same queue that Flush drains.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using UnityEngine;

namespace Blocks.Net
{
    /// <summary>
    /// WebSocket session: a request is one binary message laid out as an HttpSession request body
    /// (4-byte opcode, payload); each message received holds one or more reply packets.
    /// </summary>
    public class WsSession : TcpSession
    {
        ClientWebSocket socket;

        public override NetConnectAsync Dial(string ipAddress, int port, string args)
        {
            NetConnectAsync connect = new NetConnectAsync(3f);
            socket = new ClientWebSocket();
            string address = ipAddress.Contains("://") ? ipAddress : "ws://" + ipAddress;
            Connect(new Uri(string.Format("{0}:{1}{2}", address, port, args)), connect);
            return connect;
        }

        /// <summary>
        /// As in TcpSession, any exception, even one after the connect succeeded, is logged and
        /// reported as SetDone(false).
        /// </summary>
        async void Connect(Uri uri, NetConnectAsync connect)
        {
            try
            {
                await socket.ConnectAsync(uri, CancellationToken.None);
                connect.SetDone(true);
                MemoryStream message = new MemoryStream();
                // Fragments are gathered in message until EndOfMessage, so a reply larger than the
                // 8 KB buffer is rebuilt whole before parsing.
                byte[] buffer = new byte[8192];
                while (true)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    // A close frame ends the loop without calling SetDone again.
                    if (result.MessageType == WebSocketMessageType.Close)
                        break;
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                        continue;
                    // Rewound so ReadPackets starts at the first byte. A message that ends inside
                    // a head drops those bytes, and one that ends inside a body throws and ends
                    // the loop.
                    message.Position = 0;
                    await ReadPackets(message);
                    // Emptied for the next message; a MemoryStream keeps its capacity.
                    message.SetLength(0);
                }
            }
            catch (Exception exception)
            {
                Debug.LogError(exception.Message);
                connect.SetDone(false);
            }
        }

        public override void SendMessage(uint opcode, byte[] bytes)
        {
            // Opcode 7 with a 3-byte body sends 7 bytes: the opcode in host byte order, then the
            // body.
            byte[] data = new byte[PACK_OP_SIZE + (bytes == null ? 0 : bytes.Length)];
            BitConverter.GetBytes(opcode).CopyTo(data, 0);
            bytes?.CopyTo(data, PACK_OP_SIZE);
            // The send task is discarded, so errors from the send are not observed here.
            _ = socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, CancellationToken.None);
        }

        public override bool IsConnect()
        {
            // Only the Open state counts; connecting and closing states report false.
            return socket != null && socket.State == WebSocketState.Open;
        }

        public override void Close()
        {
            // Abort drops the connection without a close handshake; the pending receive then
            // fails, so the loop ends through its catch and reports SetDone(false).
            socket?.Abort();
        }

        public override void Dispose()
        {
            socket?.Dispose();
        }
    }
}
