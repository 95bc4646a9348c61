/*
 * Keeps user-created player lists in memory and saves them as XML, writing only when the
 * serialized bytes differ from what was last loaded or written. It also keeps two sets of
 * per-player state for the whole session, keyed by ID without regard to case: arrival clocks in
 * HereClock and status codes and flags in RowStatus. Callers fill both. Two WPF converters read
 * that state for either a DataRowView with IsHere and CloudId columns or an AdditionalPlayer.
 * HereWaitConverter renders a waiting time, and AlertIconConverter decides whether an alert icon
 * is shown from phone membership, status code, dismissal and position on a Must Move list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace PokerWaitList
{
    /// <summary>
    /// User-created player list (lists beyond the built-in ones).
    /// Every list is a named, ordered list of players persisted to
    /// AdditionalTables.xml.
    /// </summary>
    public class AdditionalTable
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool Visible { get; set; }
        public List<AdditionalPlayer> Players { get; set; }

        public AdditionalTable()
        {
            // XmlSerializer runs this constructor before setting properties, so a loaded table
            // keeps the Id stored in the file; the fresh 32-hex-digit "N" GUID survives only when
            // the XML has no Id element.
            Id = Guid.NewGuid().ToString("N");
            Visible = true;
            Players = new List<AdditionalPlayer>();
        }

        /// <summary>Compact rendering - "Must Move" and "Table Change" are
        /// short helper lists.</summary>
        public bool IsCompact
        {
            get
            {
                // Name must be non-null here, since Trim is called on it; the test ignores case
                // and surrounding spaces, so " must move " is compact too.
                return string.Equals(Name.Trim(), "Must Move", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Name.Trim(), "Table Change", StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    public static class AdditionalTableStore
    {
        /// <summary>
        /// Computed once, when the type is first used; reassigning it later does not clear the
        /// cache, so Load keeps returning the list it already holds.
        /// </summary>
        public static string FilePath = System.IO.Path.Combine(SessionData.DataDirectory, "AdditionalTables.xml");

        /// <summary>Raised after the tables were written to disk.</summary>
        public static event System.Action Changed;

        /// <summary>
        /// Producing bytes in memory lets Save compare them with savedBytes before any disk work.
        /// </summary>
        private static byte[] Serialize(List<AdditionalTable> tables)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                new XmlSerializer(typeof(List<AdditionalTable>)).Serialize(ms, tables);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// The one list instance handed to every Load caller; Save replaces it with whatever list
        /// it is given, whether or not it writes.
        /// </summary>
        private static List<AdditionalTable> current;
        /// <summary>
        /// Serialized form of the list last loaded or written; stays null until a file is read or a
        /// real write happens.
        /// </summary>
        private static byte[] savedBytes;

        /// <summary>Count of real reads from disk (cache misses).</summary>
        public static int XmlReadCount { get; private set; }

        /// <summary>Count of real writes to disk (not suppressed no-op saves).</summary>
        public static int XmlWriteCount { get; private set; }

        /// <summary>
        /// Every caller after the first gets the same list object, so edits made through one caller
        /// are visible to the others even before Save.
        /// </summary>
        public static List<AdditionalTable> Load()
        {
            if (current != null) return current;
            // With no file, savedBytes stays null, so the first Save writes even an empty list.
            if (!File.Exists(FilePath))
                return current = new List<AdditionalTable>();
            using (var fs = File.OpenRead(FilePath))
                current = (List<AdditionalTable>)new XmlSerializer(typeof(List<AdditionalTable>)).Deserialize(fs);
            XmlReadCount++;
            // Comparing against this serializer's own output means a file formatted differently on
            // disk, but with the same content, does not cause a write on the next unchanged Save.
            savedBytes = Serialize(current);
            return current;
        }

        public static void Save(List<AdditionalTable> tables)
        {
            // Number each player by its position in its table.
            foreach (AdditionalTable t in tables)
                for (int i = 0; i < t.Players.Count; i++) t.Players[i].ID = i + 1;

            // Renumbering runs first so that IDs are part of the bytes; moving a player from
            // position 3 to 1 changes the IDs and therefore forces a write.
            var bytes = Serialize(tables);
            // A save that changes nothing does no disk work: no write, no
            // signal to listeners.
            if (savedBytes != null && System.Linq.Enumerable.SequenceEqual(savedBytes, bytes))
            {
                // Even a skipped write points the cache at the caller's list, so the next Load
                // returns it.
                current = tables;
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            string tmp = FilePath + ".tmp";
            // Writing the whole file to .tmp first leaves the existing XML as it was if this write
            // fails; File.Replace then swaps it in and keeps the former file as .bak, while Move
            // covers the first save, when there is nothing to replace.
            File.WriteAllBytes(tmp, bytes);
            if (File.Exists(FilePath)) File.Replace(tmp, FilePath, FilePath + ".bak");
            else File.Move(tmp, FilePath);
            // Cache, bytes and counter change only after the disk steps succeed, so an exception
            // leaves them as before and the next Save tries the write again.
            current = tables;
            savedBytes = bytes;
            XmlWriteCount++;
            // Raised synchronously on the saving thread, and only for real writes.
            if (Changed != null) Changed();
        }
    }

    /// <summary>
    /// Per-player "here since" clocks: stamped when first noted, dropped
    /// when the player leaves the live set.
    /// </summary>
    internal static class HereClock
    {
        private static readonly System.Collections.Generic.Dictionary<string, DateTime> since =
            new System.Collections.Generic.Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A known arrival time always overwrites; without one, only the first stamp is kept, so
        /// Note(id, null) at 10:00 and again at 10:05 leaves 10:00.
        /// </summary>
        public static void Note(string id, DateTime? arrived)
        {
            if (string.IsNullOrWhiteSpace(id)) return;
            if (arrived.HasValue) since[id] = arrived.Value;
            else if (!since.ContainsKey(id)) since[id] = DateTime.Now;
        }

        public static void Keep(System.Collections.Generic.HashSet<string> live)
        {
            // Keys are copied to a list before removal, because removing from a Dictionary while
            // enumerating its keys throws; matching uses live's own comparer.
            foreach (string id in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(since.Keys, id => !live.Contains(id))))
                since.Remove(id);
        }

        /// <summary>
        /// Example: 95 minutes gives TotalHours 1.58, so "1h 35m"; 59 minutes gives "59m"; a stamp
        /// in the future clamps to "0m"; an unknown ID gives "".
        /// </summary>
        public static string Text(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return "";
            if (!since.TryGetValue(id, out DateTime t)) return "";
            TimeSpan d = DateTime.Now - t;
            if (d < TimeSpan.Zero) d = TimeSpan.Zero;
            return d.TotalHours >= 1
                ? ((int)d.TotalHours) + "h " + d.Minutes + "m"
                : ((int)d.TotalMinutes) + "m";
        }
    }

    public class HereWaitConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string id;
            if (value is System.Data.DataRowView row)
            {
                // Rows that are deleted or detached are turned away before any field is read.
                if (row.Row.RowState == System.Data.DataRowState.Deleted || row.Row.RowState == System.Data.DataRowState.Detached) return "";
                // A time shows only when IsHere holds a value and that value is false.
                if (row.Row.IsNull("IsHere") || System.Convert.ToBoolean(row["IsHere"])) return "";
                id = System.Convert.ToString(row["CloudId"]);
            }
            else
            {
                // Null, any other type, or a player with CalledIn set renders as "".
                AdditionalPlayer player = value as AdditionalPlayer;
                if (player == null || player.CalledIn) return "";
                id = player.CloudId;
            }
            return HereClock.Text(id);
        }

        /// <summary>
        /// One-way binding: DoNothing leaves the source untouched.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        { return System.Windows.Data.Binding.DoNothing; }
    }

    /// <summary>Session-local status codes of waiting players, plus which
    /// players are phone rows, dismissed, being sent to, or seated.</summary>
    public static class RowStatus
    {
        /// <summary>
        /// Codes are compared with exact case elsewhere ("OnTheWay", "Seating", "Ready"), though
        /// the keys ignore case.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> values =
            new System.Collections.Generic.Dictionary<string, string>(
                System.StringComparer.OrdinalIgnoreCase);

        /// <summary>Cloud IDs of phone rows.</summary>
        private static readonly System.Collections.Generic.HashSet<string> phoneIds =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>Cloud IDs whose signal has been dismissed.</summary>
        private static readonly System.Collections.Generic.HashSet<string> dismissed =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// IDs with a send in progress; see StartSending for how a repeat is refused.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> sending =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>Cloud IDs of players currently on a table's seated
        /// list.</summary>
        private static readonly System.Collections.Generic.HashSet<string> seatedList =
            new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static void SetSeatedList(System.Collections.Generic.IEnumerable<string> ids)
        {
            // Replaces the whole set, so any ID left out of the new batch stops counting as
            // seated.
            seatedList.Clear();
            foreach (string id in ids)
                if (!string.IsNullOrWhiteSpace(id)) seatedList.Add(id);
        }

        public static bool OnSeatedList(string id)
        {
            return !string.IsNullOrWhiteSpace(id) && seatedList.Contains(id);
        }

        /// <summary>The player is on the way or seating, or Ready while on
        /// the seated list.</summary>
        public static bool ReadyToSeat(string id)
        {
            // "Ready" counts only while the player is on the seated list; "Ready" off the list
            // gives false.
            string code = Code(id);
            return code == "OnTheWay" || code == "Seating"
                || (code == "Ready" && OnSeatedList(id));
        }

        public static bool Sending(string id)
        { return !string.IsNullOrWhiteSpace(id) && sending.Contains(id); }

        /// <summary>
        /// HashSet.Add returns false when the ID is already present, so a second StartSending
        /// returns false until StopSending runs.
        /// </summary>
        public static bool StartSending(string id)
        { return !string.IsNullOrWhiteSpace(id) && sending.Add(id); }

        /// <summary>
        /// Only null is filtered here; a blank ID is never in the set, so removing it does nothing.
        /// </summary>
        public static void StopSending(string id)
        { if (id != null) sending.Remove(id); }

        /// <summary>Replaces all status codes with the given ones.</summary>
        public static void Replace(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> entries)
        {
            // Clearing first means players missing from entries lose their code; for a repeated
            // key the last value wins, and a null value is stored as "".
            values.Clear();
            foreach (System.Collections.Generic.KeyValuePair<string, string> entry in entries)
                if (!string.IsNullOrWhiteSpace(entry.Key)) values[entry.Key] = entry.Value ?? "";
        }

        /// <summary>Replaces the set of phone rows.</summary>
        public static void SetPhone(System.Collections.Generic.IEnumerable<string> ids)
        {
            phoneIds.Clear();
            foreach (string id in ids)
                if (!string.IsNullOrWhiteSpace(id)) phoneIds.Add(id);
        }

        /// <summary>Sets the status code of one player.</summary>
        public static void Set(string id, string status)
        {
            if (string.IsNullOrWhiteSpace(id)) return;
            values[id] = status ?? "";
        }

        public static string Code(string id)
        {
            string status;
            // Blank, unknown and null-valued IDs all read as "".
            return string.IsNullOrWhiteSpace(id) || !values.TryGetValue(id, out status) ? "" : (status ?? "");
        }

        public static bool IsPhone(string id)
        { return !string.IsNullOrWhiteSpace(id) && phoneIds.Contains(id); }

        /// <summary>Marks the player's signal as dismissed.</summary>
        public static void Dismiss(string id)
        {
            // Stays dismissed until ClearDismissed; neither Replace nor SetPhone touches this set.
            if (!string.IsNullOrWhiteSpace(id)) dismissed.Add(id);
        }

        /// <summary>Lets the next signal for the player through again.</summary>
        public static void ClearDismissed(string id)
        {
            if (!string.IsNullOrWhiteSpace(id)) dismissed.Remove(id);
        }

        public static bool Dismissed(string id)
        { return !string.IsNullOrWhiteSpace(id) && dismissed.Contains(id); }

        /// <summary>True for a row not marked here; a deleted or detached
        /// row is never read.</summary>
        public static bool CheckedIn(object item)
        {
            // For a row, true only when IsHere holds a value and it is false; for a player, when
            // CalledIn is false; any other item gives false.
            if (item is System.Data.DataRowView drv)
            {
                if (drv.Row.RowState == System.Data.DataRowState.Deleted
                    || drv.Row.RowState == System.Data.DataRowState.Detached) return false;
                return !drv.Row.IsNull("IsHere") && !System.Convert.ToBoolean(drv["IsHere"]);
            }
            AdditionalPlayer player = item as AdditionalPlayer;
            return player != null && !player.CalledIn;
        }

        public static string IdOf(object item)
        {
            if (item is System.Data.DataRowView drv)
            {
                if (drv.Row.RowState == System.Data.DataRowState.Deleted
                    || drv.Row.RowState == System.Data.DataRowState.Detached) return null;
                // Convert.ToString turns DBNull into "", which every RowStatus check treats like a
                // blank ID.
                return System.Convert.ToString(drv["CloudId"]);
            }
            AdditionalPlayer player = item as AdditionalPlayer;
            return player == null ? null : player.CloudId;
        }
    }

    public class AlertIconConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string id = RowStatus.IdOf(value);
            // Only phone rows get a signal.
            if (!RowStatus.IsPhone(id)) return System.Windows.Visibility.Collapsed;
            string code = RowStatus.Code(id);
            // "check" shows for OnTheWay, "seat" for ReadyToSeat, and anything else, null
            // included, uses the default alert. Example: a phone row with code "Ready", checked
            // in, not dismissed and first on a Must Move list is Visible; the same row with
            // "Seating" is Collapsed.
            string mode = parameter as string;
            bool show;
            if (string.Equals(mode, "check", StringComparison.OrdinalIgnoreCase))
                show = code == "OnTheWay";
            else if (string.Equals(mode, "seat", StringComparison.OrdinalIgnoreCase))
                show = RowStatus.ReadyToSeat(id);
            else
                show = (RowStatus.CheckedIn(value) || RowStatus.OnSeatedList(id))
                    && code != "OnTheWay" && code != "Seating"
                    && !RowStatus.Dismissed(id) && MustMoveAlertAllowed(value);
            return show ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        // Must Move may have exactly one alertable player at a time: the player at
        // the top of the table. A row is alertable unless this is a Must Move table
        // and the row is below the top.
        private static bool MustMoveAlertAllowed(object value)
        {
            if (value is System.Data.DataRowView drv)
            {
                if (drv.Row.RowState == System.Data.DataRowState.Deleted
                    || drv.Row.RowState == System.Data.DataRowState.Detached
                    || drv.Row.Table == null) return true;   // a gone row asks no questions
                // A built-in list counts as Must Move by which DataTable instance it is and the
                // name configured for it.
                return !IsMustMoveTable(drv.Row.Table) || IsFirstRow(drv.Row);
            }
            // Additional table: the winner is the first player of the table.
            AdditionalPlayer player = value as AdditionalPlayer;
            if (player == null) return true;
            // Finds the list containing the player through the first MainWindow among the
            // application's windows; with no application, no window or no such list, the alert is
            // allowed.
            var win = System.Windows.Application.Current == null ? null
                : System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OfType<MainWindow>(System.Windows.Application.Current.Windows));
            AdditionalTable table = win == null || win.AdditionalTables == null ? null
                : System.Linq.Enumerable.FirstOrDefault(win.AdditionalTables, t => t.Players != null && t.Players.Contains(player));
            if (table == null || !IsMustMoveName(table.Name)) return true;
            // The top player must be the very same instance; an empty list allows no one.
            return table.Players.Count > 0 && ReferenceEquals(table.Players[0], player);
        }

        private static bool IsFirstRow(System.Data.DataRow row)
        {
            // The first row still present, in Rows order: with rows [deleted A, B, C], B is first.
            foreach (System.Data.DataRow r in row.Table.Rows)
                if (r.RowState != System.Data.DataRowState.Deleted && r.RowState != System.Data.DataRowState.Detached)
                    return ReferenceEquals(r, row);
            return false;
        }

        private static bool IsMustMoveTable(System.Data.DataTable table)
        {
            // With no settings row, no built-in list counts as Must Move.
            if (SessionData.Settings.AppSettings.Rows.Count == 0) return false;
            System.Data.DataRow app = SessionData.Settings.AppSettings.Rows[0];
            if (ReferenceEquals(table, SessionData.First.CallList12)) return IsMustMoveName(System.Convert.ToString(app["FirstListName"]));
            if (ReferenceEquals(table, SessionData.Second.CallList25)) return IsMustMoveName(System.Convert.ToString(app["SecondListName"]));
            if (ReferenceEquals(table, SessionData.Third.CallListRXR)) return IsMustMoveName(System.Convert.ToString(app["ThirdListName"]));
            return false;
        }

        private static bool IsMustMoveName(string name)
        {
            // A null name counts as empty; matching ignores case and surrounding spaces, like
            // IsCompact, but accepts only "Must Move".
            return string.Equals((name ?? "").Trim(), "Must Move", StringComparison.OrdinalIgnoreCase);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        { return System.Windows.Data.Binding.DoNothing; }
    }
}
