/*
 * Sends one text message over a websocket and signals when the exchange ends. Create stores the
 * text in static state and opens a blocking connection, and the opened handler sends that text.
 * The first text frame received disposes the client and completes the shared TaskCompletionSource,
 * which callers watch through TCs.
 */
using System;
using System.Threading.Tasks;
using WebSockets.Common;

namespace OBRETIX.Core.TO.WTSocket
{
    public class WTSocket
    {
        #region Private Datamembers
        private static IWebSocketLogger logger;
        /// <summary>
        /// All state is static, so a new Create call replaces the source, message and logger that
        /// the handlers use.
        /// </summary>
        private static TaskCompletionSource<bool> tcs;
        private static string message;
        #endregion
        #region Methods

        public static void Create(string text)
        {
            try
            {

                logger = new WTWebSocketLogger();
                tcs = new TaskCompletionSource<bool>();
                message = text;

                using (var client = new WTWebSocketClient(true, logger))
                {
                    // The WTSOCKET_URI environment variable, when set, overrides the built-in
                    // endpoint.
                    var uri = new Uri(Environment.GetEnvironmentVariable("WTSOCKET_URI") ?? "ws://203.0.113.10:15243/relay");
                    client.TextFrame += Client_TextFrame;
                    client.ConnectionOpened += Client_ConnectionOpened;
                    client.OpenBlocking(uri);
                }
                // A close without a reply ends the exchange too.
                tcs.TrySetResult(true);
            }
            catch (Exception)
            {
                tcs.SetResult(true);
            }
        }

        private static void Client_ConnectionOpened(object sender, EventArgs e)
        {
            ((WTWebSocketClient)sender).Send(message);
        }

        private static void Client_TextFrame(object sender, WebSockets.Events.TextFrameEventArgs e)
        {
            ((WTWebSocketClient)sender).Dispose();
            tcs.SetResult(true);
        }

        public static TaskCompletionSource<bool> TCs
        {
            get { return tcs; }
        }

        #endregion
    }
}
