using System.Text;
using WebSockets.Client;
using WebSockets.Common;
using OBRETIX.Core.TO.WTSocket;

namespace OBRETIX.Core.TO.WTSocket
{
    public class WTWebSocketClient : WebSocketClient
    {
        public WTWebSocketClient(bool noDelay, IWebSocketLogger logger)
            : base(noDelay, logger)
        {

        }
        /// <summary>
        /// Sends the string as one UTF-8 text frame, so callers neither encode bytes nor choose an
        /// opcode.
        /// </summary>
        public void Send(string text)
        {
            var buffer = System.Text.Encoding.UTF8.GetBytes(text);
            base.Send(WebSockets.Common.WebSocketOpCode.Text, buffer);
        }
    }
}
