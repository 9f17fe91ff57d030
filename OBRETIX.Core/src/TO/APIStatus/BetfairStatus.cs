using System.Collections.Concurrent;

namespace OBRETIX.Core.TO.APIStatus
{
    /// <summary>
    /// Health of the session's loops, one CoreStatus per loop name (e.g. "marketStream").
    /// </summary>
    public class BetfairStatus
    {
        private ConcurrentDictionary<string, CoreStatus> coreStatus;

        public BetfairStatus()
        {
            this.coreStatus = new ConcurrentDictionary<string, CoreStatus>();
        }

        public ConcurrentDictionary<string, CoreStatus> CoreStatus
        {
            get { return this.coreStatus; }
        }
    }
}
