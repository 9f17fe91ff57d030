/*
 * Tests stepping along the odds ladder and finding a price's position on it in Tool.
 */
using OBRETIX.Core;
using Xunit;

namespace OBRETIX.Tests
{
    public class ToolTests
    {
        [Theory]
        [InlineData(1.99, 1, 2.0)]
        [InlineData(2.0, 1, 2.02)]
        [InlineData(2.02, -1, 2.0)]
        [InlineData(10.0, 1, 10.5)]
        [InlineData(100.0, -1, 95.0)]
        [InlineData(1.02, -5, 1.01)]
        [InlineData(990.0, 3, 1000.0)]
        public void GetOddMovesAlongTheLadderWithinItsEnds(double odd, int ticks, double expected)
        {
            // The cases show the step size changing at 2.0: 1.99 up one gives 2.0, and 2.0 up one
            // gives 2.02. They also show clamping at the ends: 1.02 down five stops at 1.01, and
            // 990 up three stops at 1000.
            Assert.Equal(expected, Tool.GetOdd(odd, ticks));
        }

        [Fact]
        public void GetOddIndexGivesThePositionOnTheLadder()
        {
            // 1.01 is index 0 and 1000 is index 349, so the ladder holds 350 prices.
            Assert.Equal(0, Tool.GetOddIndex(1.01));
            Assert.Equal(99, Tool.GetOddIndex(2.0));
            Assert.Equal(349, Tool.GetOddIndex(1000));
        }
    }
}
