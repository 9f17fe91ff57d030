namespace OBRETIX.Core.TO.Alerts
{
    /// <summary>
    /// One alert condition; alert filters list their conditions' descriptions.
    /// </summary>
    public class Condition
    {
        public string Description { get; set; }
    }
}
