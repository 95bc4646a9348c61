/*
 * Builds and maintains the three built-in wait-list tables and the additional tables side by side
 * in WaitListGrid, with each table shown as a Border card whose Grid holds a row-0 header and a
 * DataGrid. UpdateAdditionalLayout sets each column's star weight from table visibility and
 * compact mode, and records those weights in listBaseWeight. ApplyEmptyListWidths then turns the
 * weights into real widths, shrinking empty lists and switching to fixed pixel widths once more
 * than three tables must scroll. Header colors, per-card button styles, here/total counters and
 * the Must Move delete column and button are refreshed from that same card layout. The Must Move
 * helpers find the first visible table named Must Move and count its free seats out of nine.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace PokerWaitList
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs once per built-in table. It adds the hidden per-row delete column, then swaps the
        /// old action panel for a right-aligned row with + Player, up, down, clear and, on the
        /// first table only, the Must Move button.
        /// </summary>
        void InitializeOriginalTableActions()
        {
            DataGrid[] grids = { dataGrid1, dataGrid2, dataGrid3 };
            Button[] up = { button2, button4, button6 };
            Button[] down = { button3, button5, button7 };
            Button[] clear = { button8, button9, button10 };
            for (int gameIndex = 0; gameIndex < grids.Length; gameIndex++)
            {
                // The for variable is shared by every pass of the loop, so this copy gives each +
                // Player lambda its own table number.
                int index = gameIndex;
                DataGrid grid = grids[gameIndex];
                AddMustMoveRowDelete(grid, item =>
                {
                    if (item != null) RemoveOriginalWithUndo(grid, item as DataRowView);
                });
                Grid parent = (Grid)grid.Parent;
                Panel oldActions = (Panel)up[gameIndex].Parent;
                // A WPF element can have only one parent, so the old panel must release these
                // buttons before they are added to the new row below.
                oldActions.Children.Clear();
                parent.Children.Remove(oldActions);
                // The action row now sizes to its content instead of keeping the height the old
                // panel had.
                parent.RowDefinitions[2].Height = GridLength.Auto;
                StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal };
                actions.Children.Add(TableButton(ParticipantTerms.Format("+ Player"), () => OpenOriginalPlayer(index, false)));
                foreach (Button button in new[] { up[gameIndex], down[gameIndex] }) { MatchTableButton(button); actions.Children.Add(button); }
                MatchTableButton(clear[gameIndex]);
                actions.Children.Add(clear[gameIndex]);
                if (gameIndex == 0) { MatchTableButton(button8_Copy); actions.Children.Add(button8_Copy); }
                // DownOnly lets the Viewbox shrink the buttons when the card is narrow but never
                // enlarge them beyond their natural size.
                Viewbox shrinkActions = new Viewbox { Child = actions, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(6) };
                // Card size changes can alter which actions fit or show, so visibility is
                // recomputed on each resize.
                parent.SizeChanged += (a, b) => UpdateTableActionVisibility();
                Grid.SetRow(shrinkActions, 2);
                parent.Children.Add(shrinkActions);
            }
        }
        /// <summary>
        /// Restyles a moved button so it matches the height and spacing of buttons built by
        /// TableButton, with a minimum height of one base row.
        /// </summary>
        static void MatchTableButton(Button button)
        {
            button.Padding = new Thickness(16, 10, 16, 10); button.Margin = new Thickness(4, 2, 0, 2); button.FontSize = 16; button.MinHeight = BaseRowHeight; button.FontWeight = FontWeights.Normal;
        }
        /// <summary>
        /// Opens the player dialog modally for built-in table index (0 to 2). It passes all three
        /// table names and visibilities, plus this grid's name and selected row, so the dialog can
        /// target the right list.
        /// </summary>
        void OpenOriginalPlayer(int index, bool edit)
        {
            DataGrid[] grids = { dataGrid1, dataGrid2, dataGrid3 };
            // Editing requires a selected row; adding does not.
            if (edit && grids[index].SelectedItem == null) return;
            var dialog = new Window1(System.Convert.ToString(lblGame1.Content), System.Convert.ToString(lblGame2.Content), System.Convert.ToString(lblGame3.Content), Game1Visible, Game2Visible, Game3Visible, this, edit, grids[index].Name, grids[index].SelectedIndex, null, null) { Owner = this };
            // In add mode the dialog preselects the table only after it has loaded, once its
            // controls exist.
            if (!edit) dialog.Loaded += (a, b) => dialog.SelectOriginalTable(index);
            dialog.UseTableColors();
            dialog.ShowDialog();
        }
        /// <summary>
        /// Removes one row from its table, renumbers and saves the data, rebinds the grids, and
        /// keeps the selection at the same position. A null or already detached entry is ignored.
        /// </summary>
        void DeleteOriginalRow(DataGrid grid, DataRowView entry)
        {
            if (entry == null || entry.Row.RowState == DataRowState.Detached) return;
            DataTable table = entry.Row.Table; int rowIndex = table.Rows.IndexOf(entry.Row);
            // Pending cell and row edits are cancelled first so the grid does not try to commit an
            // edit into a row that no longer exists.
            grid.CancelEdit(DataGridEditingUnit.Cell); grid.CancelEdit(DataGridEditingUnit.Row);
            table.Rows.Remove(entry.Row); SessionData.Resequence(table);
            table.AcceptChanges(); SessionData.Save(table.DataSet);
            grid.ItemsSource = null; bindGrids(); grid.Items.Refresh();
            // Keeps the cursor at the removed row's position, clamped to the new last row. For
            // example, removing row 2 of three leaves two rows and selects index 1; an emptied
            // grid gets -1, which means no selection.
            grid.SelectedIndex = Math.Min(rowIndex, grid.Items.Count - 1);
        }
        /// <summary>
        /// Acts on the selected row of built-in table index. With remove it goes through the
        /// undoable removal; otherwise it resets the row in place. Nothing happens without a
        /// selected DataRowView.
        /// </summary>
        void UpdateOriginalPlayer(int index, bool remove)
        {
            DataGrid[] grids = { dataGrid1, dataGrid2, dataGrid3 };
            if (!(grids[index].SelectedItem is DataRowView entry)) return;
            if (remove) { RemoveOriginalWithUndo(grids[index], entry); return; }
            DataTable table = entry.Row.Table;
            int selectedIndex = grids[index].SelectedIndex;
            // Otherwise the date is cleared and the player marked here (IsHere false). The row stays in the list.
            entry.Row["Date"] = string.Empty; entry.Row["IsHere"] = false;
            // Changes are accepted on the whole DataSet, not just this table, before it is saved.
            table.DataSet.AcceptChanges();
            SessionData.Save(table.DataSet);
            bindGrids(); grids[index].SelectedIndex = Math.Min(selectedIndex, grids[index].Items.Count - 1);
        }
        /// <summary>
        /// Sets column star weights for all visible tables and then refreshes the pieces that
        /// depend on them. It does nothing until WaitListGrid has at least the three built-in
        /// columns.
        /// </summary>
        void UpdateAdditionalLayout()
        {
            if (WaitListGrid.ColumnDefinitions.Count < 3) return;
            var originalVisibility = new[] { Game1Visible, Game2Visible, Game3Visible };
            // Counts visible built-in tables plus visible additional tables; this count picks
            // between plain equal columns, compact rebalancing (three or more) and horizontal
            // scrolling (more than three).
            int tableCount = originalVisibility.Count(v => v) + AdditionalTables.Count(t => t.Visible);
            for (int i = 0; i < 3; i++)
            {
                if (!originalVisibility[i]) WaitListGrid.ColumnDefinitions[i].Width = new GridLength(0);
                foreach (UIElement child in WaitListGrid.Children)
                    if (Grid.GetColumn(child) == i) child.Visibility = originalVisibility[i] ? Visibility.Visible : Visibility.Collapsed;
            }
            bool scrolling = tableCount >= 3;
            foreach (ColumnDefinition column in WaitListGrid.ColumnDefinitions)
                column.Width = new GridLength(1, GridUnitType.Star);
            for (int i = 0; i < 3; i++) if (!originalVisibility[i]) WaitListGrid.ColumnDefinitions[i].Width = new GridLength(0);
            // Among the first three visible cards in column order, each compact card gives up a
            // quarter of its weight, and the first normal one takes it all. For normal, compact,
            // compact, the weights become 1.5, .75 and .75, so the first three still total 3.
            if (scrolling)
            {
                double compactAddition = 0;
                ColumnDefinition firstNormal = null;
                var cards = WaitListGrid.Children.OfType<Border>().Where(card => card.Visibility == Visibility.Visible).OrderBy(card => Grid.GetColumn(card)).ToList();
                for (int index = 0; index < cards.Count; index++)
                {
                    Border cardBorder = cards[index];
                    Grid card = cardBorder.Child as Grid;
                    bool compact = false;
                    int column = Grid.GetColumn(cardBorder);
                    if (column < 3)
                    {
                        Label[] labels = { lblGame1, lblGame2, lblGame3 };
                        compact = IsCompactList(labels[column]);
                    }
                    else
                    {
                        DataGrid grid = card == null ? null : card.Children.OfType<DataGrid>().FirstOrDefault();
                        AdditionalTable table = additionalGrids.FirstOrDefault(pair => pair.Value == grid).Key;
                        compact = table != null && table.IsCompact;
                    }
                    if (compact)
                    {
                        WaitListGrid.ColumnDefinitions[column].Width = new GridLength(.75, GridUnitType.Star);
                        // Only the first three visible cards feed the accumulator, because those
                        // are the ones sharing the viewport width.
                        if (index < 3) compactAddition += .25;
                    }
                    else if (firstNormal == null && index < 3) firstNormal = WaitListGrid.ColumnDefinitions[column];
                }
                if (firstNormal != null) firstNormal.Width = new GridLength(1 + compactAddition, GridUnitType.Star);
            }
            // Star weights are kept separately because ApplyEmptyListWidths overwrites column
            // widths, with pixels when scrolling. Hidden built-in columns have a 0-pixel width,
            // not a star width, so they get no entry and are skipped later.
            listBaseWeight.Clear();
            foreach (ColumnDefinition column in WaitListGrid.ColumnDefinitions)
                if (column.Width.IsStar) listBaseWeight[column] = column.Width.Value;
            // Scrolling starts only past three tables, while the compact rebalancing above already
            // applies at exactly three.
            listScrolls = tableCount > 3;
            // Clearing the signature forces the next ApplyEmptyListWidths, reached through
            // RefreshTableCounters, to recompute even if the empty set and viewport are unchanged,
            // since the weights just changed.
            emptyListSignature = null;
            // When scrolling, the scrollbar is Hidden rather than Disabled, so the content can
            // still scroll while the built-in bar is not shown.
            TableScroller.HorizontalScrollBarVisibility = tableCount > 3 ? ScrollBarVisibility.Hidden : ScrollBarVisibility.Disabled;
            if (tableCount <= 3) TableScroller.ScrollToHorizontalOffset(0);
            UpdateTableHeaderColors();
            UpdateTableActionVisibility();
            RefreshTableCounters();
        }
        // An empty list gets half its normal room; running lists absorb the
        // reclaimed width, and empty cards return to normal once filled.
        void ApplyEmptyListWidths()
        {
            // Empty means a visible card whose DataGrid currently has zero items; cards with no
            // Grid or DataGrid never count as empty.
            var emptyColumns = new HashSet<int>();
            foreach (Border card in WaitListGrid.Children.OfType<Border>().Where(card => card.Visibility == Visibility.Visible))
            {
                Grid grid = card.Child as Grid;
                DataGrid items = grid == null ? null : grid.Children.OfType<DataGrid>().FirstOrDefault();
                if (items != null && items.Items.Count == 0) emptyColumns.Add(Grid.GetColumn(card));
            }
            // The 4 units taken from the scroller's width are kept off the viewport, and the
            // result is never below 0.
            double viewport = Math.Max(0, TableScroller.ActualWidth - 4);
            // The signature combines the sorted empty columns with the rounded viewport, for
            // example "1,3|812". A repeat call with the same state returns at once and skips the
            // relayout.
            string signature = string.Join(",", emptyColumns.OrderBy(i => i)) + "|" + Math.Round(viewport);
            if (signature == emptyListSignature) return;
            emptyListSignature = signature;
            var shares = new List<KeyValuePair<ColumnDefinition, double>>();
            for (int column = 0; column < WaitListGrid.ColumnDefinitions.Count; column++)
            {
                ColumnDefinition definition = WaitListGrid.ColumnDefinitions[column];
                double baseShare;
                // Only columns that had a star weight recorded by UpdateAdditionalLayout take
                // part.
                if (!listBaseWeight.TryGetValue(definition, out baseShare)) continue;
                bool empty = emptyColumns.Contains(column);
                definition.MinWidth = empty ? EmptyListMinWidth : 0;
                shares.Add(new KeyValuePair<ColumnDefinition, double>(definition, empty ? baseShare * EmptyListShare : baseShare));
            }
            // Without scrolling the adjusted shares stay star widths and the grid is exactly as
            // wide as the viewport.
            if (!listScrolls)
            {
                foreach (var share in shares) share.Key.Width = new GridLength(share.Value, GridUnitType.Star);
                WaitListGrid.MinWidth = 0;
                WaitListGrid.Width = viewport;
            }
            else
            {
                // Pixels per weight unit are chosen so the first three shared columns fill the
                // viewport. For example, with shares 1, 1, 1, 1 and a 900 viewport, per is 300,
                // the fourth column gets 300, and the grid becomes 1200 wide and scrolls by 300.
                // With no weight or no viewport, ScrollingListWidth is used per unit.
                double total = shares.Take(3).Sum(share => share.Value);
                double per = total > 0 && viewport > 0 ? viewport / total : ScrollingListWidth;
                double declared = 0;
                foreach (var share in shares)
                {
                    // Widths are floored to whole pixels, but an empty column never goes below its
                    // EmptyListMinWidth.
                    double width = Math.Max(share.Key.MinWidth, Math.Floor(share.Value * per));
                    share.Key.Width = new GridLength(width);
                    declared += width;
                }
                // Pinning MinWidth to the declared total keeps the grid from compressing the
                // columns; Width is at least the viewport so a short total still fills it.
                WaitListGrid.MinWidth = declared;
                WaitListGrid.Width = Math.Max(declared, viewport);
            }
            UpdateTableActionVisibility();
        }
        /// <summary>
        /// Mirrors the scroller's horizontal range, page size and offset onto the separate
        /// TableTopScroll bar. The bar shows only while lists scroll and more than half a unit of
        /// range exists.
        /// </summary>
        void SyncTopTableScroll()
        {
            double range = TableScroller.ScrollableWidth;
            TableTopScroll.Visibility = listScrolls && range > .5 ? Visibility.Visible : Visibility.Collapsed;
            // Maximum is set before Value so that Value is clamped against the new range.
            TableTopScroll.Maximum = Math.Max(0, range);
            TableTopScroll.ViewportSize = Math.Max(1, TableScroller.ViewportWidth);
            TableTopScroll.LargeChange = Math.Max(1, TableScroller.ViewportWidth);
            TableTopScroll.SmallChange = 40;
            TableTopScroll.Value = Math.Min(TableTopScroll.Maximum, TableScroller.HorizontalOffset);
        }

        /// <summary>
        /// Cached button styles hold the old appearance settings, so they are dropped before the
        /// headers rebuild them.
        /// </summary>
        public void RefreshAppearance()
        {
            tableButtonStyles.Clear();
            UpdateTableHeaderColors();
        }
        /// <summary>
        /// Returns the header background of a table card: an additional table when extra is given,
        /// otherwise built-in index 0 to 2. It returns null when the grid, its card or a row-0
        /// Border header cannot be found.
        /// </summary>
        public Brush ListHeaderBrush(int originalIndex, AdditionalTable extra)
        {
            DataGrid grid = null;
            if (extra != null) additionalGrids.TryGetValue(extra, out grid);
            else if (originalIndex >= 0 && originalIndex < 3) grid = new[] { dataGrid1, dataGrid2, dataGrid3 }[originalIndex];
            Grid card = grid == null ? null : grid.Parent as Grid;
            Border header = card == null ? null : card.Children.OfType<Border>().FirstOrDefault(element => Grid.GetRow(element) == 0);
            return header == null ? null : header.Background;
        }

        /// <summary>
        /// Colors visible cards in column order by their position among visible cards. Each card's
        /// header and border get AppearanceStore.Header for that position, and an implicit Button
        /// style is set in the card's resources.
        /// </summary>
        void UpdateTableHeaderColors()
        {
            string[] colors = { "#355DA6", "#306545", "#57409A", "#176B75", "#914B24", "#943F62", "#536B27", "#475B79", "#7E472E", "#6E4387", "#236653", "#8B6425" };
            int visibleIndex = 0;
            foreach (Border card in WaitListGrid.Children.OfType<Border>().OrderBy(element => Grid.GetColumn(element)))
            {
                if (card.Visibility != Visibility.Visible) continue;
                Grid grid = card.Child as Grid;
                if (grid == null) continue;
                Border header = grid.Children.OfType<Border>().FirstOrDefault(element => Grid.GetRow(element) == 0);
                if (header == null) continue;
                // The hex string only picks the cache key by position modulo the twelve entries,
                // so positions twelve apart reuse one cached style; the brush actually applied
                // comes from AppearanceStore.
                string color = colors[visibleIndex++ % colors.Length];
                Brush brush = AppearanceStore.Header(visibleIndex - 1);
                Style style;
                // Each style is based on MainButtonStyle with TableButtonTemplate, and uses the
                // header brush only when MatchTableButtonsToHeaders is set.
                if (!tableButtonStyles.TryGetValue(color, out style))
                {
                    style = new Style(typeof(Button), (Style)FindResource("MainButtonStyle"));
                    style.Setters.Add(new Setter(Button.BackgroundProperty, AppearanceStore.Current.MatchTableButtonsToHeaders ? brush : AppearanceStore.Brush("#355DA6")));
                    style.Setters.Add(new Setter(Button.BorderBrushProperty, AppearanceStore.Current.MatchTableButtonsToHeaders ? brush : AppearanceStore.Brush("#355DA6")));
                    style.Setters.Add(new Setter(Button.TemplateProperty, FindResource("TableButtonTemplate")));
                    tableButtonStyles.Add(color, style);
                }
                // Keyed by the Button type, so every button inside this card picks up the style
                // without naming it.
                card.Resources[typeof(Button)] = style;
                header.Background = brush;
                card.BorderBrush = brush;
            }
        }
        /// <summary>
        /// Compact lists show only the total; others show players here over total. The empty-list
        /// widths are then reapplied because row counts may have changed.
        /// </summary>
        void RefreshTableCounters()
        {
            DataGrid[] grids = { dataGrid1, dataGrid2, dataGrid3 };
            Label[] labels = { lblGame1, lblGame2, lblGame3 };
            TextBlock[] counters = { table1Count, table2Count, table3Count };
            for (int index = 0; index < grids.Length; index++)
            {
                int total = grids[index].Items.Count;
                // A row counts toward the first number only when IsHere is non-null and false;
                // rows with a null IsHere count only toward the total.
                int available = grids[index].Items.OfType<DataRowView>().Count(row => !row.Row.IsNull("IsHere") && !Convert.ToBoolean(row["IsHere"]));
                bool compact = IsCompactList(labels[index]);
                counters[index].Text = compact ? total.ToString() : available + " / " + total;
                counters[index].ToolTip = compact ? ParticipantTerms.Format("Total players") : ParticipantTerms.Format("Players here / total players");
            }
            foreach (var pair in additionalCounters)
            {
                AdditionalTable table = pair.Key;
                // For additional tables, players whose CalledIn is false are the ones counted
                // toward the first number.
                pair.Value.Text = table.IsCompact ? table.Players.Count.ToString() : table.Players.Count(player => !player.CalledIn) + " / " + table.Players.Count;
                pair.Value.ToolTip = table.IsCompact ? ParticipantTerms.Format("Total players") : ParticipantTerms.Format("Players here / total players");
            }
            ApplyEmptyListWidths();
            UpdateNotifyButton();
        }
        /// <summary>
        /// Adds a collapsed template column of per-row remove buttons to grid and registers it in
        /// mustMoveDeleteColumns, where UpdateTableActionVisibility later shows or hides it.
        /// </summary>
        DataGridTemplateColumn AddMustMoveRowDelete(DataGrid grid, Action<object> remove)
        {
            FrameworkElementFactory host = new FrameworkElementFactory(typeof(Button));
            host.SetValue(ContentControl.ContentProperty, "\uE74D");
            host.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Segoe MDL2 Assets"));
            host.SetValue(ToolTipProperty, ParticipantTerms.Format("Remove player from this table"));
            host.SetValue(TextBlock.FontSizeProperty, 14.0);
            host.SetValue(Control.PaddingProperty, new Thickness(4, 3, 4, 3));
            host.SetValue(Control.ForegroundProperty, AppearanceStore.Brush("#EEF3FF"));
            // The button's DataContext is the row item, which goes to remove; any exception
            // becomes an alert on that table instead of escaping the click.
            host.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((sender, e) =>
            {
                try { remove(((Button)sender).DataContext); }
                catch (Exception error) { AppAlert.ShowForTable(grid, error.Message, "Delete failed", MessageBoxButton.OK, MessageBoxImage.Information); }
                // Marking the click handled stops the routed event from bubbling further up
                // through the grid.
                e.Handled = true;
            }));
            var deleteColumn = new DataGridTemplateColumn {
                Width = NameSlack,
                CellTemplate = new DataTemplate { VisualTree = host },
                Visibility = System.Windows.Visibility.Collapsed};
            grid.Columns.Add(deleteColumn);
            mustMoveDeleteColumns.Add(grid, deleteColumn);
            return deleteColumn;
        }
        /// <summary>
        /// Applies compact mode to each grid's actions and switches the delete column on or off. It
        /// also shows the Must Move button only when table 1 is visible and some Must Move
        /// destination exists.
        /// </summary>
        void UpdateTableActionVisibility()
        {
            DataGrid[] grids = { dataGrid1, dataGrid2, dataGrid3 };
            Label[] labels = { lblGame1, lblGame2, lblGame3 };
            for (int i = 0; i < grids.Length; i++)
                SetTableActionVisibility(grids[i], IsCompactList(labels[i]));
            // Additional grids always show their delete column; each must already be registered,
            // since the lookup indexes it directly.
            foreach (var pair in additionalGrids) { SetTableActionVisibility(pair.Value, pair.Key.IsCompact); mustMoveDeleteColumns[pair.Value].Visibility = System.Windows.Visibility.Visible; }
            for (int index = 0; index < grids.Length; index++)
            {
                DataGridTemplateColumn deleteColumn;
                if (mustMoveDeleteColumns.TryGetValue(grids[index], out deleteColumn))
                {
                    bool mustMove = IsMustMoveName(System.Convert.ToString(labels[index].Content));
                    deleteColumn.Visibility = mustMove ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                    // On a built-in table named Must Move, the delete column replaces column 6, so
                    // the grid needs at least seven columns.
                    grids[index].Columns[6].Visibility = mustMove ? Visibility.Collapsed : Visibility.Visible;
                }
            }
            button8_Copy.Content = "Must Move";
            button8_Copy.ToolTip = ParticipantTerms.Format("Move up to 9 players who are here to an enabled Must Move table.");
            button8_Copy.Visibility = Game1Visible && HasMustMoveDestination() ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }
        /// <summary>
        /// Ignores case and surrounding spaces, and treats null as empty, so " must move " matches.
        /// </summary>
        static bool IsMustMoveName(string name) { return string.Equals((name ?? "").Trim(), "Must Move", StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Checks tables 2 and 3, then visible additional tables. The table-1 list is never
        /// checked, since it is the source of the move.
        /// </summary>
        bool HasMustMoveDestination()
        {
            return Game2Visible && IsMustMoveName(System.Convert.ToString(lblGame2.Content))
                || Game3Visible && IsMustMoveName(System.Convert.ToString(lblGame3.Content))
                || AdditionalTables.Any(t => t.Visible && IsMustMoveName(t.Name));
        }
        /// <summary>
        /// Uses the same order as HasMustMoveDestination and returns the first match. A built-in
        /// match fills destinationData and destination and leaves extra null; an additional match
        /// fills only extra.
        /// </summary>
        bool TryGetMustMoveDestination(out System.Data.DataSet destinationData, out System.Data.DataTable destination, out AdditionalTable extra)
        {
            destinationData = null; destination = null; extra = null;
            if (Game2Visible && IsMustMoveName(System.Convert.ToString(lblGame2.Content))) { destinationData = SessionData.Second; destination = SessionData.Second.CallList25; return true; }
            if (Game3Visible && IsMustMoveName(System.Convert.ToString(lblGame3.Content))) { destinationData = SessionData.Third; destination = SessionData.Third.CallListRXR; return true; }
            extra = AdditionalTables.FirstOrDefault(t => t.Visible && IsMustMoveName(t.Name));
            return extra != null;
        }
        /// <summary>
        /// A row is waiting here when it is still live in a table and IsHere is present and false.
        /// </summary>
        static bool RowIsWaitingHere(System.Data.DataRow row) { return row.RowState != System.Data.DataRowState.Detached && row.RowState != System.Data.DataRowState.Deleted && row.Table != null && !row.IsNull("IsHere") && !Convert.ToBoolean(row["IsHere"]); }
        /// <summary>
        /// Seats are nine minus those taken, never negative: seven occupied leaves 2, eleven leaves
        /// 0. Either extra or destination must be supplied, as TryGetMustMoveDestination returns
        /// them.
        /// </summary>
        static int OpenMustMoveSeats(System.Data.DataTable destination, AdditionalTable extra)
        {
            // For a built-in table, detached and deleted rows do not occupy a seat.
            int occupied = extra != null ? extra.Players.Count : destination.Rows.Cast<DataRow>().Count(row => row.RowState != DataRowState.Detached && row.RowState != DataRowState.Deleted);
            return Math.Max(0, 9 - occupied);
        }
    }
}
