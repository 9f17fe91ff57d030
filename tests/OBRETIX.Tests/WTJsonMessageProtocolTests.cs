/*
 * Tests the WT socket protocol's round trip between WTMessage and UTF-8 JSON bytes: member-name
 * casing, dictionary keys, date format, and what decoding accepts.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OBRETIX.Core.TO.WTSocket;
using Xunit;

namespace OBRETIX.Tests
{
    public class WTJsonMessageProtocolTests
    {
        private readonly WTJsonMessageProtocol protocol = new WTJsonMessageProtocol();

        [Fact]
        public void EncodesCamelCaseNamesKeepsDictionaryKeysAndWritesDatesAsUtc()
        {
            // A Local time is expected to be written in UTC with a trailing Z. The expected text
            // is built with ToUniversalTime, so the test passes in any time zone.
            var at = new DateTime(2024, 5, 1, 12, 30, 0, DateTimeKind.Local);
            var message = new WTMessage
            {
                MarketId = "1.234",
                Report = new Dictionary<DateTime, Dictionary<string, int>> { { at, new Dictionary<string, int> { { "BetPlaced", 3 } } } }
            };

            var text = Encoding.UTF8.GetString(this.protocol.ToBytes(message));

            // The expected text has a space after each colon. Member names become camelCase, while
            // dictionary keys such as BetPlaced keep their case.
            Assert.Contains("\"marketId\": \"1.234\"", text);
            Assert.Contains("\"report\"", text);
            Assert.Contains("\"BetPlaced\": 3", text);
            Assert.Contains("\"" + at.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss") + "Z\"", text);
        }

        [Fact]
        public void DecodesAnObjectToAJObject()
        {
            // A member left null is expected to come back as a JSON null, as markets shows.
            var decoded = this.protocol.FromBytes(this.protocol.ToBytes(new WTMessage { Id = 7, Method = "bets" }));
            Assert.Equal(7, (long)decoded["id"]);
            Assert.Equal("bets", (string)decoded["method"]);
            Assert.Equal(JTokenType.Null, decoded["markets"].Type);
        }

        [Fact]
        public void RefusesATopLevelArray()
        {
            // A top-level array is expected to make FromBytes throw, so only JSON objects decode.
            Assert.Throws<JsonReaderException>(() => this.protocol.FromBytes(Encoding.UTF8.GetBytes("[{\"id\":1}]")));
        }
    }
}
