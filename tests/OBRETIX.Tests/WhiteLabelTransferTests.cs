/*
 * Deserializes JSON samples into the white-label transfer objects with Json.NET and checks what
 * they derive: translation choice by site key order, race detection from an id, bet-to-offer-id
 * maps and selection keys.
 */
using Newtonsoft.Json;
using OBRETIX.WhiteLabelApi.TO;
using Xunit;

namespace OBRETIX.Tests
{
    public class WhiteLabelTransferTests
    {
        [Fact]
        public void TranslationsTakeTheFirstKeyInTheSiteOrder()
        {
            // Keys have the form "site|language"; zennolia wins for English even though garvirio
            // comes first in the JSON, while pt_br falls back to garvirio because zennolia has no
            // entry for it.
            var t = JsonConvert.DeserializeObject<Translations>(
                "{'garvirio|en':'G','zennolia|en':'Z','garvirio|pt_br':'GP','other|pt_br':'X'}");
            Assert.Equal("Z", t.En);
            Assert.Equal("GP", t.Pt);
        }

        [Fact]
        public void TranslationsStopAtAnEmptyTextAndAreNullWhenEveryKeyIsAbsent()
        {
            // An empty text still counts as found and stops the search, while a language with no
            // matching key gives null.
            var t = JsonConvert.DeserializeObject<Translations>("{'global|en':'','zennolia|en':'Z'}");
            Assert.Equal("", t.En);
            Assert.Null(t.Pt);

            var none = JsonConvert.DeserializeObject<Translations>("{'zennolia|es':'E'}");
            Assert.Null(none.En);
            Assert.Null(none.Pt);
        }

        [Theory]
        [InlineData("1.23456", true)]
        [InlineData("30145678", false)]
        public void SearchContentIsARaceWhenItsIdHasADot(string id, bool isRace)
        {
            // Json.NET accepts the single-quoted JSON; an id such as "1.23456" marks a race, while
            // "30145678" does not.
            var r = JsonConvert.DeserializeObject<SearchResponse>(
                "{'content':[{'id':'" + id + "','name':'Ascot','topMarkets':[{'marketId':'1.5','totalMatched':12.5}]}]}");
            Assert.Equal(isRace, r.Content[0].IsRace);
            Assert.Equal("1.5", r.Content[0].TopMarkets[0].MarketId);
        }

        [Fact]
        public void PlaceBetResponseMapsEachBetToItsOfferId()
        {
            var r = JsonConvert.DeserializeObject<PlaceBetResponse>(
                "{'status':'SUCCESS','betDelay':5,'offerIds':{'uuid-1':101,'uuid-2':102}}");
            Assert.Equal(5, r.BetDelay);
            Assert.Equal(101, r.OfferIds["uuid-1"]);
            Assert.Equal(102, r.OfferIds["uuid-2"]);
        }

        [Fact]
        public void BetChangeBuildsItsSelectionKeyWhenNoneIsSent()
        {
            var sent = JsonConvert.DeserializeObject<BetChange>("{\"selectionKey\":\"7_1.5\",\"selectionId\":7}");
            var built = new BetChange { SelectionId = 47972, Handicap = -1.5 };
            // A sent key is kept unchanged; otherwise the key is built from the id and handicap,
            // so 47972 and -1.5 give "47972_-1.5".
            Assert.Equal(("7_1.5", "47972_-1.5"), (sent.SelectionKey, built.SelectionKey));
        }    }
}
