/*
 * Common interface of network sessions: dial, send by opcode, and hand queued replies to a
 * delegate through Flush.
 */
namespace Blocks.Net
{
    public interface ISession
    {
        NetConnectAsync Dial(string ipAddress, int port, string args);
        void SendMessage(uint opcode, byte[] bytes);
        void SetResponseDelegate(IResponseDelegate res);
        void Flush();
        bool IsConnect();
        void Close();
        void Dispose();
        int GetBufferSize();
    }
}
