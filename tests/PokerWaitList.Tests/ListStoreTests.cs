/*
 * Tests two file-backed stores: the store that keeps extra lists in an XML file, and the labels
 * that replace the word "player" in displayed text. Each test points a store's static FilePath
 * into its own TestFolder. The first test saves, clears the store's cached static fields through
 * reflection, reloads from the file, then checks that resaving unchanged lists writes nothing and
 * raises no Changed event, while a reorder writes once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace PokerWaitList.Tests
{
    public class ListStoreTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test and calls Dispose after it, so each test gets
        /// its own folder.
        /// </summary>
        private readonly TestFolder folder = new TestFolder();
        public void Dispose() { folder.Dispose(); }

        // As after a restart: the next Load reads the file again.
        private static void ForgetLoadedTables()
        {
            // Nulls the private statics "current" and "savedBytes". If either field were renamed,
            // GetField would return null and SetValue would throw, failing every test that calls
            // this.
            foreach (string name in new[] { "current", "savedBytes" })
                typeof(AdditionalTableStore).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        [Fact]
        public void ExtraListsComeBackNumberedByPositionAndUnchangedSavesWriteNothing()
        {
            AdditionalTableStore.FilePath = Path.Combine(folder.Path, "AdditionalTables.xml");
            var table = new AdditionalTable { Name = "Table Change" };
            table.Players.Add(new AdditionalPlayer { Name = "Ann" });
            table.Players.Add(new AdditionalPlayer { Name = "Bob", CalledIn = true, Date = "7:21 PM" });
            AdditionalTableStore.Save(new List<AdditionalTable> { table });
            // Save numbers the players by their position on the very objects it is given: Ann gets
            // 1 and Bob gets 2.
            Assert.Equal(new[] { 1, 2 }, table.Players.Select(p => p.ID));

            // Without this, Load could return the cached list instead of reading the file.
            ForgetLoadedTables();
            var loaded = AdditionalTableStore.Load().Single();
            Assert.Equal(table.Id, loaded.Id);
            Assert.True(loaded.IsCompact);
            // CloudIds survive the round trip, so loading keeps each player's identity instead of
            // making a new one.
            Assert.Equal(table.Players.Select(p => p.CloudId), loaded.Players.Select(p => p.CloudId));
            Assert.Equal("7:21 PM", loaded.Players[1].Date);
            Assert.True(loaded.Players[1].CalledIn);

            int writes = AdditionalTableStore.XmlWriteCount, changes = 0;
            Action count = () => changes++;
            // Changed is static and outlives the test, so the handler is removed in the finally
            // block.
            AdditionalTableStore.Changed += count;
            try
            {
                // Load returns the cached objects, and saving them without edits must leave both
                // the write count and the change count as they were.
                AdditionalTableStore.Save(AdditionalTableStore.Load());
                Assert.Equal(writes, AdditionalTableStore.XmlWriteCount);
                Assert.Equal(0, changes);

                // Moving Bob up renumbers both players and is written.
                loaded.Players.Reverse();
                // This Load returns the same list that holds "loaded", so the reversed order is
                // what gets saved.
                AdditionalTableStore.Save(AdditionalTableStore.Load());
                Assert.Equal(writes + 1, AdditionalTableStore.XmlWriteCount);
                Assert.Equal(1, changes);
                // Bob is now first, so Save renumbered him to 1 on the same object.
                Assert.Equal("Bob", loaded.Players.Single(p => p.ID == 1).Name);
            }
            finally { AdditionalTableStore.Changed -= count; }
        }

        [Fact]
        public void ParticipantLabelsAreCheckedAndFollowTheTextsCase()
        {
            ParticipantTerms.FilePath = Path.Combine(folder.Path, "ParticipantLabels.xml");
            // A whitespace-only singular, a singular of 81 characters, a third label of 21
            // characters and a label containing a newline are each rejected.
            Assert.Throws<ArgumentException>(() => ParticipantTerms.Save(" ", "Guests", "Table"));
            Assert.Throws<ArgumentException>(() => ParticipantTerms.Save(new string('G', 81), "Guests", "Table"));
            Assert.Throws<ArgumentException>(() => ParticipantTerms.Save("Guest", "Guests", new string('T', 21)));
            Assert.Throws<ArgumentException>(() => ParticipantTerms.Save("Guest", "Gue\nsts", "Table"));

            // The surrounding spaces are trimmed, as the "Add guest" result shows.
            ParticipantTerms.Save(" Guest ", "Guests", "Table");
            Assert.True(File.Exists(ParticipantTerms.FilePath));
            Assert.Equal("Add guest", ParticipantTerms.Format("Add player"));
            Assert.Equal("Guests here / total guests", ParticipantTerms.Format("Players here / total players"));
            // Matching ignores case. An all-caps "PLAYER" comes out as "Guest", and "replayer" is
            // left alone, so only whole words are replaced.
            Assert.Equal("Guest Name, replayer", ParticipantTerms.Format("PLAYER Name, replayer"));
            // Puts the default labels back, because ParticipantTerms is static and later tests in
            // the same run would see "Guest".
            ParticipantTerms.Save("Player", "Players", "Seat");
        }
    }
}
