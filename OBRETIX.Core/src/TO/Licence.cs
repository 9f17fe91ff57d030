/*
 * Plain record of a licence's profile id, provider and next renewal date, with no logic.
 */
using System;

namespace OBRETIX.Core.TO
{
    public class Licence
    {
        public string ProfileId { get; set; }
        public string Provider { get; set; }
        public DateTime NextRenewalDate { get; set; }
    }
}
