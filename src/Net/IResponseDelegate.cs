/*
 * Receives each reply that a session hands over, with its opcode, error code and body.
 */
namespace Blocks.Net
{
    public interface IResponseDelegate
    {
        void OnResponse(uint opcode, NetError netError, byte[] bytes);
    }
}
