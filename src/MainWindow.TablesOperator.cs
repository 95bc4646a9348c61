/*
 * Fits a player list's font, row height, icon size and column widths to the space its DataGrid
 * has, keeps the venue's cloud presence up to date, takes newer charity details from a cloud
 * snapshot, and builds the extra table panels beside the main lists. ApplyListFont does the
 * fitting: it measures the grid and its longest name, steps a scale down until rows and names fit,
 * then pushes the result into the grid, the header style, the icon columns and per-column text
 * styles. Dictionaries keyed by grid or column hold the header height, widths and styles seen at
 * first layout, plus the last fit key and header scale. Later passes therefore scale from the
 * originals and skip work when nothing has changed. StartHeartbeat pings the cloud on a timer and
 * hooks power, session and exit events so an offline notice goes out when the machine sleeps or
 * the app ends.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Media;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace PokerWaitList
{
    public partial class MainWindow : Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        void ApplyListFont(System.Windows.Controls.DataGrid grid)
        {
            // Before the grid is first laid out its size is zero and nothing can be measured, so
            // fitting waits for a later call.
            if (grid.ActualHeight <= 0 || grid.ActualWidth <= 0) return;
            var presenter = FindChild<System.Windows.Controls.Primitives.DataGridColumnHeadersPresenter>(grid);
            // The header height is only recorded while icons are at scale 1, so the stored base is
            // the designed header and not one already enlarged by ApplyHeaderFont.
            if (presenter != null && presenter.ActualHeight > 0 && !listBaseHeader.ContainsKey(grid) && GetListIconScale(grid) == 1)
                listBaseHeader[grid] = presenter.ActualHeight;
            double headerBase;
            if (!listBaseHeader.TryGetValue(grid, out headerBase))
                headerBase = presenter != null && presenter.ActualHeight > 0 ? presenter.ActualHeight : 42;
            // An empty list is treated as one row so the division into row height never divides by
            // zero.
            int rows = Math.Max(1, grid.Items.Count);
            // Room left for rows once the header grows with the icon scale; 4 pixels are kept
            // spare. For example, a 500-high grid with a 42 header at scale 1.2 leaves 500 - 50.4
            // - 4 = 445.6.
            double areaAt(double s) => grid.ActualHeight - headerBase * IconScale(s) - 4;
            double area = grid.ActualHeight - headerBase - 4;
            double longest = LongestName(grid);
            // The fit key joins row count, rounded row area, width, visible column count and
            // rounded longest name width, for example "5|454|900|4|180". Any change to one of
            // these forces a refit.
            string key = rows + "|" + Math.Round(area) + "|" + Math.Round(grid.ActualWidth) + "|" +
                         grid.Columns.Count(c => c.Visibility == Visibility.Visible) + "|" + Math.Round(longest);
            // Already laid out for this size and these names: nothing to redo.
            if (listFitKey.TryGetValue(grid, out var done) && done == key) return;
            // The key is stored before the new sizes are applied, so the relayout those changes
            // cause finds a matching key and returns early.
            listFitKey[grid] = key;
            var textCols = grid.Columns.OfType<System.Windows.Controls.DataGridTextColumn>()
                               .Where(c => c.Visibility == Visibility.Visible && !c.Width.IsStar).ToList();
            foreach (var c in textCols)
                // Record the designed width on first layout so the column can be
                // resized later as screen size changes. Star columns are left out.
                if (!listBaseWidth.ContainsKey(c)) listBaseWidth[c] = c.Width.Value;
            // Image (seat-picture) columns: record their base width and wrap cells so
            // the player's picture scales with the font (see ScaledIconTemplate).
            var imageCols = grid.Columns.OfType<System.Windows.Controls.DataGridTemplateColumn>()
                                .Where(c => !c.Width.IsStar).ToList();
            foreach (var c in imageCols)
                if (!listBaseWidth.ContainsKey(c))
                {
                    // A template column with an auto or star-like width has no fixed value, so its
                    // measured width is taken as the base.
                    listBaseWidth[c] = c.Width.IsAbsolute ? c.Width.Value : c.ActualWidth;
                    // The cell template is wrapped only once, together with recording the base
                    // width, so later passes never wrap it again.
                    c.CellTemplate = ScaledIconTemplate(c.CellTemplate);
                }
            // Only visible icon columns take up row width, but every fixed icon column is recorded
            // and resized below.
            double iconBase = imageCols.Where(c => c.Visibility == Visibility.Visible).Sum(c => listBaseWidth[c]);
            double textBase = textCols.Sum(c => listBaseWidth[c]);
            // Column padding isn't in any column width, so keep clear of it.
            double fixedAt(double s) => Math.Max(0, grid.ActualWidth - iconBase * IconScale(s) - 24);
            // The first guess is how many times taller than the base height each row could be,
            // snapped and clamped by Step.
            double scale = Step(area / (rows * BaseRowHeight));
            // The scale drops one step at a time while the text columns leave too little name room
            // at this scale or the rows overflow the height. It stops once it reaches about 0.8.
            while (scale > 0.81 && ((fixedAt(scale) - textBase) / NameRoom < scale ||
                                    rows * BaseRowHeight * scale > areaAt(scale)))
                scale = Math.Round(scale - ListScaleStep, 1);
            // The name must fit its column at the settled height; if it still doesn't,
            // shrink the height further until it does, giving the
            // columns as much width as they will take at that height.
            double fixedWidth = fixedAt(scale);
            // ColumnScale keeps the text columns at least at their designed size, so colScale can
            // exceed scale here when scale is below 1.
            double colScale = ColumnScale(scale, fixedWidth, textBase);
            // This second loop can go lower, to about 0.5, because a long name that still doesn't
            // fit matters more than row height. The name is measured at the base font, so
            // multiplying by scale gives its width at the new font.
            while (scale > 0.51 && longest * scale + NameSlack * IconScale(scale) > fixedWidth - textBase * colScale)
            {
                scale = Math.Round(scale - ListScaleStep, 1);
                fixedWidth = fixedAt(scale);
                // Capping at scale keeps the text columns from staying wider than the shrunken
                // font needs.
                colScale = Math.Min(ColumnScale(scale, fixedWidth, textBase), scale);
            }
            double fontSize = Math.Round(listBaseFont[grid] * scale, 1);
            double columnFontSize = Math.Round(listBaseFont[grid] * colScale, 1);
            // Row height never goes below MinListScale times the base, even when the name loop has
            // pushed the font scale lower, and it is floored to a whole pixel.
            double rowHeight = Math.Floor(BaseRowHeight * Math.Max(MinListScale, scale));
            if (grid.FontSize != fontSize) grid.FontSize = fontSize;
            // Lists at or below about scale 1 use Bold, and larger lists use SemiBold.
            var weight = scale > 1.01 ? FontWeights.SemiBold : FontWeights.Bold;
            // Each property is set only when it differs, because every set triggers layout and
            // another pass through this method.
            if (grid.FontWeight != weight) grid.FontWeight = weight;
            if (grid.RowHeight != rowHeight) grid.RowHeight = rowHeight;
            double iconScale = IconScale(scale);
            // Cells wrapped by ScaledIconTemplate read this attached value through
            // IconScaleBinding.
            if (GetListIconScale(grid) != iconScale) SetListIconScale(grid, iconScale);
            foreach (var c in imageCols)
            {
                // Icon columns grow with the icon scale and round up, so a 38-wide base at scale
                // 1.3 becomes 50.
                double w = Math.Ceiling(listBaseWidth[c] * iconScale);
                if (c.Width.IsAbsolute && c.Width.Value == w) continue;
                c.Width = new System.Windows.Controls.DataGridLength(w);
            }
            // Header text follows the icon scale, which never drops below 1.
            ApplyHeaderFont(grid, iconScale);
            foreach (var c in textCols)
            {
                // Scaled from the base width by the column scale.
                // Only set on change to avoid relayout loops.
                double w = Math.Ceiling(listBaseWidth[c] * colScale);
                // Keep Call In as wide as its longest value (12:00 PM at font size).
                if (c.Binding is System.Windows.Data.Binding bind && bind.Path?.Path == "Date")
                    w = Math.Max(w, Math.Ceiling(TextWidth(grid, "12:00 PM", columnFontSize) + 16));
                if (!c.Width.IsAbsolute || c.Width.Value != w) c.Width = new System.Windows.Controls.DataGridLength(w);
                // Columns are scaled independently: each column's font follows this
                // new style instead of the shared default, which every column reads.
                if (!listBaseStyle.TryGetValue(c, out var baseStyle)) listBaseStyle[c] = baseStyle = c.ElementStyle;
                // A column whose style already sets this font size is left alone, since swapping
                // styles would relayout and refit again.
                var current = c.ElementStyle == null
                    ? null
                    : c.ElementStyle.Setters.OfType<Setter>().FirstOrDefault(s => (object)s.Property == System.Windows.Controls.TextBlock.FontSizeProperty);
                if (current == null || !object.Equals(current.Value, columnFontSize))
                {
                    // A new Style is built each time because WPF seals a style once it is in use.
                    var style = new Style(typeof(System.Windows.Controls.TextBlock), baseStyle);
                    style.Setters.Add(new Setter(System.Windows.Controls.TextBlock.FontSizeProperty, columnFontSize));
                    style.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
                    c.ElementStyle = style;
                }
            }
        }

        // Icons grow with the list but never shrink below their designed size.
        static double IconScale(double scale) => Math.Max(1, scale);

        /// <summary>Header text scales with the list, on top of the default header style.</summary>
        void ApplyHeaderFont(System.Windows.Controls.DataGrid grid, double scale)
        {
            // The header style is rebuilt only when the scale for this grid has changed.
            if (listHeaderScale.TryGetValue(grid, out var done) && done == scale) return;
            listHeaderScale[grid] = scale;
            var baseStyle = grid.TryFindResource(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader))
                            as Style;
            var baseSetter = baseStyle?.Setters.OfType<Setter>()
                             .FirstOrDefault(s => (object)s.Property == System.Windows.Controls.Control.FontSizeProperty);
            // When no implicit header style sets a numeric font size, 16 is the base; at scale 1.3
            // that gives 20.8.
            double baseFont = baseSetter?.Value is double d ? d : 16;
            var headerStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader), baseStyle);
            headerStyle.Setters.Add(new Setter(System.Windows.Controls.Control.FontSizeProperty, Math.Round(baseFont * scale, 1)));
            grid.ColumnHeaderStyle = headerStyle;
        }

        /// <summary>
        /// Reads the attached icon scale that ApplyListFont stores on a grid.
        /// </summary>
        public static double GetListIconScale(DependencyObject o) => (double)o.GetValue(ListIconScaleProperty);

        public static void SetListIconScale(DependencyObject o, double value) => o.SetValue(ListIconScaleProperty, value);

        /// <summary>
        /// The binding reads the attached scale from the element it is set on and passes it through
        /// IconScaleConverter.
        /// </summary>
        internal static Binding IconScaleBinding() => new Binding
        {
            Path = new PropertyPath(ListIconScaleProperty), RelativeSource = RelativeSource.Self, Converter = new IconScaleConverter()
        };

        // Wraps a cell template so its content follows the list's icon scale.
        static DataTemplate ScaledIconTemplate(DataTemplate original)
        {
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            // A binding without a path passes the row item itself as content, so the original
            // template still renders the same data.
            content.SetBinding(ContentPresenter.ContentProperty, new Binding());
            content.SetValue(ContentPresenter.ContentTemplateProperty, original);
            // A layout transform is used, so the scaled icon's size counts in layout and the
            // column width set in ApplyListFont can hold it.
            content.SetBinding(FrameworkElement.LayoutTransformProperty, IconScaleBinding());
            return new DataTemplate { VisualTree = content };
        }

        /// <summary>
        /// Finds how far the text columns may grow: the room left after the name's share at this
        /// scale, divided by the columns' base width, snapped by Step, capped at scale and never
        /// below 1. With no text columns, the list scale is returned unchanged.
        /// </summary>
        static double ColumnScale(double scale, double room, double fixedBase)
        {
            if (fixedBase <= 0) return scale;
            return Math.Max(1, Math.Min(scale, Step((room - NameRoom * scale) / fixedBase)));
        }

        /// <summary>
        /// Reads a "Name" property from any item type through TypeDescriptor; null items, items
        /// without the property and empty names are skipped. An empty list gives 0.
        /// </summary>
        double LongestName(System.Windows.Controls.DataGrid grid)
        {
            double longest = 0;
            foreach (object item in grid.Items)
            {
                var prop = item == null ? null : TypeDescriptor.GetProperties(item)["Name"];
                string name = prop == null ? null : Convert.ToString(prop.GetValue(item));
                // Names are measured at the grid's base font, so callers multiply by a scale to
                // get the width at the current size.
                if (!string.IsNullOrEmpty(name)) longest = Math.Max(longest, TextWidth(grid, name, listBaseFont[grid]));
            }
            return longest;
        }

        static double TextWidth(System.Windows.Controls.DataGrid grid, string text, double size)
        {
            // Text is measured bold in the grid's font family, matching the heaviest weight
            // ApplyListFont sets.
            var typeface = new Typeface(grid.FontFamily, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
            // The measure uses the grid's DPI and counts trailing spaces, so it matches what is
            // drawn on that monitor.
            return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, size, Brushes.White,
                VisualTreeHelper.GetDpi(grid).PixelsPerDip).WidthIncludingTrailingWhitespace;
        }

        /// <summary>
        /// Rounds down to a whole number of ListScaleStep steps, then clamps to the MinListScale to
        /// MaxListScale range.
        /// </summary>
        static double Step(double scale) =>
            Math.Max(MinListScale, Math.Min(MaxListScale, Math.Floor(scale / ListScaleStep) * ListScaleStep));

        /// <summary>
        /// Depth-first search that tests each child before going into it and returns the first
        /// match in child order, or null when none is found.
        /// </summary>
        static T FindChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                var found = child as T ?? FindChild<T>(child);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>Takes the charity details from a cloud snapshot when they are newer than the local ones.</summary>
        void AdoptCharity(Dictionary<string, object> snapshot)
        {
            // A snapshot without a charity dictionary leaves local details untouched.
            if (!snapshot.TryGetValue("charity", out var value) || !(value is Dictionary<string, object> charity)) return;
            const DateTimeStyles utc = DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal;
            // A missing or unparsable remote timestamp means the snapshot cannot be compared, so
            // nothing is taken.
            if (!DateTime.TryParse(Codec.Text(charity, "charityUpdatedUtc"), CultureInfo.InvariantCulture, utc, out var updated)) return;
            // Local details win when their timestamp is the same or newer; a local timestamp that
            // won't parse lets the remote details win.
            if (DateTime.TryParse(cloud.CharityUpdatedUtc, CultureInfo.InvariantCulture, utc, out var local) && local >= updated) return;
            // A missing or null charityGaming value counts as false.
            cloud.CharityGaming = charity.TryGetValue("charityGaming", out var gaming) && Convert.ToBoolean(gaming ?? false);
            cloud.CharityName = Codec.Text(charity, "charityName");
            cloud.CharityLicense = Codec.Text(charity, "charityLicense");
            cloud.CharityPurpose = Codec.Text(charity, "charityPurpose");
            cloud.CharityStart = Codec.Text(charity, "charityStart");
            cloud.CharityEnd = Codec.Text(charity, "charityEnd");
            // The remote time is stored back in invariant UTC form with milliseconds, so the next
            // comparison parses it the same way.
            cloud.CharityUpdatedUtc = updated.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            cloud.Save();
            cloudSettingsSent = null;
            ShowCharityBanner();
        }

        void StartHeartbeat()
        {
            // A heartbeat is sent every 20 seconds while the cloud is enabled and reachable.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
            // The busy flag keeps a slow heartbeat from overlapping the next tick, since ticks
            // keep firing while the await is pending.
            bool busy = false;
            timer.Tick += async (a, b) =>
            {
                if (busy || suspended || cloudClosed || !cloud.Enabled) return;
                busy = true;
                // Any failure marks the cloud unreachable; the next success marks it reachable
                // again.
                try { await CloudApi("/heartbeat", new { }); SetCloudReachable(true); }
                catch (Exception) { SetCloudReachable(false); }
                finally { busy = false; }
            };
            timer.Start();
            Closed += (a, b) => timer.Stop();
            // The window is recorded on every call, so the system-event handlers below act on the
            // window that started most recently.
            presenceWindow = this;
            // The system events are static and stay hooked, so presenceHooked makes sure the
            // handlers are added only once.
            if (presenceHooked) return;
            presenceHooked = true;
            Microsoft.Win32.SystemEvents.PowerModeChanged += (s, e) =>
            {
                // While suspended, heartbeats are skipped and the offline notice is sent at once.
                if (e.Mode == Microsoft.Win32.PowerModes.Suspend) { suspended = true; presenceWindow?.SendOffline(); }
                else if (e.Mode == Microsoft.Win32.PowerModes.Resume)
                {
                    suspended = false;
                    // The window is captured once, so the check and the later call use the same
                    // window. The resume work goes through its dispatcher because system events
                    // can arrive off the UI thread.
                    var w = presenceWindow;
                    w?.Dispatcher.BeginInvoke((Action)(() => { if (!w.cloudClosed) w.CloudTick(true); }));
                }
            };
            Microsoft.Win32.SystemEvents.SessionEnding += (a, b) => presenceWindow?.SendOffline();
            Application.Current.Exit += (a, b) => presenceWindow?.SendOffline();
        }

        void SetCloudReachable(bool reachable)
        {
            // Status is refreshed only on a change of reachability, and on the UI thread.
            if (cloudReachable == reachable) return;
            cloudReachable = reachable;
            if (Dispatcher.CheckAccess()) UpdateAcceptingStatus();
            else Dispatcher.BeginInvoke((Action)UpdateAcceptingStatus);
        }

        /// <summary>Sent directly so the site never waits out a timeout
        /// for an app that has gone away.</summary>
        void SendOffline()
        {
            var c = cloud;
            if (c == null || !c.Enabled || string.IsNullOrEmpty(c.Url)) return;
            try
            {
                // A trailing slash on Url is trimmed so the path has one separator.
                var req = (HttpWebRequest)WebRequest.Create(c.Url.TrimEnd('/') + "/staff/" + c.VenueId + "/offline");
                req.Method = "POST";
                // The request is synchronous, with 3-second limits, so it can finish during
                // suspend, logoff or exit without waiting on async work.
                req.Timeout = 3000;
                req.ReadWriteTimeout = 3000;
                req.ContentType = "application/json";
                req.Headers.Add("X-Venue-Key", c.StaffKey);
                byte[] data = Encoding.UTF8.GetBytes("{}");
                req.ContentLength = data.Length;
                using (var stream = req.GetRequestStream()) stream.Write(data, 0, data.Length);
                using (req.GetResponse()) { }
            }
            catch (Exception) { }
        }

        static Brush TableBrush(string color) => AppearanceStore.Brush(color);
        Button TableButton(string text, Action action)
        {
            var button = new Button { Content = text, FontSize = 16, MinHeight = BaseRowHeight,
                Padding = new Thickness(16, 10, 16, 10), Margin = new Thickness(4,2,0,2), Foreground = AppearanceStore.Brush("#EEF3FF") };
            // An exception from the action is shown in a table alert and does not escape the click
            // handler.
            button.Click += (a,b) => { try { action(); } catch (Exception ex) { AppAlert.ShowForTable(button, ex.Message, "Table update failed", MessageBoxButton.OK, MessageBoxImage.Information); } };
            return button;
        }

        void InitializeAdditionalTables()
        {
            // The guard makes later calls do nothing, so columns and panels are never added twice.
            if (additionalTablesInitialized) return;
            additionalTablesInitialized = true;
            foreach (var grid in new[] { dataGrid1, dataGrid2, dataGrid3 })
            {
                // A player's name in these tables opens their PlayerPopup. The name
                // column is display-only, so it is swapped for a clickable one - which
                // needs the binding, width and minimum preserved.
                for (int i = 0; i < grid.Columns.Count; i++)
                    if (grid.Columns[i] is System.Windows.Controls.DataGridTextColumn tc
                        && tc.Binding is System.Windows.Data.Binding b
                        && b.Path?.Path == "Name")
                    {
                        // Only the first text column bound to Name is replaced.
                        var name = NameColumn(tc.Header, tc.MinWidth);
                        name.Width = tc.Width;
                        grid.Columns[i] = name;
                        break;
                    }
                // Wait goes in as the fourth column.
                grid.Columns.Insert(3, WaitColumn());
                // Seat sits just before the last column.
                var seatCol = SeatColumn();
                // The seat column is recorded per grid so later code can find it, whatever its
                // index.
                grid.Columns.Insert(grid.Columns.Count - 1, seatCol);
                seatColumns[grid] = seatCol;
            }
            AdditionalTables = AdditionalTableStore.Load();
            // Only tables marked visible get a panel; hidden ones are loaded but not shown.
            foreach (var table in System.Linq.Enumerable.Where(AdditionalTables, t => t.Visible))
            {
                var panel = new System.Windows.Controls.Grid();
                // Three rows: a heading of fixed height, the list filling the rest, and an action
                // bar sized to its buttons.
                panel.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new GridLength(ListHeaderHeight) });
                panel.RowDefinitions.Add(new System.Windows.Controls.RowDefinition());
                panel.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
                var title = new System.Windows.Controls.TextBlock { Text = table.Name, FontSize = 20, FontWeight = FontWeights.Bold, Foreground = AppearanceStore.Brush("#EEF3FF"), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
                var heading = new Border { Background = TableBrush("#355DA6"), Padding = new Thickness(12,0,12,0), CornerRadius = new CornerRadius(7,7,0,0),
                    Child = title };
                // The title is detached from the border so it can be placed in the DockPanel,
                // since a WPF element can have only one parent.
                heading.Child = null;
                var headingRow = new DockPanel();
                var counter = new System.Windows.Controls.TextBlock { FontSize = 23, FontWeight = FontWeights.Bold, Foreground = AppearanceStore.Brush("#EEF3FF"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12,0,0,0) };
                // The counter is docked right and added first, so the title fills the remaining
                // width and can wrap.
                System.Windows.Controls.DockPanel.SetDock(counter, Dock.Right);
                headingRow.Children.Add(counter);
                headingRow.Children.Add(title);
                heading.Child = headingRow;
                panel.Children.Add(heading);
                var grid = new System.Windows.Controls.DataGrid
                {
                    AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false,
                    CanUserSortColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single,
                    Background = TableBrush("#0E1726"), Foreground = TableBrush("#EEF3FF"), AlternationCount = 2,
                    AlternatingRowBackground = TableBrush("#142034"), RowBackground = TableBrush("#0E1726"),
                    RowHeight = BaseRowHeight, FontSize = 20, HeadersVisibility = System.Windows.Controls.DataGridHeadersVisibility.Column,
                    GridLinesVisibility = System.Windows.Controls.DataGridGridLinesVisibility.None, HorizontalGridLinesBrush = TableBrush("#25334A"),
                    BorderThickness = new Thickness(0)
                };
                additionalCounters.Add(table, counter);
                grid.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "#", Binding = new Binding("ID"), Width = 38 });
                grid.Columns.Add(NameColumn(ParticipantTerms.Format("Player Name"), 200));
                // Compact tables leave out the Call In column.
                if (!table.IsCompact) grid.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "Call In", Binding = new Binding("Date"){Converter = new CallInTimeConverter()}, Width = 112 });
                grid.Columns.Add(WaitColumn());
                var seatCol = SeatColumn();
                grid.Columns.Add(seatCol);
                seatColumns[grid] = seatCol;
                // Double-clicking a table row opens the player's editor for this table.
                grid.MouseDoubleClick += (a,b) => { if (grid.SelectedItem is AdditionalPlayer ap) OpenAdditionalPlayer(table, ap); };
                var tableRowDelete = AddMustMoveRowDelete(grid, item =>
                {
                    if (!(item is AdditionalPlayer player)) return;
                    RemoveAdditionalWithUndo(table, player);
                });
                // The row delete control is shown here; each delete goes through
                // RemoveAdditionalWithUndo.
                tableRowDelete.Visibility = Visibility.Visible;
                System.Windows.Controls.Grid.SetRow(grid, 1); panel.Children.Add(grid);
                var actions = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                actions.Children.Add(TableButton(ParticipantTerms.Format("+ Player"), () => OpenAdditionalPlayer(table, null)));
                actions.Children.Add(TableButton("▲", () => MoveAdditionalPlayer(table, grid, -1)));
                actions.Children.Add(TableButton("▼", () => MoveAdditionalPlayer(table, grid, 1)));
                actions.Children.Add(TableButton("Clear", () => { if (AppAlert.ShowForTable(grid, ParticipantTerms.Format("Clear all players from ") + table.Name + "?", "Clear list", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes) { table.Players.Clear(); SaveAdditionalPlayers(); } }));
                // The Viewbox shrinks the buttons to fit a narrow panel but never enlarges them.
                var actionHost = new Viewbox { Child = actions, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(6) };
                panel.SizeChanged += (a, b) => UpdateTableActionVisibility();
                System.Windows.Controls.Grid.SetRow(actionHost, 2); panel.Children.Add(actionHost);
                var boxPanel = new Border { Child = panel, Background = TableBrush("#0E1726"), BorderBrush = TableBrush("#355DA6"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Margin = new Thickness(0,0,12,0) };
                // Each visible table adds one column to WaitListGrid, and its panel takes the
                // index that column was given.
                int col = WaitListGrid.ColumnDefinitions.Count; WaitListGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
                System.Windows.Controls.Grid.SetColumn(boxPanel, col); WaitListGrid.Children.Add(boxPanel);
                additionalGrids.Add(table, grid);
                FitListFont(grid);
            }
            InitializeOriginalTableActions(); RefreshAdditionalPlayers(); UpdateAdditionalLayout();
            InitializeTableAutoScroll();
            // The shared timer ticks every second and also runs AdditionalTablesTick.
            dispatcherTimer.Interval = TimeSpan.FromSeconds(1);
            dispatcherTimer.Tick += AdditionalTablesTick;
            // scrollTimer may not exist yet, so it is stopped only when it does.
            Closed += (a,b)=>{dispatcherTimer.Stop(); scrollTimer?.Stop();};
        }
    }
}
