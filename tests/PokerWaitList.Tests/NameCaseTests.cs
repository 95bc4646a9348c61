/*
 * Checks NameCase. Normalize trims, collapses inner runs of spaces and capitalises each word, but
 * keeps mixed case such as "McDonald" as typed.
 */
using Xunit;

namespace PokerWaitList.Tests
{
    public class NameCaseTests
    {
        [Fact]
        public void NamesAreTidiedButMixedCaseIsKept()
        {
            Assert.Equal("Ann Lee", NameCase.Normalize("  ann   LEE "));
            Assert.Equal("Ronan McDonald", NameCase.Normalize("RONAN McDonald"));
            // The letter after the apostrophe stays lower case.
            Assert.Equal("José O'neil", NameCase.Normalize("josé o'neil"));
        }

        [Fact]
        public void EmojiAreStrippedAndLettersKept()
        {
            // StripEmoji drops the emoji and its skin-tone modifier but keeps the space before
            // them.
            Assert.Equal("Zoë ", NameCase.StripEmoji("Zoë 👍🏽"));
            Assert.Equal("Al-Amin, Jr.", NameCase.StripEmoji("Al-Amin,\u2764\uFE0F Jr.\u200D"));
            Assert.Equal("Ann 2", NameCase.StripEmoji("Ann ★2"));
        }
    }
}
