// Stand-in for the outside WebSockets client library (see README.md): only the members its callers use.
namespace WebSockets.Common
{
    /// <summary>
    /// The data frame kinds a caller can send.
    /// </summary>
    public enum WebSocketOpCode
    {
        Text,
        Binary
    }
}
