/*
 * Tests SessionData, the static holder of the two list data sets and the settings data set. In
 * every test, calling Save or SaveSettings and then assigning DataDirectory to the test folder is
 * followed by checks on what the stores hold. The checks cover default settings, CloudIds kept
 * across a save, renumbering that skips pending deletions, and settings replaced by reference. The
 * settings file Datasetxml.xml is expected in the test folder.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

namespace PokerWaitList.Tests
{
    public class SessionDataTests : IDisposable
    {
        private readonly TestFolder folder = new TestFolder();
        public void Dispose() { folder.Dispose(); }

        /// <summary>
        /// Each call saves the first list once, which raises Changed once. Two calls give a count
        /// of 2.
        /// </summary>
        private static Table1.CallList12Row AddPlayer(string name, bool calledIn)
        {
            // As the add-player dialog adds to the first list.
            var list = SessionData.First.CallList12;
            var row = list.NewCallList12Row();
            // Rows.Count includes rows still pending deletion, so the third player added gets ID
            // 3.
            row.ID = list.Rows.Count + 1;
            row.Name = name;
            // The time is recorded only for a called-in player, and stays null otherwise.
            row.Date = calledIn ? "7:21 PM" : null;
            row.IsHere = calledIn;
            row.IsDeleted = "0";
            list.AddCallList12Row(row);
            // Accepting changes here is what later lets a Delete leave the row in Rows as Deleted.
            SessionData.First.AcceptChanges();
            SessionData.Save(SessionData.First);
            return row;
        }

        [Fact]
        public void NewFolderGivesDefaultSettings()
        {
            // A fresh folder yields exactly one settings row, holding these defaults.
            DataRow settings = SessionData.Settings.AppSettings.Rows.Cast<DataRow>().Single();
            Assert.Equal(15, settings["WaitTime"]);
            Assert.Equal(false, settings["DeletePlayers"]);
            Assert.Equal("List 2", settings["SecondListName"]);
            Assert.Equal(true, settings["ShowThirdList"]);
            Assert.Empty(SessionData.Second.CallList25.Rows);
        }

        [Fact]
        public void PlayersSavedComeBackWithTheirCloudIds()
        {
            int changed = 0;
            Action count = () => changed++;
            SessionData.Changed += count;
            try
            {
                var ann = AddPlayer("Ann Lee", true);
                var bob = AddPlayer("Bob Ray", false);
                Assert.Equal(2, changed);
                // Each added row has its own CloudId.
                Assert.NotEqual(ann["CloudId"], bob["CloudId"]);
                string annId = (string)ann["CloudId"];

                SessionData.DataDirectory = folder.Path;
                var rows = SessionData.First.CallList12.Cast<Table1.CallList12Row>().ToList();
                Assert.Equal(new[] { "Ann Lee", "Bob Ray" }, rows.Select(r => r.Name));
                Assert.Equal(annId, rows[0]["CloudId"]);
                Assert.Equal("7:21 PM", rows[0].Date);
                Assert.True(rows[0].IsHere);
                Assert.Null(rows[1].Date);
            }
            finally { SessionData.Changed -= count; }
        }

        [Fact]
        public void ResequenceNumbersLiveRowsInOrder()
        {
            AddPlayer("Ann", false); AddPlayer("Bob", false); AddPlayer("Cy", false);
            var list = SessionData.First.CallList12;
            // A removal still pending stays in Rows and takes no number.
            list.Rows[0].Delete();
            SessionData.Resequence(list);
            Assert.Equal(new object[] { 1, 2 }, list.Rows.Cast<DataRow>().Skip(1).Select(r => r["ID"]));
            Assert.Equal(new[] { "Bob", "Cy" }, list.Rows.Cast<DataRow>().Skip(1).Select(r => r["Name"]));
        }

        [Fact]
        public void SavedSettingsReplaceTheCurrentOnes()
        {
            var copy = (DataSet1)SessionData.Settings.Copy();
            copy.AppSettings.Rows[0]["VenueName"] = "River Room";
            SessionData.SaveSettings(copy);
            // SaveSettings adopts the given object itself as Settings, not a copy of it.
            Assert.Same(copy, SessionData.Settings);

            SessionData.DataDirectory = folder.Path;
            Assert.Equal("River Room", SessionData.Settings.AppSettings.Rows[0]["VenueName"]);
            Assert.True(File.Exists(Path.Combine(folder.Path, "Datasetxml.xml")));
        }
    }
}
