/*
 * Four search levels: event type, competition, event, market.
 */
namespace OBRETIX.Core.TO
{
    public enum SearchTypeEnum
    {
        EVENT_TYPE,
        COMPETITION,
        EVENT,
        MARKET
    }
}
