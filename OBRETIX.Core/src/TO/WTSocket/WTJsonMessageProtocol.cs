/*
 * Turns JSON messages to and from UTF-8 bytes for the WTProtocol base. Decode parses incoming
 * bytes into a JObject, and EncodeBody serializes any object with one shared serializer, built
 * once in the static constructor and reused for every call.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System.IO;
using System.Text;

namespace OBRETIX.Core.TO.WTSocket
{
    public class WTJsonMessageProtocol : WTProtocol<JObject>
    {
        #region Private Datamembers

        private static readonly JsonSerializer _serializer;

        private static readonly JsonSerializerSettings _settings;

        #endregion

        #region Constructor

        static WTJsonMessageProtocol()
        {
            // Property names become camelCase while dictionary keys keep their case, output is
            // indented, and DateTime values are written as UTC.
            _settings = new JsonSerializerSettings()
            {
                ContractResolver = new DefaultContractResolver()
                {
                    NamingStrategy = new CamelCaseNamingStrategy() { ProcessDictionaryKeys = false }
                },
                Formatting = Formatting.Indented,
                DateTimeZoneHandling = DateTimeZoneHandling.Utc
            };

            // No $id or $ref markers are written, so an object referenced twice appears in full
            // both times.
            _settings.PreserveReferencesHandling = PreserveReferencesHandling.None;
            _serializer = JsonSerializer.Create(_settings);
        }

        #endregion

        #region Implementation

        protected override JObject Decode(byte[] message)
        {
            // Malformed JSON, or a top-level array instead of an object, makes JObject.Parse
            // throw.
            return JObject.Parse(Encoding.UTF8.GetString(message));
        }

        protected override byte[] EncodeBody<T>(T message)
        {
            var sb = new StringBuilder();
            var tx = new StringWriter(sb);
            _serializer.Serialize(tx, message);

            return Encoding.UTF8.GetBytes(sb.ToString());
        }
        #endregion
    }
}
