/*
 * Builds the cell templates for the wait-list grids and runs the accepting pause that decides
 * which lists take players from the app. NameColumn and SeatColumn produce template columns whose
 * icons bind to the whole row object and send clicks to AlertIconClick and SeatIconClick, which
 * call the sending and seating logic and show any failure with AppAlert. On each tick,
 * AdditionalTablesTick syncs the clock, refits fonts, redraws wait labels only when their text
 * changed, and removes or recolors called-in players. Until InitializeAccepting runs, accepting is
 * null, so NotAccepting reports every list as accepting; AcceptingButtonClick then toggles the
 * pause, saves it, can clear lists and pushes the change to the cloud.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Data;
using System.Windows.Threading;
namespace PokerWaitList
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds a star-width column whose cell shows, left to right, a link icon, the player's
        /// name, an alert button and a sent check. The icons bind to the row object itself (Binding
        /// "."), so each converter sees the whole row and decides visibility; the name binds to
        /// Name and trims with an ellipsis when the column is narrow.
        /// </summary>
        private DataGridTemplateColumn NameColumn(object header, double minWidth)
        {
            // Freezing makes the brush immutable, so one instance can be shared by every cell the
            // template creates.
            var alertBrush = new SolidColorBrush(Color.FromRgb(225, 6, 0));
            alertBrush.Freeze();

            var content = new FrameworkElementFactory(typeof(StackPanel));
            content.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var phoneBrush = new SolidColorBrush(Color.FromRgb(158, 190, 255));
            phoneBrush.Freeze();
            var phonePath = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path));
            phonePath.SetValue(System.Windows.Shapes.Shape.FillProperty, phoneBrush);
            phonePath.SetValue(System.Windows.Shapes.Shape.StretchProperty, System.Windows.Media.Stretch.Uniform);
            var phoneOutline = System.Windows.Media.Geometry.Parse("M1,2.5 A2,2 0 0 1 3,0.5 H13 A2,2 0 0 1 15,2.5 V17.5 A2,2 0 0 1 13,19.5 H3 A2,2 0 0 1 1,17.5 Z M3.2,4 H12.8 V14.2 H3.2 Z M7.1,16.7 A0.9,0.9 0 1 0 8.9,16.7 A0.9,0.9 0 1 0 7.1,16.7 Z");
            phonePath.SetValue(System.Windows.Shapes.Path.DataProperty, phoneOutline);
            var phoneIcon = new FrameworkElementFactory(typeof(Viewbox));
            phoneIcon.SetValue(FrameworkElement.WidthProperty, 13.0);
            phoneIcon.SetValue(FrameworkElement.HeightProperty, 16.0);
            // The viewbox takes no hits, so the pointer reaches the Border under it, where the
            // tooltip lives.
            phoneIcon.SetValue(UIElement.IsHitTestVisibleProperty, false);
            phoneIcon.AppendChild(phonePath);
            var phoneLink = new FrameworkElementFactory(typeof(Border));
            // A transparent background, unlike a null one, makes the whole Border hit-testable,
            // which the tooltip needs.
            phoneLink.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            phoneLink.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
            phoneLink.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            phoneLink.SetValue(FrameworkElement.ToolTipProperty, "Linked to the mobile app");
            // 10000 milliseconds keeps the tooltip open for ten seconds.
            phoneLink.SetValue(ToolTipService.ShowDurationProperty, 10000);
            // The alert button uses the same IconScaleBinding, so both icons scale together.
            phoneLink.SetBinding(FrameworkElement.LayoutTransformProperty, IconScaleBinding());
            // PhoneLinkConverter receives the whole row and chooses whether the link icon shows.
            phoneLink.SetBinding(UIElement.VisibilityProperty, new Binding(".") { Converter = new PhoneLinkConverter() });
            phoneLink.AppendChild(phoneIcon);
            content.AppendChild(phoneLink);
            var name = new FrameworkElementFactory(typeof(TextBlock));
            name.SetBinding(TextBlock.TextProperty, new Binding("Name"));
            name.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            name.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            content.AppendChild(name);

            // The alert button's visual layers a dot, a bell and a spinner in one Grid; later
            // children draw on top of earlier ones.
            var alertDotFactory = new FrameworkElementFactory(typeof(System.Windows.Shapes.Ellipse));
            alertDotFactory.SetValue(System.Windows.Shapes.Shape.FillProperty, alertBrush);

            var alertBellShape = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path));
            alertBellShape.SetValue(System.Windows.Shapes.Shape.FillProperty, Brushes.White);
            alertBellShape.SetValue(System.Windows.Shapes.Shape.StretchProperty, System.Windows.Media.Stretch.Uniform);
            alertBellShape.SetValue(System.Windows.Shapes.Path.DataProperty,
                System.Windows.Media.Geometry.Parse("M12,22C13.1,22 14,21.1 14,20H10C10,21.1 10.9,22 12,22z M18,16V11C18,7.93 16.36,5.36 13.5,4.68V4C13.5,3.17 12.83,2.5 12,2.5C11.17,2.5 10.5,3.17 10.5,4V4.68C7.64,5.36 6,7.92 6,11V16L4,18V19H20V18L18,16z"));
            var alertBellFactory = new FrameworkElementFactory(typeof(Viewbox));
            alertBellFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(3));
            alertBellFactory.AppendChild(alertBellShape);
            // The same converter type decides both the bell's and the spinner's visibility, told
            // apart only by the parameter string, so "bell" and "spinner" must match what the
            // converter expects.
            alertBellFactory.SetBinding(UIElement.VisibilityProperty, new Binding(".") { Converter = new AlertSendingConverter(), ConverterParameter = "bell" });

            var spinnerFactory = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path));
            // The name lets the storyboard target and the trigger's SourceName find this element;
            // renaming it means changing both string references as well.
            spinnerFactory.Name = "spinner";
            spinnerFactory.SetValue(System.Windows.Shapes.Path.DataProperty, System.Windows.Media.Geometry.Parse("M12,3 A9,9 0 1 1 3,12"));
            spinnerFactory.SetValue(System.Windows.Shapes.Shape.StrokeProperty, Brushes.White);
            spinnerFactory.SetValue(System.Windows.Shapes.Shape.StrokeThicknessProperty, 2.5);
            spinnerFactory.SetValue(System.Windows.Shapes.Shape.StrokeStartLineCapProperty, PenLineCap.Round);
            spinnerFactory.SetValue(System.Windows.Shapes.Shape.StrokeEndLineCapProperty, PenLineCap.Round);
            spinnerFactory.SetValue(System.Windows.Shapes.Shape.StretchProperty, System.Windows.Media.Stretch.Uniform);
            spinnerFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(4));
            // Rotating about the centre (0.5, 0.5) keeps the arc turning in place. The
            // RotateTransform set here is what the animation path
            // (UIElement.RenderTransform).(RotateTransform.Angle) drives, so another transform
            // type would break the animation.
            spinnerFactory.SetValue(UIElement.RenderTransformOriginProperty, new System.Windows.Point(0.5, 0.5));
            spinnerFactory.SetValue(UIElement.RenderTransformProperty, new System.Windows.Media.RotateTransform());
            spinnerFactory.SetBinding(UIElement.VisibilityProperty, new Binding(".") { Converter = new AlertSendingConverter(), ConverterParameter = "spinner" });

            var alertSurface = new FrameworkElementFactory(typeof(Grid));
            alertSurface.AppendChild(alertDotFactory);
            alertSurface.AppendChild(alertBellFactory);
            alertSurface.AppendChild(spinnerFactory);
            // One full turn, 0 to 360 degrees, every 0.8 seconds, repeated forever.
            var rotate = new System.Windows.Media.Animation.DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(0.8)))
                { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever };
            System.Windows.Media.Animation.Storyboard.SetTargetName(rotate, "spinner");
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(rotate, new System.Windows.PropertyPath("(UIElement.RenderTransform).(RotateTransform.Angle)"));
            var spinning = new System.Windows.Media.Animation.Storyboard();
            spinning.Children.Add(rotate);
            // The storyboard starts whenever the spinner becomes visible, that is, whenever its
            // converter shows it.
            var trigger = new Trigger { SourceName = "spinner", Property = UIElement.IsVisibleProperty, Value = true };
            trigger.EnterActions.Add(new System.Windows.Media.Animation.BeginStoryboard { Storyboard = spinning });
            // Replacing the Button template with this Grid drops the standard button chrome, so
            // only the dot, bell and spinner draw while the Button still supplies clicks.
            var alertTemplate = new ControlTemplate(typeof(Button)) { VisualTree = alertSurface };
            alertTemplate.Triggers.Add(trigger);

            var alertIcon = new FrameworkElementFactory(typeof(Button));
            alertIcon.SetValue(FrameworkElement.WidthProperty, 22.0);
            alertIcon.SetValue(FrameworkElement.HeightProperty, 22.0);
            alertIcon.SetValue(Control.PaddingProperty, new Thickness(0));
            alertIcon.SetValue(Control.BorderThicknessProperty, new Thickness(0));
            alertIcon.SetValue(Control.BackgroundProperty, Brushes.Transparent);
            alertIcon.SetValue(Control.TemplateProperty, alertTemplate);
            alertIcon.SetValue(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand);
            alertIcon.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 0, 0));
            alertIcon.SetBinding(FrameworkElement.LayoutTransformProperty, IconScaleBinding());
            alertIcon.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // The tooltip text comes from a converter of the whole row, so it can differ from row
            // to row.
            alertIcon.SetBinding(FrameworkElement.ToolTipProperty, new Binding(".") { Converter = new AlertTipConverter() });
            alertIcon.SetValue(ToolTipService.ShowDurationProperty, 10000);
            // Clicks from every cell's alert button arrive at AlertIconClick, which reads the row
            // from the button's DataContext.
            alertIcon.AddHandler(Button.ClickEvent, new RoutedEventHandler(AlertIconClick));
            // AlertIconConverter decides visibility here with no parameter, for the check below
            // with "check", and for the seat button in SeatColumn with "seat".
            alertIcon.SetBinding(UIElement.VisibilityProperty, new Binding(".") { Converter = new AlertIconConverter() });
            var checkBrush = new SolidColorBrush(Color.FromRgb(61, 220, 132));
            checkBrush.Freeze();
            var sentCheck = new FrameworkElementFactory(typeof(TextBlock));
            // The glyph comes from the Segoe MDL2 Assets font set below, and renders as an icon
            // only in that font.
            sentCheck.SetValue(TextBlock.TextProperty, "\uE805");
            sentCheck.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Segoe MDL2 Assets"));
            sentCheck.SetValue(TextBlock.FontSizeProperty, 20.0);
            sentCheck.SetValue(TextBlock.FontWeightProperty, FontWeights.Normal);
            sentCheck.SetValue(TextBlock.ForegroundProperty, checkBrush);
            sentCheck.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 0, 0));
            sentCheck.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            sentCheck.SetValue(FrameworkElement.ToolTipProperty, "Coming!");
            sentCheck.SetBinding(UIElement.VisibilityProperty, new Binding(".") { Converter = new AlertIconConverter(), ConverterParameter = "check" });
            content.AppendChild(alertIcon);
            content.AppendChild(sentCheck);
            // A star width of 1 lets this column take whatever width the fixed columns leave, but
            // never less than minWidth.
            return new DataGridTemplateColumn
            {
                Header = header,
                MinWidth = minWidth,
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                CellTemplate = new DataTemplate { VisualTree = content }
            };
        }

        private async void AlertIconClick(object sender, RoutedEventArgs e)
        {
            // Marking the click handled stops it bubbling further up to the row and grid.
            e.Handled = true;
            string id = RowStatus.IdOf((sender as FrameworkElement)?.DataContext);
            // A false result from StartSending ends the click before any send or refresh happens.
            if (!RowStatus.StartSending(id))
            {
                return;
            }
            // Refreshing before the await lets the row show its sending state while the request is
            // in flight.
            RefreshRowStatus();
            try
            {
                await SendSeatReady(id);
            }
            catch (Exception ex)
            {
                AppAlert.Show(this, ex.Message);
            }
            finally
            {
                // Running in finally clears the sending mark and redraws the row whether the send
                // succeeds or throws, so a failed send cannot leave the row in the sending state.
                RowStatus.StopSending(id);
                RefreshRowStatus();
            }
        }

        /// <summary>
        /// Fixed at 100 wide, with text produced by HereWaitConverter from the whole row. Because
        /// the binding path is the row itself rather than a property, the text is recomputed when
        /// the grid's items are refreshed, which RefreshWaitLabels does when the clock text
        /// changes.
        /// </summary>
        private static DataGridTextColumn WaitColumn()
        {
            return new DataGridTextColumn
            {
                Header = "Wait",
                Binding = new Binding(".") { Converter = new HereWaitConverter() },
                Width = 100
            };
        }

        /// <summary>
        /// Builds a 40-wide seat button column that starts collapsed, so it takes no space until
        /// its Visibility is changed elsewhere.
        /// </summary>
        private DataGridTemplateColumn SeatColumn()
        {
            var arrow = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path));
            // The icon fill follows the Foreground of the nearest Button above it, so it recolors
            // with the button.
            arrow.SetBinding(System.Windows.Shapes.Shape.FillProperty, new Binding("Foreground") {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(Button), 1) });
            arrow.SetValue(System.Windows.Shapes.Shape.StretchProperty, System.Windows.Media.Stretch.Uniform);
            arrow.SetValue(System.Windows.Shapes.Path.DataProperty, System.Windows.Media.Geometry.Parse(
                "F1 M5.25,3 Q5.1,2 6.1,2 H7 Q7.75,2 7.85,2.8 L9,9.6 Q9.15,10.6 10.3,10.6 H18.6 Q19.3,10.6 19.3,11.3 V12.7 Q19.3,13.4 18.6,13.4 H7.9 Q7,13.4 6.85,12.5 Z " +
                "M7.31,13.09 L8.69,13.31 L7.39,21.41 A0.7,0.7 0 0 1 6.01,21.19 Z " +
                "M17.4,13.26 L18.8,13.14 L19.5,21.24 A0.7,0.7 0 0 1 18.1,21.36 Z " +
                "M7.13,18 H18.57 V19.2 H7.13 Z"));
            var arrowIcon = new FrameworkElementFactory(typeof(Viewbox));
            arrowIcon.SetValue(FrameworkElement.WidthProperty, 14.0);
            arrowIcon.SetValue(FrameworkElement.HeightProperty, 14.0);
            arrowIcon.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            arrowIcon.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            arrowIcon.AppendChild(arrow);
            var sent = new FrameworkElementFactory(typeof(TextBlock));
            sent.SetValue(TextBlock.TextProperty, "\uE74D");
            sent.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Segoe MDL2 Assets"));
            sent.SetValue(TextBlock.FontSizeProperty, 14.0);
            // Hidden, unlike Collapsed, still reserves layout space, so the Grid is sized to fit
            // both the hidden glyph and the icon drawn over it.
            sent.SetValue(UIElement.VisibilityProperty, Visibility.Hidden);
            var surface = new FrameworkElementFactory(typeof(Grid));
            surface.AppendChild(sent);
            surface.AppendChild(arrowIcon);
            var factory = new FrameworkElementFactory(typeof(Button));
            factory.SetValue(Control.PaddingProperty, new Thickness(4, 3, 4, 3));
            factory.SetValue(Control.ForegroundProperty, AppearanceStore.Brush("#EEF3FF"));
            factory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            factory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            factory.SetValue(FrameworkElement.ToolTipProperty, ParticipantTerms.Format("Seat this player"));
            factory.AppendChild(surface);
            factory.AddHandler(Button.ClickEvent, new RoutedEventHandler(SeatIconClick));
            // The "seat" parameter tells AlertIconConverter to decide this button's visibility per
            // row.
            factory.SetBinding(UIElement.VisibilityProperty, new Binding(".") { Converter = new AlertIconConverter(), ConverterParameter = "seat" });
            return new DataGridTemplateColumn
            {
                Width = 40,
                CellTemplate = new DataTemplate { VisualTree = factory },
                Visibility = Visibility.Collapsed
            };
        }

        private async void SeatIconClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // Anything other than a FrameworkElement carries no row, so there is nothing to seat.
            if (!(sender is FrameworkElement button))
            {
                return;
            }
            // Walks up the visual tree to the nearest DataGrid; if none is found, up ends as null
            // and SeatPlayer receives a null grid.
            DependencyObject up = button;
            while (up != null && !(up is DataGrid))
            {
                up = VisualTreeHelper.GetParent(up);
            }
            try
            {
                // SeatPlayer gets the owning grid and the row object bound to the clicked button.
                await SeatPlayer(up as DataGrid, button.DataContext);
            }
            catch (Exception ex)
            {
                AppAlert.Show(this, ex.Message);
            }
        }

        /// <summary>
        /// Removes a seated item from wherever it lives: a DataRowView from a main grid, an
        /// AdditionalPlayer from its extra table. Any other item type is ignored.
        /// </summary>
        private void RemoveSeatedRow(DataGrid grid, object item)
        {
            if (item is DataRowView row)
            {
                // With a null grid, the three main grids are searched for the row; if none
                // contains it, nothing is deleted.
                grid = grid ?? new[] { dataGrid1, dataGrid2, dataGrid3 }.FirstOrDefault(g => g.Items.Contains(row));
                if (grid != null)
                {
                    DeleteOriginalRow(grid, row);
                }
                return;
            }
            if (item is AdditionalPlayer player)
            {
                // Only the first extra table holding the player is changed, and saving happens
                // only when such a table exists.
                var extra = AdditionalTables.FirstOrDefault(t => t.Players.Contains(player));
                if (extra != null)
                {
                    extra.Players.Remove(player);
                    SaveAdditionalPlayers();
                }
            }
        }

        private void RefreshWaitLabels()
        {
            // Collects one "id=clock text" entry per waiting entry to detect whether any visible
            // wait text changed.
            var parts = new List<string>();
            foreach (var pair in CloudTables())
            {
                foreach (DataRow row in pair.Value.Rows)
                {
                    // Columns of a deleted row cannot be read without an exception, so deleted and
                    // detached rows are skipped.
                    if (row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached)
                    {
                        continue;
                    }
                    // Only rows whose IsHere is explicitly false count; rows with a null IsHere
                    // are skipped.
                    if (!row.IsNull("IsHere") && !Convert.ToBoolean(row["IsHere"]))
                    {
                        string id = Convert.ToString(row["CloudId"]);
                        parts.Add(id + "=" + HereClock.Text(id));
                    }
                }
            }
            if (AdditionalTables != null)
            {
                foreach (var table in AdditionalTables)
                {
                    foreach (var player in table.Players)
                    {
                        // Called-in players no longer wait, so they add no entry.
                        if (player.CalledIn)
                        {
                            continue;
                        }
                        parts.Add(player.CloudId + "=" + HereClock.Text(player.CloudId));
                    }
                }
            }
            // For two waiting entries the signature reads "a=T1|b=T2", where T1 and T2 are
            // HereClock.Text results. If the waiting ids and all their texts match last time, the
            // grids are left untouched.
            string signature = string.Join("|", parts);
            if (signature == waitLabelSignature)
            {
                return;
            }
            waitLabelSignature = signature;
            // refreshing rows can clear the selection; put it back or the user
            // loses their place while watching the clock
            RememberGridSelection();
            // Items.Refresh regenerates every row, which is what makes the row-bound wait
            // converters run again.
            foreach (var grid in new[] { dataGrid1, dataGrid2, dataGrid3 }.Concat(additionalGrids.Values))
            {
                grid.Items.Refresh();
            }
            RestoreGridSelection();
        }

        /// <summary>
        /// Only grids that have a recorded base font are refit; the others have nothing to scale
        /// from.
        /// </summary>
        private void FitAllLists()
        {
            foreach (var grid in new[] { dataGrid1, dataGrid2, dataGrid3 }.Concat(additionalGrids.Values))
            {
                if (grid != null && listBaseFont.ContainsKey(grid))
                {
                    ApplyListFont(grid);
                }
            }
        }

        /// <summary>
        /// Searches depth-first, testing each child before its descendants, and returns the first
        /// match in that order. Returns null when the parent is null or nothing matches.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
            {
                return null;
            }
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T found)
                {
                    return found;
                }
                var deeper = FindVisualChild<T>(child);
                if (deeper != null)
                {
                    return deeper;
                }
            }
            return null;
        }

        private void AdditionalTablesTick(object sender, EventArgs e)
        {
            // The clock is synced before the labels are built, so RefreshWaitLabels compares texts
            // from the current clock.
            SyncHereClock();
            FitAllLists();
            RefreshWaitLabels();
            // Collects removals across all tables so the players are saved once at the end, not
            // once per table.
            bool changed = false;
            foreach (var table in AdditionalTables)
            {
                // a compact panel is collapsed to its header; skip it
                if (table.IsCompact)
                {
                    continue;
                }
                // auto-delete only applies to entries added by hand: the phones
                // manage their own waiting entries and clear them when called in
                if (AutoDelete && !CompanionConfig.Load().Enabled)
                {
                    // Example: with WaitTime 10, a player called in 12 minutes ago is removed,
                    // while one at exactly 10 minutes stays. Players with a blank Date are never
                    // removed here. Compact tables were skipped above, so they are not
                    // auto-deleted either.
                    changed |= table.Players.RemoveAll(p => p.CalledIn && !string.IsNullOrWhiteSpace(p.Date) &&
                        CallInTime.Elapsed(p.Date, DateTime.Now).TotalMinutes > WaitTime) > 0;
                }
                // one line per table instead of a timer per row; a grid that hasn't
                // been built yet is simply skipped until there is a grid
                if (!additionalGrids.TryGetValue(table, out var grid))
                {
                    continue;
                }
                // Index i assumes the grid shows the players in the same order as table.Players.
                // ContainerFromIndex returns null for rows not yet generated, such as virtualized
                // rows off screen; those are skipped and colored on a later tick.
                for (int i = 0; i < table.Players.Count; i++)
                {
                    var row = grid.ItemContainerGenerator.ContainerFromIndex(i) as DataGridRow;
                    var player = table.Players[i];
                    if (row != null)
                    {
                        // Example: with WaitTime 10 and 9.2 minutes elapsed, 0.8 is at most 1, so
                        // the row turns red; past expiry the difference goes negative and the row
                        // stays red. Players not called in always get the normal color.
                        row.Foreground = player.CalledIn &&
                            !string.IsNullOrWhiteSpace(player.Date) &&
                            WaitTime - CallInTime.Elapsed(player.Date, DateTime.Now).TotalMinutes <= 1
                            ? Brushes.Red
                            : TableBrush("#EEF3FF");
                    }
                }
            }
            if (changed)
            {
                SaveAdditionalPlayers();
            }
        }

        private void OpenAdditionalPlayer(AdditionalTable table, AdditionalPlayer player)
        {
            // ShowDialog below blocks until the editor closes; the editor gets the game labels,
            // their visibility flags and the table and player to edit.
            var window = new Window1(Convert.ToString(lblGame1.Content), Convert.ToString(lblGame2.Content),
                Convert.ToString(lblGame3.Content), Game1Visible, Game2Visible, Game3Visible, this, false, "", 0, table, player)
            {
                Owner = this
            };
            window.UseTableColors();
            window.ShowDialog();
        }

        private static string AcceptingFile
        {
            get { return System.IO.Path.Combine(SessionData.DataDirectory, "Accepting.json"); }
        }

        private void InitializeAccepting()
        {
            try
            {
                // A missing file gives null, and a read or parse failure also gives null; both
                // fall back to default settings below.
                accepting = System.IO.File.Exists(AcceptingFile)
                    ? new JavaScriptSerializer().Deserialize<AcceptingSettings>(System.IO.File.ReadAllText(AcceptingFile))
                    : null;
            }
            catch (Exception)
            {
                accepting = null;
            }
            if (accepting == null)
            {
                accepting = new AcceptingSettings();
            }
            // An empty list replaces a null KeepOpen, so the Contains calls in NotAccepting and
            // PickClosedLists cannot fail.
            if (accepting.KeepOpen == null)
            {
                accepting.KeepOpen = new List<string>();
            }
            // Only the first call clears a saved pause, so the app starts out accepting; later
            // calls keep Paused as loaded. If the write fails, the in-memory state is still
            // unpaused.
            if (!acceptingLaunchReset)
            {
                acceptingLaunchReset = true;
                if (accepting.Paused)
                {
                    accepting.Paused = false;
                    try
                    {
                        System.IO.Directory.CreateDirectory(SessionData.DataDirectory);
                        System.IO.File.WriteAllText(AcceptingFile, new JavaScriptSerializer().Serialize(accepting));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            // The label and tooltip stay empty until ApplyAccepting fills them below.
            acceptingButton = HeaderCompanionButton("\uECE4", "", "", AcceptingButtonClick);
            int at = HeaderActions.Children.IndexOf(button1);
            // The button goes just before button1; when button1 is absent, IndexOf gives -1 and
            // the button is appended at the end.
            HeaderActions.Children.Insert(at < 0 ? HeaderActions.Children.Count : at, acceptingButton);
            ApplyAccepting();
        }

        /// <summary>
        /// Whether a list should leave the phones alone.
        /// </summary>
        public bool NotAccepting(string listKey)
        {
            // Example: with Paused true and KeepOpen ["list-2"], "list-1" is not accepting but
            // "list-2" is. With Paused false, every list is accepting.
            return accepting != null && accepting.Paused && !accepting.KeepOpen.Contains(listKey);
        }

        /// <summary>Shows the accepting state on the header button, once InitializeAccepting made it.</summary>
        private void ApplyAccepting()
        {
            if (acceptingButton != null && accepting != null)
            {
                // The cast expects the button content to be a StackPanel whose second child is the
                // label TextBlock, as HeaderCompanionButton built it.
                var label = (TextBlock)((StackPanel)acceptingButton.Content).Children[1];
                label.Text = accepting.Paused ? "Reopen" : "Stop accepting";
                acceptingButton.ToolTip = ParticipantTerms.Format(accepting.Paused
                    ? "Take players from the app again" : "Stop taking players from the app");
            }
            // The status update runs even when the button or settings are missing.
            UpdateAcceptingStatus();
        }

        private bool AnyListAccepting()
        {
            // True as long as one list is accepting: always when not paused, and when paused only
            // if a known list is in KeepOpen.
            return AcceptingGrids().Any(pair => !NotAccepting(pair.Key));
        }

        /// <summary>
        /// Asks which shown lists keep accepting and which to clear before pausing. Cancel returns
        /// false and changes nothing.
        /// </summary>
        private bool PickClosedLists(List<string> starting, out bool tellPhones)
        {
            var w = new Window { Title = "Stop accepting", Owner = this, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var panel = new StackPanel { Margin = new Thickness(22) };
            panel.Children.Add(new TextBlock { Text = ParticipantTerms.Format("Stop taking players from the app. Choose the lists that keep accepting, and any to clear now."), TextWrapping = TextWrapping.Wrap, MaxWidth = 460, Margin = new Thickness(0, 0, 0, 12) });
            var choices = new List<Tuple<string, CheckBox, CheckBox>>();
            // Only grids that are currently visible get a row, so hidden lists are not offered.
            foreach (var pair in AcceptingGrids().Where(pair => pair.Value != null && pair.Value.Visibility == Visibility.Visible))
            {
                // "Keep accepting" starts from the saved KeepOpen; "Clear now" always starts
                // unchecked.
                var keep = new CheckBox { Content = "Keep accepting", IsChecked = accepting.KeepOpen.Contains(pair.Key), Margin = new Thickness(0, 0, 16, 0) };
                var clear = new CheckBox { Content = "Clear now" };
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
                row.Children.Add(new TextBlock { Text = ListTitle(pair.Value), Width = 200 });
                row.Children.Add(keep);
                row.Children.Add(clear);
                panel.Children.Add(row);
                choices.Add(Tuple.Create(pair.Key, keep, clear));
            }
            // The phone option appears only when the cloud link is enabled.
            var phones = new CheckBox { Content = ParticipantTerms.Format("Also remove them from players' phones"), Margin = new Thickness(0, 12, 0, 0),
                Visibility = cloud != null && cloud.Enabled ? Visibility.Visible : Visibility.Collapsed };
            panel.Children.Add(phones);
            // OK sets DialogResult to true and closes the window; closing it any other way gives a
            // non-true result, treated as cancel.
            CompanionWindowStyle.AddButtons(panel, "OK").Click += delegate { w.DialogResult = true; };
            w.Content = panel;
            CompanionWindowStyle.Apply(w);
            tellPhones = false;
            if (w.ShowDialog() != true) return false;
            // KeepOpen is replaced, not merged, so a hidden list that was kept open before drops
            // out. Example: KeepOpen ["list-3"] with list 3 hidden and list 1 checked becomes
            // ["list-1"].
            accepting.KeepOpen = choices.Where(c => c.Item2.IsChecked == true).Select(c => c.Item1).ToList();
            // Keys marked for clearing are appended to the caller's list, not replacing what it
            // held.
            starting.AddRange(choices.Where(c => c.Item3.IsChecked == true).Select(c => c.Item1));
            // A checked box still counts only while visible, so with the cloud off the phones are
            // never told.
            tellPhones = phones.Visibility == Visibility.Visible && phones.IsChecked == true;
            return true;
        }

        /// <summary>
        /// Pairs each grid with its key. The same "list-1" to "list-3" and "extra-" + Id keys are
        /// used by KeepOpen and ClearLists, so all three must stay in step. With a null
        /// additionalGrids, only the three main lists are returned.
        /// </summary>
        private IEnumerable<KeyValuePair<string, DataGrid>> AcceptingGrids()
        {
            yield return new KeyValuePair<string, DataGrid>("list-1", dataGrid1);
            yield return new KeyValuePair<string, DataGrid>("list-2", dataGrid2);
            yield return new KeyValuePair<string, DataGrid>("list-3", dataGrid3);
            if (additionalGrids != null)
            {
                foreach (var pair in additionalGrids)
                {
                    yield return new KeyValuePair<string, DataGrid>("extra-" + pair.Key.Id, pair.Value);
                }
            }
        }

        private void AcceptingButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var starting = new List<string>();
                bool paused = false;
                // While accepting, the dialog must be confirmed; while paused, the click reopens
                // at once without a dialog, so starting stays empty and paused stays false. Here
                // paused carries the dialog's tellPhones answer.
                if (!accepting.Paused && !PickClosedLists(starting, out paused))
                {
                    return;
                }
                // The toggle is saved before anything else, so the new state persists even if
                // clearing or the cloud update throws below.
                accepting.Paused = !accepting.Paused;
                System.IO.Directory.CreateDirectory(SessionData.DataDirectory);
                System.IO.File.WriteAllText(AcceptingFile, new JavaScriptSerializer().Serialize(accepting));
                ApplyAccepting();
                // Lists are cleared only after the new state is saved and shown.
                if (starting.Count > 0)
                {
                    ClearLists(starting, paused);
                }
                if (cloud != null && cloud.Enabled)
                {
                    // Pushes the change at once when the cloud link is enabled.
                    CloudTick(true);
                }
            }
            catch (Exception ex)
            {
                // Any failure in the dialog, the write, the clearing or the cloud update is shown
                // to the user; steps already finished stay done.
                AppAlert.Show(this, ex.Message);
            }
        }

        /// <summary>
        /// Clears the given lists. When the phones are to be told, each entry
        /// on those lists is removed from them as well.
        /// </summary>
        private void ClearLists(ICollection<string> keys, bool tellPhones)
        {
            // Array positions 0 to 2 map to keys "list-1" to "list-3" through i + 1, matching the
            // order in AcceptingGrids.
            var tables = new DataTable[] { SessionData.First.CallList12, SessionData.Second.CallList25, SessionData.Third.CallListRXR };
            var extras = AdditionalTables.Where(table => keys.Contains("extra-" + table.Id)).ToList();
            if (tellPhones && journal != null)
            {
                // The ids are collected before the rows are cleared below, since afterwards there
                // would be nothing to read. Null or empty CloudIds are dropped, and the HashSet
                // queues each id only once.
                var ids = new HashSet<string>(tables
                    .Where((table, i) => keys.Contains("list-" + (i + 1)))
                    .SelectMany(table => table.Rows.Cast<DataRow>())
                    .Select(row => Convert.ToString(row["CloudId"]))
                    .Concat(extras.SelectMany(table => table.Players).Select(player => player.CloudId))
                    .Where(id => !string.IsNullOrEmpty(id)));
                foreach (var id in ids)
                {
                    // Each entry is queued for removal from the phones with the reason
                    // "notAccepting".
                    Enqueue("remove", id, "reason", "notAccepting");
                }
                // Dropping the same ids from the journal and writing it keeps the journal in step
                // with the queued removals.
                journal.Observed.RemoveAll(player => ids.Contains(player.Id));
                Codec.Write(JournalFile, journal);
            }
            for (int i = 0; i < tables.Length; i++)
            {
                if (keys.Contains("list-" + (i + 1)))
                {
                    tables[i].Rows.Clear();
                    // AcceptChanges commits pending changes for the table's whole DataSet, not
                    // only this table, before it is saved.
                    tables[i].DataSet.AcceptChanges();
                    SessionData.Save(tables[i].DataSet);
                }
            }
            foreach (var table in extras)
            {
                table.Players.Clear();
            }
            if (extras.Count > 0)
            {
                SaveAdditionalPlayers();
            }
            // The grids are rebound so they show the cleared tables.
            bindGrids();
        }
    }
}
