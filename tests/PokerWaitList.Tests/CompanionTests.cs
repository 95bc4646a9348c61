/*
 * Tests CompanionConfig and CompanionAddressSettings, each run using a TestFolder that is disposed
 * afterwards. They cover saving and loading settings, how WAITLIST_TEST_DATA changes what loads as
 * enabled, chips left by gaming day with the charity cap, licence dates, and the address key. The
 * static constructor prepares a zone folder on non-Windows systems so CharityToday can run there.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace PokerWaitList.Tests
{
    public class CompanionTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly TestFolder folder = new TestFolder();
        public void Dispose() { folder.Dispose(); }

        static CompanionTests()
        {
            // CharityToday looks up the Windows zone name; on Linux a link of that name in a zone
            // folder of our own stands in for the Windows zone table.
            if (!Environment.OSVersion.Platform.ToString().StartsWith("Win"))
            {
                string zones = Path.Combine(Path.GetTempPath(), "waitlist-zones");
                Directory.CreateDirectory(zones);
                string link = Path.Combine(zones, "Eastern Standard Time");
                if (!File.Exists(link)) File.Copy("/usr/share/zoneinfo/America/New_York", link);
                Environment.SetEnvironmentVariable("TZDIR", zones);
            }
        }

        [Fact]
        public void SettingsComeBackAndTestDataKeepsAwayFromLiveServices()
        {
            // The variable's earlier value is restored in finally, so other tests see it
            // unchanged.
            string before = Environment.GetEnvironmentVariable("WAITLIST_TEST_DATA");
            try
            {
                new CompanionConfig { Enabled = true, Url = "https://waitlist.example", VenueId = Guid.NewGuid().ToString(), JoinMode = "Approval", EarlyJoinMinutes = 30 }.Save();
                Environment.SetEnvironmentVariable("WAITLIST_TEST_DATA", null);
                var loaded = CompanionConfig.Load();
                Assert.True(loaded.Enabled);
                Assert.Equal("Approval", loaded.JoinMode);
                Assert.Equal(30, loaded.EarlyJoinMinutes);

                Environment.SetEnvironmentVariable("WAITLIST_TEST_DATA", folder.Path);
                // With test data pointed at the folder, a config saved with an HTTPS address loads
                // disabled.
                Assert.False(CompanionConfig.Load().Enabled);
                new CompanionConfig { Enabled = true, Url = "http://127.0.0.1:5000" }.Save();
                // A config with a loopback HTTP address still loads enabled while test data is
                // set.
                Assert.True(CompanionConfig.Load().Enabled);
            }
            finally { Environment.SetEnvironmentVariable("WAITLIST_TEST_DATA", before); }
        }

        [Fact]
        public void ChipsCountOnlyOnTheirGamingDayAndCharityCapsThem()
        {
            // The gaming day comes from CharityToday, so the stored day matches whatever the local
            // zone is.
            string today = CompanionConfig.CharityToday().ToString("yyyy-MM-dd");
            var config = new CompanionConfig { ChipsLeft = "25000", ChipsLeftDay = today };
            Assert.Equal(25000m, config.ChipsToday());
            config.CharityGaming = true;
            // Charity gaming caps 25000 at 20000, while 1500.5 below the cap is kept as it is.
            Assert.Equal(20000m, config.ChipsToday());
            config.ChipsLeft = "1500.5";
            Assert.Equal(1500.5m, config.ChipsToday());

            config.ChipsLeftDay = CompanionConfig.CharityToday().AddDays(-1).ToString("yyyy-MM-dd");
            // A figure from another day is ignored: charity gaming then gives 20000, and without
            // it the result is null.
            Assert.Equal(20000m, config.ChipsToday());
            config.CharityGaming = false;
            Assert.Null(config.ChipsToday());
        }

        [Fact]
        public void CharityLicenseIsCurrentThroughBothDates()
        {
            DateTime today = CompanionConfig.CharityToday();
            // Start and end both today counts as current, so both dates are inclusive.
            var config = new CompanionConfig { CharityName = "Food Bank", CharityLicense = "L-1", CharityStart = today.ToString("yyyy-MM-dd"), CharityEnd = today.ToString("yyyy-MM-dd") };
            Assert.True(config.CharityCurrent());
            config.CharityEnd = today.AddDays(-1).ToString("yyyy-MM-dd");
            Assert.False(config.CharityCurrent());
            // An unreadable end date, or a licence number of only spaces, makes the licence not
            // current.
            config.CharityEnd = "next year";
            Assert.False(config.CharityCurrent());
            config.CharityEnd = today.ToString("yyyy-MM-dd");
            config.CharityLicense = " ";
            Assert.False(config.CharityCurrent());
        }

        [Fact]
        public void AddressKeyIgnoresCaseAndSpaces()
        {
            // Country " us" with postal code "12180 " gives the same key as "US" with "12180" once
            // case and surrounding spaces are ignored, while a different street number gives a
            // different key.
            var typed = new CompanionAddressSettings { Country = " us", PostalCode = "12180 " }.Key(new CompanionConfig { StreetAddress = "1 Main St", City = "Troy", Region = "NY" });
            var again = new CompanionAddressSettings { Country = "US", PostalCode = "12180" }.Key(new CompanionConfig { StreetAddress = " 1 MAIN ST", City = "troy", Region = "ny" });
            var moved = new CompanionAddressSettings { Country = "US", PostalCode = "12180" }.Key(new CompanionConfig { StreetAddress = "2 Main St", City = "Troy", Region = "NY" });
            Assert.Equal(typed, again);
            Assert.NotEqual(typed, moved);
        }
    }
}
