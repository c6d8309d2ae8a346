/*
 * Base `MonoBehaviour` for a network endpoint: it holds the connection settings and the response
 * handler that `NetWrapper.Load` installs. It survives scene loads and can dial itself in `Awake`
 * from values set in the inspector. Subclasses override `Dial`, `Send`, `Avaliable`, `Close` and
 * `Dispose`; the base versions do nothing or report unavailable.
 */
using System;
using UnityEngine;

namespace Blocks.Net
{
    // 连接管理
    public class NetWorkBase : MonoBehaviour
    {        
        //响应委托
        protected NetResponseHandler responseHander;
        //IP
        public NetWorkMethod method;
        public string ipAddress;
        public int port;
        public string args;

        public bool dialAwake = false;

        public string sessionTag;

        void Awake()
        {
            // Keeps this network alive across scene changes, so pending requests and their
            // coroutines are not cut off by a load.
            DontDestroyOnLoad(this);
            if(!dialAwake)
                return;
            
            // Dials with the inspector values of `method`, `ipAddress`, `port` and `args`.
            Dial(null);
        }

        public void Dial(string _ipAddress, int _port, string _args = "", Action callback = null)
        {
            ipAddress = _ipAddress;
            port = _port;
            args = _args;
            // Stores the settings first because the virtual `Dial` overloads read them from the
            // fields.
            Dial(callback);
        }

        public void SetNetResponseHandler(NetResponseHandler handler){
            responseHander = handler;
        }

        public virtual void Dial(Action callback = null)
        {
        }

        public virtual bool Avaliable()
        {
            return false;
        }

        public virtual void Send(uint opcode, byte[] data)
        {
        }

        public virtual void Close()
        {
        }

        public virtual void Dispose()
        {
        }

        public void Destroy()
        {
            // Removes the component and then its whole game object, ending any coroutines running
            // on it.
            Destroy(this);
            Destroy(gameObject);   
        }

        public virtual int GetBufferSize()
        {
            return 0;
        }
    }
}
