/*
 * Tests three session objects: menu nodes that keep their children sorted by title, a cash-out
 * list fed by market property changes, and a stream status that counts late passes.
 */
using System;
using System.Linq;
using OBRETIX.Core.TO;
using OBRETIX.Core.TO.APIStatus;
using Xunit;

namespace OBRETIX.Tests
{
    public class SessionTests
    {
        [Fact]
        public void MenuNodesKeepTheirChildrenInTitleOrder()
        {
            var sport = new EventTypeFavorite("1", "Soccer");
            var node = new TreeItem(null, "10", "England", "COMPETITION", "1");
            foreach (var title in new[] { "Wolves", "arsenal", "Chelsea", "Arsenal" })
            {
                sport.AddByTitle(new TreeItem(null, title, title, "EVENT", "1"));
                node.AddByTitle(new TreeItem(null, title, title, "EVENT", "1"));
            }

            // The expected order ignores case for the A, C and W titles. Of the two arsenal
            // spellings, the one added first comes first.
            Assert.Equal(new[] { "arsenal", "Arsenal", "Chelsea", "Wolves" }, sport.Children.Select(l => l.Title));
            Assert.Equal(new[] { "arsenal", "Arsenal", "Chelsea", "Wolves" }, node.Children.Select(l => l.Title));
        }

        [Fact]
        public void CashOutListsTheMarketsThatOfferOne()
        {
            var cashOut = new CashOut(false, 0);
            var market = new Market("1.1", "1", "Soccer", "9", "A v B", "GB", "", "", "", "Match Odds", DateTime.Now, false, 0, true, "", "MATCH_ODDS", new Options(), null, false, 0);
            // CashOut learns about the market only through this handler. The market is expected in
            // the list while HasCashOut is true and out of it once HasCashOut is false.
            market.PropertyChanged += cashOut.MarketChanged;

            market.HasCashOut = true;
            market.Profit = 5;
            Assert.Single(cashOut.Markets);

            market.HasCashOut = false;
            Assert.Empty(cashOut.Markets);
        }

        [Fact]
        public void CoreStatusCountsThePassesOverTheirInterval()
        {
            var status = new CoreStatus("marketStream");
            // AverageMs is expected to be 200, which is (100 + 300) / 2. Only the 300 exceeds the
            // 200 given with it, so LateCount is 1.
            status.AddData(100, 200);
            status.AddData(300, 200);

            Assert.Equal(1, status.LateCount);
            Assert.True(status.IsLate);
            Assert.Equal(200, status.AverageMs);
        }
    }
}
