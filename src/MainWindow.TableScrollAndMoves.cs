/*
 * Moves players between wait-list tables, reorders players within a table, clears a row's here
 * mark, and slowly scrolls the strip of tables sideways on its own. The auto-scroll runs once per
 * rendered frame at 50 pixels a second and jumps back to the start after reaching the end. Mouse,
 * wheel, key and click input push the resume time forward, and a click outside every table toggles
 * a pause that stays until the next such click. A selection change queues one background request
 * that brings the selected row's table into view; a version counter drops requests that later
 * input has made stale. Grid rebinds and refreshes are wrapped in RememberGridSelection and
 * RestoreGridSelection, which put each grid's selection back by row id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace PokerWaitList
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The destination, its open seats and the movers are worked out twice: once to build the
        /// prompt, and again after the user answers, because the tables can change while the dialog
        /// is open. When confirm is false, finding nobody to move returns without a message.
        /// </summary>
        private void MoveFirstTableToMustMove(bool confirm)
        {
            DataSet dataSet;
            DataTable destination;
            AdditionalTable additionalDestination;
            if (!TryGetMustMoveDestination(out dataSet, out destination, out additionalDestination)) return;

            Table1.CallList12DataTable firstTable = SessionData.First.CallList12;
            int seats = OpenMustMoveSeats(destination, additionalDestination);
            // Take(seats) caps the movers in row order, so 3 open seats and 5 waiting rows move
            // the first 3. With 0 seats nothing is taken, and the message tells a full destination
            // apart from an empty source.
            List<DataRow> movers = firstTable.Rows.Cast<DataRow>().Where(RowIsWaitingHere).Take(seats).ToList();
            if (movers.Count == 0)
            {
                if (confirm) AppAlert.ShowForTable(dataGrid1,seats == 0 ? "The Must Move table already has 9 people." : "There is nobody here to move from the first table.","Must Move",MessageBoxButton.OK,MessageBoxImage.Information);
                return;
            }
            if (confirm && AppAlert.ShowForTable(dataGrid1,ParticipantTerms.Format("Move ") + movers.Count + ParticipantTerms.Format(" players who are here to Must Move?"),"Must Move",MessageBoxButton.YesNo,MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            if (!TryGetMustMoveDestination(out dataSet, out destination, out additionalDestination)) return;
            seats = OpenMustMoveSeats(destination, additionalDestination);
            movers = firstTable.Rows.Cast<DataRow>().Where(RowIsWaitingHere).Take(seats).ToList();
            if (movers.Count == 0)
            {
                AppAlert.ShowForTable(dataGrid1,seats == 0 ? "The Must Move table already has 9 people." : "There is nobody here to move from the first table.","Must Move",MessageBoxButton.OK,MessageBoxImage.Information);
                return;
            }
            // Each mover goes to the additional table's player list when there is one; otherwise
            // it becomes a new row in the destination DataTable with Date cleared and IsHere
            // false.
            foreach (DataRow mover in movers)
                if (RowIsWaitingHere(mover))
                    if (additionalDestination != null)
                        additionalDestination.Players.Add(new AdditionalPlayer
                        {
                            CloudId=Convert.ToString(mover["CloudId"]),
                            Name=Convert.ToString(mover["Name"]),
                            CalledIn=false,
                            Date=null
                        });
                    else
                    {
                        List<DataRow> insertRows=destination.Rows.Cast<DataRow>().Where(item=>item.RowState!=DataRowState.Detached && item.RowState!=DataRowState.Deleted).ToList();
                        DataRow inserted=destination.NewRow();
                        // The new ID is one more than the highest ID among live rows, ignoring
                        // detached and deleted rows. IDs 1, 2 and 5 give 6, and an empty table
                        // gives 1.
                        inserted["ID"]=insertRows.Count==0 ? 1 : insertRows.Max(item=>Convert.ToInt32(item["ID"]))+1;
                        inserted["CloudId"]=mover["CloudId"];
                        inserted["Name"]=mover["Name"];
                        inserted["Date"]=string.Empty;
                        inserted["IsHere"]=false;
                        inserted["IsDeleted"]="0";
                        destination.Rows.Add(inserted);
                    }
            // The destination is saved before any source row is removed. If that save throws, the
            // movers are still in the first table.
            if (additionalDestination!=null) SaveAdditionalPlayers(); else { dataSet.AcceptChanges(); SessionData.Save(dataSet); }
            // Only rows that are still attached are removed. The first table then goes through
            // Resequence before its changes are accepted and saved, and all grids are rebound.
            foreach (DataRow mover in movers)
                if (mover.RowState!=DataRowState.Detached && mover.RowState!=DataRowState.Deleted && mover.Table!=null)
                    mover.Table.Rows.Remove(mover);
            SessionData.Resequence(firstTable);
            firstTable.DataSet.AcceptChanges(); SessionData.Save(firstTable.DataSet);
            bindGrids();
        }
        /// <summary>
        /// In compact mode this hides the Wait column, the three mark-here columns, and every
        /// footer button except ▲, ▼, Clear and + Player. ▲, ▼ and Clear are also hidden when the
        /// grid has no items. button8_Copy is never touched. Footers are the Panel children of the
        /// Viewboxes in row 2 of the grid's parent Grid.
        /// </summary>
        private void SetTableActionVisibility(DataGrid grid, bool compact)
        {
            foreach (DataGridColumn column in grid.Columns)
                if (Convert.ToString(column.Header) == "Wait" || column == markHereColumn1 || column == markHereColumn2 || column == markHereColumn3)
                    column.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            Grid tableGrid = grid.Parent as Grid;
            if (tableGrid == null) return;
            bool noPlayers = grid.Items.Count == 0;
            foreach (Panel footer in tableGrid.Children.OfType<Viewbox>().Where(p => Grid.GetRow(p) == 2).Select(p => p.Child).OfType<Panel>())
            {
                foreach (Button button in footer.Children.OfType<Button>())
                {
                    string label = Convert.ToString(button.Content);
                    bool controlAction = label == "▲" || label == "▼" || label == "Clear";
                    bool seatAction = controlAction || label == ParticipantTerms.Format("+ Player");
                    // && binds tighter than ||, so a button collapses when it is compact and not a
                    // seat action, or when the grid is empty and the button is a control action.
                    // In compact mode with an empty grid, + Player stays visible and ▲ collapses.
                    if (button != button8_Copy) button.Visibility = compact && !seatAction || noPlayers && controlAction ? Visibility.Collapsed : Visibility.Visible;
                }
                Button add = footer.Children.OfType<Button>().FirstOrDefault(b => Convert.ToString(b.Content) == ParticipantTerms.Format("+ Player"));
                Viewbox addWrapper = footer.Parent as Viewbox;
                // In compact mode, + Player is hidden when the summed widths of the visible
                // buttons (itself included) exceed the table width minus the wrapper margins,
                // allowing 0.5 pixel of slack. For example, width 300 with margins 10 and 10
                // leaves 280, so a sum of 281 is more than 280.5 and the button collapses.
                if (compact && add != null && addWrapper != null && tableGrid.ActualWidth > addWrapper.Margin.Left + addWrapper.Margin.Right)
                {
                    double needed = 0;
                    foreach (Button button in footer.Children.OfType<Button>().Where(b => b.Visibility == Visibility.Visible))
                    {
                        button.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                        needed += button.DesiredSize.Width;
                    }
                    add.Visibility = needed > tableGrid.ActualWidth - addWrapper.Margin.Left - addWrapper.Margin.Right + .5 ? Visibility.Collapsed : Visibility.Visible;
                }
            }
        }
        /// <summary>
        /// Hooks all input that steers the auto-scroll. The Rendering handler is attached at most
        /// once per load, guarded by tableRenderingAttached, and is detached on Unloaded and
        /// Closed.
        /// </summary>
        private void InitializeTableAutoScroll()
        {
            Loaded += (sender, e) =>
            {
                if (tableRenderingAttached) return;
                lastTableRenderTime = null;
                CompositionTarget.Rendering += RenderTableScroll;
                tableRenderingAttached = true;
            };
            Unloaded += (sender, e) => StopTableRendering();
            PreviewMouseDown += (sender, e) => PauseTableAutoScroll();
            TableScroller.ScrollChanged += (sender, e) => SyncTopTableScroll();
            TableTopScroll.Scroll += (sender, e) =>
            {
                PauseTableAutoScroll();
                TableScroller.ScrollToHorizontalOffset(e.NewValue);
            };
            PreviewMouseUp += OnTableWindowMouseUp;
            // The handler is registered with handledEventsToo set, so it still sees selection
            // changes that a grid has already handled. A new selection is remembered and its table
            // is brought into view. A cleared selection is restored at Background priority to the
            // row with the kept id.
            AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler((sender, e) =>
            {
                DataGrid grid = e.OriginalSource as DataGrid;
                if (grid == null) return;
                if (e.AddedItems.Count > 0 && grid.SelectedItem != null)
                {
                    RememberGridSelection();
                    QueueSelectedRowFocus(grid);
                }
                else if (e.RemovedItems.Count > 0 && grid.SelectedItem == null)
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)RestoreGridSelection);
            }), true);
            // Enter with no modifiers is swallowed everywhere except in multiline text boxes. When
            // the key is not a repeat and no owned window is showing, it resets the scroll and
            // runs button1's click handler directly.
            PreviewKeyDown += (sender, e) =>
            {
                if (e.Key != Key.Enter && e.Key != Key.Return) return;
                if (Keyboard.Modifiers != ModifierKeys.None) return;
                if (e.OriginalSource is TextBox box && box.AcceptsReturn) return;
                e.Handled = true;
                if (e.IsRepeat || OwnedWindows.Cast<Window>().Any(window => window.IsVisible)) return;
                QueueTableScrollReset();
                button1_Click(button1, new RoutedEventArgs(Button.ClickEvent));
            };
            // A click inside a table container queues a scroll reset. Any other click freezes the
            // strip at its current offset for 8 seconds.
            AddHandler(Button.ClickEvent, new RoutedEventHandler((sender, e) =>
            {
                if (IsWithinTable(e.OriginalSource as DependencyObject))
                    QueueTableScrollReset();
                else
                    PauseTableScrollAtCurrentPosition();
            }), true);
            TableScroller.PreviewMouseWheel += (sender, e) => PauseTableAutoScroll();
            TableScroller.PreviewKeyDown += (sender, e) => PauseTableAutoScroll();
            // Reactivating the window holds the scroll for 4 seconds, which is shorter than the 8
            // seconds set by PauseTableAutoScroll.
            Activated += (sender, e) => tableScrollResumeAt = DateTime.UtcNow.AddSeconds(4);
            Closed += (sender, e) => StopTableRendering();
        }
        /// <summary>
        /// A mouse-up on TableTopScroll or anything inside it is ignored, so dragging that bar does
        /// not reset or toggle the scroll. Inside a table the table's grid becomes the chosen one.
        /// The IsWithinTable branch is reached only when a table container holds no Grid with a
        /// DataGrid. A mouse-up outside every table toggles the sticky pause.
        /// </summary>
        private void OnTableWindowMouseUp(object sender, MouseButtonEventArgs e)
        {
            for (DependencyObject origin = e.OriginalSource as DependencyObject; origin != null;
                 origin = origin is Visual
                    ? VisualTreeHelper.GetParent(origin) : LogicalTreeHelper.GetParent(origin))
                if (origin == TableTopScroll)
                    return;
            DataGrid grid = FindTableGrid(e.OriginalSource as DependencyObject);
            if (grid != null)
            {
                chosenTable = grid;
                QueueSelectedRowFocus(grid);
            }
            else if (IsWithinTable(e.OriginalSource as DependencyObject))
                QueueTableScrollReset();
            else
                ToggleTableScrollAtCurrentPosition();
        }

        /// <summary>
        /// Requests are merged: while one is queued, later calls only push the pause forward.
        /// PauseTableScrollAtCurrentPosition raises the version and clears the flag, so a queued
        /// request it outdates does nothing. If the left button is still down when the request
        /// runs, the request is dropped and pendingTableFocus is kept for the next one.
        /// </summary>
        private void QueueTableScrollReset()
        {
            PauseTableAutoScroll();
            if (tableScrollResetQueued) return;
            tableScrollResetQueued = true;
            int requestVersion = ++tableScrollInteractionVersion;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
            {
                if (requestVersion != tableScrollInteractionVersion)
                    return;
                if (Mouse.LeftButton == MouseButtonState.Pressed)
                {
                    tableScrollResetQueued = false;
                    return;
                }
                tableScrollResetQueued = false;
                DataGrid grid = pendingTableFocus;
                pendingTableFocus = null;
                if (grid != null) RevealSelectedTableRow(grid);
                else ResetTableScrollToStart();
            }));
        }
        /// <summary>
        /// A table is a Border whose parent is WaitListGrid. The walk uses visual parents for
        /// visuals and logical parents for anything else, such as content elements inside text.
        /// </summary>
        private bool IsWithinTable(DependencyObject element)
        {
            for (; element != null; element = element is Visual || element is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element))
                if (element is Border border && border.Parent == WaitListGrid)
                    return true;
            return false;
        }
        /// <summary>
        /// Resuming sets the resume time to now so the next frame scrolls again. Clearing
        /// lastTableRenderTime makes that first frame's step zero, so the strip does not jump.
        /// </summary>
        private void ToggleTableScrollAtCurrentPosition()
        {
            if (tableScrollPausedByClick)
            {
                tableScrollPausedByClick = false;
                tableScrollResumeAt = DateTime.UtcNow;
                lastTableRenderTime = null;
            }
            else
            {
                PauseTableScrollAtCurrentPosition();
                tableScrollPausedByClick = true;
            }
        }
        /// <summary>
        /// Raising the version cancels any queued reset, and clearing tableScrollResetPending stops
        /// a pending jump back to offset 0. The strip stays where it is for the 8-second pause.
        /// </summary>
        private void PauseTableScrollAtCurrentPosition()
        {
            tableScrollInteractionVersion++;
            tableScrollResetQueued = false;
            pendingTableFocus = null;
            tableScrollResetPending = false;
            lastTableRenderTime = null;
            TableScroller.ScrollToHorizontalOffset(TableScroller.HorizontalOffset);
            PauseTableAutoScroll();
        }
        /// <summary>
        /// A click anywhere in a table's Border, header or footer included, maps to the first
        /// DataGrid in that Border's child Grid. A DataGrid met on the way up is returned before
        /// the container is reached. The result is null when the container's child is not a Grid.
        /// </summary>
        private DataGrid FindTableGrid(DependencyObject element)
        {
            for (; element != null; element = element is Visual || element is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element))
            {
                Border container = element as Border;
                if (container != null && container.Parent == WaitListGrid)
                {
                    Grid layout = container.Child as Grid;
                    return layout == null ? null : layout.Children.OfType<DataGrid>().FirstOrDefault();
                }
                DataGrid grid = element as DataGrid;
                if (grid != null) return grid;
            }
            return null;
        }
        private void QueueSelectedRowFocus(DataGrid grid)
        {
            chosenTable = grid;
            pendingTableFocus = grid;
            UpdateNotifyButton();
            QueueTableScrollReset();
        }
        /// <summary>
        /// The row is first scrolled into view vertically. It is focused only when the window is
        /// active and no owned window is showing, and it is reselected if focusing moved the
        /// selection. The grid's parent must be a Grid, or the cast throws. The table wrapper's
        /// bounds are then taken in WaitListGrid coordinates. A table wider than the viewport, or
        /// starting left of it, is left-aligned; one ending past the right edge is right-aligned.
        /// For example, viewport 800 at offset 0 and a table spanning 900 to 1200 gives a target of
        /// 400, clamped to the range 0 to ScrollableWidth.
        /// </summary>
        private void RevealSelectedTableRow(DataGrid grid)
        {
            tableScrollResetPending = false; lastTableRenderTime = null; PauseTableAutoScroll();
            object selected = grid.SelectedItem;
            if (selected != null) grid.ScrollIntoView(selected);
            if (IsActive && !OwnedWindows.Cast<Window>().Any(window => window.IsVisible)) grid.Focus();
            if (selected != null && !Equals(grid.SelectedItem, selected)) grid.SelectedItem = selected;
            FrameworkElement wrapper = ((Grid)grid.Parent).Parent as FrameworkElement;
            if (wrapper == null || TableScroller.ViewportWidth <= 0) return;
            Rect content = wrapper.TransformToAncestor(WaitListGrid).TransformBounds(new Rect(wrapper.RenderSize));
            double target = TableScroller.HorizontalOffset;
            if (content.Width > TableScroller.ViewportWidth || content.Left < target) target = content.Left;
            else if (content.Right > target + TableScroller.ViewportWidth) target = content.Right - TableScroller.ViewportWidth;
            TableScroller.ScrollToHorizontalOffset(Math.Max(0, Math.Min(TableScroller.ScrollableWidth, target)));
        }
        private void ResetTableScrollToStart()
        {
            tableScrollResetPending = false;
            TableScroller.ScrollToHorizontalOffset(0);
            lastTableRenderTime = null;
            PauseTableAutoScroll();
        }
        /// <summary>
        /// Calling this twice is harmless because the flag guards the detach.
        /// </summary>
        private void StopTableRendering()
        {
            if (tableRenderingAttached) CompositionTarget.Rendering -= RenderTableScroll;
            tableRenderingAttached = false;
            lastTableRenderTime = null;
        }
        /// <summary>
        /// Rendering can fire more than once with the same RenderingTime, and such repeats are
        /// skipped. The step is clamped to 0–0.05 seconds, so after a stall the strip moves at most
        /// 2.5 pixels. The time is recorded even on frames that are then skipped, so hidden,
        /// minimized or mouse-pressed periods never build up into a jump.
        /// </summary>
        private void RenderTableScroll(object sender, EventArgs e)
        {
            RenderingEventArgs args = e as RenderingEventArgs;
            if (args == null) return;
            TimeSpan now = args.RenderingTime;
            if (lastTableRenderTime == now) return;
            double seconds = lastTableRenderTime == null ? 0 : Math.Min(.05, Math.Max(0, (now - lastTableRenderTime.Value).TotalSeconds));
            lastTableRenderTime = now;
            if (!IsVisible || WindowState == WindowState.Minimized || OwnedWindows.Cast<Window>().Any(w => w.IsVisible) || Mouse.LeftButton == MouseButtonState.Pressed) return;
            AdvanceTableAutoScroll(seconds, DateTime.UtcNow);
        }
        private void PauseTableAutoScroll()
        {
            tableScrollResumeAt = DateTime.UtcNow.AddSeconds(8);
        }
        /// <summary>
        /// At 50 pixels a second, a 60 fps frame of about 0.0167 seconds moves about 0.83 pixels.
        /// At the end the offset is clamped and held for 3 seconds. The next eligible frame jumps
        /// to 0 and holds another 3 seconds before advancing again. Nothing happens when there is
        /// nothing to scroll.
        /// </summary>
        private void AdvanceTableAutoScroll(double seconds, DateTime now)
        {
            if (tableScrollPausedByClick || now < tableScrollResumeAt || TableScroller.ScrollableWidth <= 0) return;
            if (tableScrollResetPending)
            {
                TableScroller.ScrollToHorizontalOffset(0);
                tableScrollResetPending = false;
                tableScrollResumeAt = now.AddSeconds(3);
                return;
            }
            double next = TableScroller.HorizontalOffset + 50 * seconds;
            double end = TableScroller.ScrollableWidth;
            if (next >= end)
            {
                next = end;
                tableScrollResetPending = true;
                tableScrollResumeAt = now.AddSeconds(3);
            }
            TableScroller.ScrollToHorizontalOffset(next);
        }
        private void TableScroller_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateAdditionalLayout();
            FitAllLists();
        }
        /// <summary>
        /// Only Shift+wheel is handled here: the offset moves opposite to Delta, so wheeling up
        /// scrolls left. Without Shift the event passes on to normal scrolling.
        /// </summary>
        private void TableScroller_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0) return;
            TableScroller.ScrollToHorizontalOffset(TableScroller.HorizontalOffset - e.Delta);
            e.Handled = true;
        }
        /// <summary>
        /// Clears the row's Date and IsHere and its HereClock note. Open cell and row edits are
        /// cancelled first so a pending edit cannot write over the cleared values. Only this row's
        /// changes are accepted before the data set is saved, and any exception is shown as an
        /// alert.
        /// </summary>
        private void MarkClickedRowHere(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            DataRowView row = button == null ? null : button.DataContext as DataRowView;
            if (row == null || row.Row.RowState == DataRowState.Detached) return;
            try
            {
                DataGrid grid = FindTableGrid(button);
                if (grid != null) { grid.CancelEdit(DataGridEditingUnit.Cell); grid.CancelEdit(DataGridEditingUnit.Row); }
                row.Row["Date"] = string.Empty;
                row.Row["IsHere"] = false;
                HereClock.Note(Convert.ToString(row.Row["CloudId"]), null);
                row.Row.AcceptChanges();
                SessionData.Save(row.Row.Table.DataSet);
                if (grid != null) grid.Items.Refresh();
                RefreshTableCounters();
                e.Handled = true;
            }
            catch (Exception ex) { AppAlert.ShowForTable(button,ex.Message,"Mark Here failed",MessageBoxButton.OK,MessageBoxImage.Information); }
        }
        /// <summary>
        /// tableIndex 0, 1 or 2 picks the grid. Only the sign of direction decides between
        /// MoveRowUp and MoveRowDown, while the target index is clamped to the item range. Moving
        /// up from index 0 gives target 0, so nothing moves and the selection is simply kept. After
        /// bindGrids the selection is put back by index.
        /// </summary>
        private void MoveOriginalPlayer(int tableIndex, int direction)
        {
            DataGrid grid = new[] { dataGrid1, dataGrid2, dataGrid3 }[tableIndex];
            DataRowView selected = grid.SelectedItem as DataRowView;
            if (selected == null) return;
            int oldIndex = grid.SelectedIndex;
            int target = Math.Max(0, Math.Min(grid.Items.Count - 1, oldIndex + direction));
            if (target != oldIndex)
            {
                DataSet dataSet = selected.Row.Table.DataSet;
                if (direction < 0) MoveRowUp(selected.Row.Table, selected.Row);
                else MoveRowDown(selected.Row.Table, selected.Row);
                SessionData.Save(dataSet);
                bindGrids();
            }
            KeepMovedRowSelected(grid, target);
        }
        /// <summary>
        /// The current selection is cleared (SelectedItem for single mode, SelectedItems otherwise)
        /// before the index is set. The current cell goes to the first column, so the grid needs at
        /// least one column. The row's table is then queued to be brought into view.
        /// </summary>
        private void KeepMovedRowSelected(DataGrid grid, int index)
        {
            if (index < 0 || index >= grid.Items.Count) return;
            if (grid.SelectionMode == DataGridSelectionMode.Single) grid.SelectedItem = null; else grid.SelectedItems.Clear();
            grid.SelectedIndex = index;
            grid.CurrentCell = new DataGridCellInfo(grid.SelectedItem, grid.Columns[0]);
            grid.ScrollIntoView(grid.SelectedItem); QueueSelectedRowFocus(grid);
        }
        /// <summary>
        /// At either end the player stays where it is and is reselected. Otherwise it is removed
        /// and reinserted at the target index. Saving renumbers the IDs and rebinds the grids
        /// before the target row is selected.
        /// </summary>
        private void MoveAdditionalPlayer(AdditionalTable table, DataGrid grid, int direction)
        {
            AdditionalPlayer player = grid.SelectedItem as AdditionalPlayer;
            if (player == null) return;
            int index=table.Players.IndexOf(player);
            int target=index+direction;
            if (target<0 || target>=table.Players.Count)
            {
                KeepMovedRowSelected(grid,index);
                return;
            }
            table.Players.RemoveAt(index); table.Players.Insert(target,player);
            SaveAdditionalPlayers(); KeepMovedRowSelected(grid,target);
        }
        public void SaveAdditionalPlayers()
        {
            AdditionalTableStore.Save(AdditionalTables);
            RefreshAdditionalPlayers();
        }
        /// <summary>
        /// IDs are renumbered from 1 in list order. ItemsSource is set to null and back to force
        /// each grid to rebind, and RefreshTableCounters runs once per additional grid.
        /// </summary>
        private void RefreshAdditionalPlayers()
        {
            RememberGridSelection();
            foreach (AdditionalTable table in AdditionalTables)
                for (int index = 0; index < table.Players.Count; index++)
                    table.Players[index].ID = index + 1;
            foreach (KeyValuePair<AdditionalTable, DataGrid> item in additionalGrids)
            {
                item.Value.ItemsSource = null;
                item.Value.ItemsSource = item.Key.Players;
                RefreshTableCounters();
            }
            RestoreGridSelection();
        }

        /// <summary>
        /// Yields the three fixed grids and then the additional grids. Entries can be null, which
        /// every caller here checks for.
        /// </summary>
        private IEnumerable<DataGrid> AllGrids()
        {
            yield return dataGrid1;
            yield return dataGrid2;
            yield return dataGrid3;
            foreach (DataGrid grid in additionalGrids.Values)
                yield return grid;
        }
        /// <summary>
        /// A grid's entry is overwritten only when its selection has a non-blank id and is never
        /// cleared here, so a later restore can bring back an older selection.
        /// </summary>
        private void RememberGridSelection()
        {
            foreach (DataGrid grid in AllGrids())
            {
                if (grid == null) continue;
                string id = RowStatus.IdOf(grid.SelectedItem);
                if (!string.IsNullOrWhiteSpace(id)) keptSelection[grid] = id;
            }
        }
        /// <summary>
        /// Ids are matched without regard to case. When no row matches, the entry is dropped unless
        /// cloudApplying is set, in which case it is kept for a later pass. The selection is
        /// changed and scrolled to only when it differs.
        /// </summary>
        private void RestoreGridSelection()
        {
            foreach (DataGrid grid in AllGrids())
            {
                string id;
                if (grid == null || !keptSelection.TryGetValue(grid, out id) || string.IsNullOrWhiteSpace(id)) continue;
                object match = null;
                foreach (object item in grid.Items)
                    if (string.Equals(RowStatus.IdOf(item), id, StringComparison.OrdinalIgnoreCase)) { match = item; break; }
                if (match == null) { if (!cloudApplying) keptSelection.Remove(grid); }
                else if (!Equals(grid.SelectedItem, match)) { grid.SelectedItem = match; grid.ScrollIntoView(match); }
            }
            UpdateSeatColumns();
            UpdateNotifyButton();
        }
        /// <summary>
        /// Each seat column is visible only when its grid has at least one row whose id passes both
        /// IsPhone and ReadyToSeat. Visibility is assigned only when it actually changes.
        /// </summary>
        private void UpdateSeatColumns()
        {
            foreach (KeyValuePair<DataGrid, DataGridColumn> item in seatColumns)
            {
                bool any = false;
                foreach (object row in item.Key.Items)
                {
                    string id = RowStatus.IdOf(row);
                    if (RowStatus.IsPhone(id) && RowStatus.ReadyToSeat(id)) { any = true; break; }
                }
                Visibility wanted = any ? Visibility.Visible : Visibility.Collapsed;
                if (item.Value.Visibility != wanted) item.Value.Visibility = wanted;
            }
        }
        /// <summary>
        /// Items.Refresh re-evaluates every row, and the selections are remembered before it and
        /// restored after it.
        /// </summary>
        private void RefreshRowStatus()
        {
            RememberGridSelection();
            foreach (DataGrid grid in AllGrids())
                if (grid != null) grid.Items.Refresh();
            RestoreGridSelection();
        }
    }
}
