// Stand-in for the maker's web service proxy; see ServiceWT.cs.
using System;

namespace OBRETIX.Core.EvvoTroWCF
{
    public class VersionResult
    {
        public string Number { get; set; }
        public string DownloadUrl { get; set; }
        public DateTime CreationDate { get; set; }
        public string Features { get; set; }
        public string FeaturesPT { get; set; }
        public string FeaturesES { get; set; }
    }
}
