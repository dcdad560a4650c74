using System;
using Xunit;

namespace UMS.Tests
{
    public class ElapsedTimeTests
    {
        [Fact]
        public void GetElapsedTime_TruncatesEachPart()
        {
            var um = new UserManagement.UserManagement();
            var start = new DateTime(2024, 1, 1, 8, 0, 0);
            Assert.Equal("00:40:00", um.GetElapsedTime(start, start.AddMinutes(40)));
            Assert.Equal("01:59:59", um.GetElapsedTime(start, start.AddSeconds(7199.6)));
        }
    }
}
