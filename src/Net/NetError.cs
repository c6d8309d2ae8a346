/*
 * Outcome codes carried with each network reply; OK marks success.
 */
namespace Blocks.Net
{
    public enum NetError
    {
        OK,
        SERVER_NO_RESPONSE,
        RESPONSE_ERROR,
        NOTFOUND,
        TIMEOUT,
        NETWORK_DISABLE,
        REQUEST_REPEATED,
        REQUEST_FAILED,
        OTHER
    }
}
