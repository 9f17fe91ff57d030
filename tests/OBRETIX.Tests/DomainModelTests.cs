/*
 * Unit tests for the client's domain objects: a selection's prices, ladder, matched stakes and
 * open orders, a market's bet lists and bet delay, and a market-info row fed by a pushed market
 * change. Each test builds its objects directly from fixed arguments, with no server, then checks
 * the state their methods leave behind.
 */
using System;
using System.Collections.Generic;
using OBRETIX.BetfairAPI.TO;
using OBRETIX.Core.TO;
using OBRETIX.WhiteLabelApi.TO;
using WT.BetfairSwagger.Model;
using Xunit;

namespace OBRETIX.Tests
{
    public class DomainModelTests
    {
        private static Selection NewSelection()
        {
            // The first test expects the key "101_0" from this selection, so changing the 101 here
            // breaks that check.
            return new Selection(101, "Home", 0, null, 1, 0, 0, 0, new Options(), 0.95, null, false, 0);
        }

        /// <summary>
        /// Turns a flat price, size, price, size list into rungs: Book(2.0, 10, 1.98, 30) gives
        /// [[2.0, 10], [1.98, 30]]. It needs an even count of values, because with an odd count the
        /// last pairs[i + 1] throws.
        /// </summary>
        private static List<List<double>> Book(params double[] pairs)
        {
            var book = new List<List<double>>();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                book.Add(new List<double> { pairs[i], pairs[i + 1] });
            }
            return book;
        }

        [Fact]
        public void RunnerChangeGivesBestPricesRungSizesAndWom()
        {
            var sel = NewSelection();
            // Back rungs are 2.0×10 and 1.98×30, and lay rungs are 2.02×20 and 2.04×0. The
            // expected Wom is 40 / 60 × 100 ≈ 66.67, which is the back total 10 + 30 = 40 over all
            // sizes 10 + 30 + 20 + 0 = 60.
            sel.Refresh(new Rc { Id = 101, Atb = Book(2.0, 10, 1.98, 30), Atl = Book(2.02, 20, 2.04, 0) }, RunnerDefinition.StatusEnum.ACTIVE, MarketStatus.ACTIVE);

            Assert.Equal("101_0", sel.Key);
            Assert.Equal(2.0, sel.BackOdd);
            Assert.Equal(2.02, sel.LayOdd);
            Assert.Equal(30, sel.LadderData[1.98].BackSize);
            Assert.Equal(40d / 60 * 100, sel.Wom, 6);
        }

        [Fact]
        public void RunnerWithoutPricesHasNoOdds()
        {
            var sel = NewSelection();
            sel.Refresh(new Rc { Id = 101, Atb = Book(2.0, 10) }, null, MarketStatus.ACTIVE);
            // The second refresh carries only a lay rung of size 0 and no back list. Both odds are
            // then expected null and the 2.0 rung's back size 0, so a later refresh is expected to
            // clear the back prices an earlier one set.
            sel.Refresh(new Rc { Id = 101, Atl = Book(2.02, 0) }, null, MarketStatus.ACTIVE);

            Assert.Null(sel.BackOdd);
            Assert.Null(sel.LayOdd);
            Assert.Equal(0, sel.LadderData[2.0].BackSize);
        }

        [Fact]
        public void MatchedBackAndLayGiveStakesAndSessionProfit()
        {
            var sel = NewSelection();
            // Back totals first, then lay totals.
            sel.SetBetMatches(3.0, 10, 2.0, 5, false, false);

            // The stakes are expected to equal the totals passed in, 10 back and 5 lay, with no
            // change.
            Assert.Equal(10, sel.BetsStakeBack);
            Assert.Equal(5, sel.BetsStakeLay);
            Assert.Equal(20, sel.SessionProfit);
        }

        [Fact]
        public void OpenStakesAreSetPerPriceAndCleared()
        {
            var sel = NewSelection();
            var none = new Dictionary<double, UnmatchedData>();
            // Open stakes go in as a back map and a lay map, each keyed by price.
            sel.RefreshOpenStakes(new Dictionary<double, UnmatchedData> { { 3.0, new UnmatchedData { Unmatched = 12, IsPersist = true } } }, none);

            Assert.Equal(12, sel.LadderData[3.0].BackUnmatched);
            Assert.True(sel.LadderData[3.0].IsBackPersist);
            Assert.Equal(0, sel.LadderData[3.0].LayUnmatched);

            // After a call with two empty maps the 3.0 rung is expected to read 0, so each call
            // replaces what the last one set instead of adding to it.
            sel.RefreshOpenStakes(none, none);
            Assert.Equal(0, sel.LadderData[3.0].BackUnmatched);
        }

        [Fact]
        public void BetsAreKeptOncePerIdAndRemovedById()
        {
            var market = new Market("1.1", "1", "Soccer", "9", "A v B", "GB", "", "", "", "Match Odds", DateTime.Now, false, 0, true, "", "MATCH_ODDS", new Options(), null, false, 0);
            Bet bet = NewBet("42");
            market.ProcessingBetsAdd(bet);
            // Adding a second object with the same id still leaves one entry, so bets are matched
            // by id and not by reference.
            market.ProcessingBetsAdd(NewBet("42"));
            market.UnmatchedBetsAdd(bet);
            // Adding the bet to the unmatched list is expected to leave it in the processing list.
            Assert.Single(market.ProcessingBets);

            // Removal with a fresh object of the same id empties the list, so removal also goes by
            // id.
            market.ProcessingBetsRemove(NewBet("42"));
            Assert.Empty(market.ProcessingBets);

            market.ProcessingBetsAdd(bet);
            // Removing a bet from the unmatched list is expected to take it out of the processing
            // list too.
            market.UnmatchedBetsRemove(bet);
            Assert.Empty(market.UnmatchedBets);
            Assert.Empty(market.ProcessingBets);

            Bet hedge = NewBet("43");
            // The hedge flag is set only on the processing copy. The unmatched entry is added from
            // a fresh bet 43 and is still expected to carry the flag, so the flag is taken over
            // from the processing list.
            hedge.IsHedge = true;
            market.ProcessingBetsAdd(hedge);
            market.UnmatchedBetsAdd(NewBet("43"));
            Assert.True(market.UnmatchedBets[0].IsHedge);
        }

        [Fact]
        public void BetDelayEndsAtItsEndTime()
        {
            var market = new Market("1.1", "1", "Soccer", "9", "A v B", "GB", "", "", "", "Match Odds", DateTime.Now, false, 0, true, "", "MATCH_ODDS", new Options(), null, false, 0);
            market.BetDelayEnd = DateTime.Now.AddSeconds(5);
            market.IsBetDelay = true;
            Assert.True(market.IsBetDelay);

            // IsBetDelay was set true, but it is expected to read false once BetDelayEnd has
            // passed, so its value depends on the clock at the time it is read.
            market.BetDelayEnd = DateTime.Now.AddSeconds(-1);
            Assert.False(market.IsBetDelay);
        }

        private static Bet NewBet(string id)
        {
            return new Bet(id, "", "1.1", 101, "Home", Side.BACK, 2.0, 10, PersistenceType.LAPSE, 0, DateTime.Now, false);
        }

        [Fact]
        public void PushUpdatesRowStatusVolumeAndPrices()
        {
            var info = new MarketInfo("1.1", "1", "Soccer", "9", "A v B", "", "", "Match Odds", DateTime.Now, 0, "", "GB", 1);
            info.Selections.Add(new SelectionInfo(101, "Home", 0, 1));
            info.Selections.Add(new SelectionInfo(102, "Away", 0, 2));

            // Only runner 101 gets rungs. The OPEN status is expected to map to ACTIVE and Tv to
            // TotalMatched, and only ShowSel1, for the first selection, is expected true.
            info.ProcessWhiteLabelMarketChangeCommand(new MarketChange
            {
                Id = "1.1",
                Tv = 1234,
                MarketDefinition = new MarketDefinition { Status = MarketDefinition.StatusEnum.OPEN },
                Rc = new List<Rc> { new Rc { Id = 101, Atb = Book(2.0, 10), Atl = Book(2.02, 5) } }
            }, DateTime.MaxValue);

            Assert.Equal(MarketStatus.ACTIVE, info.Status);
            Assert.Equal(1234, info.TotalMatched);
            Assert.Equal(2.0, info.Selections[0].BackOdd);
            Assert.Equal(2.02, info.Selections[0].LayOdd);
            Assert.True(info.ShowSel1);
            Assert.False(info.ShowSel2);
        }
    }
}
