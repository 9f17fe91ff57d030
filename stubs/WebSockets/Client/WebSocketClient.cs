// Stand-in for the outside WebSockets client library (see README.md): only the members its callers
// use, handed on to System.Net.WebSockets.ClientWebSocket.
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using WebSockets.Common;
using WebSockets.Events;

namespace WebSockets.Client
{
    public class WebSocketClient : IDisposable
    {
        private readonly IWebSocketLogger logger;
        private readonly ClientWebSocket socket;
        private readonly CancellationTokenSource cancel;
        private volatile bool disposed;

        public event EventHandler ConnectionOpened;
        public event EventHandler<TextFrameEventArgs> TextFrame;

        /// <summary>
        /// ClientWebSocket has no switch for Nagle's algorithm, so noDelay is not used.
        /// </summary>
        public WebSocketClient(bool noDelay, IWebSocketLogger logger)
        {
            this.logger = logger;
            this.socket = new ClientWebSocket();
            this.cancel = new CancellationTokenSource();
        }

        /// <summary>
        /// Connects, raises ConnectionOpened, then raises TextFrame for each whole text message
        /// until the server closes or the client is disposed (also from inside a handler). Any other
        /// failure, a refused connection for one, is logged and thrown.
        /// </summary>
        public void OpenBlocking(Uri uri)
        {
            try
            {
                this.socket.ConnectAsync(uri, this.cancel.Token).GetAwaiter().GetResult();
                ConnectionOpened?.Invoke(this, EventArgs.Empty);

                var buffer = new byte[8192];
                var text = new MemoryStream();
                while (!this.disposed)
                {
                    var result = this.socket.ReceiveAsync(new ArraySegment<byte>(buffer), this.cancel.Token).GetAwaiter().GetResult();
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        this.socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, this.cancel.Token).GetAwaiter().GetResult();
                        return;
                    }
                    text.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        if (result.MessageType == WebSocketMessageType.Text)
                        {
                            TextFrame?.Invoke(this, new TextFrameEventArgs(Encoding.UTF8.GetString(text.ToArray())));
                        }
                        text.SetLength(0);
                    }
                }
            }
            catch (Exception ex) when (!this.disposed)
            {
                this.logger.Error(GetType(), ex);
                throw;
            }
            catch (Exception)
            {
                // Disposing aborts the socket; that ends the loop and is not an error.
            }
        }

        public void Send(WebSocketOpCode opCode, byte[] data)
        {
            var type = opCode == WebSocketOpCode.Text ? WebSocketMessageType.Text : WebSocketMessageType.Binary;
            this.socket.SendAsync(new ArraySegment<byte>(data), type, true, this.cancel.Token).GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            if (this.disposed)
            {
                return;
            }
            this.disposed = true;
            try
            {
                // A close frame first, so the server sees a normal end rather than an abort.
                if (this.socket.State == WebSocketState.Open)
                {
                    this.socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).Wait(1000);
                }
            }
            catch (Exception)
            {
            }
            this.cancel.Cancel();
            this.socket.Dispose();
        }
    }
}
