/*
 * Chooses a session type from `method` (HTTP/HTTPS via `HttpSession`, TCP, WebSocket), connects it
 * in a coroutine and pumps its responses once per frame from `LateUpdate`. The flow is `Dial`,
 * then `IConnect`, which waits on the session's `NetConnectAsync` and then registers this object
 * as the response delegate. From then on, `Flush` calls back into `OnResponse`, which forwards to
 * the handler set on the base class, optionally after a delay of `lag`.
 */
using System;
using System.Collections;
using UnityEngine;
using Blocks.Core;

namespace Blocks.Net
{
    public class NetWork : NetWorkBase, IResponseDelegate
    {
        /// <summary>
        /// Delay passed to `Timer.AfterFunc` before a response is handed on. At 0 or below,
        /// responses are delivered synchronously.
        /// </summary>
        public float lag = 0;
        /// <summary>
        /// When false, `Avaliable` reports false, so `NetWrapper.SendRequest` fails requests with
        /// `NETWORK_DISABLE`. `Send` itself still goes through while the session is valid.
        /// </summary>
        public bool interactable = true;
        ISession session;

        public override void Dial(Action callback = null)
        {
            // Tears down any previous session first, so calling Dial again reconnects instead of
            // leaving two sessions running.
            Close();
            Dispose();
            switch (method)
            {
                case NetWorkMethod.HTTP:                    
                    // Adds the scheme if it is missing. `HttpSession.Dial` relies on the "https"
                    // prefix to install its certificate check.
                    if (!ipAddress.StartsWith("http://"))
                        ipAddress = "http://" + ipAddress;
                    session = new HttpSession();
                    break;
                case NetWorkMethod.HTTPS:    
                    if (!ipAddress.StartsWith("https://"))
                        ipAddress = "https://" + ipAddress;
                    session = new HttpSession();
                    break;
                case NetWorkMethod.TCP:
                    session = new TcpSession();
                    break;
                case NetWorkMethod.WEBSOCKET:
                    session = new WsSession();
                    break;
                default:
                    break;
            }
            StartCoroutine(IConnect(callback));
        }

        /// <summary>
        /// 是否可用
        /// </summary>
        /// <returns></returns>
        public override bool Avaliable()
        {
            if (!interactable)
                return false;
            return Valid();
        }

        IEnumerator IConnect(Action callback = null)
        {     
            // The session builds its own URI or endpoint from these fields. For HTTP that includes
            // the scheme added in `Dial`.
            NetConnectAsync connect = session.Dial(ipAddress, port, args);
            yield return connect;
            // The callback runs only on success, but the response delegate below is registered on
            // success and on failure alike.
            if (connect.connectResult && callback != null)
                callback();
            session.SetResponseDelegate(this);
        }

        public override void Send(uint opcode, byte[] data)
        {
            // Messages sent before a session exists, or while it reports not connected, are
            // dropped without any error.
            if (!Valid())
                return;
            session.SendMessage(opcode, data);
        }

        bool Valid()
        {
            if (session == null)
                return false;
            return session.IsConnect();
        }

        void LateUpdate()
        {
            if (session == null)
                return;
            // Delivers at most one queued response per frame for `HttpSession`, through
            // `OnResponse`.
            session.Flush();
        }

        /// <summary>
        /// rnet收到响应回调
        /// </summary>
        public void OnResponse(uint opcode, NetError netError, byte[] bytes)
        {
            // Responses that arrive before `NetWrapper.Load` or `SetNetResponseHandler` has set a
            // handler are logged and lost.
            if (responseHander == null)
            {
                Debug.LogError("Has no response hander");
                return;
            }
            if (lag > 0)
            {
                // The lambda captures `opcode`, `netError` and `bytes`, so the delayed call gets
                // the same values. Responses keep their order only if the timer runs them in
                // scheduling order.
                Timer.AfterFunc(lag, i =>
                {
                    responseHander(opcode, netError, bytes);
                });
            }
            else
            {
                responseHander(opcode, netError, bytes);                
            }
        }

        public override void Close()
        {
            if (session == null)
                return;
            session.Close();
        }

        public override void Dispose()
        {
            if (session != null)
            {
                session.Dispose();
            }
            base.Dispose();
        }

        public override int GetBufferSize()
        {
            if (session == null)
                return 0;
            return session.GetBufferSize();
        }

        void OnApplicationQuit()
        {
            // Releases the session when the app quits. The object lives across scenes, so this is
            // where it shuts down.
            Close();
            Dispose();
        }
    }

}
