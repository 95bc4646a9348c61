using Xunit;
namespace PokerWaitList.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Parse() { System.DateTime t; Assert.True(CallInTime.TryParse("7:21 PM", out t)); }
    }
}
