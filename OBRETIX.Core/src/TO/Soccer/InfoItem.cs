namespace OBRETIX.Core.TO.Soccer
{
    /// <summary>
    /// One item of a match's info (venue, referee, ...); no field of it is read here.
    /// </summary>
    public class InfoItem
    {
    }
}
