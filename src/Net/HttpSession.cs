/*
 * Sends messages over HTTP without keeping a connection open. Each `SendMessage` starts its own
 * PUT request whose body is a 4-byte opcode followed by the payload. The response body is read as
 * a run of frames. Each frame has a 6-byte header (2-byte total length, 4-byte opcode) and then a
 * body, and each frame becomes a `Pack` in `packBuffer`. Transport and status failures are also
 * queued as packs, tagged with the request's opcode and a `NetError`. `Flush` drains the queue one
 * pack per call into the delegate set by `SetResponseDelegate`, so that delegate must be set
 * before the first pack is flushed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Text;
using UnityEngine;

namespace Blocks.Net
{
    public class HttpSession : ISession
    {
        /// <summary>
        /// One queued response. `data` holds the frame body, or null when the pack only reports a
        /// transport or status error.
        /// </summary>
        class Pack
        {
            public uint opcode;
            public NetError netError;
            public byte[] data;
            public Pack(){}
            public Pack(uint _opcode,NetError _netError,byte[] _data)
            {
                opcode = _opcode;
                netError = _netError;
                data = _data;
            }
        }

        class Request
        {
            public uint opcode;
            public HttpWebRequest request;
            public Request(){}
            public Request(uint _opcode,HttpWebRequest _request)
            {
                opcode = _opcode;
                request = _request;
            }
        }

        /// <summary>
        /// A frame carrying this opcode is a server-side error. It is queued as `RESPONSE_ERROR`
        /// under the request's own opcode, not under 10000.
        /// </summary>
        const int ERROR_OPCODE = 10000;
        /// <summary>
        /// In milliseconds, as `HttpWebRequest.Timeout` expects, so each request is given 3
        /// seconds.
        /// </summary>
        const int REQUEST_TIME_OUT = 3000;
        const string REQUEST_METHOD = "PUT";
        /// <summary>
        /// Header size = `PACK_LEN_SIZE` + `PACK_OP_SIZE` = 2 + 4.
        /// </summary>
        const int PACK_HEAD_SIZE = 6;
        const int PACK_LEN_SIZE = 2;
        const int PACK_OP_SIZE = 4;
        string uri;
        IResponseDelegate responseDelegate;
        /// <summary>
        /// Filled by `send` as responses complete and drained by `Flush`. Concurrent sends land
        /// here in the order they finish, not the order they were sent.
        /// </summary>
        Queue<Pack> packBuffer = new Queue<Pack>();

        public NetConnectAsync Dial(string ipAddress, int port, string args)
        {
            NetConnectAsync connect = new NetConnectAsync(3f);
            uri = string.Format("{0}:{1}{2}", ipAddress, port, args);
            Debug.Log("Http Session Dial to uri :" + uri);
            if (uri.StartsWith("https", StringComparison.InvariantCultureIgnoreCase))
            {
                // `ServicePointManager` is process-wide, so this callback applies to every
                // `HttpWebRequest` in the app. It accepts a certificate only when there were no
                // SSL policy errors.
                ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                };
            }
            connect.SetDone(true);
            return connect;
        }

        public void SendMessage(uint opcode, byte[] bytes)
        {
            send(opcode, bytes);
        }

        /// <summary>
        /// `async void`: the caller returns at once and never observes completion or exceptions.
        /// For that reason every outcome, including exceptions, ends as a pack in `packBuffer`.
        /// </summary>
        async void send(uint opcode, byte[] bytes)
        {
            HttpWebRequest webRequest = WebRequest.Create(uri) as HttpWebRequest;
            webRequest.ProtocolVersion = HttpVersion.Version11;
            webRequest.KeepAlive = true;
            webRequest.Timeout = REQUEST_TIME_OUT;            
            webRequest.Method = REQUEST_METHOD;
            try
            {
                //write request body
                byte[] data;
                // Example: a 3-byte payload gives a 7-byte body: 4 bytes of opcode, then the
                // payload at offset 4. A null or empty payload sends the 4 opcode bytes alone.
                if (bytes != null && bytes.Length > 0)
                {
                    data = new byte[bytes.Length + PACK_OP_SIZE];
                    bytes.CopyTo(data, PACK_OP_SIZE);
                }
                else
                {
                    data = new byte[PACK_OP_SIZE];
                }
                // `BitConverter` writes the opcode in the machine's byte order, so the server must
                // read the same order.
                BitConverter.GetBytes(opcode).CopyTo(data, 0);
                using (Stream stream = await webRequest.GetRequestStreamAsync())
                {
                    stream.Write(data, 0, data.Length);
                    stream.Close();
                }

                //read response body
                WebResponse response = await webRequest.GetResponseAsync();
                // A pack with null data and `SERVER_NO_RESPONSE` is the one error that
                // `NetWrapper.OnNetResponse` keeps as is; other null-data errors become `OTHER`
                // there.
                if (!webRequest.HaveResponse)
                {
                    packBuffer.Enqueue(new Pack(opcode, NetError.SERVER_NO_RESPONSE, null));
                    return;
                }

                HttpWebResponse httpWebResponse = response as HttpWebResponse;
                if (httpWebResponse != null && httpWebResponse.StatusCode == HttpStatusCode.OK)
                {
                    using (Stream stream = httpWebResponse.GetResponseStream())
                    {
                        if (stream.CanRead)
                        {
                            // One HTTP response may carry several frames. The loop ends normally
                            // when a header read returns 0 bytes, meaning the stream ended exactly
                            // on a frame boundary.
                            while (true)
                            {
                                //读节包头
                                byte[] head = new byte[PACK_HEAD_SIZE];
                                // Reads until the head is whole or the stream ends.
                                int headLength = stream.ReadAtLeast(head, PACK_HEAD_SIZE, false);
                                // 0 bytes read means the stream ended cleanly after the last
                                // frame. Any other short count below means a frame was cut off.
                                if (headLength == 0)
                                    break;
                                if (headLength != PACK_HEAD_SIZE)
                                {
                                    Debug.LogError("Read response stream head error, left bit length is " + headLength);
                                    break;
                                }
                                // The length field counts the 6 header bytes too. For example, a
                                // value of 10 leaves a 4-byte body once the header size is
                                // subtracted below.
                                ushort bodyLength = BitConverter.ToUInt16(head, 0);
                                uint resOpCode = BitConverter.ToUInt32(head, PACK_LEN_SIZE);

                                //读包体
                                bodyLength -= PACK_HEAD_SIZE;
                                // A frame whose length field equals 6 gives an empty body array.
                                // That array is still queued as non-null data.
                                byte[] body = new byte[bodyLength];
                                // Same whole-read rule as the header applies to the body.
                                int bodyLeftLength = stream.ReadAtLeast(body, bodyLength, false);
                                if (bodyLeftLength != bodyLength)
                                {
                                    Debug.LogError("Read response stream body error, left bit length is " + bodyLeftLength);
                                    break;
                                }

                                //缓存，等rnet处理
                                Pack pack = new Pack();
                                // An error frame keeps its body as `data`, so the handler can read
                                // any error payload the server sent.
                                if (resOpCode == ERROR_OPCODE)
                                {
                                    pack.opcode = opcode;
                                    pack.netError = NetError.RESPONSE_ERROR;
                                }
                                else
                                {
                                    pack.opcode = resOpCode;
                                    pack.netError = NetError.OK;
                                }
                                pack.data = body;
                                packBuffer.Enqueue(pack);
                            }
                        }
                        else
                        {
                            // A response stream that cannot be read yields a single `OTHER` pack
                            // for the request.
                            packBuffer.Enqueue(new Pack(opcode, NetError.OTHER, null));
                        }
                        stream.Close();
                    }
                }
                else
                {
                    Pack errPack = new Pack();
                    errPack.opcode = opcode;
                    // Only 404 and 408 get their own errors; every other status is reported as
                    // `OTHER`.
                    switch (httpWebResponse.StatusCode)
                    {
                        case HttpStatusCode.NotFound:
                            errPack.netError = NetError.NOTFOUND;
                            break;
                        case HttpStatusCode.RequestTimeout:
                            errPack.netError = NetError.TIMEOUT;
                            break;
                        default:
                            errPack.netError = NetError.OTHER;
                            break;
                    }
                    packBuffer.Enqueue(errPack);
                    response.Close();
                }
            }
            catch (Exception exception)
            {
                // Any exception in creating, writing or reading the request still completes the
                // caller's request, as an `OTHER` pack with null data.
                Debug.LogError(exception.Message);
                packBuffer.Enqueue(new Pack(opcode, NetError.OTHER, null));
            }
        }

        public void SetResponseDelegate(IResponseDelegate res)
        {
            responseDelegate = res;
        }

        /// <summary>
        /// Hands over at most one pack per call. `NetWork` calls this from `LateUpdate`, so three
        /// queued packs reach the delegate over three frames.
        /// </summary>
        public void Flush()
        {
            if (packBuffer.Count <= 0)
                return;
            Pack pack = packBuffer.Dequeue();
            responseDelegate.OnResponse(pack.opcode, pack.netError, pack.data);
        }

        /// <summary>
        /// Always true, because there is no persistent connection to lose. Each message opens its
        /// own request.
        /// </summary>
        public bool IsConnect()
        {
            return true;
        }

        public void Close()
        {
        }

        public void Dispose()
        {
        }

        public int GetBufferSize()
        {
            return 0;
        }
    }

}
