/*
 * Transport kinds a session can use.
 */
namespace Blocks.Net
{
    public enum NetWorkMethod
    {
        HTTP,
        HTTPS,
        TCP,
        WEBSOCKET
    }
}
