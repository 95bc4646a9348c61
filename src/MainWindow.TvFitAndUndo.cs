/*
 * Fits the window's content inside a TV picture, shows a code for pairing a floor phone, gives
 * one-step undo for player removals, and keeps list fonts fitted to their grids. TvFit supplies an
 * inset that is added to BaseContentMargin, and a gold frame shows that edge while the fit dialog
 * is open. Removals are recorded in heldRemovals before the row is deleted, shown in a timed
 * toast, and either restored by Undo or Ctrl+Z or dropped when the timer fires or the next removal
 * arrives. WithHeldRemovals and IsHeldRemoval let other code treat a held player as still present.
 * The toast and timer exist only after InitializeUndoRemove has run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Drawing.Printing;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;

namespace PokerWaitList
{
    public partial class MainWindow : Window
    {
        void ApplyTvFit()
        {
            // Each side of the content margin is the base margin plus TvFit's inset for the
            // current window size; with a base left margin of 10 and an inset left of 20, the left
            // margin becomes 30.
            Thickness add = TvFit.Inset(new Size(ActualWidth, ActualHeight));
            Thickness m = BaseContentMargin;
            ((FrameworkElement)Content).Margin = new Thickness(
                m.Left + add.Left, m.Top + add.Top, m.Right + add.Right, m.Bottom + add.Bottom);

            // While the setup guide is open, a gold frame sits on the real screen edge.
            if (tvFitGuide == null) return;
            // The negative margin undoes only BaseContentMargin, so the frame's outer edge lands
            // exactly the TvFit inset in from the window edge, outlining the shrunk picture.
            tvFitGuide.Margin = new Thickness(-m.Left, -m.Top, -m.Right, -m.Bottom);
            tvFitGuide.Visibility = tvFitGuideOn ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The frame is created once and reused, so turning the guide on and off only flips
        /// tvFitGuideOn and reapplies the fit.
        /// </summary>
        void ShowTvFitGuide(bool on)
        {
            tvFitGuideOn = on;
            if (tvFitGuide == null)
            {
                tvFitGuide = new Border
                {
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xC9, 0x4D)),
                    BorderThickness = new Thickness(5),
                    IsHitTestVisible = false
                };
                Grid content = (Grid)Content;
                // RowSpan must be at least 1, and a Grid with no row definitions reports a count
                // of 0, so the Max keeps the span valid while still covering every defined row;
                // this assumes Content is a Grid.
                Grid.SetRowSpan(tvFitGuide, Math.Max(1, content.RowDefinitions.Count));
                // Z-index 200 puts the frame above the undo toast (100), and IsHitTestVisible
                // false lets clicks reach the controls beneath it.
                Panel.SetZIndex(tvFitGuide, 200);
                content.Children.Add(tvFitGuide);
            }
            ApplyTvFit();
        }

        /// <summary>
        /// Opens a modal dialog that adjusts TvFit in steps of 0.5 and shows the current values.
        /// The gold guide is on for as long as the dialog is open.
        /// </summary>
        void ShowTvFit()
        {
            Window w = new Window
            {
                Title = "Fit screen to TV",
                Owner = this,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            CompanionWindowStyle.Apply(w);

            StackPanel panel = new StackPanel { Margin = new Thickness(26), Width = 540 };
            panel.Children.Add(new TextBlock { Text = "Fit screen to TV", FontSize = 26, FontWeight = FontWeights.Bold });
            TextBlock instructions = new TextBlock
            {
                Text = "If the TV cuts off the edges of the picture, shrink it and move it "
                       + "until the gold frame shows on all four sides of the TV.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 20)
            };
            instructions.SetResourceReference(TextBlock.ForegroundProperty, "Theme91A3C2");
            panel.Children.Add(instructions);

            TextBlock size = new TextBlock
            {
                FontSize = 20,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Width = 190,
                TextAlignment = TextAlignment.Center
            };
            TextBlock position = new TextBlock
            {
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(24, 0, 0, 0),
                Width = 220
            };
            // Refreshes both readouts from TvFit; every button calls this after its change so the
            // labels match the stored values.
            Action show = () =>
            {
                size.Text = TvFit.Describe();
                position.Text = TvFit.DescribePosition();
            };
            Func<string, string, Action, Button> makeButton = (text, tip, change) =>
            {
                Button b = new Button
                {
                    Content = text,
                    FontSize = 22,
                    MinWidth = 0,
                    Width = 58,
                    Height = 50,
                    Padding = new Thickness(0),
                    Margin = new Thickness(3),
                    ToolTip = tip
                };
                b.Click += (_, __) => { change(); show(); };
                return b;
            };

            panel.Children.Add(SectionLabel("Size"));
            StackPanel sizeRow = new StackPanel { Orientation = Orientation.Horizontal };
            // The minus button raises Percent by 0.5 and the plus button lowers it, so Percent
            // grows as the picture shrinks; Reset's 0 is the full-size value.
            sizeRow.Children.Add(makeButton("−", "Shrink the picture", () =>
                TvFit.Set(TvFit.Percent + 0.5, TvFit.ShiftX, TvFit.ShiftY)));
            sizeRow.Children.Add(size);
            sizeRow.Children.Add(makeButton("+", "Grow the picture", () =>
                TvFit.Set(TvFit.Percent - 0.5, TvFit.ShiftX, TvFit.ShiftY)));
            panel.Children.Add(sizeRow);

            panel.Children.Add(SectionLabel("Position"));
            Grid arrows = new Grid();
            // A 3×3 grid of auto-sized cells holds the arrows in a cross: up at row 0 column 1,
            // left and right on row 1, and down at row 2 column 1, leaving the centre and corners
            // empty.
            for (int i = 0; i < 3; i++)
            {
                arrows.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                arrows.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            Action<Button, int, int> placeArrow = (b, r, c) =>
            {
                Grid.SetRow(b, r);
                Grid.SetColumn(b, c);
                arrows.Children.Add(b);
            };
            placeArrow(makeButton("▲", "Move the picture up",
                () => TvFit.Set(TvFit.Percent, TvFit.ShiftX, TvFit.ShiftY - 0.5)), 0, 1);
            placeArrow(makeButton("◀", "Move the picture left",
                () => TvFit.Set(TvFit.Percent, TvFit.ShiftX - 0.5, TvFit.ShiftY)), 1, 0);
            placeArrow(makeButton("▶", "Move the picture right",
                () => TvFit.Set(TvFit.Percent, TvFit.ShiftX + 0.5, TvFit.ShiftY)), 1, 2);
            placeArrow(makeButton("▼", "Move the picture down",
                () => TvFit.Set(TvFit.Percent, TvFit.ShiftX, TvFit.ShiftY + 0.5)), 2, 1);
            StackPanel positionRow = new StackPanel { Orientation = Orientation.Horizontal };
            positionRow.Children.Add(arrows);
            positionRow.Children.Add(position);
            panel.Children.Add(positionRow);

            Button reset = new Button
            {
                Content = "Reset",
                MinWidth = 0,
                Margin = new Thickness(0, 0, 12, 0),
                Padding = new Thickness(22, 8, 22, 8),
                ToolTip = "Full size and centered"
            };
            reset.Click += (_, __) => { TvFit.Set(0, 0, 0); show(); };
            // Being both default and cancel, Done closes the dialog on Enter as well as Esc; the
            // settings were already applied by each click, so closing never reverts them.
            Button done = new Button
            {
                Content = "Done",
                IsDefault = true,
                IsCancel = true,
                Padding = new Thickness(24, 8, 24, 8),
                FontWeight = FontWeights.Bold
            };
            done.SetResourceReference(Control.BackgroundProperty, "Theme355DA6");
            done.Click += (_, __) => w.Close();

            StackPanel bottom = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 24, 0, 0)
            };
            bottom.Children.Add(reset);
            bottom.Children.Add(done);
            panel.Children.Add(bottom);
            w.Content = panel;

            // The readouts and guide must be set up before ShowDialog, because it blocks until the
            // dialog closes; the Closed handler then turns the guide off however the dialog ends.
            show();
            ShowTvFitGuide(true);
            w.Closed += (_, __) => ShowTvFitGuide(false);
            w.ShowDialog();
        }

        /// <summary>
        /// Builds a section heading whose colour follows the theme resource, so it changes when the
        /// theme changes.
        /// </summary>
        static TextBlock SectionLabel(string text)
        {
            TextBlock t = new TextBlock
            {
                Text = text,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 14, 0, 6)
            };
            t.SetResourceReference(TextBlock.ForegroundProperty, "ThemeBCCAE0");
            return t;
        }

        /// <summary>
        /// Refuses to open unless cloud joining is enabled with a URL and a staff key of at least
        /// 32 characters. It then shows a modal window that fetches a code from the cloud when
        /// first rendered and again on each New code click.
        /// </summary>
        async Task ShowFloorCode()
        {
            if (cloud == null || !cloud.Enabled || string.IsNullOrWhiteSpace(cloud.Url) || cloud.StaffKey.Length < 32)
            {
                AppAlert.Show(this, "Turn on mobile joining in companion settings before opening the floor phone.");
                return;
            }
            Window window = new Window { Title = "Floor phone", Owner = this, Width = ScrollingListWidth, Height = 320, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize };
            StackPanel panel = new StackPanel { Margin = new Thickness(28) };
            panel.Children.Add(new TextBlock { Text = "On the floor phone, open Wait List Floor and enter this code.", TextWrapping = TextWrapping.Wrap, FontSize = 16, Margin = new Thickness(0, 0, 0, 18) });
            TextBlock code = new TextBlock { FontSize = 54, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center };
            panel.Children.Add(code);
            panel.Children.Add(new TextBlock { Text = "The code works for 15 minutes.", HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 18), Opacity = 0.8 });
            Button again = new Button { Content = "New code", Width = 140, Height = 40, HorizontalAlignment = HorizontalAlignment.Center };
            panel.Children.Add(again);
            window.Content = panel;
            CompanionWindowStyle.Apply(window);
            // Disables the button and shows placeholder dots while the request runs. A
            // six-character code is split for reading, for example 482915 shows as 482-915; other
            // lengths are shown as received.
            Func<Task> load = async () =>
            {
                again.IsEnabled = false;
                code.Text = "······";
                try
                {
                    string v = Codec.Text(Codec.JsonObject(await CloudApi("/floor-code", new Dictionary<string, object>())), "code");
                    code.Text = v.Length == 6 ? v.Substring(0, 3) + "-" + v.Substring(3) : v;
                }
                finally { again.IsEnabled = true; }
            };
            again.Click += async (_, __) => { try { await load(); } catch (Exception ex) { AppAlert.Show(window, ex.Message); } };
            window.ContentRendered += async (_, __) => { try { await load(); } catch (Exception ex) { AppAlert.Show(window, ex.Message); } };
            window.ShowDialog();
        }

        // One-step undo for remove actions. The removal still happens immediately; the name
        // stays visible while it waits, and Undo or Ctrl+Z puts it back exactly where it was.
        // The deletion is committed when the toast times out or the next removal happens.
        void InitializeUndoRemove()
        {
            // The toast text trims with an ellipsis at 620 wide so long names and list titles
            // cannot stretch it across the screen.
            undoText = new TextBlock
            {
                FontSize = 18,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 20, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 620
            };
            undoText.SetResourceReference(TextBlock.ForegroundProperty, "ThemeEAF0FF");

            Button undoButton = new Button
            {
                Content = "Undo",
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(20, 8, 20, 8),
                Cursor = Cursors.Hand,
                ToolTip = "Put the player back (Ctrl+Z)"
            };
            undoButton.SetResourceReference(Control.BackgroundProperty, "Theme355DA6");
            undoButton.SetResourceReference(Control.BorderBrushProperty, "Theme567AB8");
            undoButton.SetResourceReference(Control.ForegroundProperty, "ThemeEAF0FF");
            undoButton.Click += (_, __) => UndoLastRemoval();

            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(undoText);
            row.Children.Add(undoButton);
            undoToast = new Border
            {
                Child = row,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(22, 10, 10, 10),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 90),
                Visibility = Visibility.Collapsed,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 20,
                    ShadowDepth = 2,
                    Opacity = 0.55
                }
            };
            undoToast.SetResourceReference(Border.BackgroundProperty, "Theme101D30");
            undoToast.SetResourceReference(Border.BorderBrushProperty, "Theme567AB8");
            Grid content = (Grid)Content;
            // The toast spans all rows so it can sit at the bottom of the whole window; the Max
            // keeps the span at least 1 when there are no row definitions.
            Grid.SetRowSpan(undoToast, Math.Max(1, content.RowDefinitions.Count));
            Panel.SetZIndex(undoToast, 100);
            content.Children.Add(undoToast);

            // Each tick commits whatever is held, so a removal becomes final UndoSeconds after the
            // toast was last shown unless undone first.
            undoTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(UndoSeconds)
            };
            undoTimer.Tick += (_, __) => CommitHeldRemovals();
            PreviewKeyDown += (s, e) =>
            {
                // Only a bare Ctrl+Z acts, and only while something is held. Focus in a TextBox is
                // left alone so its own text undo still works.
                if (e.Key != Key.Z || Keyboard.Modifiers != ModifierKeys.Control
                    || heldRemovals.Count == 0 || Keyboard.FocusedElement is TextBox) return;
                UndoLastRemoval();
                e.Handled = true;
            };
            // On close the pending commit is dropped without syncing, and held entries are
            // discarded rather than restored.
            Closed += (_, __) =>
            {
                undoTimer.Stop();
                heldRemovals.Clear();
            };
        }

        /// <summary>
        /// Player IDs match case-insensitively; a blank ID, or a held entry whose player was not
        /// found at capture time, never matches.
        /// </summary>
        bool IsHeldRemoval(string id)
        {
            return !string.IsNullOrWhiteSpace(id)
                && heldRemovals.Any(h => h.Player != null
                    && string.Equals(h.Player.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Puts each held player that is missing from now back at its old position within its game,
        /// changes now in place and returns the same list. For example, with Index 1 and that game
        /// at list positions 3, 4 and 7, the player is inserted at 4 and becomes the game's second
        /// entry. If Index is past the game's end, the player goes just after the game's last
        /// entry; if the game has no entries, it goes at the end of the list. Later held entries
        /// see earlier insertions.
        /// </summary>
        List<CloudPlayer> WithHeldRemovals(List<CloudPlayer> now)
        {
            foreach (HeldRemoval held in heldRemovals)
            {
                if (held.Player == null) continue;
                if (now.Any(p => string.Equals(p.Id, held.Player.Id, StringComparison.OrdinalIgnoreCase))) continue;
                List<int> game = now.Select((p, i) => new { p, i })
                    .Where(x => x.p.Game == held.Player.Game).Select(x => x.i).ToList();
                int at = held.Index < game.Count ? game[held.Index]
                    : (game.Count > 0 ? game[game.Count - 1] + 1 : now.Count);
                now.Insert(at, held.Player);
            }
            return now;
        }

        /// <summary>
        /// Must run before the row is actually deleted, because CapturePlayers has to still contain
        /// the player for its index within its game to be recorded. Committing first means
        /// heldRemovals holds only this new entry afterwards. If the ID is not found, Player is
        /// null and Index is 0, so list merging ignores the entry, but Undo still runs restore.
        /// </summary>
        void HoldRemoval(string id, Action restore)
        {
            CommitHeldRemovals();
            List<CloudPlayer> before = CapturePlayers();
            CloudPlayer player = before.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
            heldRemovals.Add(new HeldRemoval
            {
                Player = player,
                Index = player == null ? 0 : before.Where(p => p.Game == player.Game).ToList().IndexOf(player),
                Restore = restore
            });
        }

        void ShowUndo(string name, string list)
        {
            if (undoToast == null) return;
            // A blank name falls back to the participant term for player, and a blank list name
            // drops the from clause.
            undoText.Text = "Removed " + (string.IsNullOrWhiteSpace(name) ? ParticipantTerms.Format("player") : name)
                + (string.IsNullOrWhiteSpace(list) ? "" : " from " + list);
            undoToast.Visibility = Visibility.Visible;
            // Stopping before starting restarts the countdown, so each new removal gets the full
            // UndoSeconds.
            undoTimer.Stop();
            undoTimer.Start();
        }

        void HideUndo()
        {
            // Both guards let this run before InitializeUndoRemove has created the timer and
            // toast.
            if (undoTimer != null) undoTimer.Stop();
            if (undoToast != null) undoToast.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Takes the newest held entry and removes it from the list before restoring, so a restore
        /// that throws is reported once and not retried. The cloud is synced afterwards whether or
        /// not the restore succeeded.
        /// </summary>
        void UndoLastRemoval()
        {
            if (heldRemovals.Count == 0) return;
            HeldRemoval held = heldRemovals[heldRemovals.Count - 1];
            heldRemovals.Remove(held);
            HideUndo();
            try { held.Restore(); }
            catch (Exception ex) { AppAlert.Show(this, ex.Message, "Undo failed"); }
            SyncAfterUndoChange();
        }

        void CommitHeldRemovals()
        {
            // Syncing only when something was held avoids a cloud update each time HoldRemoval
            // commits an empty list.
            bool any = heldRemovals.Count > 0;
            heldRemovals.Clear();
            HideUndo();
            if (any) SyncAfterUndoChange();
        }

        void SyncAfterUndoChange()
        {
            // The cloud is told of the change only when cloud mode is on, a journal exists and the
            // cloud connection has not been closed.
            if (cloud != null && cloud.Enabled && journal != null && !cloudClosed) CloudChanged();
        }

        /// <summary>
        /// Removes a row from one of the original game grids and keeps what is needed to rebuild
        /// it. Rows already detached or deleted are ignored.
        /// </summary>
        void RemoveOriginalWithUndo(DataGrid grid, DataRowView entry)
        {
            if (entry == null || entry.Row.RowState == DataRowState.Detached || entry.Row.RowState == DataRowState.Deleted) return;
            DataTable table = entry.Row.Table;
            // The position, values and name are read now because the row is deleted below and can
            // no longer be read once restore runs.
            int position = table.Rows.IndexOf(entry.Row);
            object[] values = entry.Row.ItemArray;
            string name = Convert.ToString(entry.Row["Name"]);
            HoldRemoval(Convert.ToString(entry.Row["CloudId"]), () =>
            {
                DataRow restored = table.NewRow();
                restored.ItemArray = values;
                // The restored row's ID is set to -1 before Resequence runs on the table.
                restored["ID"] = -1;
                // The position is clamped so a table that has lost rows since the removal still
                // accepts the insert at its end.
                table.Rows.InsertAt(restored, Math.Min(position, table.Rows.Count));
                SessionData.Resequence(table);
                table.AcceptChanges();
                SessionData.Save(table.DataSet);
                // Clearing ItemsSource before bindGrids forces the grid to rebind to the changed
                // table.
                grid.ItemsSource = null;
                bindGrids();
                grid.Items.Refresh();
                // The selection returns to the restored position, clamped to the last item; if the
                // grid has no items this gives -1, which clears the selection.
                grid.SelectedIndex = Math.Min(position, grid.Items.Count - 1);
                RefreshTableCounters();
            });
            // HoldRemoval has already captured the player, so the delete can now go ahead.
            DeleteOriginalRow(grid, entry);
            RefreshTableCounters();
            ShowUndo(name, OriginalListName(grid));
        }

        void RemoveAdditionalWithUndo(AdditionalTable table, AdditionalPlayer player)
        {
            // A player not in this table has index -1 and is left untouched, with no undo
            // recorded.
            int index = table.Players.IndexOf(player);
            if (index < 0) return;
            HoldRemoval(player.CloudId, () =>
            {
                // A sync can land the same player from the cloud before Undo is pressed;
                // restoring must not leave two identical rows behind.
                if (table.Players.Any(p => string.Equals(p.CloudId, player.CloudId, StringComparison.OrdinalIgnoreCase))) return;
                // The same player object is put back, clamped to the current end if the list has
                // shrunk, and the list is saved again.
                table.Players.Insert(Math.Min(index, table.Players.Count), player);
                SaveAdditionalPlayers();
            });
            table.Players.Remove(player);
            SaveAdditionalPlayers();
            ShowUndo(player.Name, table.Name);
        }

        /// <summary>
        /// Only the three original grids have titles; for any other grid this returns null and the
        /// toast leaves out the list name.
        /// </summary>
        string OriginalListName(DataGrid grid)
        {
            Label title = grid == dataGrid1 ? lblGame1 : grid == dataGrid2 ? lblGame2 : grid == dataGrid3 ? lblGame3 : null;
            return title != null ? Convert.ToString(title.Content) : null;
        }

        /// <summary>
        /// Sets up font fitting for each non-null grid that AcceptingGrids returns.
        /// </summary>
        void InitializeListFontFit()
        {
            foreach (KeyValuePair<string, DataGrid> grid in AcceptingGrids())
                if (grid.Value != null) FitListFont(grid.Value);
        }

        void FitListFont(DataGrid grid)
        {
            // The dictionary check makes setup happen once per grid, so handlers are never
            // attached twice. It also records the grid's font size before any fitting changes it.
            if (listBaseFont.ContainsKey(grid)) return;
            listBaseFont[grid] = grid.FontSize;
            System.Windows.Threading.DispatcherTimer settle = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(400)
            };
            settle.Tick += (_, __) => { settle.Stop(); ApplyListFont(grid); };
            // Debounces fitting: every size, item or column change restarts the 400 ms timer, so
            // ApplyListFont runs once, 400 ms after the last change in a burst.
            Action refit = () =>
            {
                settle.Stop();
                settle.Start();
            };
            grid.SizeChanged += (_, __) => refit();
            ((INotifyCollectionChanged)grid.Items).CollectionChanged += (_, __) => refit();
            // Columns can change after construction; a fit cached before then no longer applies.
            grid.Columns.CollectionChanged += (_, __) => { listFitKey.Remove(grid); refit(); };
            // Stopping on unload prevents a pending fit from running on a grid that is no longer
            // shown.
            grid.Unloaded += (_, __) => settle.Stop();
            // Schedules the first fit so a grid is fitted even if no change event ever fires.
            refit();
        }
    }
}
