namespace OBRETIX.Core.TO
{
    /// <summary>
    /// A node of the search tree; Factory only builds an empty list of them.
    /// </summary>
    public class MarketItem
    {
    }
}
