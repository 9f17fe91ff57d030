/*
 * Defines the message shape exchanged over the socket. A WTMessage carries user, vendor, method,
 * balance and currency fields, lists of markets and bets, a market id and a report. Each WTMarket
 * holds its runners, and each WTBet describes one order on a runner.
 */
using System;
using System.Collections.Generic;

namespace OBRETIX.Core.TO.WTSocket
{
    public class WTMessage
    {
        public Int64 Id { get; set; }
        public string Username { get; set; }
        public string Vendor { get; set; }
        public string Method { get; set; }
        public double Balance { get; set; }
        public string Currency { get; set; }

        public IList<WTMarket> Markets { get; set; }
        public IList<WTBet> Bets { get; set; }

        public string MarketId { get; set; }
        /// <summary>
        /// Report maps each DateTime to counts keyed by string; when encoded through
        /// WTJsonMessageProtocol, these keys keep their case because dictionary keys are not
        /// camel-cased.
        /// </summary>
        public Dictionary<DateTime, Dictionary<string, Int32>> Report { get; set; }
    }
    public class WTMarket
    {
        public string MarketId { get; set; }
        public IList<WTRunner> Runners { get; set; }
    }
    public class WTRunner
    {
        public Int64 RunnerId { get; set; }
        public double Handicap { get; set; }
        public Int32 Profit { get; set; }
        public bool IsHedge { get; set; }
    }
    public class WTBet
    {
        public Int64 RunnerId { get; set; }
        public double Handicap { get; set; }
        public double Odd { get; set; }
        public double Stake { get; set; }
        public string Side { get; set; }
        public bool IsPersist { get; set; }
        public bool IsHedge { get; set; }
    }
}
