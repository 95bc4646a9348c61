/*
 * Keeps the venue settings and three call lists as typed DataSets. Each one is read lazily from
 * its own XML file in the data folder and cached in a static field until the folder is changed.
 * Save writes a list back through ReplaceFile and raises Changed, while SaveSettings writes the
 * settings and replaces the cached set without raising it. The classes below define the columns:
 * an AppSettings table, and one call-list layout shared by the three lists, where each row made
 * with NewRow gets a fresh GUID CloudId.
 */
using System;
using System.Data;
using System.IO;

namespace PokerWaitList
{
    /// <summary>
    /// The venue's settings and its three built-in lists, each a DataSet kept as XML in the data
    /// folder and loaded on first use.
    /// </summary>
    public static class SessionData
    {
        /// <summary>
        /// Defaults to a PokerWaitListApp folder under the user's local application data.
        /// </summary>
        private static string dataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PokerWaitListApp");
        private static DataSet1 settings;
        private static Table1 first;
        private static Table2 second;
        private static Table3 third;

        /// <summary>Raised after a list was written to disk.</summary>
        public static event Action Changed;

        /// <summary>Setting the folder drops the loaded sets, so they load again from there.</summary>
        public static string DataDirectory
        {
            get { return dataDirectory; }
            // Only the cache is cleared; no files are moved, so the sets load from whatever is
            // already in the new folder.
            set { dataDirectory = value; settings = null; first = null; second = null; third = null; }
        }

        public static DataSet1 Settings
        {
            get
            {
                if (settings != null) return settings;
                settings = Load(new DataSet1(), "Datasetxml.xml");
                // A missing or empty settings file gets one default row, in column order: blank
                // venue name and phone, WaitTime 15, DeletePlayers false, no announcements, names
                // List 1 to List 3, all three lists shown.
                if (settings.AppSettings.Rows.Count == 0)
                    settings.AppSettings.Rows.Add("", "", 15, false, "", "List 1", "List 2", "List 3", true, true, true);
                // Accepting changes marks the default row as unchanged, like rows read from disk.
                settings.AcceptChanges();
                return settings;
            }
        }

        /// <summary>
        /// Each list loads on first access and stays cached until DataDirectory is set.
        /// </summary>
        public static Table1 First { get { return first ?? (first = Load(new Table1(), "DatasetTable1.xml")); } }
        public static Table2 Second { get { return second ?? (second = Load(new Table2(), "DatasetTable2.xml")); } }
        public static Table3 Third { get { return third ?? (third = Load(new Table3(), "DatasetTable3.xml")); } }

        private static string FileOf(DataSet data)
        {
            // The file is chosen by the set's type; any other DataSet, including DataSet1, maps to
            // the settings file.
            return data is Table1 ? "DatasetTable1.xml" : data is Table2 ? "DatasetTable2.xml"
                : data is Table3 ? "DatasetTable3.xml" : "Datasetxml.xml";
        }

        private static T Load<T>(T data, string file) where T : DataSet
        {
            string path = Path.Combine(DataDirectory, file);
            // A missing file leaves an empty set; errors from ReadXml are not caught here.
            if (File.Exists(path)) data.ReadXml(path);
            // Loaded rows become Unchanged, so later edits show up as changes.
            data.AcceptChanges();
            return data;
        }

        public static void Save(DataSet data)
        {
            Write(data);
            // Only list saves raise Changed; SaveSettings doesn't.
            if (Changed != null) Changed();
        }

        public static void SaveSettings(DataSet1 data)
        {
            Write(data);
            // The passed set becomes the cached one, so later reads of Settings return it without
            // reading the file.
            settings = data;
        }

        private static void Write(DataSet data)
        {
            ReplaceFile(Path.Combine(DataDirectory, FileOf(data)), data.WriteXml);
        }

        /// <summary>
        /// Has write fill a temp file beside path, then swaps it in keeping the previous file as
        /// .bak, so a failed write leaves the old file whole.
        /// </summary>
        internal static void ReplaceFile(string path, Action<string> write)
        {
            // Creates the folder on first write.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            write(temp);
            // The previous file is kept as .bak; on the very first write there is none, so the
            // temp file is moved into place.
            if (File.Exists(path)) File.Replace(temp, path, path + ".bak");
            else File.Move(temp, path);
        }

        /// <summary>Numbers the live rows 1, 2, 3... in row order.</summary>
        public static void Resequence(DataTable table)
        {
            // Deleted and detached rows are skipped, so live, deleted, live are numbered 1 and 2.
            int id = 1;
            foreach (DataRow row in table.Rows)
                if (row.RowState != DataRowState.Deleted && row.RowState != DataRowState.Detached)
                    row["ID"] = id++;
        }
    }

    public class DataSet1 : DataSet
    {
        public DataSet1()
        {
            DataSetName = "DataSet1";
            // The set holds a single AppSettings table; the accessor below finds it by that name.
            Tables.Add(new AppSettingsDataTable());
        }

        public AppSettingsDataTable AppSettings { get { return (AppSettingsDataTable)Tables["AppSettings"]; } }

        public class AppSettingsDataTable : DataTable
        {
            public AppSettingsDataTable() : base("AppSettings")
            {
                Columns.Add("VenueName", typeof(string));
                Columns.Add("Phone", typeof(string));
                Columns.Add("WaitTime", typeof(int));
                Columns.Add("DeletePlayers", typeof(bool));
                Columns.Add("Announcements", typeof(string));
                Columns.Add("FirstListName", typeof(string));
                Columns.Add("SecondListName", typeof(string));
                Columns.Add("ThirdListName", typeof(string));
                Columns.Add("ShowFirstList", typeof(bool));
                Columns.Add("ShowSecondList", typeof(bool));
                Columns.Add("ShowThirdList", typeof(bool));
            }
        }
    }

    /// <summary>The columns shared by the three built-in lists; every new row gets its own CloudId.</summary>
    public abstract class CallListTable<TRow> : TypedTableBase<TRow> where TRow : CallListRow
    {
        protected CallListTable(string name)
        {
            TableName = name;
            Columns.Add("ID", typeof(int));
            Columns.Add("CloudId", typeof(string));
            Columns.Add("Name", typeof(string));
            Columns.Add("Date", typeof(string));
            Columns.Add("IsHere", typeof(bool));
            Columns.Add("IsDeleted", typeof(string));
            // The handler runs for each NewRow call, so every row created that way has a CloudId
            // before it is added.
            TableNewRow += (sender, e) => e.Row["CloudId"] = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Tells the typed base which row class the table holds.
        /// </summary>
        protected override Type GetRowType() { return typeof(TRow); }
    }

    public class CallListRow : DataRow
    {
        protected internal CallListRow(DataRowBuilder builder) : base(builder) { }

        public int ID { get { return (int)this["ID"]; } set { this["ID"] = value; } }
        public string Name { get { return Text("Name"); } set { SetText("Name", value); } }
        public string Date { get { return Text("Date"); } set { SetText("Date", value); } }
        public string IsDeleted { get { return Text("IsDeleted"); } set { SetText("IsDeleted", value); } }
        public bool IsHere { get { return (bool)this["IsHere"]; } set { this["IsHere"] = value; } }

        /// <summary>
        /// A DBNull cell reads as null, and SetText writes a null value back as DBNull.
        /// </summary>
        private string Text(string column) { return IsNull(column) ? null : (string)this[column]; }
        private void SetText(string column, string value) { this[column] = (object)value ?? DBNull.Value; }
    }

    public class Table1 : DataSet
    {
        public Table1() { DataSetName = "Table1"; Tables.Add(new CallList12DataTable()); }
        public CallList12DataTable CallList12 { get { return (CallList12DataTable)Tables["CallList12"]; } }

        public class CallList12DataTable : CallListTable<CallList12Row>
        {
            public CallList12DataTable() : base("CallList12") { }
            public CallList12Row NewCallList12Row() { return (CallList12Row)NewRow(); }
            public void AddCallList12Row(CallList12Row row) { Rows.Add(row); }
            /// <summary>
            /// Building CallList12Row here is what makes the cast in NewCallList12Row hold; the
            /// other two tables do the same with their own row types.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new CallList12Row(builder); }
        }

        public class CallList12Row : CallListRow { internal CallList12Row(DataRowBuilder builder) : base(builder) { } }
    }

    public class Table2 : DataSet
    {
        public Table2() { DataSetName = "Table2"; Tables.Add(new CallList25DataTable()); }
        public CallList25DataTable CallList25 { get { return (CallList25DataTable)Tables["CallList25"]; } }

        public class CallList25DataTable : CallListTable<CallList25Row>
        {
            public CallList25DataTable() : base("CallList25") { }
            public CallList25Row NewCallList25Row() { return (CallList25Row)NewRow(); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new CallList25Row(builder); }
        }

        public class CallList25Row : CallListRow { internal CallList25Row(DataRowBuilder builder) : base(builder) { } }
    }

    public class Table3 : DataSet
    {
        public Table3() { DataSetName = "Table3"; Tables.Add(new CallListRXRDataTable()); }
        public CallListRXRDataTable CallListRXR { get { return (CallListRXRDataTable)Tables["CallListRXR"]; } }

        public class CallListRXRDataTable : CallListTable<CallListRXRRow>
        {
            public CallListRXRDataTable() : base("CallListRXR") { }
            public CallListRXRRow NewCallListRXRRow() { return (CallListRXRRow)NewRow(); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new CallListRXRRow(builder); }
        }

        public class CallListRXRRow : CallListRow { internal CallListRXRRow(DataRowBuilder builder) : base(builder) { } }
    }
}
