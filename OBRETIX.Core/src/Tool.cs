using System;
using System.Collections.Generic;
using System.Linq;

namespace OBRETIX.Core
{
    /// <summary>
    /// The exchange price ladder from 1.01 to 1000 and the minimum stakes per currency.
    /// </summary>
    public static class Tool
    {
        /// <summary>
        /// Each band runs up to its limit (in hundredths) in steps of its tick: 0.01 up to 2, 0.02
        /// up to 3, 0.05 up to 4, 0.1 up to 6, 0.2 up to 10, 0.5 up to 20, 1 up to 30, 2 up to 50,
        /// 5 up to 100 and 10 up to 1000.
        /// </summary>
        private static readonly int[,] bands = { { 200, 1 }, { 300, 2 }, { 400, 5 }, { 600, 10 }, { 1000, 20 }, { 2000, 50 }, { 3000, 100 }, { 5000, 200 }, { 10000, 500 }, { 100000, 1000 } };

        /// <summary>
        /// Built from whole hundredths, so each price equals the same price read from text (2.02
        /// here is the same double as 2.02 in a bet or a price push).
        /// </summary>
        private static readonly double[] ladder = BuildLadder();

        private static readonly Dictionary<string, double> minimumStakes = new Dictionary<string, double>
        {
            { "GBP", 1 }, { "EUR", 1 }, { "USD", 1 }, { "AUD", 1 }, { "CAD", 1 },
            { "HKD", 10 }, { "DKK", 10 }, { "NOK", 10 }, { "SEK", 10 }
        };

        private const double defaultMinimumStake = 1;

        internal static IReadOnlyList<double> Ladder
        {
            get { return ladder; }
        }

        private static double[] BuildLadder()
        {
            List<double> prices = new List<double>();
            int price = 101;
            while (true)
            {
                prices.Add(price / 100d);
                if (price >= bands[bands.GetLength(0) - 1, 0])
                {
                    return prices.ToArray();
                }
                int band = 0;
                while (price >= bands[band, 0])
                {
                    band++;
                }
                price += bands[band, 1];
            }
        }

        /// <summary>
        /// Position of the ladder price nearest to odd: 0 for 1.01 (and below), the last index for
        /// 1000 (and above).
        /// </summary>
        public static int GetOddIndex(double odd)
        {
            int index = Array.BinarySearch(ladder, odd);
            if (index >= 0)
            {
                return index;
            }
            index = ~index;
            if (index == 0)
            {
                return 0;
            }
            if (index == ladder.Length)
            {
                return ladder.Length - 1;
            }
            return odd - ladder[index - 1] <= ladder[index] - odd ? index - 1 : index;
        }

        /// <summary>
        /// The price ticks rungs above odd (below for negative ticks), kept within 1.01..1000.
        /// </summary>
        public static double GetOdd(double odd, int ticks)
        {
            int index = Math.Max(0, Math.Min(ladder.Length - 1, GetOddIndex(odd) + ticks));
            return ladder[index];
        }

        /// <summary>
        /// The exchange's minimum stake in the currency; unknown currencies get the default.
        /// </summary>
        public static double GetMinimumStake(string currency)
        {
            double stake;
            return currency != null && minimumStakes.TryGetValue(currency.ToUpperInvariant(), out stake) ? stake : defaultMinimumStake;
        }

        /// <summary>
        /// Best price of a [price, size] book: the highest for the back side, the lowest for the
        /// lay side; null when no price has a size.
        /// </summary>
        internal static double? GetBestPrice(List<List<double>> book, bool highest)
        {
            if (book == null)
            {
                return null;
            }
            var prices = book.Where(l => l != null && l.Count > 1 && l[1] > 0).Select(l => l[0]).ToList();
            if (prices.Count == 0)
            {
                return null;
            }
            return highest ? prices.Max() : prices.Min();
        }
    }
}
