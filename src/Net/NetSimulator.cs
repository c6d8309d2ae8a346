/*
 * Stands in for a real network by passing sends straight to a bound `ISimulatorServer` in the same
 * process. It also gives that server the response handler, so replies reach `NetWrapper` the same
 * way network responses do.
 */
using System;

namespace Blocks.Net
{
    public class NetSimulator : NetWorkBase
    {
        ISimulatorServer server;

        public void BindingServer(ISimulatorServer _server){
            server = _server;
            // Passes the handler's current value. A handler set with `SetNetResponseHandler` after
            // binding does not reach the server unless `BindingServer` is called again.
            server.SetResponseHandler(responseHander);
        }

        public override void Dial(Action callback = null)
        {
            base.Dial(callback);
        }

        public override bool Avaliable()
        {
            // Always available, even before a server is bound. In that case sends are dropped
            // without notice.
            return true;
        }

        public override void Send(uint opcode, byte[] data)
        {
            if(server != null){
                server.OnReceiveRequest(opcode,data);
            }
        }

        public override void Dispose()
        {
            base.Dispose();
        }
    }
}
