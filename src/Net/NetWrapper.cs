/*
 * Static router for requests and responses that sits above one or more `NetWorkBase` instances.
 * `Load` hooks `OnNetResponse` into each network, and a `NetWorkFilter` picks the network for an
 * opcode. `SendRequest` rejects repeats, sends the message and registers a `NetRequestAsync` under
 * the expected response code. It then runs a coroutine on that network that waits for a response
 * or a timeout and calls the request's callback. Incoming responses go first to pending requests,
 * then to per-opcode handlers with error, then to no-error handlers, then to the general handler
 * list; the first match wins. `warningHandler` gets true when a request is slow and false once it
 * completes.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using Blocks.Core;

namespace Blocks.Net
{
    public class NetWrapper
    {
        public class NetRequest{
            public uint opCode;
            public uint resCode;
            public byte[] data;
            public ResponseHandler res;
            public ResponseHandlerWithError resWithError;
            /// <summary>
            /// Seconds; a negative value takes `RequestTimeOut`.
            /// </summary>
            public float timeOut = -1;//超时时间
            /// <summary>
            /// Seconds; a negative value takes `RequestWarningTime`. -2 also turns off the
            /// slow-request warning, and 0 raises it as soon as the request is sent.
            /// </summary>
            public float warningTime = -1;//超时提示时间
            /// <summary>
            /// When true, a second request for the same response code is refused while one is
            /// pending. It also makes the listener created for this code single-entry.
            /// </summary>
            public bool forbidRepeat = true;
            internal bool needWarning = true;
            /// <summary>
            /// Called only once a request has passed the null and availability checks, so early
            /// failures report the raw `opCode` and settings.
            /// </summary>
            internal void Check(){
                // A response code of 0 means the reply comes back under the same opcode as the
                // request.
                if(resCode == 0)
                    resCode = opCode;
                // Checked before defaults are applied, so -2 turns off the warning but still ends
                // up with the default warning time.
                needWarning = warningTime != -2;
                if(warningTime < 0)
                    warningTime = NetWrapper.RequestWarningTime;
                if(timeOut < 0)
                    timeOut = NetWrapper.RequestTimeOut;
            }

            /// <summary>
            /// The error-aware callback wins if both are set. The plain callback receives the bytes
            /// even on error and the global handler is then told. With neither callback set the
            /// result is dropped.
            /// </summary>
            internal void OnRes(NetError err, byte[] bytes){
                if(resWithError != null){
                    resWithError(err,bytes);
                }else if(res != null){
                    res(bytes);
                    if(err != NetError.OK && NetWrapper.globalErrorHandler != null){
                        NetWrapper.globalErrorHandler(err,opCode,bytes);
                    }
                }
            }
        }
        

        //网络超时重试时间
        public static float RequestTimeOut = 5;
        //网络耗时异常提示耗时
        static float m_RequstWarningTime = 0.5f;
        /// <summary>
        /// The setter takes a fraction of `RequestTimeOut`, not seconds. With a timeout of 5,
        /// setting 0.2 stores 1 second, and `Mathf.Lerp` clamps values outside 0–1. The initial 0.5
        /// is stored as is, as 0.5 seconds.
        /// </summary>
        public static float RequestWarningTime{
            get{
                return m_RequstWarningTime;
            }
            set
            {
                m_RequstWarningTime = Mathf.Lerp(0, RequestTimeOut, value);
            }
        }        

        // 多重响应委托
        static List<NetResponseHandler> netResponseHandlers = new List<NetResponseHandler>();
        // 发送方响应器
        static Dictionary<uint, NetResponseListener> requestDic = new Dictionary<uint, NetResponseListener>();        
        // 接收方响应器（WithError）
        static Dictionary<uint, ResponseHandlerWithError> responseHandlers = new Dictionary<uint, ResponseHandlerWithError>();
        // 接收方响应器（NoErr）
        static Dictionary<uint, ResponseHandler> noErrResponseHandlers = new Dictionary<uint, ResponseHandler>();        
        // 全局异常响应器
        static NetWorkErrorHandler globalErrorHandler;
        // Opcode->NetWork路由代理
        static NetWorkFilter netFilter;
        // 超时提示事件,bit是否提示
        static Action<bool> warningHandler;

        /// <summary>
        /// Clears routing, pending requests and registered handlers. `globalErrorHandler` and the
        /// timeout settings are kept.
        /// </summary>
        public static void Init(){
            netFilter = null;
            warningHandler = null;
            netResponseHandlers.Clear();
            requestDic.Clear();
            responseHandlers.Clear();
            noErrResponseHandlers.Clear();
        }

        public static void Load(NetWorkBase[] networks, NetWorkFilter filter)
        {       
            // The filter decides which network each opcode-based send uses. Without it, only the
            // overloads that take an explicit network work.
            netFilter = filter;
            for(int i = 0;i<networks.Length;i++){
                networks[i].SetNetResponseHandler(OnNetResponse);
            }
        }

        /// <summary>
        /// Installs the response hook without setting a filter, for use with the overloads that
        /// take a network.
        /// </summary>
        public static void Load(NetWorkBase network){
            network.SetNetResponseHandler(OnNetResponse);
        }

        public static void RegisterWarningHandler(Action<bool> warningAction)
        {
            warningHandler = warningAction;
        }

        public static void RegisterResponseHandler(NetResponseHandler _handler)
        {
            netResponseHandlers.Add(_handler);
        }

        public static void RegisterResponseHandler(uint opCode, ResponseHandlerWithError _handler)
        {
            // One handler per opcode: registering again replaces the previous one.
            responseHandlers[opCode] = _handler;
        }

        public static void RegisterResponseHandler(uint opCode, ResponseHandler _handler)
        {
            noErrResponseHandlers[opCode] = _handler;
        }

        public static void SetGlobalNetErorrHandler(NetWorkErrorHandler errorHandler)
        {
            globalErrorHandler = errorHandler;
        }

        public static bool Valid()
        {
            if(netFilter == null){
                Debug.LogError("Please set a NetWorkFilter,use method Load()!");
                return false;
            }
            return true;
        }

        // ----------------- 通过新版方法发出请求 -------------

        public static void SendRequest(NetWorkBase net, NetRequest req){
            // Requests that fail before sending (no network, or network not available) still get
            // their callback, with `NETWORK_DISABLE` and null data.
            if(req == null)
                return;

            if(net == null){
                Debug.LogErrorFormat("NetWork by OpCode :{0} is null!",req.opCode);
                req.OnRes(NetError.NETWORK_DISABLE, null);
                return;
            }

            if (!net.Avaliable())
            {                
                req.OnRes(NetError.NETWORK_DISABLE, null);
                return;
            }

            // Applies defaults before the repeat check, so a resCode of 0 has already become the
            // opCode when the dictionary is searched.
            req.Check();
            NetResponseListener listener;
            // A pending single request forbids repeats on its resCode for every later request.
            if (req.forbidRepeat || requestDic.TryGetValue(req.resCode, out listener) && listener.single)
            {
                // 重复Request
                if (requestDic.ContainsKey(req.resCode))
                {
                    // Refused repeats never reach the network and get `REQUEST_REPEATED` at once.
                    req.OnRes(NetError.REQUEST_REPEATED, null);
                    return;
                }
            }

            // The message is sent before the request is registered. A response can only be matched
            // once it is registered, which happens before this method returns.
            net.Send(req.opCode, req.data);

            // 注册请求响应
            NetRequestAsync netAsync = new NetRequestAsync(req);
            // All requests sharing a response code share one listener. Whether it is single is
            // fixed by the first request that creates it.
            if(!requestDic.TryGetValue(req.resCode,out listener)){
                // 唯一
                listener = new NetResponseListener(req.forbidRepeat);
                requestDic.Add(req.resCode, listener); 
            }
            listener.AddNetRequest(netAsync);
            
            // A warning time of 0 raises the warning right away, and `hasWranning` keeps
            // `MoveNext` from raising it a second time.
            if(req.warningTime == 0 && warningHandler != null){
                warningHandler(true);
                netAsync.hasWranning = true;
            }
            // The coroutine runs on the chosen network's `MonoBehaviour`, so destroying that
            // network stops it and the callback never runs.
            net.StartCoroutine(ISendRequest(netAsync, listener));
        }

        static IEnumerator ISendRequest(NetRequestAsync netAsync, NetResponseListener listener)
        {
            // Resumes only when `NetRequestAsync.MoveNext` returns false, meaning a response was
            // delivered or the timeout set `TIMEOUT`.
            yield return netAsync;

            // 移除最后一个已完成
            NetResponseListener current;
            // Removes the entry only when no request on this listener is still pending and the
            // dictionary still points to this listener. A later response for this code then falls
            // through to the other handlers.
            if(listener.IsDone() && requestDic.TryGetValue(netAsync.request.resCode, out current) && current == listener){
                requestDic.Remove(netAsync.request.resCode);
            }

            //超时不处理
            if (!netAsync.isDone)
            {
                netAsync.request.OnRes(NetError.REQUEST_FAILED, null);
                yield break;
            }
            // Clears the slow-request warning only for requests that raised it.
            if(netAsync.hasWranning && warningHandler != null){
                warningHandler(false);
            }               
            // On timeout this delivers `TIMEOUT` with null data. Otherwise it delivers what
            // `OnNetResponse` passed to the listener.
            netAsync.request.OnRes(netAsync.netError,netAsync.data);
        }
        
        public static void SendRequest(NetRequest req){
            if(req == null)
                return;
            
            if(!Valid())
                return;                
            // A filter that returns null for this opcode is reported to the request as
            // `NETWORK_DISABLE`.
            SendRequest( netFilter(req.opCode),req);
        }

        public static void SendRequest(uint opCode, byte[] data, ResponseHandlerWithError res, uint resCode = 0)
        {
            // A resCode of 0 means the reply is expected under `opCode`.
            SendRequest(new NetRequest{ opCode = opCode, resCode = resCode, data = data, resWithError = res});
        }

        public static void SendRequest(NetWorkBase net, uint opCode, byte[] data, ResponseHandlerWithError res,uint resCode = 0)
        {
            NetRequest netRequest = new NetRequest();
            netRequest.opCode = opCode;
            netRequest.data = data;
            netRequest.resWithError = res;
            netRequest.resCode = resCode;
            SendRequest(net,netRequest);
        }

        // ----------------- NoErr版本 ---------------------

        public static void SendRequest(uint opCode, byte[] data, ResponseHandler res, uint resCode = 0)
        {
            SendRequest(new NetRequest{ opCode = opCode, resCode = resCode, data = data, res = res});
        }

        public static void SendRequest(NetWorkBase net, uint opCode, byte[] data, ResponseHandler res,uint resCode = 0)
        {
            NetRequest netRequest = new NetRequest();
            netRequest.opCode = opCode;
            netRequest.data = data;
            netRequest.res = res;
            netRequest.resCode = resCode;
            SendRequest(net,netRequest);
        }

        // ----------------- 通过原版方法发出请求 ----------

        public static void SendMessage(uint opCode, byte[] data)
        {
            // Fire-and-forget: no pending entry, timeout or callback. Any reply reaches only the
            // registered handlers.
            if(!Valid())
                return;                
            NetWorkBase net = netFilter(opCode);
            if(net == null){
                Debug.LogErrorFormat("Get NetWork by OpCode :{0} is null!",opCode);
                return;
            }     
            Debug.LogFormat("NetWork Send OpCode:{0}", opCode);
            net.Send(opCode, data);
        }

        public static void SendMessage(NetWorkBase net,uint opCode, byte[] data)
        {
            if(net == null){
                Debug.Log("Input NetWork is null!");
                return;
            }
            net.Send(opCode,data);
        }


        // ------------------ 接受响应 ---------------------

        static bool OnNetResponse(uint opcode, NetError netError, byte[] bytes)
        {
            // Null data with any error except `SERVER_NO_RESPONSE` becomes `OTHER`. That includes
            // `OK`, so an `OK` reply must carry bytes to count as success.
            if (netError != NetError.SERVER_NO_RESPONSE && bytes == null)
                netError = NetError.OTHER;
            
            if (requestDic.Count>0)
            {
                NetResponseListener listener;
                // Pending requests take priority. A response matching one is never seen by the
                // per-opcode or general handlers.
                if (requestDic.TryGetValue(opcode, out listener))
                {
                    listener.SetDone(netError, bytes);
                    return true;
                }
            }

            if (responseHandlers.Count>0)
            {   
                ResponseHandlerWithError handlerWithError;
                if (responseHandlers.TryGetValue(opcode, out handlerWithError))
                {
                    handlerWithError(netError, bytes);
                    return true;
                }
            }

            if (noErrResponseHandlers.Count>0)
            {   
                ResponseHandler noErrorHandler;
                if (noErrResponseHandlers.TryGetValue(opcode, out noErrorHandler)){
                    // On error with a global handler, only the global handler runs. Without one,
                    // the no-error handler still gets the bytes.
                    if(netError != NetError.OK && globalErrorHandler != null){
                        globalErrorHandler(netError,opcode,bytes);
                    }else
                        noErrorHandler(bytes);
                    return true;
                }
            }

            // The general handlers are tried in registration order, and the first that returns
            // true claims the response.
            for(int i = 0;i<netResponseHandlers.Count;i++){
                if(netResponseHandlers[i](opcode,netError,bytes))
                    return true;
            }

            Debug.LogErrorFormat("Opcode {0} has no handler", opcode);
            return false;
        }

        public delegate void NetWorkErrorHandler(NetError netError, uint opCode, byte[] data);
        public delegate NetWorkBase NetWorkFilter(uint opcode);
        public delegate void ResponseHandlerWithError(NetError netError, byte[] bytes);
        public delegate void ResponseHandler(byte[] bytes);

        // 等待网会请求完成
        class NetRequestAsync : IEnumerator{

            /// <summary>
            /// Set either by `SetDone` when a response arrives or by `MoveNext` on timeout;
            /// whichever comes first wins.
            /// </summary>
            public bool isDone;
            public NetError netError;
            public byte[] data;
            float begin;
            internal bool hasWranning;
            public NetRequest request;
            public object Current
            {
                get
                {
                    return null;
                }
            }

            public NetRequestAsync(NetRequest req){
                request = req;
                isDone = false;
                data = null;
                begin = Time.realtimeSinceStartup;
            }

            /// <summary>
            /// Polled each frame by `ISendRequest`. With a warning time of 0.5 and a timeout of 5,
            /// the warning fires on the first poll after 0.5 s and `TIMEOUT` is set on the first
            /// poll after 5 s. Both use a strict greater-than.
            /// </summary>
            public bool MoveNext()
            {
                if(!isDone){
                    float time = Time.realtimeSinceStartup - begin;
                    if(!hasWranning && request.needWarning && time > request.warningTime){
                        hasWranning = true;
                        if(warningHandler != null){
                            warningHandler(true);
                        }   
                    }
                    if(time > request.timeOut){
                        isDone = true;
                        netError = NetError.TIMEOUT;
                    }
                }
                return !isDone;
            }

            public void Reset(){}

            public void SetDone(NetError err, byte[] _data)
            {
                this.netError = err;
                data = _data;
                isDone = true;
            }
        }

        // 限制一次性请求相应器
        class NetResponseListener
        {
            // 相应必须唯一
            internal bool single;

            /// <summary>
            /// Used when `single` is true; only one request can be pending there, because repeats
            /// are refused.
            /// </summary>
            NetRequestAsync reqAsync;

            /// <summary>
            /// Used when `single` is false: pending requests in send order, so each response
            /// completes the oldest one.
            /// </summary>
            Queue<NetRequestAsync> reqAsyncQueue;

            public NetResponseListener(bool single)
            {
                this.single = single;
                if(!single)
                    reqAsyncQueue = new Queue<NetRequestAsync>();
            }

            public void AddNetRequest(NetRequestAsync reqAsync){
                if(reqAsync == null)
                    return;
                
                if(single){
                    this.reqAsync = reqAsync;
                }else{
                    reqAsyncQueue.Enqueue(reqAsync);
                }
            }

            public void SetDone(NetError err, byte[] bytes)
            {
                if(!single){
                    //deal if there are no evil dequeue                    
                    while(reqAsyncQueue.Count>0){
                        // Entries already done, such as timed-out ones, are thrown away. For
                        // example, with a timed-out A followed by a pending B, the response goes
                        // to B.
                        NetRequestAsync netAsync= reqAsyncQueue.Dequeue();
                        if(netAsync != null && !netAsync.isDone){
                            netAsync.SetDone(err,bytes);
                            break;
                        }
                    }
                    return;
                }
                if(reqAsync != null)
                    reqAsync.SetDone(err,bytes);
            }

            public bool IsDone()
            {

                if(!single){
                    // Trims finished entries only from the front. With a queue of done, pending,
                    // done it drops the first and reports not done.
                    while(reqAsyncQueue.Count>0){
                        if(reqAsyncQueue.Peek().isDone)
                            reqAsyncQueue.Dequeue();
                        else break;
                    }
                    return reqAsyncQueue.Count == 0;
                }
                if(reqAsync != null)
                    return reqAsync.isDone;                
                // A single listener with no request counts as done, so it can be removed.
                return true;
            }
        }

    }

}
