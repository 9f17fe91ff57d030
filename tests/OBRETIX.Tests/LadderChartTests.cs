/*
 * Tests the ladder chart's margin text and the band heights and colours that its type selects.
 */
using System.Collections.Generic;
using OBRETIX.Core.TO;
using Xunit;

namespace OBRETIX.Tests
{
    public class LadderChartTests
    {
        [Fact]
        public void MarginNotifiesMarginTextOnlyOnAChange()
        {
            var chart = new LadderChart(1);
            var changed = new List<string>();
            chart.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            // Setting Margin to 12 twice is expected to raise a single PropertyChanged, named
            // MarginText rather than Margin, with 12 as the third of four values in the text.
            chart.Margin = 12;
            chart.Margin = 12;

            Assert.Equal("0,0,12,0", chart.MarginText);
            Assert.Equal(new[] { "MarginText" }, changed);
        }

        [Theory]
        [InlineData(1, "40*", "60*", "#5AB964", "#14499E")]
        [InlineData(2, "60*", "40*", "#14499E", "#ED1B2E")]
        public void TypeOneSwapsTheBands(int type, string top, string bottom, string topBackground, string bottomBackground)
        {
            // Types 1 and 2 are expected to swap the 40* and 60* heights. The colours are fixed
            // expected values and are not derived here.
            var chart = new LadderChart(type);
            Assert.Equal(top, chart.TopHeight);
            Assert.Equal(bottom, chart.BottomHeight);
            Assert.Equal(topBackground, chart.TopBackground);
            Assert.Equal(bottomBackground, chart.BottomBackground);
        }
    }
}
