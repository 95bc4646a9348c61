/*
 * Runs the add/edit player dialog for the three fixed call lists, which are DataTables in
 * SessionData, and for any number of additional tables. The constructor stores the list names and
 * visibility and finds the edited row. Window_Loaded_1 fills the fields, then
 * InitializeAdditionalChoices builds the destination combo and InitializeNameOnlyEdit may shrink
 * the dialog to a name field. button1_Click checks the name and time, then tries SaveEditedPlayer,
 * then SaveAdditionalPlayer, then the per-list add branches chosen by the chkGame boxes, which the
 * combo keeps in step. claimCode and cloudIdsBeforeAdd carry a phone linking code from
 * ShowAppQr_Click to OnClosed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PokerWaitList
{
    public partial class Window1 : Window
    {
        /// <summary>
        /// The additional table the edited entry came from; null when editing a fixed-list row or
        /// adding.
        /// </summary>
        private AdditionalTable extraTable;
        /// <summary>
        /// Non-null means an entry on an additional table is being edited; many checks test this
        /// alongside _isEdit to mean "editing".
        /// </summary>
        private AdditionalPlayer extraPlayer;
        /// <summary>
        /// The combo item selected when an edit started; choosing any other item counts as a
        /// transfer and must pass the Here rule. Stays null while adding, which turns
        /// UpdateTransferAvailability into a no-op.
        /// </summary>
        private PlayerTableChoice sourceTableChoice;
        /// <summary>
        /// When true, SelectionChanged recolors the header from the chosen list;
        /// InitializeAdditionalChoices turns it on after the first selection.
        /// </summary>
        private bool tableColors;
        /// <summary>
        /// Set by InitializeNameOnlyEdit for entries on Must Move or Table Change lists;
        /// button1_Click then saves only the name.
        /// </summary>
        private bool nameOnlyEdit;

        /// <summary>
        /// One destination in cboPlayerTable: OriginalIndex 0 to 2 with Extra null for a fixed
        /// list, or OriginalIndex -1 with Extra set for an additional table.
        /// </summary>
        private sealed class PlayerTableChoice
        {
            public string Name { get; set; }
            public int OriginalIndex { get; set; }
            public AdditionalTable Extra { get; set; }
        }

        /// <summary>
        /// True when the stored entry is currently called in with a time, as opposed to marked
        /// Here. In the fixed tables the IsHere column holds the called-in flag, which is why the
        /// dialog shows chkHere as its inverse. A row that has been detached or deleted while the
        /// dialog was open counts as not waiting, and adding always returns false.
        /// </summary>
        private bool SourcePlayerIsWaiting()
        {
            if (extraPlayer != null)
                return extraPlayer.CalledIn;
            return _isEdit && editedRow != null &&
                   editedRow.RowState != DataRowState.Detached &&
                   editedRow.RowState != DataRowState.Deleted &&
                   Convert.ToBoolean(editedRow["IsHere"]);
        }

        /// <summary>
        /// A move to another list is allowed only when the saved entry is not waiting and Here is
        /// checked now. Otherwise the selection snaps back to the source list, which fires
        /// SelectionChanged and resets the chkGame boxes, and the combo is locked with a tooltip
        /// explaining why.
        /// </summary>
        private void UpdateTransferAvailability()
        {
            if (sourceTableChoice == null)
                return;
            bool allowTransfer = !SourcePlayerIsWaiting() && chkHere.IsChecked == true;
            if (!allowTransfer)
                cboPlayerTable.SelectedItem = sourceTableChoice;
            cboPlayerTable.IsEnabled = allowTransfer;
            cboPlayerTable.ToolTip = allowTransfer ? null :
                ParticipantTerms.Format("Players must be marked Here and saved before switching tables.");
        }

        /// <summary>
        /// Public entry that turns header coloring on and applies it to the current selection at
        /// once.
        /// </summary>
        public void UseTableColors()
        {
            tableColors = true;
            ApplyTableColors();
        }

        /// <summary>
        /// Paints the header band, frame border and Save button with the brush for the selected
        /// list; with no selection or a null brush the existing colors stay.
        /// </summary>
        private void ApplyTableColors()
        {
            PlayerTableChoice choice = cboPlayerTable.SelectedItem as PlayerTableChoice;
            System.Windows.Media.Brush brush = choice == null ? null :
                m.ListHeaderBrush(choice.OriginalIndex, choice.Extra);
            if (brush == null)
                return;
            HeaderBand.Background = brush;
            DialogFrame.BorderBrush = brush;
            button1.Background = brush;
            button1.BorderBrush = brush;
        }

        /// <summary>
        /// Builds the destination list, wires the sync handler, picks the initial selection and,
        /// for edits, prepares the transfer lock. It must run after Window_Loaded_1 has set the
        /// chkGame boxes, because those decide which fixed list an edit starts on.
        /// </summary>
        private void InitializeAdditionalChoices()
        {
            var choices = new List<PlayerTableChoice>();
            string[] originalNames = new[] { strGame1, strGame2, strGame3 };
            bool[] visible = new[] { bGame1Visible, bGame2Visible, bGame3Visible };
            // Derived from the boxes Window_Loaded_1 set: editing a dataGrid2 row checks chkGame2,
            // giving 1; an add checks chkGame1, giving 0.
            int originalSelection = chkGame2.IsChecked == true ? 1 :
                chkGame3.IsChecked == true ? 2 : 0;
            // Only an add hides lists that are not accepting entries; an edit still sees them so
            // the entry's own list stays selectable.
            bool adding = !_isEdit && extraPlayer == null;
            // A hidden fixed list is still offered when it is the list being edited. While adding,
            // index 1 is checked as "list-2", so the key is one-based.
            for (int index = 0; index < 3; index++)
                if (visible[index] || (_isEdit && index == originalSelection))
                {
                    if (adding && m.NotAccepting("list-" + (index + 1)))
                        continue;
                    choices.Add(new PlayerTableChoice { Name = originalNames[index], OriginalIndex = index });
                }
            // Additional tables follow the same rule: visible, or the edited entry's own table,
            // and filtered by "extra-" plus the table Id only while adding.
            foreach (AdditionalTable table in m.AdditionalTables.Where(t =>
                     (t.Visible || t == extraTable) &&
                     (!adding || !m.NotAccepting("extra-" + t.Id))))
                choices.Add(new PlayerTableChoice { Name = table.Name, OriginalIndex = -1, Extra = table });
            cboPlayerTable.ItemsSource = choices;
            // Keeps chkGame1 to chkGame3 in step with the combo so the fixed-list add branches in
            // button1_Click write to the chosen list; an additional table clears all three boxes.
            cboPlayerTable.SelectionChanged += (ss, ee) =>
            {
                PlayerTableChoice choice = cboPlayerTable.SelectedItem as PlayerTableChoice;
                if (choice == null)
                    return;
                chkGame1.IsChecked = choice.OriginalIndex == 0;
                chkGame2.IsChecked = choice.OriginalIndex == 1;
                chkGame3.IsChecked = choice.OriginalIndex == 2;
                // Names are trimmed and compared case-insensitively; these two lists never hold a
                // call-in time, so Here is forced on.
                if (string.Equals(choice.Name.Trim(), "Must Move", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(choice.Name.Trim(), "Table Change", StringComparison.OrdinalIgnoreCase))
                    chkHere.IsChecked = true;
                if (tableColors)
                    ApplyTableColors();
            };
            // Assigning the selection raises SelectionChanged right away. Header colors apply here
            // only if UseTableColors ran earlier, since tableColors is turned on just after.
            cboPlayerTable.SelectedItem = extraTable != null ?
                choices.FirstOrDefault(c => c.Extra == extraTable) :
                _isEdit ? choices.FirstOrDefault(c => c.OriginalIndex == originalSelection) :
                choices.FirstOrDefault();
            tableColors = true;
            cboPlayerTable.IsEnabled = true;
            // When every list is filtered out nothing is selected, so Save stays disabled instead
            // of failing later.
            button1.IsEnabled = cboPlayerTable.SelectedItem != null;
            // Window_Loaded_1 only fills fixed-list rows, so an additional-table entry is loaded
            // here; Here is the inverse of CalledIn and a time is shown only for a called-in
            // entry.
            if (extraPlayer != null)
            {
                txtName.Text = extraPlayer.Name;
                chkHere.IsChecked = !extraPlayer.CalledIn;
                if (extraPlayer.CalledIn)
                    SetTimeFields(extraPlayer.Date);
                button1.Content = ParticipantTerms.Format("Save Player");
                Title = ParticipantTerms.Format("Edit Player");
            }
            if (_isEdit || extraPlayer != null)
            {
                // Editing keeps the spot's linking code; adding mints a fresh
                // one when the QR code is shown.
                PrepareEditAppOffer();
                // Captured after the initial selection, so it is the entry's current list; the
                // Here handlers then re-check on every toggle whether a move is allowed.
                sourceTableChoice = cboPlayerTable.SelectedItem as PlayerTableChoice;
                chkHere.Checked += (ss, ee) => UpdateTransferAvailability();
                chkHere.Unchecked += (ss, ee) => UpdateTransferAvailability();
                UpdateTransferAvailability();
            }
        }

        /// <summary>
        /// Runs after InitializeAdditionalChoices so the selection is the entry's current list. For
        /// Must Move or Table Change entries it hides the list picker, time row, Here row and
        /// border1, and widens the name field. The heading lookup expects the window content to be
        /// a Border holding a Grid; another layout would make the casts throw.
        /// </summary>
        private void InitializeNameOnlyEdit()
        {
            PlayerTableChoice choice = cboPlayerTable.SelectedItem as PlayerTableChoice;
            if (!(_isEdit || extraPlayer != null) || choice == null)
                return;
            string selectedListName = choice.Name.Trim();
            nameOnlyEdit = string.Equals(selectedListName, "Must Move", StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(selectedListName, "Table Change", StringComparison.OrdinalIgnoreCase);
            if (!nameOnlyEdit)
                return;

            // On these lists only the name can be changed.
            MobileAppOffer.Visibility = Visibility.Collapsed;
            cboPlayerTable.IsEnabled = false;
            label2.Visibility = Visibility.Collapsed;
            ((UIElement)txtHour.Parent).Visibility = Visibility.Collapsed;
            ((UIElement)chkHere.Parent).Visibility = Visibility.Collapsed;
            border1.Visibility = Visibility.Collapsed;
            Grid.SetColumnSpan(txtName, 3);
            Grid.SetColumnSpan(label1, 3);
            Width = 500;
            Title = "Edit Name";
            button1.Content = "Save Name";
            Border band = ((Grid)((Border)Content).Child).Children.OfType<Border>()
                .FirstOrDefault(element => Grid.GetRow(element) == 0);
            if (band != null && band.Child is TextBlock heading)
                heading.Text = "Edit Name";
            txtName.Focus();
            txtName.SelectAll();
        }

        /// <summary>
        /// Saves only the name, after NameCase.Normalize. An additional-table entry is first
        /// checked to still be on its table, since it can be removed while the dialog is open. A
        /// fixed row has the column written and the change accepted before its whole DataSet is
        /// saved.
        /// </summary>
        private void SaveNameOnlyEdit()
        {
            if (string.IsNullOrWhiteSpace(txtName.Text))
            {
                AppAlert.Show(this, "Please enter a name.");
                txtName.Focus();
                return;
            }
            string name = NameCase.Normalize(txtName.Text);
            if (extraPlayer != null)
            {
                if (!extraTable.Players.Contains(extraPlayer))
                {
                    AppAlert.Show(this, "This entry is no longer on the list.");
                    return;
                }
                extraPlayer.Name = name;
                m.SaveAdditionalPlayers();
            }
            else
            {
                editedRow["Name"] = name;
                editedRow.AcceptChanges();
                SessionData.Save(editedRow.Table.DataSet);
            }
            Close();
        }

        /// <summary>
        /// Selects fixed list 0 to 2 from outside the dialog. If that list is not in the combo,
        /// being hidden or not accepting, the selection becomes null and Save is disabled.
        /// </summary>
        public void SelectOriginalTable(int index)
        {
            cboPlayerTable.SelectedItem = cboPlayerTable.Items.OfType<PlayerTableChoice>()
                .FirstOrDefault(c => c.OriginalIndex == index);
            button1.IsEnabled = cboPlayerTable.SelectedItem != null;
        }

        /// <summary>
        /// Returns false only when nothing is being edited, so button1_Click goes on to the add
        /// paths. True means the edit was handled, either saved or refused with an alert. The
        /// entry's CloudId carries over to the destination, so a move keeps the same identity.
        /// </summary>
        private bool SaveEditedPlayer(string storedTime)
        {
            if (!(_isEdit || extraPlayer != null))
                return false;
            PlayerTableChoice destination = cboPlayerTable.SelectedItem as PlayerTableChoice;
            if (destination == null)
            {
                AppAlert.Show(this, "Choose a destination list.");
                return true;
            }
            if (extraPlayer != null && !extraTable.Players.Contains(extraPlayer))
            {
                AppAlert.Show(this, "This entry is no longer on the list.");
                return true;
            }
            // A move requires the stored entry to be not waiting and Here to be checked now; after
            // the alert the combo is snapped back and locked.
            if (destination != sourceTableChoice &&
                (SourcePlayerIsWaiting() || chkHere.IsChecked != true))
            {
                AppAlert.Show(this, ParticipantTerms.Format("Players must be marked Here and saved before switching tables."));
                UpdateTransferAvailability();
                return true;
            }

            bool movingToCompactList = string.Equals(destination.Name.Trim(), "Must Move", StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(destination.Name.Trim(), "Table Change", StringComparison.OrdinalIgnoreCase);
            // Waiting with a time only when Here is unchecked and the destination is not a Must
            // Move or Table Change list; those lists are always stored as Here.
            bool calledIn = chkHere.IsChecked != true && !movingToCompactList;
            string cid = editedRow != null ? Convert.ToString(editedRow["CloudId"]) : extraPlayer.CloudId;
            if (calledIn)
                m.ReturnToWait(cid);

            DataTable sourceTable = editedRow == null ? null : editedRow.Table;
            // Null for an additional-table destination. Otherwise OriginalIndex 0, 1 and 2 map to
            // the three SessionData tables in the same order the constructor uses for dataGrid1 to
            // dataGrid3.
            DataTable destinationTable = destination.Extra != null ? null :
                destination.OriginalIndex == 0 ? (DataTable)SessionData.First.CallList12 :
                destination.OriginalIndex == 1 ? (DataTable)SessionData.Second.CallList25 : SessionData.Third.CallListRXR;
            if (destinationTable != null)
            {
                // Staying on the same fixed table updates editedRow in place. Otherwise a new row
                // gets the next ID, the largest existing ID plus one: IDs 1, 2 and 5 give 6, and
                // an empty table gives 1. Coming from an additional table, sourceTable is null, so
                // a new row is always made.
                DataRow target = ReferenceEquals(sourceTable, destinationTable) ? editedRow : destinationTable.NewRow();
                if (!ReferenceEquals(sourceTable, destinationTable))
                    target["ID"] = destinationTable.Rows.Count == 0 ? 1 : destinationTable.Rows.Cast<DataRow>().Max(r => Convert.ToInt32(r["ID"])) + 1;
                target["CloudId"] = cid;
                target["Name"] = txtName.Text;
                // Date stores the "HH:mm" string built in button1_Click, or DBNull when the player
                // is Here.
                target["Date"] = calledIn ? (object)storedTime : DBNull.Value;
                target["IsHere"] = calledIn;
                target["IsDeleted"] = "0";
                if (!ReferenceEquals(sourceTable, destinationTable))
                    destinationTable.Rows.Add(target);
            }
            else
            {
                // The same player object is reused only when the destination is the additional
                // table it already sits on; any other destination gets a new player appended.
                AdditionalPlayer p = ReferenceEquals(destination.Extra, extraTable) ? extraPlayer : null;
                if (p == null)
                {
                    p = new AdditionalPlayer();
                    destination.Extra.Players.Add(p);
                }
                p.CloudId = cid;
                p.Name = txtName.Text;
                p.CalledIn = calledIn;
                p.Date = calledIn ? storedTime : null;
            }

            // The source row is removed only after the destination holds the entry, then the
            // source is resequenced; this is skipped when the row was updated in place.
            if (sourceTable != null && !ReferenceEquals(sourceTable, destinationTable))
            {
                sourceTable.Rows.Remove(editedRow);
                SessionData.Resequence(sourceTable);
            }
            // Leaving an additional table for any other destination removes the old player from
            // it.
            if (extraPlayer != null && !ReferenceEquals(extraTable, destination.Extra))
                extraTable.Players.Remove(extraPlayer);
            if (destinationTable != null)
            {
                // Changes are accepted before each save. The source DataSet is saved separately
                // only when it differs from the destination's.
                destinationTable.DataSet.AcceptChanges();
                SessionData.Save(destinationTable.DataSet);
            }
            if (sourceTable != null && !ReferenceEquals(sourceTable, destinationTable))
            {
                sourceTable.DataSet.AcceptChanges();
                SessionData.Save(sourceTable.DataSet);
            }
            // Additional tables are saved whenever either side of the move involved one.
            if (extraPlayer != null || destination.Extra != null)
                m.SaveAdditionalPlayers();
            m.bindGrids();
            Close();
            return true;
        }

        /// <summary>
        /// Handles a new entry on an additional table and returns false for a fixed list so the
        /// per-list branches run. From button1_Click this only sees adds, because SaveEditedPlayer
        /// returns true for every edit. A compact table forces Here, and the call-in time is kept
        /// only while CalledIn is true.
        /// </summary>
        private bool SaveAdditionalPlayer(string storedTime)
        {
            PlayerTableChoice destination = cboPlayerTable.SelectedItem as PlayerTableChoice;
            AdditionalTable table = destination == null ? null : destination.Extra;
            if (table == null)
                return false;
            AdditionalPlayer player = extraPlayer ?? new AdditionalPlayer();
            player.Name = txtName.Text;
            player.CalledIn = chkHere.IsChecked != true && !table.IsCompact;
            player.Date = player.CalledIn ? storedTime : null;
            if (player.CalledIn)
                m.ReturnToWait(player.CloudId);
            if (extraPlayer == null)
                table.Players.Add(player);
            m.SaveAdditionalPlayers();
            Close();
            return true;
        }

        /// <summary>
        /// Per-user folder and XML file paths under AppData\Local, built by string concatenation
        /// from the profile folder.
        /// </summary>
        private string sPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)+ "\\AppData\\Local\\PokerWaitListApp";
        private string sFile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)+ "\\AppData\\Local\\PokerWaitListApp\\Datasetxml.xml";
        private string sTable1 = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)+ "\\AppData\\Local\\PokerWaitListApp\\DatasetTable1.xml";
        private string sTable2 = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)+ "\\AppData\\Local\\PokerWaitListApp\\DatasetTable2.xml";
        private string sTable3 = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)+ "\\AppData\\Local\\PokerWaitListApp\\DatasetTable3.xml";
        /// <summary>
        /// Display names of the three fixed lists, indexed in the same order as the bGame
        /// visibility flags and OriginalIndex 0 to 2.
        /// </summary>
        private string strGame1;
        private string strGame2;
        private string strGame3;
        private bool bGame1Visible;
        private bool bGame2Visible;
        private bool bGame3Visible;
        private MainWindow m;
        private DataSet1 ds;
        /// <summary>
        /// Grid name the edited row came from, "dataGrid1" to "dataGrid3"; Window_Loaded_1 uses it
        /// to pick which table to search.
        /// </summary>
        private string table;
        private int index;
        private bool _isEdit;
        /// <summary>
        /// The row being edited, found by position in the constructor; null when adding or when the
        /// index was out of range.
        /// </summary>
        private DataRow editedRow;

        /// <summary>
        /// Finds the edited row before InitializeComponent, so it is ready when the Loaded handler
        /// runs. Any grid name other than dataGrid1 or dataGrid2 maps to the third table. An
        /// out-of-range index leaves editedRow null, which button1_Click reports instead of saving.
        /// </summary>
        public Window1(string Game1, string Game2, string Game3, bool Game1Visible, bool Game2Visible, bool Game3Visible, MainWindow m1, bool isEdit = false, string sourceTable = "",int sourceIndex = 0, AdditionalTable additionalTable = null, AdditionalPlayer additionalPlayer = null)
        {
            this.strGame1 = Game1;
            this.strGame2 = Game2;
            this.strGame3 = Game3;
            this.bGame1Visible = Game1Visible;
            this.bGame2Visible = Game2Visible;
            this.bGame3Visible = Game3Visible;
            this.m = m1;
            this.table = sourceTable;
            this.index = sourceIndex;
            _isEdit = isEdit;
            extraTable = additionalTable;
            extraPlayer = additionalPlayer;
            if (isEdit)
            {
                DataTable source = sourceTable == "dataGrid1" ? (DataTable)SessionData.First.CallList12 :
                    sourceTable == "dataGrid2" ? (DataTable)SessionData.Second.CallList25 : SessionData.Third.CallListRXR;
                if (sourceIndex >= 0 && sourceIndex < source.Rows.Count)
                    editedRow = source.Rows[sourceIndex];
            }
            InitializeComponent();
            // Replaces the text with NameCase.StripEmoji's result and moves the caret back by the
            // number of characters removed. For example, 5 characters with the caret at 5, reduced
            // to 3, puts the caret at 3. Setting Text raises TextChanged again, but the second
            // pass finds nothing to change and returns.
            txtName.TextChanged += (ss, ee) =>
            {
                string letters = NameCase.StripEmoji(txtName.Text);
                if (letters == txtName.Text)
                    return;
                int caret = Math.Max(0, txtName.CaretIndex - (txtName.Text.Length - letters.Length));
                txtName.Text = letters;
                txtName.CaretIndex = Math.Min(caret, letters.Length);
            };
            AppearanceStore.Apply(this);
            Owner = m1;
            ShowInTaskbar = false;
        }

        /// <summary>
        /// Return submits the add/save like the button — unless focus is on a
        /// button (Cancel must close, not submit), a combo is mid-selection, or
        /// a modifier (Alt+Return, Ctrl+Return) is meant for something else.
        /// </summary>
        private void AddDialog_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
                return;
            if (Keyboard.Modifiers != 0 || button2.IsKeyboardFocused || btnShowAppQr.IsKeyboardFocused)
                return;   // Cancel / QR code can be Return-clicked themselves
            ComboBox combo = Keyboard.FocusedElement as ComboBox;
            if (combo != null && combo.IsDropDownOpen)
                return;   // Return selects the combo list item — let it
            // Handled stops the key reaching the focused control; the IsRepeat check means holding
            // Return submits once, and a disabled Save button (no list chosen) ignores it.
            e.Handled = true;
            if (!e.IsRepeat && button1.IsEnabled)
                button1.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // A brand-new player gets the shown linking code on close — but only
            // if the save actually added exactly one spot.
            cloudIdsBeforeAdd = claimCode == null ? null : m.CloudIdsNow();

            // An edit whose row was detached or deleted while the dialog was open is refused
            // before any other check, and the dialog stays open.
            if (_isEdit)
            {
                if (editedRow == null || editedRow.RowState == DataRowState.Detached || editedRow.RowState == DataRowState.Deleted)
                {
                    AppAlert.Show("This entry is no longer on the list. Close this dialog and select another entry.");
                    return;
                }
            }

            // Name-only dialogs skip the time and list rules entirely.
            if (nameOnlyEdit)
            {
                SaveNameOnlyEdit();
                return;
            }

            Table1 dsTable1 = SessionData.First;
            Table2 dsTable2 = SessionData.Second;
            Table3 dsTable3 = SessionData.Third;
            string timeWhenCalledIn = null;

            if (string.IsNullOrWhiteSpace(txtName.Text))
            {
                AppAlert.Show("Please enter a Name.");
                txtName.Focus();
                return;
            }

            // The normalized name is written back to the box because every save path below reads
            // txtName.Text.
            string normalizedName = NameCase.Normalize(txtName.Text);
            txtName.Text = normalizedName;

            // Time fields are checked only when Here is unchecked; otherwise timeWhenCalledIn
            // stays null and the entry is stored without a time.
            if (chkHere.IsChecked != true)
            {
                int hour;
                if (!int.TryParse(txtHour.Text.Trim(), out hour) || hour < 1 || hour > 12)
                {
                    AppAlert.Show("Enter an hour from 1 to 12.");
                    txtHour.Focus();
                    return;
                }
                int minute;
                if (!int.TryParse(txtMinute.Text.Trim(), out minute) || minute < 0 || minute > 59)
                {
                    AppAlert.Show("Enter minutes from 00 to 59.");
                    txtMinute.Focus();
                    return;
                }
                if (cmbAmPm.SelectedIndex < 0)
                {
                    AppAlert.Show("Select AM or PM.");
                    cmbAmPm.Focus();
                    return;
                }
                // Converts 12-hour input to a 24-hour "HH:mm" string: 12:05 AM gives 0 and
                // "00:05", 12:30 PM gives 12 and "12:30", and 3:15 PM gives 15 and "15:15".
                int hour24 = hour % 12 + (cmbAmPm.SelectedIndex == 1 ? 12 : 0);
                timeWhenCalledIn = hour24.ToString("00", CultureInfo.InvariantCulture) + ":" + minute.ToString("00", CultureInfo.InvariantCulture);
            }

            // Edits end in SaveEditedPlayer and additional-table adds in SaveAdditionalPlayer;
            // only a fixed-list add, or no selection at all, reaches the checkbox branches.
            if (SaveEditedPlayer(timeWhenCalledIn))
                return;
            if (SaveAdditionalPlayer(timeWhenCalledIn))
                return;
            // The checked box, kept in step with the combo, picks the fixed list that receives the
            // row.
            if (chkGame1.IsChecked == true)
            {
                if (!_isEdit)
                {
                    var newRow = dsTable1.CallList12.NewCallList12Row();
                    // ID is the row count plus one, so a table of 4 rows gives the new row ID 5.
                    newRow.ID = dsTable1.CallList12.Rows.Count + 1;
                    newRow.Name = txtName.Text;
                    newRow.Date = timeWhenCalledIn;
                    newRow.IsDeleted = "0" ;
                    // Here checked stores IsHere false with no Date; unchecked stores IsHere true
                    // with the call-in time, matching the called-in meaning of that column.
                    if (chkHere.IsChecked == true)
                    {
                        newRow.IsHere = false;
                        newRow.Date = null;
                    }
                    else
                    {
                        newRow.IsHere = true;
                    }
                    dsTable1.CallList12.AddCallList12Row(newRow);
                    // Changes are accepted, the DataSet saved and the grids rebound before the
                    // dialog closes.
                    dsTable1.AcceptChanges();
                    SessionData.Save(dsTable1);
                    m.bindGrids();
                    this.Close();
                }
                else
                {
                    // Matches the edited row by reference and writes the same Here and time rules
                    // as the add branch.
                    foreach (Table1.CallList12Row row in dsTable1.CallList12)
                    {
                        if (row == editedRow)
                        {
                            row.Name = txtName.Text;
                            row.Date = timeWhenCalledIn;
                            row.IsDeleted = "0";
                            if (chkHere.IsChecked == true)
                            {
                                row.IsHere = false;
                                row.Date = null;
                            }
                            else
                            {
                                row.IsHere = true;
                            }
                            dsTable1.AcceptChanges();
                            SessionData.Save(dsTable1);
                            m.bindGrids();
                            this.Close();
                        }
                    }
                }
            }
            else if (chkGame2.IsChecked == true)
            {
                if (!_isEdit)
                {
                    // Same add steps as the first list, on the second table.
                    var newRow = dsTable2.CallList25.NewCallList25Row();
                    newRow.ID = dsTable2.CallList25.Rows.Count + 1;
                    newRow.Name = txtName.Text;
                    newRow.Date = timeWhenCalledIn;
                    newRow.IsDeleted = "0";
                    if (chkHere.IsChecked == true)
                    {
                        newRow.IsHere = false;
                        newRow.Date = null;
                    }
                    else
                    {
                        newRow.IsHere = true;
                    }
                    // Rows.Add on the typed table has the same effect as the typed Add method used
                    // for the first list.
                    dsTable2.CallList25.Rows.Add(newRow);
                    dsTable2.AcceptChanges();
                    SessionData.Save(dsTable2);
                    m.bindGrids();
                    this.Close();
                }
                else
                {
                    foreach (Table2.CallList25Row row in dsTable2.CallList25)
                    {
                        if (row == editedRow)
                        {
                            row.Name = txtName.Text;
                            row.Date = timeWhenCalledIn;
                            row.IsDeleted = "0";
                            if (chkHere.IsChecked == true)
                            {
                                row.IsHere = false;
                                row.Date = null;
                            }
                            else
                            {
                                row.IsHere = true;
                            }
                            dsTable2.AcceptChanges();
                            SessionData.Save(dsTable2);
                            m.bindGrids();
                            this.Close();
                        }
                    }
                }
            }
            else if(chkGame3.IsChecked == true)
            {
                if (!_isEdit)
                {
                    // Same add steps as the first list, on the third table.
                    var newRow = dsTable3.CallListRXR.NewCallListRXRRow();
                    newRow.ID = dsTable3.CallListRXR.Rows.Count + 1;
                    newRow.Name = txtName.Text;
                    newRow.Date = timeWhenCalledIn;
                    newRow.IsDeleted = "0";
                    if (chkHere.IsChecked == true)
                    {
                        newRow.IsHere = false;
                        newRow.Date = null;
                    }
                    else
                    {
                        newRow.IsHere = true;
                    }
                    dsTable3.CallListRXR.Rows.Add(newRow);
                    dsTable3.AcceptChanges();
                    SessionData.Save(dsTable3);
                    m.bindGrids();
                    this.Close();
                }
                else
                {
                    foreach (Table3.CallListRXRRow row in dsTable3.CallListRXR)
                    {
                        if (row == editedRow)
                        {
                            row.Name = txtName.Text;
                            row.Date = timeWhenCalledIn;
                            row.IsDeleted = "0";
                            if (chkHere.IsChecked == true)
                            {
                                row.IsHere = false;
                                row.Date = null;
                            }
                            else
                            {
                                row.IsHere = true;
                            }
                            dsTable3.AcceptChanges();
                            SessionData.Save(dsTable3);
                            m.bindGrids();
                            this.Close();
                        }
                    }
                }
            }
            else
            {
                // Reached when none of the three list boxes is checked, for example when an
                // additional-table selection cleared them all.
                AppAlert.Show(ParticipantTerms.Format("Please pick a game to add the player too."));
                return;
            }
        }

        /// <summary>
        /// True for both kinds of edit: a fixed-list row or an additional-table entry.
        /// </summary>
        private bool EditingEntry
        {
            get { return _isEdit || extraPlayer != null; }
        }

        /// <summary>
        /// CloudId of the entry being edited, taken from the additional-table player first; a
        /// DBNull column converts to an empty string, and adding returns null.
        /// </summary>
        private string EditedCloudId()
        {
            if (extraPlayer != null)
                return extraPlayer.CloudId;
            if (editedRow != null)
                return Convert.ToString(editedRow["CloudId"]);
            return null;
        }

        // A player's spot is linked from the phone at most once — past that the
        // dialog says so instead of offering a code that would link nothing.
        private void PrepareEditAppOffer()
        {
            // With no selection the name is empty and the entry counts as not on a compact list.
            // For fixed-list edits this runs twice, and the second call from
            // InitializeAdditionalChoices sees the combo's selection.
            PlayerTableChoice choice = cboPlayerTable.SelectedItem as PlayerTableChoice;
            string listName = choice == null ? "" : choice.Name.Trim();
            bool onCompactList =
                listName.Equals("Must Move", StringComparison.OrdinalIgnoreCase) ||
                listName.Equals("Table Change", StringComparison.OrdinalIgnoreCase);
            MobileAppOffer.Visibility = onCompactList
                ? Visibility.Collapsed : Visibility.Visible;
            if (onCompactList)
                return;
            // An id reported as already linked hides the QR button and replaces the hint, so no
            // code is offered.
            if (m.LinkedToPhone(EditedCloudId()))
            {
                btnShowAppQr.Visibility = Visibility.Collapsed;
                AppQrHint.Text = ParticipantTerms.Format("This player is already linked to the mobile app.");
            }
            else
                btnShowAppQr.Content = "Show app code";
        }

        /// <summary>
        /// Toggles the QR panel. The image is rendered on first show and cached in
        /// AppQrImage.Source. A claim code is made at most once per dialog, and only when linking
        /// is enabled.
        /// </summary>
        private void ShowAppQr_Click(object sender, RoutedEventArgs e)
        {
            bool show = AppQrFrame.Visibility != Visibility.Visible;
            if (show && AppQrImage.Source == null)
                AppQrImage.Source = QrImage(MobileAppPage);
            if (show && claimCode == null && m.CloudLinkingEnabled)
            {
                // A new entry has no CloudId yet, so its code is kept until OnClosed can attach it
                // to the spot this dialog added.
                if (!EditingEntry)
                    claimCode = NewClaimCode();
                else
                {
                    // An edited entry reuses the code already issued for its CloudId; a fresh one
                    // is made and offered at once only when none exists and the id is not blank.
                    string cloudId = EditedCloudId();
                    claimCode = m.ClaimCodeFor(cloudId);
                    // An old spot offers a fresh code only if it isn't linked yet.
                    if (claimCode == null && !string.IsNullOrWhiteSpace(cloudId))
                    {
                        claimCode = NewClaimCode();
                        m.OfferClaimCode(cloudId, claimCode);
                    }
                }
            }
            AppQrFrame.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            AppClaimPanel.Visibility = show && claimCode != null ? Visibility.Visible : Visibility.Collapsed;
            // Shown as two groups of three digits, so "482913" reads "482-913".
            AppClaimCode.Text = claimCode == null ? "" :
                claimCode.Substring(0, 3) + "-" + claimCode.Substring(3);
            // The hide label shows while open; when closed, edits say "Show app code" and adds say
            // "Show QR code".
            btnShowAppQr.Content = show ? "Hide QR code" : EditingEntry ? "Show app code" : "Show QR code";
            // Three hints: closed panel, open without a code (download only), or open with a code
            // (download then type the code).
            AppQrHint.Text = !show
                ? ParticipantTerms.Format("They can follow their spot on the list and get a notification when their seat is ready.")
                : claimCode == null
                ? ParticipantTerms.Format("Have the player point their phone camera at the code, then tap the link to download The Wait List.")
                : ParticipantTerms.Format("Have the player scan the code to download The Wait List, then tap Enter desk code and type this code to link this spot.");
        }

        // Six digits (0-9): the code is typed on the phone.
        private static string NewClaimCode()
        {
            // Each accepted byte maps to its value mod 10; bytes 250 to 255 are thrown away so
            // every digit has 25 byte values. For example, 137 gives '7' and 253 is skipped, so
            // the loop can take more than six draws.
            var code = new System.Text.StringBuilder();
            byte[] one = new byte[1];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                while (code.Length < 6)
                {
                    rng.GetBytes(one);
                    if (one[0] < 250)   // reject mod bias (250 = 25 * 10)
                        code.Append((char)('0' + one[0] % 10));
                }
            }
            return code.ToString();
        }
        /// <summary>
        /// Null until the QR panel first shows one; a non-null value is what makes button1_Click
        /// take a snapshot of CloudIds.
        /// </summary>
        private string claimCode;
        /// <summary>
        /// CloudIds present just before the last Save click; OnClosed compares against it to find
        /// the spot the add created.
        /// </summary>
        private HashSet<string> cloudIdsBeforeAdd;

        /// <summary>
        /// Acts only for adds that showed a code and clicked Save. If the click created no spot,
        /// for example after a failed check and then Cancel, or if more than one id appeared, the
        /// code is not attached.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            if (claimCode == null || cloudIdsBeforeAdd == null || _isEdit || extraPlayer != null)
                return;
            // If exactly one new cloud id now exists, this dialog added it.
            List<string> added = m.CloudIdsNow().Where(id => !cloudIdsBeforeAdd.Contains(id)).ToList();
            if (added.Count == 1)
                m.OfferClaimCode(added[0], claimCode);
        }

        /// <summary>
        /// Page encoded into the QR image shown to the player.
        /// </summary>
        private const string MobileAppPage =
            "https://waitlist-mobile.example/";

        // Rendered locally (no third-party service sees the URL), as 8-bit gray.
        private static System.Windows.Media.Imaging.BitmapSource QrImage(string text)
        {
            bool[,] modules = QrCode.Encode(text);
            const int quiet = 4;   // the QR spec's minimum margin
            int size = modules.GetLength(0);
            int dim = size + quiet * 2;
            var pixels = new byte[dim * dim];
            for (int y = 0; y < dim; y++)
                for (int x = 0; x < dim; x++)
                {
                    int mx = x - quiet, my = y - quiet;
                    bool dark = mx >= 0 && my >= 0 && mx < size && my < size && modules[my, mx];
                    pixels[y * dim + x] = dark ? (byte)0 : (byte)255;
                }
            var image = System.Windows.Media.Imaging.BitmapSource.Create(
                dim, dim, 96, 96, System.Windows.Media.PixelFormats.Gray8, null, pixels, dim);
            image.Freeze();
            return image;
        }

        private void border1_Loaded(object sender, RoutedEventArgs e)
        { }

        /// <summary>
        /// Sets labels and hides the boxes for invisible lists, using Hidden so the layout keeps
        /// its space. It then loads the edited row, or defaults an add to the first list with Here
        /// unchecked. The two Initialize calls at the end must come last and in this order: choices
        /// read the boxes set here, and name-only reads the resulting selection.
        /// </summary>
        private void Window_Loaded_1(object sender, RoutedEventArgs e)
        {
            button1.Content = ParticipantTerms.Format("Add Player");
            txtName.Focus();
            lblGame3.Content = strGame3;
            lblGame2.Content = strGame2;
            lblGame1.Content = strGame1;

            if (bGame1Visible == false)
            {
                chkGame1.Visibility = System.Windows.Visibility.Hidden;
                lblGame1.Visibility = System.Windows.Visibility.Hidden;
            }

            if (bGame2Visible == false)
            {
                chkGame2.Visibility = System.Windows.Visibility.Hidden;
                lblGame2.Visibility = System.Windows.Visibility.Hidden;
            }

            if (bGame3Visible == false)
            {
                chkGame3.Visibility = System.Windows.Visibility.Hidden;
                lblGame3.Visibility = System.Windows.Visibility.Hidden;
            }

            if (_isEdit == true)
            {
                Table1 dsTable1 = SessionData.First;
                Table2 dsTable2 = SessionData.Second;
                Table3 dsTable3 = SessionData.Third;

                // The row is found by reference in the table named by the grid, and its box is
                // checked so InitializeAdditionalChoices starts on that list.
                if (table == "dataGrid1")
                {
                    foreach (Table1.CallList12Row row in dsTable1.CallList12)
                    {
                        if (row == editedRow)
                        {
                            chkGame1.IsChecked = true;
                            txtName.Text = row.Name;
                            // The IsHere column must hold a boolean here; Here is shown as its
                            // inverse because the column stores the called-in flag.
                            bool isImHere = (Boolean)row["IsHere"];
                            chkHere.IsChecked = (!isImHere);
                            if (chkHere.IsChecked == true)
                            {
                                // Called directly to clear and disable the time fields for a
                                // present player.
                                chkHere_Checked(sender, e);
                            }
                            else
                            {
                                txtHour.IsEnabled = true;
                                txtMinute.IsEnabled = true;
                                cmbAmPm.IsEnabled = true;
                                // A called-in row keeps its stored time, split back into hour,
                                // minute and AM/PM by SetTimeFields.
                                SetTimeFields(Convert.ToString(row["Date"], CultureInfo.InvariantCulture));
                            }
                            break;
                        }
                    }                
                }

                if (table == "dataGrid2")
                {
                    foreach (Table2.CallList25Row row in dsTable2.CallList25)
                    {
                        if (row == editedRow)
                        {
                            chkGame2.IsChecked = true;
                            txtName.Text = row.Name;
                            bool isImHere = (Boolean)row["IsHere"];
                            chkHere.IsChecked = (!isImHere);
                            if (chkHere.IsChecked == true)
                            {
                                chkHere_Checked(sender, e);
                            }
                            else
                            {
                                txtHour.IsEnabled = true;
                                txtMinute.IsEnabled = true;
                                cmbAmPm.IsEnabled = true;
                                SetTimeFields(Convert.ToString(row["Date"], CultureInfo.InvariantCulture));
                            }
                            break;
                        }
                    }
                }

                if (table == "dataGrid3")
                {
                    foreach (Table3.CallListRXRRow row in dsTable3.CallListRXR)
                    {
                        if (row == editedRow)
                        {
                            chkGame3.IsChecked = true;
                            txtName.Text = row.Name;
                            bool isImHere = (Boolean)row["IsHere"];
                            chkHere.IsChecked = (!isImHere);
                            if (chkHere.IsChecked == true)
                            {
                                chkHere_Checked(sender, e);
                            }
                            else
                            {
                                txtHour.IsEnabled = true;
                                txtMinute.IsEnabled = true;
                                cmbAmPm.IsEnabled = true;
                                SetTimeFields(Convert.ToString(row["Date"], CultureInfo.InvariantCulture));
                            }
                            break;
                        }
                    }
                }
                // After loading, the boxes are locked; a fixed-list edit changes list only through
                // cboPlayerTable and its transfer rule.
                button1.Content = ParticipantTerms.Format("Save Player");
                // Editing keeps the spot's linking code; adding mints a fresh
                // one when the QR code is shown.
                PrepareEditAppOffer();
                // The player's home list is whichever one they're on; moving
                // between lists is what the table list is for.
                chkGame1.IsEnabled = false;
                lblGame1.IsEnabled = false;
                chkGame2.IsEnabled = false;
                lblGame2.IsEnabled = false;
                chkGame3.IsEnabled = false;
                lblGame3.IsEnabled = false;
            }
            else
            {
                chkGame1.IsChecked = true;
                chkGame2.IsChecked = false;
                chkGame3.IsChecked = false;
                chkHere.IsChecked = false;
                // Called directly so an add starts with the time fields enabled and set to the
                // current time.
                chkHere_Unchecked(sender, e);
                txtName.Focus();
            }
            InitializeAdditionalChoices();
            InitializeNameOnlyEdit();
        }

        /// <summary>
        /// The null checks cover the Checked event being raised while the window's controls are
        /// still being created; afterwards the three boxes act as one choice.
        /// </summary>
        private void chkGame1_Checked(object sender, RoutedEventArgs e)
        {
            if (this.chkGame2 == null)
            {
                return;
            }
            if (this.chkGame3 == null)
            {
                return;
            }
            try
            {
                chkGame2.IsChecked = false;
                chkGame3.IsChecked = false;
            }
            catch
            {
            }
        }

        private void chkGame2_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                chkGame1.IsChecked = false;
                chkGame3.IsChecked = false;
                // Here the list name is compared exactly, without trimming or ignoring case,
                // unlike the combo handler; a match forces Here and clears the time.
                if (strGame2 == "Must Move" || strGame2 == "Table Change")
                {
                    chkHere.IsChecked = true;
                    txtHour.Text = "";
                    txtMinute.Text = "";
                }
            }
            catch
            {
            }
        }

        private void chkGame3_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                chkGame2.IsChecked = false;
                chkGame1.IsChecked = false;
                if (strGame3 == "Must Move" || strGame3 == "Table Change")
                {
                    chkHere.IsChecked = true;
                    txtHour.Text = "";
                    txtMinute.Text = "";
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clicking a label selects its list, then runs the Checked handler directly so the same
        /// side effects apply.
        /// </summary>
        private void lblGame1_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            chkGame1.IsChecked = true;
            chkGame2.IsChecked = false;
            chkGame3.IsChecked = false;
            chkGame1_Checked(sender, e);
        }

        private void lblGame2_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            chkGame1.IsChecked = false;
            chkGame2.IsChecked = true;
            chkGame3.IsChecked = false;
            chkGame2_Checked(sender, e);
        }

        private void lblGame3_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            chkGame1.IsChecked = false;
            chkGame2.IsChecked = false;
            chkGame3.IsChecked = true;
            chkGame3_Checked(sender, e);
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Fills the three time controls from a stored or current time string. "%h" gives the
        /// 12-hour hour without padding, so 15:07 shows "3", "07" and PM (index 1), and 00:30 shows
        /// "12", "30" and AM. Text that CallInTime.TryParse rejects blanks the fields and picks AM
        /// or PM from the current hour.
        /// </summary>
        private void SetTimeFields(string text)
        {
            DateTime result;
            if (!CallInTime.TryParse(text, out result))
            {
                txtHour.Text = "";
                txtMinute.Text = "";
                cmbAmPm.SelectedIndex = DateTime.Now.Hour >= 12 ? 1 : 0;
                return;
            }

            txtHour.Text = result.ToString("%h", CultureInfo.InvariantCulture);
            txtMinute.Text = result.ToString("mm", CultureInfo.InvariantCulture);
            cmbAmPm.SelectedIndex = result.Hour >= 12 ? 1 : 0;
        }


        /// <summary>
        /// Toggles Here from its label, treating an indeterminate state as unchecked; the Checked
        /// and Unchecked handlers then update the time fields.
        /// </summary>
        private void HereLabel_Click(object sender, MouseButtonEventArgs e)
        {
            chkHere.IsChecked = !chkHere.IsChecked.GetValueOrDefault();
            chkHere.Focus();
            e.Handled = true;
        }

        /// <summary>
        /// Unchecking Here means the player is called in, so the time fields are enabled and
        /// prefilled with now: 21:45 shows "9", "45" and PM.
        /// </summary>
        private void chkHere_Unchecked(object sender, RoutedEventArgs e)
        {
            if (txtHour == null || txtMinute == null || cmbAmPm == null)
            {
                return;
            }
            txtHour.IsEnabled = true;
            txtMinute.IsEnabled = true;
            cmbAmPm.IsEnabled = true;
            SetTimeFields(DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Here means no call-in time, so the fields are cleared and locked; button1_Click then
        /// skips time validation.
        /// </summary>
        private void chkHere_Checked(object sender, RoutedEventArgs e)
        {
            if (txtHour == null || txtMinute == null || cmbAmPm == null)
            {
                return;
            }
            txtHour.Text = "";
            txtMinute.Text = "";

            txtHour.IsEnabled = false;
            txtMinute.IsEnabled = false;
            cmbAmPm.IsEnabled = false;
        }

        /// <summary>
        /// Cancel only closes the window; OnClosed still runs but attaches no code unless a Save
        /// click added exactly one spot.
        /// </summary>
        private void button2_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
