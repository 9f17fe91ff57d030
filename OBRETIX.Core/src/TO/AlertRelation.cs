/*
 * Holds a market identifier with a condition status, which the constructor always starts at
 * ConditionStatus.NONE.
 */
namespace OBRETIX.Core.TO
{
    public class AlertRelation
    {
        public AlertRelation(string marketId)
        {
            MarkeId = marketId;
            Status = ConditionStatus.NONE;
        }


        public string MarkeId { get; set; }
        public ConditionStatus Status { get; set; }

    }

}
