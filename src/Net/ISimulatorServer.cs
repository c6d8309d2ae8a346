/*
 * Takes requests by opcode and answers through the handler it was given.
 */
namespace Blocks.Net
{
    public interface ISimulatorServer
    {
        void SetResponseHandler(NetResponseHandler handler);
        void OnReceiveRequest(uint opcode, byte[] data);
    }
}
