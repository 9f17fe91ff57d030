// Stand-in for the outside WebSockets client library (see README.md): only the members its callers use.
using System;

namespace WebSockets.Events
{
    public class TextFrameEventArgs : EventArgs
    {
        public TextFrameEventArgs(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }
    }
}
