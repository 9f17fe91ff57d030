/*
 * Implements the websocket logger with empty bodies, so every information, warning and error call
 * is dropped.
 */
using System;
using WebSockets.Common;

namespace OBRETIX.Core.TO.WTSocket
{
    class WTWebSocketLogger : IWebSocketLogger
    {

        #region Interface Methods

        public void Information(Type type, string format, params object[] args)
        {
        }

        public void Warning(Type type, string format, params object[] args)
        {
        }

        public void Error(Type type, string format, params object[] args)
        {
        }

        public void Error(Type type, Exception exception)
        {
            // Forwards to the format overload, which also does nothing, so exceptions are
            // discarded too.
            Error(type, "{0}", exception);
        }

        #endregion
    }
}
