namespace OBRETIX.Core.TO
{
    /// <summary>
    /// The open stake at one price of one side, and whether any bet there persists in play.
    /// </summary>
    public class UnmatchedData
    {
        public double Unmatched { get; set; }
        public bool IsPersist { get; set; }
    }
}
