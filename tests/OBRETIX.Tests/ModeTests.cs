/*
 * Checks that Mode raises PropertyChanged for IsTrainingMode only when the value actually changes.
 */
using System.Collections.Generic;
using OBRETIX.Core;
using Xunit;

namespace OBRETIX.Tests
{
    public class ModeTests
    {
        [Fact]
        public void IsTrainingModeNotifiesOnlyARealChange()
        {
            var mode = new Mode();
            var changed = new List<string>();
            mode.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            // Setting false first raises nothing, which means the default is false, so the four
            // sets give exactly two events.
            mode.IsTrainingMode = false;
            mode.IsTrainingMode = true;
            mode.IsTrainingMode = true;
            mode.IsTrainingMode = false;

            Assert.Equal(new[] { "IsTrainingMode", "IsTrainingMode" }, changed);
        }
    }
}
