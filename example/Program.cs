using System;
using System.Linq;
using System.Threading.Tasks;
using OBRETIX.BetfairAPI.TO;
using OBRETIX.Core;
using OBRETIX.Core.TO;

namespace OBRETIX.Example
{
    /// <summary>
    /// Logs in to the white-label API at the address on the command line, prints the sports, opens
    /// one market and prints its selections, places one bet when the user holds a licence, and logs
    /// out. Usage: OBRETIXExample site username password
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: OBRETIXExample site username password");
                return 2;
            }
            return Run(args[0], args[1], args[2]).GetAwaiter().GetResult();
        }

        private static async Task<int> Run(string site, string username, string password)
        {
            Factory factory = new Factory("en", new UserOptions(), string.Empty, string.Empty);
            factory.OnSessionLost += sender => Console.WriteLine("Session lost");

            LoginResult login = await factory.Login(username, password, site);
            Console.WriteLine("Login: {0} {1}", login.Status, login.Error);
            if (login.Status != LoginStatus.OK)
            {
                return 1;
            }

            foreach (EventType eventType in factory.EventTypes)
            {
                Console.WriteLine("Sport {0}: {1}", eventType.Id, eventType.Name);
            }

            EventType sport = factory.EventTypes.First();
            MarketInfo info = (await factory.GetMarkets(sport.Id, string.Empty, 1, 0, false, string.Empty, 10)).First();
            Market market = await factory.OpenMarket(info.Id);
            Console.WriteLine("{0} / {1}", market.EventName, market.Name);

            // The market can take bets once its first price push has made it active.
            for (int i = 0; i < 50 && market.Status != MarketStatus.ACTIVE; i++)
            {
                await Task.Delay(200);
            }
            foreach (Selection sel in market.Selections)
            {
                Console.WriteLine("  {0}: back {1} lay {2}", sel.Name, sel.BackOdd, sel.LayOdd);
            }

            Licence licence = await factory.CheckLicence(factory.VendorClientId);
            if (licence == null)
            {
                Console.WriteLine("No licence: no bet placed");
            }
            else
            {
                Selection first = market.Selections.First();
                Bet bet = new Bet("0", string.Empty, market.Id, first.Id, first.Name, Side.BACK, first.BackOdd ?? 2.0, 2, PersistenceType.LAPSE, first.Handicap, DateTime.Now, market.IsLine);
                await factory.PlaceBet(market, new[] { bet });
                Console.WriteLine("Unmatched bets: {0}", market.UnmatchedBets.Count);
            }

            factory.Logout();
            return 0;
        }
    }
}
