/*
 * Adds a string overload of Send to the base websocket client; it encodes the text as UTF-8 and
 * sends it as one text frame.
 */
using System.Text;
using WebSockets.Client;
using WebSockets.Common;

namespace OBRETIX.Core.TO.WTSocket
{
    public class WTWebSocketClient : WebSocketClient
    {
        public WTWebSocketClient(bool noDelay, IWebSocketLogger logger)
            : base(noDelay, logger)
        {

        }
        public void Send(string text)
        {
            var buffer = Encoding.UTF8.GetBytes(text);
            base.Send(WebSocketOpCode.Text, buffer);
        }
    }
}
