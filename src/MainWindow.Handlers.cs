/*
 * Runs the main wait-list window: on load it copies the first AppSettings row into the header
 * labels, the wait time and auto-delete flag and the visibility of three lists, then binds three
 * DataGrids to the session tables through bindGrids. A one-second timer then colours checked-in
 * rows that are near or past the wait limit and removes expired ones when auto-delete applies, and
 * a separate two-second timer scrolls the announcement text. WaitTime, AutoDelete and the
 * Game1Visible to Game3Visible flags are set during loading and read later by the timer and by the
 * Window1 dialogs. The header is re-laid out on every size change, and the list buttons and edit
 * handlers forward to shared move, delete, save and rebind steps.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;

namespace PokerWaitList
{
  /// <summary>
  /// Interaction logic for MainWindow.xaml
  /// </summary>
  public partial class MainWindow : Window
  {
    /// <summary>
    /// Returns the shared settings DataSet held in SessionData; Window_Loaded reads its AppSettings
    /// table's first row.
    /// </summary>
    DataSet1 LoadDataSet()
    {
      return SessionData.Settings;
    }

    /// <summary>
    /// Order matters here: WaitTime and AutoDelete are set before the one-second timer starts, and
    /// the grids are bound before the timer first scans their items.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      // Queued at ApplicationIdle priority, so the update check runs only after the dispatcher has
      // finished the loading and layout work below.
      Dispatcher.BeginInvoke(new Action(() => AppUpdate.CheckAsync(this)), System.Windows.Threading.DispatcherPriority.ApplicationIdle);

      var ds = LoadDataSet();
      // Read outside the try, so an AppSettings table with no rows throws out of this handler
      // rather than reaching the error alert below.
      DataRow dr = ds.AppSettings.Rows[0];

      try
      {
        //Set Top Labels
        lblVenueName.Text = dr["VenueName"].ToString();
        lblAnnouncements.Text = dr["Announcements"].ToString();
        // int.Parse throws on a blank or non-numeric WaitTime; the catch then shows the alert, and
        // the list setup, grid binding and both timers below are skipped.
        WaitTime = int.Parse(dr["WaitTime"].ToString());
        // The singular "minute." is used only when the trimmed setting is exactly "1"; for example
        // "15" gives "... for 15 minutes.".
        if (Convert.ToBoolean(dr["DeletePlayers"]))
        {
          lblPhone.Content = ParticipantTerms.Current.Plural + " stay on wait list for " + dr["WaitTime"].ToString() + (dr["WaitTime"].ToString().Trim() == "1" ? " minute." : " minutes.");
        }
        else
        {
          // Only the false branch writes AutoDelete; when DeletePlayers is true the field keeps
          // whatever value it already had.
          AutoDelete = false;
          lblPhone.Content = ParticipantTerms.Current.Plural + " stay on wait list until removed.";
        }

        lblCallAhead.Text = "Call Ahead Number: " + dr["Phone"].ToString();
        // Deferred to Loaded priority so the header is measured after the text set above has been
        // applied to the labels.
        Dispatcher.BeginInvoke(new Action(UpdateHeaderLayout), System.Windows.Threading.DispatcherPriority.Loaded);

        // Load the list names from the settings
        lblGame1.Content = dr["FirstListName"].ToString();
        lblGame2.Content = dr["SecondListName"].ToString();
        lblGame3.Content = dr["ThirdListName"].ToString();
        
        //Is 1st list visible?
        if (!(Convert.ToBoolean(dr["ShowFirstList"])))
        {
          // A hidden list keeps its layout space (Hidden, not Collapsed); its title, clear button,
          // grid and both move buttons are hidden together.
          lblGame1.Visibility = System.Windows.Visibility.Hidden;
          button8.Visibility = System.Windows.Visibility.Hidden;
          dataGrid1.Visibility = System.Windows.Visibility.Hidden;
          button2.Visibility = System.Windows.Visibility.Hidden;
          button3.Visibility = System.Windows.Visibility.Hidden;
          // Game1Visible to Game3Visible are passed to every Window1 opened from this window.
          Game1Visible = false;
        }
              
        //Is 2nd list visible?
        if (!(Convert.ToBoolean(dr["ShowSecondList"])))
        {
          lblGame2.Visibility = System.Windows.Visibility.Hidden;
          button9.Visibility = System.Windows.Visibility.Hidden;
          dataGrid2.Visibility = System.Windows.Visibility.Hidden;
          button4.Visibility = System.Windows.Visibility.Hidden;
          button5.Visibility = System.Windows.Visibility.Hidden;
          Game2Visible = false;
        }
        else
        {
          // This test lowercases the title but does not trim it, so a title with extra spaces
          // around "Must Move" does not show the button here, although IsCompactList trims.
          if (lblGame2.Content.ToString().ToLower() == "must move")
          {
            button8_Copy.Visibility = System.Windows.Visibility.Visible;
          }
          else
          {
            button8_Copy.Visibility = System.Windows.Visibility.Hidden;
          }
        }

        //Is 3rd list visible?
        if (!(Convert.ToBoolean(dr["ShowThirdList"])))
        {
          lblGame3.Visibility = System.Windows.Visibility.Hidden;
          button10.Visibility = System.Windows.Visibility.Hidden;
          dataGrid3.Visibility = System.Windows.Visibility.Hidden;
          button6.Visibility = System.Windows.Visibility.Hidden;
          button7.Visibility = System.Windows.Visibility.Hidden;
          Game3Visible = false;
        }
        else
        {
          // As with the second list, Button8_Copy follows the third list's title only while that
          // list is visible.
          if (lblGame3.Content.ToString().ToLower() == "must move")
          {
            // Because this check runs after the second list's, the third list's title decides the
            // button's final state when both lists are visible; a second list titled "Must Move"
            // with a visible third list titled otherwise leaves the button hidden.
            button8_Copy.Visibility = System.Windows.Visibility.Visible;
          }
          else
          {
            button8_Copy.Visibility = System.Windows.Visibility.Hidden;
          }
        }

        // Binds all three grids and applies the column layout; this must happen before the timer
        // below starts, because the timer walks each grid's Items.
        bindGrids();
        
        // Start clock and red timer
        dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
        // The one-second tick recolours rows, removes expired entries and refreshes the table
        // counters.
        dispatcherTimer.Interval = TimeSpan.FromSeconds(1); //1 second
        dispatcherTimer.Start();

        // Configure the scroll timer (only start if there's an announcement)
        if (!string.IsNullOrEmpty(lblAnnouncements.Text))
        {
          // Only a non-empty announcement gets a scroll timer, and in this code the timer is
          // created only from this handler.
          SetupScrollTimer();
        }
      }
      catch (Exception ex)
      {
        // Any failure in the settings read or the list setup is reported with its exception
        // message, and loading stops at that point.
        AppAlert.Show("Error! " + ex.Message);
      }
    }

    // Must Move / Table Change lists show the name only.
    private static bool IsCompactList(Label label)
    {
      // Convert.ToString turns null content into an empty string, so a label without content is
      // never compact; the trimmed, case-insensitive match means " must move " counts as compact.
      string text = Convert.ToString(label.Content).Trim();
      return string.Equals(text, "Must Move", StringComparison.OrdinalIgnoreCase)
             || string.Equals(text, "Table Change", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Re-runs the column layout whenever a list title changes, because the compact check depends
    /// on the label text.
    /// </summary>
    private void ListLabelChanged(object sender, EventArgs e)
    {
      UpdateWaitListLayout();
    }

    /// <summary>
    /// Index i pairs each grid with the label in the same position, so the arrays must stay in the
    /// same order.
    /// </summary>
    private void UpdateWaitListLayout()
    {
      DataGrid[] grids = { dataGrid1, dataGrid2, dataGrid3 };
      Label[] labels = { lblGame1, lblGame2, lblGame3 };

      for (int i = 0; i < grids.Length; i++)
      {
        // A compact list hides its Date column, and the timer tick then skips countdown colouring
        // and expiry for its rows.
        bool compact = IsCompactList(labels[i]);
        foreach (DataGridColumn column in grids[i].Columns)
        {
          DataGridTextColumn textColumn = column as DataGridTextColumn;
          System.Windows.Data.Binding binding = textColumn == null ? null : textColumn.Binding as System.Windows.Data.Binding;
          if (binding != null && binding.Path != null)
          {
            // Columns are matched by binding path rather than by position, so only text columns
            // bound to "Date" or "Name" are touched.
            if (binding.Path.Path == "Date")
            {
              column.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            }
            else if (binding.Path.Path == "Name")
            {
              // When the Date column collapses, Name fills the table's width.
              column.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
            }
          }
        }
      }

      // Keep the table columns the same width.
      foreach (ColumnDefinition tableColumn in WaitListGrid.ColumnDefinitions)
      {
        // Resets every column of WaitListGrid to one star, so three visible lists each take a
        // third of the width.
        tableColumn.Width = new GridLength(1, GridUnitType.Star);
      }

      // Runs after the per-grid column changes so it sees the final column widths.
      UpdateAdditionalLayout();
    }
    
    /// <summary>
    /// Rebinds the three grids to the current session tables; the edit, clear and delete paths call
    /// it after changing data.
    /// </summary>
    public void bindGrids()
    {
      // The selection is captured before ItemsSource is replaced and restored after the layout
      // pass, so a rebind keeps the highlighted entries.
      RememberGridSelection();

      var call1 = SessionData.First;
      var call2 = SessionData.Second;
      var call3 = SessionData.Third;

      // Give each grid's Date column its own converting binding.
      foreach (DataGrid grid in new DataGrid[] { dataGrid1, dataGrid2, dataGrid3 })
      {
        foreach (DataGridColumn column in grid.Columns)
        {
          DataGridTextColumn textColumn = column as DataGridTextColumn;
          System.Windows.Data.Binding binding = textColumn == null ? null : textColumn.Binding as System.Windows.Data.Binding;
          // The new binding also uses the path "Date", so each later call finds and replaces it
          // again with a fresh binding and converter.
          if (binding != null && binding.Path != null && binding.Path.Path == "Date")
          {
            var dateBinding = new System.Windows.Data.Binding("Date");
            dateBinding.Converter = new CallInTimeConverter();
            // PropertyChanged pushes each edit to the row as it is typed, so RowEditEnding sees
            // the new Date value.
            dateBinding.UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged;
            textColumn.Binding = dateBinding;
          }
        }
      }

      // Each grid shows its own table: grid one the first list, grid two the second and grid three
      // the third.
      dataGrid1.ItemsSource = call1.CallList12;
      dataGrid2.ItemsSource = call2.CallList25;
      dataGrid3.ItemsSource = call3.CallListRXR;
      UpdateWaitListLayout();
      RestoreGridSelection();
      // Runs last, after the selection is restored, on the freshly bound grids.
      ApplyAccepting();
    }

    private void ScrollTimer_Tick(object sender, EventArgs e)
    {
      // An announcement box with no lines has nothing to scroll.
      if (lblAnnouncements.LineCount <= 0)
        return;

      // If we can't scroll further, reset to the top; otherwise scroll by one line
      if (lblAnnouncements.VerticalOffset + lblAnnouncements.ViewportHeight >= lblAnnouncements.ExtentHeight - 1)
      {
        // The minus one allows for rounding; for example offset 40 plus viewport 60 reaches extent
        // 100 minus 1, so the text jumps back to the top instead of scrolling on.
        lblAnnouncements.ScrollToHome();
        return;
      }

      // Otherwise the text advances one line per two-second tick, from the first line now visible.
      lblAnnouncements.ScrollToLine(lblAnnouncements.GetFirstVisibleLineIndex() + 1);
    }

    private void SetupScrollTimer()
    {
      // Creates a new timer and assigns it to the scrollTimer field, replacing any reference the
      // field already held.
      scrollTimer = new DispatcherTimer();
      scrollTimer.Interval = TimeSpan.FromMilliseconds(2000);
      scrollTimer.Tick += new EventHandler(ScrollTimer_Tick);
      scrollTimer.Start();
    }

    /// <summary>
    /// Runs every second, checking each grid in turn, then refreshes the table counters.
    /// </summary>
    private void dispatcherTimer_Tick(object sender, EventArgs e)
    {
      DataGrid[] grids = { dataGrid1, dataGrid2, dataGrid3 };
      Label[] labels = { lblGame1, lblGame2, lblGame3 };
      DateTime now = DateTime.Now;

      for (int i = 0; i < grids.Length; i++)
      {
        DataGrid grid = grids[i];
        bool compact = IsCompactList(labels[i]);
        var expired = new List<DataRow>();
        DataTable gridTable = null;
        // Only rows with a realized item are checked; items that are not DataRowView are skipped.
        for (int pos = 0; pos < grid.Items.Count; pos++)
        {
          DataRowView rowView = grid.Items[pos] as DataRowView;
          if (rowView == null) continue;
          // The table to delete from is taken from the grid's rows, so an empty grid leaves it
          // null and the deletion step below is skipped.
          gridTable = rowView.Row.Table;

          // Each checked-in entry counts down from its own call-in time.
          bool approaching = false;
          // Only rows marked IsHere with a non-null Date count down; compact lists and entries not
          // yet checked in never turn red or expire.
          if (!compact && !rowView.Row.IsNull("IsHere") && Convert.ToBoolean(rowView["IsHere"])
              && !rowView.Row.IsNull("Date"))
          {
            DateTime calledAt;
            string value = Convert.ToString(rowView["Date"]);
            // TryParse only decides whether the row takes part; the elapsed time is then computed
            // from the original string.
            if (CallInTime.TryParse(value, out calledAt))
            {
              double elapsedMinutes = CallInTime.Elapsed(value, now).TotalMinutes;
              // Red covers both the last minute and any overdue time: with WaitTime 10, an elapsed
              // 9.2 leaves 0.8 and an elapsed 12 leaves -2, and both are at or below 1.
              approaching = (WaitTime - elapsedMinutes) <= 1;

              // Expiry needs auto-delete on, the companion feature off and elapsed time strictly
              // over WaitTime; at exactly WaitTime the row stays for now.
              if (AutoDelete && !CompanionConfig.Load().Enabled && elapsedMinutes > WaitTime)
                expired.Add(rowView.Row);
            }
          }

          // Rows scrolled out of view may have no container and are left uncoloured; other rows go
          // back to the window's own Foreground once they are no longer close to expiry.
          DataGridRow rowContainer = grid.ItemContainerGenerator.ContainerFromIndex(pos) as DataGridRow;
          if (rowContainer != null)
            rowContainer.Foreground = approaching ? Brushes.Red : Foreground;
        }

        // Delete expired entries immediately rather than a cycle later.
        if (expired.Count > 0 && gridTable != null)
        {
          // Rows are removed only after the scan, so the grid's Items are not changed while they
          // are being indexed.
          foreach (DataRow expiredRow in expired)
            gridTable.Rows.Remove(expiredRow);
          // Resequence runs on the table after the removals and before the changes are accepted
          // and saved.
          SessionData.Resequence(gridTable);

          // Accepts the changes across the whole DataSet holding the table, then saves that
          // DataSet.
          gridTable.DataSet.AcceptChanges();
          SessionData.Save(gridTable.DataSet);
        }
      }

      // Runs even when no row expired.
      RefreshTableCounters();
    }

    private void button1_Click(object sender, RoutedEventArgs e)
    {
      // Opens the entry dialog for a new entry: false, an empty grid name and index 0, unlike the
      // double-click handlers, which pass true, the grid name and the selected index.
      Window1 win = new Window1(lblGame1.Content.ToString(), lblGame2.Content.ToString(), lblGame3.Content.ToString(), Game1Visible, Game2Visible, Game3Visible, this, false, "", 0, null, null);
      win.Owner = this;
      win.ShowDialog();
    } 
    
    private void Button_Click(object sender, RoutedEventArgs e)
    {
        DeleteOriginalPlayer(0, sender);
    }

    private void Button_Click2(object sender, RoutedEventArgs e)
    {
        DeleteOriginalPlayer(1, sender);
    }

    private void Button_Click3(object sender, RoutedEventArgs e)
    {
        DeleteOriginalPlayer(2, sender);
    }

    /// <summary>
    /// Index 0, 1 or 2 chooses the list; any exception from the delete is shown in an alert placed
    /// against the clicked button.
    /// </summary>
    private void DeleteOriginalPlayer(int index, object sender)
    {
        try
        {
            UpdateOriginalPlayer(index, true);
        }
        catch (Exception ex)
        {
            AppAlert.ShowForTable(sender as System.Windows.FrameworkElement, ex.Message, "Delete failed", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }
    }

    private void CheckBox_Checked(object sender, RoutedEventArgs e)
    {
      MarkClickedRowHere(sender, e);
    }
    
    private void CheckBox_Checked2(object sender, RoutedEventArgs e)
    {
      MarkClickedRowHere(sender, e);
    }

    
    private void CheckBox_Checked3(object sender, RoutedEventArgs e)
    {
      MarkClickedRowHere(sender, e);
    }

    private void button2_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The move buttons come in pairs for each list: -1 for one direction and 1 for the
            // other, with list indexes 0, 1 and 2.
            MoveOriginalPlayer(0, -1);
        }
        catch (Exception ex)
        {
            AppAlert.ShowForTable(sender as System.Windows.FrameworkElement, ex.Message, "Move failed", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }
    }

    /// <summary>
    /// Swaps a row with the row below it by copying it, removing the original and reinserting the
    /// copy one place further down, adjusting IDs along the way.
    /// </summary>
    public void MoveRowDown(DataTable dataTable, DataRow rowToMove)
    {
      // Resequence runs first, so the ID arithmetic below starts from the resequenced table.
      SessionData.Resequence(dataTable);
      int index = dataTable.Rows.IndexOf(rowToMove);

      // Check if the row is not already at the last position
      if (index >= 0 && index < dataTable.Rows.Count - 1)
      {
        // Trace with consecutive IDs: the row at index 2 with ID 3 is copied with ID 4 and
        // removed, the row that moves up into index 2 gets ID 3, and the copy is inserted at index
        // 3.
        int newIndex = index + 1;

        // Create a copy of the row to move
        DataRow newRow = dataTable.NewRow();
        // Copying ItemArray before RemoveAt keeps the values after the original row leaves the
        // table; the ID column must hold an int for the casts.
        newRow.ItemArray = rowToMove.ItemArray;
        newRow["ID"] = (int)newRow["ID"] + 1;

        // Remove the row from its original position
        dataTable.Rows.RemoveAt(index);

        // Set the ID of the displaced row to match the original row's ID
        dataTable.Rows[newIndex - 1]["ID"] = (int)newRow["ID"] - 1;

        // Insert the copied row below at the new position
        dataTable.Rows.InsertAt(newRow, newIndex);

        // Mark the row as unchanged to indicate it's up-to-date
        dataTable.AcceptChanges();
      }
    }

    /// <summary>
    /// The upward twin of MoveRowDown; unlike it, this method does not call AcceptChanges, so the
    /// move is left pending in the table.
    /// </summary>
    public static void MoveRowUp(DataTable table, DataRow rowToMove)
    {
      SessionData.Resequence(table);
      int index = table.Rows.IndexOf(rowToMove);

      // Check if the row is not already at the first position
      if (index > 0)
      {
        // Create a copy of the row to move
        DataRow newRow = table.NewRow();
        newRow.ItemArray = rowToMove.ItemArray; 
        // Trace: the row at index 2 with ID 3 becomes a copy with ID 2, the row above at index 1
        // gets ID 3, and the copy is inserted at index 1.
        newRow["ID"] = (int)newRow["ID"] - 1;

        // Remove the row from its original position
        table.Rows.RemoveAt(index);

        // Set the ID of the displaced row to match the original row's ID
        table.Rows[index - 1]["ID"] = (int)newRow["ID"] + 1;

        // Insert the copied row above at the new position
        table.Rows.InsertAt(newRow, index - 1);
      }
    }

    private void button3_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            MoveOriginalPlayer(0, 1);
        }
        catch (Exception ex)
        {
            AppAlert.ShowForTable(sender as System.Windows.FrameworkElement, ex.Message, "Move failed", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }
    }

    private void button4_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            MoveOriginalPlayer(1, -1);
        }
        catch (Exception ex)
        {
            AppAlert.ShowForTable(sender as System.Windows.FrameworkElement, ex.Message, "Move failed", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }
    }

    private void button5_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            MoveOriginalPlayer(1, 1);
        }
        catch (Exception ex)
        {
            AppAlert.ShowForTable(sender as System.Windows.FrameworkElement, ex.Message, "Move failed", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }
    }

    private void button6_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            MoveOriginalPlayer(2, -1);
        }
        catch (Exception ex)
        {
            AppAlert.ShowForTable(sender as System.Windows.FrameworkElement, ex.Message, "Move failed", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }
    }

    private void button7_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            MoveOriginalPlayer(2, 1);
        }
        catch (Exception ex)
        {
            AppAlert.ShowForTable(sender as System.Windows.FrameworkElement, ex.Message, "Move failed", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }
    }

    private void button8_Click(object sender, RoutedEventArgs e)
    {
      //Clear all from Table 1 List
      try
      {
        Table1 call1 = SessionData.First;
        Table2 call2 = SessionData.Second;
        Table3 call3 = SessionData.Third;

        // Rows are cleared only on Yes; the save and rebind below run whatever the answer.
        if ((AppAlert.ShowForTable(sender as System.Windows.FrameworkElement, "Clear everyone from this list?", "Clear list", MessageBoxButton.YesNo, MessageBoxImage.Question)) == MessageBoxResult.Yes)
        {
          // Clears the table's rows and accepts the change, so the save holds an empty list.
          call1.CallList12.Rows.Clear();
          call1.AcceptChanges();
        }

        // Any exception in this handler is ignored.
        SessionData.Save(call1);
        bindGrids();
      }
      catch { }
    }
    
    private void button9_Click(object sender, RoutedEventArgs e)
    {
      //Clear all from Table 2 List
      try
      {
        Table1 call1 = SessionData.First;
        Table2 call2 = SessionData.Second;
        Table3 call3 = SessionData.Third;

        if ((AppAlert.ShowForTable(sender as System.Windows.FrameworkElement, "Clear everyone from this list?", "Clear list", MessageBoxButton.YesNo, MessageBoxImage.Question)) == MessageBoxResult.Yes)
        {
          call2.CallList25.Rows.Clear();
          call2.AcceptChanges();
        }

        SessionData.Save(call2);
        bindGrids();
      }
      catch { }
    }
    
    private void button10_Click(object sender, RoutedEventArgs e)
    {
      //Clear all from Table 3 List
      try
      {
        Table1 call1 = SessionData.First;
        Table2 call2 = SessionData.Second;
        Table3 call3 = SessionData.Third;

        if ((AppAlert.ShowForTable(sender as System.Windows.FrameworkElement, "Clear everyone from this list?", "Clear list", MessageBoxButton.YesNo, MessageBoxImage.Question)) == MessageBoxResult.Yes)
        {
          call3.CallListRXR.Rows.Clear();
          call3.AcceptChanges();
        }

        SessionData.Save(call3);
        bindGrids();
      }
      catch { }
    }

    /// <summary>
    /// Finds the source row with the edited row's ID and copies the edited Name and Date into it,
    /// or rejects an unparseable time.
    /// </summary>
    private void dataGrid1_RowEditEnding_1(object sender, DataGridRowEditEndingEventArgs e)
    {
      try
      {
        var call1 = SessionData.First;
        DataRowView rv = e.Row.Item as DataRowView;
        // A linear scan by ID; if no row matches, nothing is saved.
        foreach (Table1.CallList12Row currentRow in call1.CallList12.Rows)
        {
          if (currentRow.ID == (int)rv["ID"])
          {
              // A blank time passes validation, so an entry can be saved without a call-in time.
              if (ValidateDate(rv["Date"] as string))
              {
                // IsHere is set from the stored row's Date as read before the edited values are
                // copied into it below.
                if ((string.IsNullOrEmpty(currentRow.Date)))
                  rv["IsHere"] = false;
                else
                  rv["IsHere"] = true;

                currentRow["Name"] = rv["Name"];
                currentRow["Date"] = rv["Date"];
                // Accepts the change and saves the table after the copy, for this matching row
                // only.
                call1.AcceptChanges();
                SessionData.Save(call1);
                break;
              }
              else
              {
                AppAlert.ShowForTable(sender as System.Windows.FrameworkElement, "Please enter a time such as 7:21 PM.", null, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                // On a bad time the Date is cleared and the commit is cancelled, so the row stays
                // in edit mode.
                rv["Date"] = null;
                e.Cancel = true;
                break;
              }
          }
        }
      }
      catch { }
    }

    /// <summary>
    /// Accepts null, empty or whitespace, or any text CallInTime.TryParse accepts; the parsed value
    /// is discarded.
    /// </summary>
    private bool ValidateDate(string date)
    {
      DateTime value;
      return string.IsNullOrWhiteSpace(date) || CallInTime.TryParse(date, out value);
    }

    /// <summary>
    /// Does for the second list what dataGrid1_RowEditEnding_1 does for the first, matching by ID,
    /// copying Name and Date and saving.
    /// </summary>
    private void dataGrid2_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
    {
      try
      {
        var call2 = SessionData.Second;
        DataRowView rv = e.Row.Item as DataRowView;
        foreach (Table2.CallList25Row currentRow in call2.CallList25.Rows)
        {
          if (currentRow.ID == (int)rv["ID"])
          {
              if (ValidateDate(rv["Date"] as string))
              {
                if ((string.IsNullOrEmpty(currentRow.Date)))
                  rv["IsHere"] = false;
                else
                  rv["IsHere"] = true;

                  currentRow["Name"] = rv["Name"];
                  currentRow["Date"] = rv["Date"];
                  call2.AcceptChanges();
                SessionData.Save(call2);
                break;
              }
              else
              {
                AppAlert.ShowForTable(sender as System.Windows.FrameworkElement, "Please enter a time such as 7:21 PM.", null, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                rv["Date"] = null;
                e.Cancel = true;
                break;
              }
          }
        }
      }
      catch { }
    }

    private void dataGrid3_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
    {
      try
      {
        var call3 = SessionData.Third;

        // The third list saves and rebinds without copying the edited values by ID the way lists
        // one and two do. A committed edit is accepted first, as there, so the save holds it.
        if (e.EditAction == DataGridEditAction.Commit) call3.AcceptChanges();
        // Saves even when the edit was cancelled, and then rebinds the grids.
        SessionData.Save(call3);

        bindGrids();
      }
      catch { }
    }
    
    private void lstMinutesToStay_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }

    private void button11_Click(object sender, RoutedEventArgs e)
    {
      // Opens the settings dialog as a modal child, passing this window to it.
      CustomAppSettings win = new CustomAppSettings(this);
      win.Owner = this;
      win.ShowDialog();
    }

    private void dataGrid1_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {

    }

    private void MainHeader_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      UpdateHeaderLayout();
    }

    /// <summary>
    /// Places the contact block in the header's top row when the three parts fit side by side, and
    /// otherwise moves it to the row below.
    /// </summary>
    private void UpdateHeaderLayout()
    {
      // Returns early while any of the three header parts is null, so size changes that arrive
      // before they exist do nothing.
      if (VenueHeader == null || ContactHeader == null || RightHeader == null)
        return;

      // Measuring happens with the charity lines set to false; only the stacked layout below
      // switches them to true.
      SetCharityLines(false);

      // Infinite space gives each part its natural, unwrapped width.
      Size measureSize = new Size(double.PositiveInfinity, double.PositiveInfinity);
      VenueHeader.Measure(measureSize);
      RightHeader.Measure(measureSize);
      ContactHeader.Measure(measureSize);

      // The contact margin is taken out because it changes with placement, so the fit test uses
      // the same width in both layouts.
      double contactWidth = ContactHeader.DesiredSize.Width - ContactHeader.Margin.Left - ContactHeader.Margin.Right;
      double leftWidth = VenueHeader.DesiredSize.Width;
      double rightWidth = RightHeader.DesiredSize.Width;
      const double Gap = 24;

      // Example: left 300, contact 200, right 250 and gap 24 need 774; a header 900 wide fits in
      // one row and one 700 wide does not.
      if (MainHeader.ActualWidth >= leftWidth + contactWidth + Gap + rightWidth)
      {
        // With the widths above, 2 × 300 + 200 = 800: at 900 column 2 becomes star sized with no
        // margin, while at 780 it becomes Auto with a 24-unit right margin.
        bool centerBetweenEdges = (MainHeader.ActualWidth >= 2 * Math.Max(leftWidth, rightWidth) + contactWidth);
        MainHeader.ColumnDefinitions[2].Width = centerBetweenEdges ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;

        PlaceContactHeader(false, centerBetweenEdges ? new Thickness(0) : new Thickness(0, 0, Gap, 0));
      }
      else
      {
        MainHeader.ColumnDefinitions[2].Width = GridLength.Auto;
        // Stacked layout: column 0 of row 1, left-aligned, with a fixed margin.
        PlaceContactHeader(true, new Thickness(82, 8, 18, 0));
        SetCharityLines(true);
      }

      // Forces both headers to measure again under their new placement.
      VenueHeader.InvalidateMeasure();
      ContactHeader.InvalidateMeasure();
    }

    /// <summary>
    /// Moves the contact block to row 1, column 0 when below and to row 0, column 1 otherwise, and
    /// left-aligns or centres the charity text to match.
    /// </summary>
    private void PlaceContactHeader(bool below, Thickness margin)
    {
      Grid.SetRow(ContactHeader, below ? 1 : 0);
      Grid.SetColumn(ContactHeader, below ? 0 : 1);
      ContactHeader.HorizontalAlignment = below ? HorizontalAlignment.Left : HorizontalAlignment.Center;
      ContactHeader.Margin = margin;
      lblCharity.HorizontalAlignment = below ? HorizontalAlignment.Left : HorizontalAlignment.Center;
      lblCharity.TextAlignment = below ? TextAlignment.Left : TextAlignment.Center;
      // The clock always takes the charity label's horizontal alignment.
      lblClock.HorizontalAlignment = lblCharity.HorizontalAlignment;
    }

    private void dataGrid1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
    }

    /// <summary>
    /// Opens the entry dialog in edit mode for the double-clicked row, reusing the first grid's
    /// selected index only when the row belongs to that grid.
    /// </summary>
    private void DataGridRow_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      // Get the DataGridRow that was double-clicked
      DataGridRow dataGridRow = e.Source as DataGridRow;

      // Get the name of the DataGrid from which the event originated
      string sourceDataGridName = GetSourceDataGridName(dataGridRow);
      // Stays 0 when the row was found in a different grid or in none.
      int selectedQueueIndex = 0;

      if (sourceDataGridName == "dataGrid1")
      {
        selectedQueueIndex = dataGrid1.SelectedIndex;
      }

      //Now check if we double click to edit or if we edit a new entry
      Window1 win = new Window1(lblGame1.Content.ToString(), lblGame2.Content.ToString(), lblGame3.Content.ToString(), Game1Visible, Game2Visible, Game3Visible, this, true, sourceDataGridName, selectedQueueIndex, null, null);
      win.UseTableColors();
      win.ShowDialog();
    }

    /// <summary>
    /// Same as the first double-click handler, but checks the second grid and takes its selected
    /// index.
    /// </summary>
    private void DataGridRow_MouseDoubleClick_1(object sender, MouseButtonEventArgs e)
    {
      // Get the DataGridRow that was double-clicked
      DataGridRow dataGridRow = e.Source as DataGridRow;

      // Get the name of the DataGrid from which the event originated
      string sourceDataGridName = GetSourceDataGridName(dataGridRow);
      int selectedQueueIndex = 0;

      if (sourceDataGridName == "dataGrid2")
      {
        selectedQueueIndex = dataGrid2.SelectedIndex;
      }

      //Now check if we double click to edit or if we edit a new entry
      Window1 win = new Window1(lblGame1.Content.ToString(), lblGame2.Content.ToString(), lblGame3.Content.ToString(), Game1Visible, Game2Visible, Game3Visible, this, true, sourceDataGridName, selectedQueueIndex, null, null);
      win.UseTableColors();
      win.ShowDialog();
    }

    /// <summary>
    /// Same as the first double-click handler, but checks the third grid and takes its selected
    /// index.
    /// </summary>
    private void DataGridRow_MouseDoubleClick_2(object sender, MouseButtonEventArgs e)
    {
      // Get the DataGridRow that was double-clicked
      DataGridRow dataGridRow = e.Source as DataGridRow;

      // Get the name of the DataGrid from which the event originated
      string sourceDataGridName = GetSourceDataGridName(dataGridRow);
      int selectedQueueIndex = 0;

      if (sourceDataGridName == "dataGrid3")
      {
        selectedQueueIndex = dataGrid3.SelectedIndex;
      }
      
      //Now check if we double click to edit or if we edit a new entry
      Window1 win = new Window1(lblGame1.Content.ToString(), lblGame2.Content.ToString(), lblGame3.Content.ToString(), Game1Visible, Game2Visible, Game3Visible, this, true, sourceDataGridName, selectedQueueIndex, null, null);
      win.UseTableColors();
      win.ShowDialog();
    }

    /// <summary>
    /// Walks up the visual tree from the row until it reaches a DataGrid and returns that grid's
    /// Name, or null if none is found.
    /// </summary>
    private string GetSourceDataGridName(DataGridRow dataGridRow)
    {
      // Find the parent DataGrid of the DataGridRow
      DependencyObject parent = VisualTreeHelper.GetParent(dataGridRow);

      while (parent != null && !(parent is DataGrid))
      {
        parent = VisualTreeHelper.GetParent(parent);
      }

      // Check if the parent is a DataGrid and return its name
      if (parent is DataGrid)
      {
        DataGrid dataGrid = parent as DataGrid;
        return dataGrid.Name;
      }

      // Returns null when no DataGrid is above the row; the double-click handlers then keep index
      // 0.
      return null;
    }

    private void DataGridCell_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
    }

    private void button8_Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Passes true to MoveFirstTableToMustMove; any exception is shown in an alert titled
            // "Must Move failed".
            MoveFirstTableToMustMove(true);
        }
        catch (Exception ex)
        {
            AppAlert.ShowForTable(sender as System.Windows.FrameworkElement, ex.Message, "Must Move failed", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }
    }
  }
}
