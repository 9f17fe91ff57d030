// Stand-in for the maker's web service proxy; see ServiceWT.cs.
namespace OBRETIX.Core.EvvoTroWCF
{
    public class NotificationResult
    {
        public int Id { get; set; }
        public string TitleEN { get; set; }
        public string TitlePT { get; set; }
        public string TitleES { get; set; }
        public string MessageEN { get; set; }
        public string MessagePT { get; set; }
        public string MessageES { get; set; }
    }
}
