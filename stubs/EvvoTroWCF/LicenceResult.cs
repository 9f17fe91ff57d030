// Stand-in for the maker's web service proxy; see ServiceWT.cs.
using System;

namespace OBRETIX.Core.EvvoTroWCF
{
    public class LicenceResult
    {
        public string ProfileId { get; set; }
        public string Provider { get; set; }
        public DateTime? NextRenewalDate { get; set; }
        public string Email { get; set; }
    }
}
