/*
 * Tests RowStatus, which holds per-row state keyed by string id, and HereClock. The state covers
 * status codes, a seated list, alert sending, dismissals and check-in. The state is static, so
 * each test makes fresh Guid ids that no other test touches.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace PokerWaitList.Tests
{
    public class PhoneRowTests
    {
        private static string NewId() { return Guid.NewGuid().ToString(); }

        [Fact]
        public void ReadyToSeatFollowsTheStatusAndTheSeatedList()
        {
            string onTheWay = NewId(), ready = NewId(), waiting = NewId();
            // Replace sets the whole code table at once. Only "OnTheWay" makes a row ready on its
            // own.
            RowStatus.Replace(new[] { Pair(onTheWay, "OnTheWay"), Pair(ready, "Ready"), Pair(waiting, "Waiting") });
            RowStatus.SetSeatedList(new string[0]);
            Assert.True(RowStatus.ReadyToSeat(onTheWay));
            Assert.False(RowStatus.ReadyToSeat(ready));
            Assert.False(RowStatus.ReadyToSeat(waiting));
            // The seated list is given an upper-case copy of a lower-case Guid string and still
            // matches, so the comparison ignores case.
            RowStatus.SetSeatedList(new[] { ready.ToUpperInvariant() });
            Assert.True(RowStatus.ReadyToSeat(ready));
            // An id with no code gives an empty string, not null.
            Assert.Equal("", RowStatus.Code(NewId()));
        }

        [Fact]
        public void AlertsAreSentOnceAndDismissalsClear()
        {
            string id = NewId();
            // StartSending returns true only for the first claim on an id, so an alert goes out
            // once until StopSending.
            Assert.True(RowStatus.StartSending(id));
            Assert.False(RowStatus.StartSending(id));
            Assert.True(RowStatus.Sending(id));
            RowStatus.StopSending(id);
            Assert.False(RowStatus.Sending(id));
            // A blank id is refused.
            Assert.False(RowStatus.StartSending(" "));

            RowStatus.Dismiss(id);
            Assert.True(RowStatus.Dismissed(id));
            RowStatus.ClearDismissed(id);
            Assert.False(RowStatus.Dismissed(id));
        }

        [Fact]
        public void RowsOfTheListsSayWhoIsHereAndTheirIds()
        {
            var list = new Table1().CallList12;
            var here = list.NewCallList12Row(); here.IsHere = false; list.AddCallList12Row(here);
            var called = list.NewCallList12Row(); called.IsHere = true; list.AddCallList12Row(called);
            var unknown = list.NewCallList12Row(); list.AddCallList12Row(unknown);
            var view = list.DefaultView.Cast<DataRowView>().ToList();
            // CheckedIn is true for a row whose IsHere is false. It is false for a row whose
            // IsHere is true and for a row where IsHere was never set.
            Assert.True(RowStatus.CheckedIn(view[0]));
            Assert.False(RowStatus.CheckedIn(view[1]));
            Assert.False(RowStatus.CheckedIn(view[2]));
            Assert.Equal(here["CloudId"], RowStatus.IdOf(view[0]));
            // A player with CalledIn false likewise counts as checked in.
            Assert.True(RowStatus.CheckedIn(new AdditionalPlayer { CalledIn = false }));
            var player = new AdditionalPlayer();
            Assert.Equal(player.CloudId, RowStatus.IdOf(player));

            // AcceptChanges comes first so that Delete marks the row Deleted instead of removing a
            // newly added row outright. view[0] still refers to that row.
            list.AcceptChanges();
            here.Delete();
            Assert.False(RowStatus.CheckedIn(view[0]));
            Assert.Null(RowStatus.IdOf(view[0]));
        }

        [Fact]
        public void HereClockShowsTheWaitAndForgetsWhoLeft()
        {
            string id = NewId();
            // A stamp 95 minutes ago reads "1h 35m".
            HereClock.Note(id, DateTime.Now.AddMinutes(-95));
            Assert.Equal("1h 35m", HereClock.Text(id));
            // Without a time the first stamp stays.
            HereClock.Note(id, null);
            Assert.Equal("1h 35m", HereClock.Text(id));
            // A later stamp replaces the first one. A time in the future shows "0m" rather than a
            // negative wait.
            HereClock.Note(id, DateTime.Now.AddMinutes(5));
            Assert.Equal("0m", HereClock.Text(id));
            // Keep drops every id not in the given set, so with an empty set the text for the id
            // becomes empty.
            HereClock.Keep(new System.Collections.Generic.HashSet<string>());
            Assert.Equal("", HereClock.Text(id));
        }

        private static System.Collections.Generic.KeyValuePair<string, string> Pair(string id, string code)
        { return new System.Collections.Generic.KeyValuePair<string, string>(id, code); }
    }
}
