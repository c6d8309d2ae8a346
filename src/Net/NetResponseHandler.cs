/*
 * Signature for handling one reply by opcode, error code and body, returning a bool.
 */
namespace Blocks.Net
{
    public delegate bool NetResponseHandler(uint opcode, NetError netError, byte[] bytes);
}
