/*
 * Holds an integer Id plus a title and a message in each of three variants suffixed EN, PT and ES,
 * with no behavior.
 */
namespace OBRETIX.Core.TO
{
    public class Notification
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
