namespace OBRETIX.Core.TO.WTSocket
{
    /// <summary>
    /// A message codec: a subclass chooses the wire format and the type incoming messages become.
    /// </summary>
    public abstract class WTProtocol<TMessage>
    {
        public byte[] ToBytes<T>(T message)
        {
            return EncodeBody(message);
        }

        public TMessage FromBytes(byte[] message)
        {
            return Decode(message);
        }

        protected abstract TMessage Decode(byte[] message);

        protected abstract byte[] EncodeBody<T>(T message);
    }
}
