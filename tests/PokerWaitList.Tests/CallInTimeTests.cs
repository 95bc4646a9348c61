/*
 * Tests CallInTime. Both 12-hour and 24-hour clocks parse with spaces trimmed, and Elapsed counts
 * minutes since a call, running past midnight. Unreadable text makes Elapsed throw, while Display
 * returns it unchanged.
 */
using System;
using Xunit;

namespace PokerWaitList.Tests
{
    public class CallInTimeTests
    {
        [Fact]
        public void CountdownReadsBothClocksAndRunsPastMidnight()
        {
            DateTime twelve, twentyFour;
            Assert.True(CallInTime.TryParse(" 7:21 PM ", out twelve));
            Assert.True(CallInTime.TryParse("19:21", out twentyFour));
            Assert.Equal(twelve.TimeOfDay, twentyFour.TimeOfDay);
            Assert.False(CallInTime.TryParse("soon", out twelve));

            var at = new DateTime(2026, 3, 2, 19, 36, 0);
            // 7:21 PM to 19:36 is 15 minutes.
            Assert.Equal(15, CallInTime.Elapsed("7:21 PM", at).TotalMinutes);
            // A call before midnight seen after it was made yesterday.
            Assert.Equal(20, CallInTime.Elapsed("11:50 PM", new DateTime(2026, 3, 3, 0, 10, 0)).TotalMinutes);
            Assert.Throws<FormatException>(() => CallInTime.Elapsed("soon", at));
        }

        [Fact]
        public void DisplayShowsTwelveHourFormAndKeepsTextItCannotRead()
        {
            // 24-hour input comes back in 12-hour form.
            Assert.Equal("7:05 PM", CallInTime.Display("19:05"));
            Assert.Equal("at the bar", CallInTime.Display("at the bar"));
        }
    }
}
