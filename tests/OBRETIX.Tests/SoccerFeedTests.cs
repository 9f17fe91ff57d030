/*
 * Tests how the soccer feed types read JSON with Json.NET. The inputs use single-quoted JSON,
 * which Json.NET accepts.
 */
using Newtonsoft.Json;
using OBRETIX.Core.TO.Soccer;
using Xunit;

namespace OBRETIX.Tests
{
    public class SoccerFeedTests
    {
        [Fact]
        public void GamesDropDuplicateMatchIds()
        {
            // The repeated m1 is expected to be dropped, with the first-seen order kept.
            var g = JsonConvert.DeserializeObject<Games>("{'soccer':['m1','m2','m1']}");
            Assert.Equal(new[] { "m1", "m2" }, g.MatchIds);
        }

        [Fact]
        public void EventCarriesEveryDataEntry()
        {
            // The data keys are expected in document order, 7 then 8.
            var e = JsonConvert.DeserializeObject<Event>(
                "{'type':'event','flush':true,'match_id':'m1','data':{'7':{'minute':12},'8':{'minute':30}}}");
            Assert.True(e.Flush);
            Assert.Equal("m1", e.MatchId);
            Assert.Equal(new[] { "7", "8" }, e.Data.Keys);
        }

        [Fact]
        public void InfoReadsItsItemsAndLeavesMissingOnesNull()
        {
            // An item missing from the data object, referee here, is expected to stay null.
            var i = JsonConvert.DeserializeObject<Info>(
                "{'type':'info','match_id':'m1','data':{'venue':{'value':'Anfield'},'coach_team_b':{'value':'B'},'attendance':{'value':'50000'}}}");
            Assert.NotNull(i.Data.Venue);
            Assert.NotNull(i.Data.CoachTeamB);
            Assert.NotNull(i.Data.Attendance);
            Assert.Null(i.Data.Referee);
        }
    }
}
