/*
 * Settings window for venue details, the fixed list names and their visibility, participant
 * labels, additional lists and a venue logo; most edits stay in local state until the save button.
 * The constructor loads the logo bytes and a copied list of additional tables, and Grid_Loaded
 * fills the fixed fields from a copy of the session settings. Logo choices are turned into PNG
 * bytes in pendingVenueLogo and shown through UpdateLogoPreview, and table rows edit the objects
 * in settingsTables directly. button1_Click validates the fields, then stores the additional
 * tables, logo, labels and settings in that order, closes the window and has the main window
 * reload.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PokerWaitList
{
    /// <summary>
    /// Interaction logic for CustomAppSettings.xaml
    /// </summary>
    public partial class CustomAppSettings : Window
    {
        /// <summary>
        /// Logo bytes picked in this window and not yet stored; null means the default spade. The
        /// bytes reach VenueLogoStore only when the settings are saved.
        /// </summary>
        private byte[] pendingVenueLogo;
        /// <summary>
        /// Working copies of the additional lists; rows, deletes and new lists change only this
        /// list until SaveAdditionalSettings writes it.
        /// </summary>
        private List<AdditionalTable> settingsTables;
        private void LoadLogoSettings()
        {
            pendingVenueLogo = VenueLogoStore.Current;
            UpdateLogoPreview();
        }

        /// <summary>
        /// Shows either the circular rendering of the pending bytes at 256 pixels or the default
        /// spade, so exactly one of the two previews is visible.
        /// </summary>
        private void UpdateLogoPreview()
        {
            logoPreview.Source = VenueLogoStore.CircularImage(pendingVenueLogo, 256);
            logoPreview.Visibility = pendingVenueLogo == null ? Visibility.Collapsed : Visibility.Visible;
            logoDefaultPreview.Visibility = pendingVenueLogo == null ? Visibility.Visible : Visibility.Collapsed;
            logoDescription.Text = pendingVenueLogo == null ? "Default spade" : "Circular logo • transparent corners";
        }

        /// <summary>
        /// The handler can run while the window is still being built, before the named controls
        /// exist, so it returns early then. Index 0 also does nothing, index 1 selects the default
        /// spade, 2 to 4 draw a suit symbol, 5 uses the application icon and 6 and above draw a
        /// shape from CreateBusinessLogo.
        /// </summary>
        private void LogoPreset_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (logoPresetChoice == null || logoPreview == null || logoPresetChoice.SelectedIndex < 1)
                return;
            int choice = logoPresetChoice.SelectedIndex;
            if (choice == 1)
                pendingVenueLogo = null;
            else
            {
                BitmapSource source;
                if (choice >= 6)
                    source = CreateBusinessLogo(choice);
                else if (choice == 5)
                {
                    // The icon file holds several frames, so the widest one is used to get the
                    // sharpest source.
                    using (System.IO.Stream stream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/wait-list.ico")).Stream)
                        source = System.Windows.Media.Imaging.BitmapDecoder.Create(stream, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames.OrderByDescending(frame => frame.PixelWidth).First();
                }
                else
                {
                    // Index 2 gives clubs, 3 hearts and any other value here (4) diamonds; hearts
                    // and diamonds are drawn red and clubs light blue.
                    string suit = choice == 2 ? "♣" : choice == 3 ? "♥" : "♦";
                    var visual = new DrawingVisual();
                    using (DrawingContext dc = visual.RenderOpen())
                    {
                        var text = new FormattedText(suit, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI Symbol"), 92, choice == 3 || choice == 4 ? Brushes.IndianRed : Brushes.LightSteelBlue, 1);
                        // Centres the glyph on the 128 by 128 canvas; a glyph 60 wide is drawn at
                        // x = (128 - 60) / 2 = 34.
                        dc.DrawText(text, new Point((128 - text.WidthIncludingTrailingWhitespace) / 2, (128 - text.Height) / 2));
                    }
                    var bitmap = new RenderTargetBitmap(128, 128, 96, 96, PixelFormats.Pbgra32);
                    bitmap.Render(visual);
                    // Freezing makes the bitmap read-only, so the encoder below can use it without
                    // further changes.
                    bitmap.Freeze();
                    source = bitmap;
                }
                // Every rendered or loaded choice is stored as PNG bytes, the same form that
                // ReadImage gives for a chosen file.
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(source));
                using (var output = new System.IO.MemoryStream())
                {
                    encoder.Save(output);
                    pendingVenueLogo = output.ToArray();
                }
            }
            UpdateLogoPreview();
            // Replaces the generic text set by UpdateLogoPreview with the label of the chosen
            // preset.
            logoDescription.Text = ((ComboBoxItem)logoPresetChoice.SelectedItem).Content.ToString();
        }

        /// <summary>
        /// Draws one of several fixed 128 by 128 pictures with a light outline colour and a blue
        /// fill. Kinds 6 to 12 each have their own branch, and any other value falls through to a
        /// group of three figures.
        /// </summary>
        private static BitmapSource CreateBusinessLogo(int kind)
        {
            var visual = new DrawingVisual();
            var stroke = Brushes.LightSteelBlue;
            var fill = Brushes.CornflowerBlue;
            var pen = new Pen(stroke, 6) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            using (DrawingContext d = visual.RenderOpen())
            {
                if (kind == 6)
                {
                    d.DrawRoundedRectangle(null, pen, new Rect(26, 22, 76, 88), 8, 8);
                    d.DrawRoundedRectangle(fill, null, new Rect(44, 14, 40, 20), 5, 5);
                    // Runs for y = 50, 70 and 90, giving three rows, each a dot followed by a
                    // line.
                    for (int y = 50; y <= 90; y += 20)
                    {
                        d.DrawEllipse(fill, null, new Point(42, y), 4, 4);
                        d.DrawLine(pen, new Point(57, y), new Point(86, y));
                    }
                }
                else if (kind == 7)
                {
                    d.DrawLine(pen, new Point(37, 24), new Point(37, 104));
                    d.DrawLine(pen, new Point(25, 24), new Point(25, 49));
                    d.DrawLine(pen, new Point(49, 24), new Point(49, 49));
                    d.DrawLine(pen, new Point(25, 49), new Point(49, 49));
                    d.DrawEllipse(fill, null, new Point(88, 40), 15, 23);
                    d.DrawLine(pen, new Point(88, 60), new Point(88, 104));
                }
                else if (kind == 8)
                {
                    d.DrawEllipse(null, pen, new Point(64, 39), 20, 22);
                    d.DrawRoundedRectangle(fill, null, new Rect(22, 42, 84, 68), 7, 7);
                    d.DrawEllipse(stroke, null, new Point(44, 51), 4, 4);
                    d.DrawEllipse(stroke, null, new Point(84, 51), 4, 4);
                }
                else if (kind == 9)
                {
                    var cut = new FormattedText("✂", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI Symbol"), 98, stroke, 1);
                    d.DrawText(cut, new Point((128 - cut.WidthIncludingTrailingWhitespace) / 2, (128 - cut.Height) / 2));
                }
                else if (kind == 10) // First aid symbol
                {
                    d.DrawRoundedRectangle(null, pen, new Rect(18, 18, 92, 92), 16, 16);
                    d.DrawRectangle(fill, null, new Rect(54, 34, 20, 60));
                    d.DrawRectangle(fill, null, new Rect(34, 54, 60, 20));
                }
                else if (kind == 11)
                {
                    d.DrawRoundedRectangle(stroke, null, new Rect(34, 27, 60, 44), 14, 14);
                    d.DrawRoundedRectangle(fill, null, new Rect(18, 57, 92, 36), 9, 9);
                    d.DrawRoundedRectangle(Brushes.MidnightBlue, null, new Rect(44, 34, 40, 23), 5, 5);
                    d.DrawEllipse(stroke, null, new Point(35, 95), 10, 10);
                    d.DrawEllipse(stroke, null, new Point(93, 95), 10, 10);
                    d.DrawEllipse(stroke, null, new Point(30, 71), 5, 5);
                    d.DrawEllipse(stroke, null, new Point(98, 71), 5, 5);
                }
                else if (kind == 12)
                {
                    d.DrawRoundedRectangle(null, pen, new Rect(30, 18, 68, 92), 5, 5);
                    // x and y each take 43, 61 and 79, so a three by three grid of 9 pixel squares
                    // is drawn above the bottom rectangle.
                    for (int x = 43; x <= 79; x += 18)
                        for (int y = 33; y <= 69; y += 18)
                            d.DrawRectangle(fill, null, new Rect(x, y, 9, 9));
                    d.DrawRectangle(fill, null, new Rect(55, 89, 18, 21));
                }
                else
                    foreach (int x in new[] { 29, 64, 99 })
                    {
                        d.DrawEllipse(x == 64 ? fill : stroke, null, new Point(x, 39), 12, 12);
                        d.DrawRoundedRectangle(x == 64 ? fill : stroke, null, new Rect(x - 12, 59, 24, 43), 9, 9);
                    }
            }
            var bitmap = new RenderTargetBitmap(128, 128, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }

        private void ChooseVenueLogo_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Choose Venue Logo",
                Filter = "Image files|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.ico",
                CheckFileExists = true
            };
            if (!dialog.ShowDialog(this).GetValueOrDefault())
                return;
            // ReadImage may throw on an unreadable or unsupported file; the error is shown and the
            // previous pending logo is kept.
            try
            {
                pendingVenueLogo = VenueLogoStore.ReadImage(dialog.FileName);
                UpdateLogoPreview();
            }
            catch (Exception ex)
            {
                AppAlert.Show(this, "Could not open this image. " + ex.Message, "Choose Logo");
            }
        }

        /// <summary>
        /// Goes back to the default spade; the stored logo changes only when the settings are
        /// saved.
        /// </summary>
        private void ResetVenueLogo_Click(object sender, RoutedEventArgs e)
        {
            pendingVenueLogo = null;
            UpdateLogoPreview();
        }

        private void LoadAdditionalSettings()
        {
            // Each table is copied, including a new Players list, so edits in this window leave
            // the loaded objects unchanged until saving.
            settingsTables = AdditionalTableStore.Load()
                .Select(table => new AdditionalTable { Id = table.Id, Name = table.Name, Visible = table.Visible, Players = table.Players.ToList() })
                .ToList();
            foreach (AdditionalTable table in settingsTables)
                AddTableSettingsRow(table);
        }

        private void AddTableSettingsRow(AdditionalTable table)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var name = new TextBox { Text = table.Name, ToolTip = "List name" };
            // The handlers write straight into the AdditionalTable object, so settingsTables
            // always holds the current text and checkbox state.
            name.TextChanged += (a, b) => table.Name = name.Text;
            var visible = new CheckBox { Content = "Show list", IsChecked = table.Visible, Margin = new Thickness(18, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            visible.Checked += (a, b) => table.Visible = true;
            visible.Unchecked += (a, b) => table.Visible = false;
            var delete = new Button { Content = "Delete", MinWidth = 80, Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(8, 0, 0, 0), ToolTip = "Delete this additional list when Settings are saved" };
            delete.Click += delegate
            {
                // Counts players from the stored copy when one exists, because the working copy
                // may be older; a new list has no stored copy and uses its own count.
                var saved = AdditionalTableStore.Load().FirstOrDefault(item => item.Id == table.Id);
                int playerCount = saved != null ? saved.Players.Count : table.Players.Count;
                // Confirmation is asked only when the list has players; an empty list is removed
                // at once.
                if (playerCount > 0 && AppAlert.Show(this, "Delete the list \"" + table.Name + "\" and its " + playerCount + ParticipantTerms.Format(" players? This will take effect when you save Settings."), "Delete Additional List",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
                // Removes the list from the working copy and from the panel only; storage keeps it
                // until the settings are saved.
                settingsTables.Remove(table);
                AdditionalTableSettings.Children.Remove(row);
            };
            Grid.SetColumn(visible, 1);
            Grid.SetColumn(delete, 2);
            row.Children.Add(name);
            row.Children.Add(visible);
            row.Children.Add(delete);
            AdditionalTableSettings.Children.Add(row);
        }

        private void AddTable_Click(object sender, RoutedEventArgs e)
        {
            // The number continues after the three fixed lists; with two additional lists the new
            // one is named "List 6".
            var table = new AdditionalTable { Name = "List " + (settingsTables.Count + 4) };
            settingsTables.Add(table);
            AddTableSettingsRow(table);
        }

        /// <summary>
        /// Returns false, saving nothing, when any list name is blank. Otherwise it trims the
        /// names, takes each list's players from the stored copy with the same Id so the older
        /// snapshot from loading is not written back, and saves the whole set.
        /// </summary>
        private bool SaveAdditionalSettings()
        {
            if (settingsTables.Any(t => string.IsNullOrWhiteSpace(t.Name)))
            {
                AppAlert.Show(this, "Enter a name for each additional list.");
                return false;
            }
            var saved = AdditionalTableStore.Load();
            foreach (AdditionalTable table in settingsTables)
            {
                table.Name = table.Name.Trim();
                var existing = saved.FirstOrDefault(t => t.Id == table.Id);
                // Lists without a stored match, such as ones added in this window, keep their own
                // Players.
                if (existing != null) table.Players = existing.Players;
            }
            AdditionalTableStore.Save(settingsTables);
            return true;
        }

        string sPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\AppData\\Local\\PokerWaitListApp";
        string sFile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\AppData\\Local\\PokerWaitListApp" + "\\Datasetxml.xml";

        MainWindow m1;
        /// <summary>
        /// InitializeComponent must come first because the loaders below write to the named
        /// controls.
        /// </summary>
        public CustomAppSettings(MainWindow m)
        {
            InitializeComponent();
            m1 = m;
            // Appearance is applied before loading so the window opens in the current theme.
            AppearanceStore.Apply(this);
            Title = "App Settings - " + ApplicationTitleStore.WindowTitle;
            LoadLogoSettings();
            LoadAdditionalSettings();
            txtPersonSingular.Text = ParticipantTerms.Current.Singular;
            txtPersonPlural.Text = ParticipantTerms.Current.Plural;
        }

        private void SettingsTextBox_GotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            // The cast gives null when the handler is attached to something other than a TextBox,
            // and nothing is selected then.
            var box = sender as TextBox;
            // Do not interfere with normal mouse text selection; only select on keyboard/programmatic focus.
            if (box != null && System.Windows.Input.Mouse.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
                box.SelectAll();
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            // Works on a copy, so reading here never changes the shared settings. The AppSettings
            // table must have at least one row.
            DataSet1 Set1 = (DataSet1)SessionData.Settings.Copy();
            DataRow Row = Set1.AppSettings.Rows[0];

            txtVenueName.Text = Row["VenueName"].ToString();
            txtPhone.Text = Row["Phone"].ToString();
            txtWaitTime.Text = Row["WaitTime"].ToString();
            txtAnnouncements.Text = Row["Announcements"].ToString();

            // Convert.ToBoolean throws on an empty or non-boolean value; the checkbox then keeps
            // its default from the layout. The same holds for the three visibility boxes below.
            try
            {
                chkCanPlayersBeRemoved.IsChecked = Convert.ToBoolean(Row["DeletePlayers"]);
            }
            catch { }

            txtGameNumber1.Text = Row["FirstListName"].ToString();
            txtGameNumber2.Text = Row["SecondListName"].ToString();
            txtGameNumber3.Text = Row["ThirdListName"].ToString();

            try
            {
                chkGame1Visible.IsChecked = Convert.ToBoolean(Row["ShowFirstList"]);
            }
            catch { }

            try
            {
                chkGame2Visible.IsChecked = Convert.ToBoolean(Row["ShowSecondList"]);
            }
            catch { }

            try
            {
                chkGame3Visible.IsChecked = Convert.ToBoolean(Row["ShowThirdList"]);
            }
            catch { }
        }

        /// <summary>
        /// Save button. Field values are written into a copy of the settings, so any validation
        /// return before SessionData.SaveSettings leaves the shared settings unchanged.
        /// </summary>
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            DataSet1 Set1 = (DataSet1)SessionData.Settings.Copy();
            DataRow Row = Set1.AppSettings.Rows[0];

            if (txtVenueName.Text.ToString().Trim() == "")
            {
                AppAlert.Show("Please enter a venue name.");
                txtVenueName.Focus();
                return;
            }
            Row["VenueName"] = txtVenueName.Text;

            if (txtPhone.Text.ToString().Trim() == "")
            {
                AppAlert.Show("Please enter a venue phone number.");
                txtPhone.Focus();
                return;
            }
            Row["Phone"] = txtPhone.Text;

            if (txtWaitTime.Text.ToString().Trim() == "")
            {
                AppAlert.Show(ParticipantTerms.Format("Please enter a players allotted time they can be allowed to wait."));
                txtWaitTime.Focus();
                return;
            }

            // int.Parse serves only as a check; the trimmed text is stored, so " 30 " is saved as
            // "30", while "30m" shows the integer message.
            try
            {
                int.Parse(txtWaitTime.Text.ToString().Trim());
                Row["WaitTime"] = txtWaitTime.Text.ToString().Trim();
            }
            catch
            {
                AppAlert.Show(ParticipantTerms.Format("Please enter an integer in the players allotted time field."));
                txtWaitTime.Focus();
                return;
            }

            Row["DeletePlayers"] = chkCanPlayersBeRemoved.IsChecked;
            Row["FirstListName"] = txtGameNumber1.Text;
            Row["SecondListName"] = txtGameNumber2.Text;
            Row["ThirdListName"] = txtGameNumber3.Text;
            Row["ShowFirstList"] = chkGame1Visible.IsChecked;
            Row["ShowSecondList"] = chkGame2Visible.IsChecked;
            Row["ShowThirdList"] = chkGame3Visible.IsChecked;
            Row["Announcements"] = txtAnnouncements.Text;

            // Checked after the fixed fields but before anything is written, so a missing label
            // stops the save with nothing stored.
            if (string.IsNullOrWhiteSpace(txtPersonSingular.Text) || string.IsNullOrWhiteSpace(txtPersonPlural.Text))
            {
                AppAlert.Show(this, "Enter both a singular and plural label.");
                return;
            }
            // Additional lists are saved first and can still cancel the save; after that the logo,
            // labels and settings are written without further checks.
            if (!SaveAdditionalSettings())
                return;
            VenueLogoStore.Save(pendingVenueLogo);
            ParticipantTerms.Save(txtPersonSingular.Text, txtPersonPlural.Text, ParticipantTerms.PlaceName);
            // Marks the edited row as unchanged before the copy replaces the session settings.
            Row.AcceptChanges();
            Set1.AppSettings.AcceptChanges();

            SessionData.SaveSettings(Set1);

            // The window closes first and the main window then rebuilds from the newly saved
            // settings.
            this.Close();

            m1.ReloadAfterSettings();
        }

        /// <summary>
        /// Cancel simply closes; pending logo, label and list edits are discarded because nothing
        /// was stored.
        /// </summary>
        private void button2_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void CompanionSettings_Click(object sender, RoutedEventArgs e)
        {
            // The companion dialog gets the main window rather than this one and is shown modally.
            new CompanionSettingsDialog(m1).ShowDialog();
        }
        private void Appearance_Click(object sender, RoutedEventArgs e)
        {
            // The callback applies any appearance change to this window and the main window right
            // away, without waiting for the save button.
            new AppearanceDialog(this, () => { AppearanceStore.Apply(this); m1.ReloadAfterSettings(); }).ShowDialog();
        }
    }
}
