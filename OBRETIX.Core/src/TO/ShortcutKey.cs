namespace OBRETIX.Core.TO
{
    /// <summary>
    /// A keyboard shortcut of the user's settings; Factory only keeps the list.
    /// </summary>
    public class ShortcutKey
    {
    }
}
