using OBRETIX.BetfairAPI.TO;

namespace OBRETIX.Core.TO
{
    /// <summary>
    /// Bet placement options: fill-or-kill cancels unmatched bets FillOrKill seconds after they
    /// were placed; PersistenceType is what new bets are sent with.
    /// </summary>
    public class Options
    {
        public Options()
        {
            PersistenceType = PersistenceType.LAPSE;
        }

        public bool HasFillOrKill { get; set; }
        public int FillOrKill { get; set; }
        public PersistenceType PersistenceType { get; set; }
    }
}
