/*
 * Dial starts an asynchronous connect and returns at once with a NetConnectAsync, which the
 * connect task later marks as done or failed. The same task then keeps reading packets into a
 * queue. The game side drains that queue with Flush, one packet per call, so the owner must set a
 * response delegate and call Flush regularly. WsSession reuses the queue, ReadPackets and Flush
 * over a WebSocket.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using UnityEngine;

namespace Blocks.Net
{
    /// <summary>
    /// TCP session: each request and each reply is one packet laid out as an HttpSession reply, a
    /// 2-byte length that counts the 6-byte head, a 4-byte opcode, then the body. Replies are read
    /// on the thread that dialed and handed to the response delegate one per Flush call.
    /// </summary>
    public class TcpSession : ISession
    {
        protected const int PACK_HEAD_SIZE = 6;
        protected const int PACK_LEN_SIZE = 2;
        protected const int PACK_OP_SIZE = 4;
        IResponseDelegate responseDelegate;
        readonly Queue<KeyValuePair<uint, byte[]>> packBuffer = new Queue<KeyValuePair<uint, byte[]>>();
        /// <summary>
        /// Bytes held in the queue, heads included; it rises when a packet is read and falls when
        /// Flush hands one out.
        /// </summary>
        int bufferSize;
        TcpClient client;

        public virtual NetConnectAsync Dial(string ipAddress, int port, string args)
        {
            NetConnectAsync connect = new NetConnectAsync(3f);
            client = new TcpClient();
            Connect(ipAddress, port, connect);
            return connect;
        }

        /// <summary>
        /// Async void, so every exception is caught here: a failed connect, a read error or a
        /// malformed packet each logs and reports SetDone(false), even after the connect was
        /// already reported as done.
        /// </summary>
        async void Connect(string ipAddress, int port, NetConnectAsync connect)
        {
            try
            {
                await client.ConnectAsync(ipAddress, port);
                connect.SetDone(true);
                // Runs until the stream ends; success was reported before this, so the caller sees
                // the connection as done while reading continues.
                await ReadPackets(client.GetStream());
            }
            catch (Exception exception)
            {
                Debug.LogError(exception.Message);
                connect.SetDone(false);
            }
        }

        /// <summary>
        /// Queues the packets of the stream until it ends.
        /// </summary>
        protected async Task ReadPackets(Stream stream)
        {
            byte[] head = new byte[PACK_HEAD_SIZE];
            // With throwOnEndOfStream false, the read returns fewer bytes at the end of the
            // stream, which ends the loop; a stream that ends inside a head also stops here
            // without an error.
            while (await stream.ReadAtLeastAsync(head, PACK_HEAD_SIZE, false) == PACK_HEAD_SIZE)
            {
                // BitConverter uses the host's byte order. A length of 10 gives a 4-byte body,
                // while a length below 6 gives a negative size, which throws.
                byte[] body = new byte[BitConverter.ToUInt16(head, 0) - PACK_HEAD_SIZE];
                // Throws if the stream ends inside a body.
                await stream.ReadExactlyAsync(body);
                packBuffer.Enqueue(new KeyValuePair<uint, byte[]>(BitConverter.ToUInt32(head, PACK_LEN_SIZE), body));
                bufferSize += PACK_HEAD_SIZE + body.Length;
            }
        }

        public virtual void SendMessage(uint opcode, byte[] bytes)
        {
            // A null body sends a head-only 6-byte packet. The length is cast to ushort, so a body
            // over 65,529 bytes wraps the length field; a 4-byte body gives length 10.
            int length = PACK_HEAD_SIZE + (bytes == null ? 0 : bytes.Length);
            byte[] data = new byte[length];
            BitConverter.GetBytes((ushort) length).CopyTo(data, 0);
            BitConverter.GetBytes(opcode).CopyTo(data, PACK_LEN_SIZE);
            bytes?.CopyTo(data, PACK_HEAD_SIZE);
            // A synchronous write on the caller's thread; it throws if the client has not
            // connected yet.
            client.GetStream().Write(data, 0, length);
        }

        public void SetResponseDelegate(IResponseDelegate res)
        {
            responseDelegate = res;
        }

        public void Flush()
        {
            // Returns without a callback when nothing is queued.
            if (packBuffer.Count <= 0)
                return;
            var pack = packBuffer.Dequeue();
            bufferSize -= PACK_HEAD_SIZE + pack.Value.Length;
            // Replies are always reported as OK, and responseDelegate must be set before the first
            // packet is flushed.
            responseDelegate.OnResponse(pack.Key, NetError.OK, pack.Value);
        }

        public virtual bool IsConnect()
        {
            return client != null && client.Connected;
        }

        public virtual void Close()
        {
            client?.Close();
        }

        public virtual void Dispose()
        {
            client?.Dispose();
        }

        /// <summary>
        /// Bytes waiting in the queue, heads included.
        /// </summary>
        public int GetBufferSize()
        {
            return bufferSize;
        }
    }
}
