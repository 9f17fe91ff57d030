namespace OBRETIX.Core.TO.Soccer
{
    /// <summary>
    /// One entry of an Event's data map; no field of it is read here.
    /// </summary>
    public class EventData
    {
    }
}
