/*
 * Edits a working copy of the appearance settings and pushes every change to all open windows as a
 * live preview through AppearanceStore.Preview. Choosing a preset, clicking a color button (one
 * per entry in AppearanceStore.ColorFields) or toggling button matching each changes
 * pendingAppearance and then calls RefreshAppearancePreview. Save writes the settings through
 * AppearanceStore.Save and then runs the owner's callback. Any other way of closing reverts the
 * store to the saved file through the Closed handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using WinFormsDialog = System.Windows.Forms.ColorDialog;
using WinFormsOwner = System.Windows.Forms.IWin32Window;

namespace PokerWaitList;

public partial class AppearanceDialog : Window
{
    /// <summary>
    /// The working copy this dialog edits. It stays null until InitializeAppearance assigns it, and
    /// the selection handler uses that to ignore events raised during setup.
    /// </summary>
    private AppearanceSettings pendingAppearance;
    private readonly Action saved;
    /// <summary>
    /// Color buttons keyed by the AppearanceSettings field name each one edits, so the preview
    /// refresh can read every field by reflection.
    /// </summary>
    private readonly Dictionary<string, Button> appearanceButtons = new Dictionary<string, Button>();
    /// <summary>
    /// Set only after a successful save, so the Closed handler knows not to revert the live
    /// preview.
    /// </summary>
    private bool appearanceSaved;

    public AppearanceDialog(Window owner, Action onSaved)
    {
        Owner = owner;
        saved = onSaved;
        CompanionWindowStyle.Apply(this);
        InitializeComponent();
        InitializeAppearance();
        // Cancel, the title-bar close and any other close discard the preview by reloading the
        // saved settings. A save sets appearanceSaved first, so the handler then does nothing.
        Closed += (_, _) => { if (!appearanceSaved) AppearanceStore.Revert(); };
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // An invalid color field makes Save throw ArgumentException. The message is shown, and the
        // dialog stays open with the preview intact.
        try { AppearanceStore.Save(pendingAppearance); }
        catch (ArgumentException ex) { AppAlert.Show(this, ex.Message); return; }
        // Must be set before Close, because Close raises Closed, which would otherwise revert the
        // colors just saved.
        appearanceSaved = true;
        Close();
        // The callback runs after the window has closed, when the store already holds the saved
        // copy.
        saved();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private void InitializeAppearance()
    {
        // A copy, so edits never touch the cached settings until Preview or Save hands the store a
        // copy of its own.
        AppearanceSettings current = AppearanceStore.Current.Copy();
        ThemePreset.ItemsSource = AppearanceStore.Presets;
        // Assigning SelectedItem raises SelectionChanged while pendingAppearance is still null, so
        // the handler returns and the loaded colors are not replaced by preset defaults. A
        // "Custom" preset is not in the list, so nothing is selected.
        ThemePreset.SelectedItem = AppearanceStore.Presets.Contains(current.Preset) ? current.Preset : null;
        pendingAppearance = current;
        MatchTableButtons.IsChecked = pendingAppearance.MatchTableButtonsToHeaders;
        // These labels are paired with AppearanceStore.ColorFields by index, so both arrays must
        // keep the same eight entries in the same order.
        string[] names = { "App background", "Table / dialog background", "Text fields", "Text",
            "Buttons", "First table header", "Second table header", "Third table header" };
        for (int index = 0; index < AppearanceStore.ColorFields.Length; index++)
        {
            string key = AppearanceStore.ColorFields[index];
            StackPanel panel = new StackPanel { Margin = new Thickness(0, 0, 12, 12) };
            panel.Children.Add(new TextBlock { Text = names[index], Margin = new Thickness(0, 0, 0, 6) });
            // Tag carries the field name, e.g. "Header2", which PickAppearanceColor reads to know
            // which field to change.
            Button button = new Button
            {
                MinHeight = 42,
                MinWidth = 150,
                Tag = key,
                ToolTip = "Choose " + names[index].ToLowerInvariant() + " color"
            };
            button.Click += PickAppearanceColor;
            appearanceButtons.Add(key, button);
            panel.Children.Add(button);
            AppearanceColors.Children.Add(panel);
        }
        RefreshAppearancePreview();
    }

    private void ThemePreset_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Also returns when SelectedItem is null, which happens after a manual color pick sets
        // SelectedIndex to -1, so custom edits are not overwritten.
        if (pendingAppearance == null || ThemePreset.SelectedItem == null) return;
        // A preset replaces every field, discarding any manual edits made since the last preset
        // choice.
        pendingAppearance = AppearanceStore.Preset((string)ThemePreset.SelectedItem);
        MatchTableButtons.IsChecked = pendingAppearance.MatchTableButtonsToHeaders;
        RefreshAppearancePreview();
    }

    private void CycleTheme_Click(object sender, RoutedEventArgs e)
        => ThemePreset.SelectedIndex = (ThemePreset.SelectedIndex + 1) % AppearanceStore.Presets.Length;

    private void ResetTheme_Click(object sender, RoutedEventArgs e)
    {
        // Assigned directly because setting SelectedIndex to 0 raises no SelectionChanged when
        // "Original" is already selected.
        pendingAppearance = AppearanceStore.Preset("Original");
        ThemePreset.SelectedIndex = 0;
        MatchTableButtons.IsChecked = true;
        RefreshAppearancePreview();
    }

    private void PickAppearanceColor(object sender, RoutedEventArgs e)
    {
        string field = (string)((Button)sender).Tag;
        System.Reflection.FieldInfo info = typeof(AppearanceSettings).GetField(field);
        // Parses the stored string, e.g. "#236B50". The Windows dialog takes only RGB, so any
        // alpha is not carried into it.
        System.Windows.Media.Color current = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString((string)info.GetValue(pendingAppearance));
        using (WinFormsDialog picker = new WinFormsDialog
        {
            FullOpen = true,
            Color = System.Drawing.Color.FromArgb(current.R, current.G, current.B)
        })
        {
            // Make the Windows color dialog modal relative to this WPF dialog,
            // not merely a second window owned by the application.
            PickerOwner pickerOwner = new PickerOwner(new WindowInteropHelper(this).Handle);
            if (picker.ShowDialog(pickerOwner) != System.Windows.Forms.DialogResult.OK) return;
            // The chosen color is written back as six hex digits, e.g. R=35, G=107, B=80 gives
            // "#236B50". Canceling the picker returns above with nothing changed.
            info.SetValue(pendingAppearance,
                $"#{picker.Color.R:X2}{picker.Color.G:X2}{picker.Color.B:X2}");
        }
        // A custom button color would stay hidden while buttons follow Header1, so matching is
        // turned off whenever that field is edited.
        if (field == "Buttons")
        {
            pendingAppearance.MatchTableButtonsToHeaders = false;
            MatchTableButtons.IsChecked = false;
        }
        pendingAppearance.Preset = "Custom";
        // Clearing the selection raises SelectionChanged with a null item, which the handler
        // ignores.
        ThemePreset.SelectedIndex = -1;
        RefreshAppearancePreview();
    }

    private void MatchTableButtons_Click(object sender, RoutedEventArgs e)
    {
        pendingAppearance.MatchTableButtonsToHeaders = MatchTableButtons.IsChecked == true;
        RefreshAppearancePreview();
    }

    private static System.Windows.Media.Brush PreviewBrush(string value)
    {
        return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(value));
    }

    private void RefreshAppearancePreview()
    {
        foreach (KeyValuePair<string, Button> entry in appearanceButtons)
        {
            string value = (string)typeof(AppearanceSettings).GetField(entry.Key).GetValue(pendingAppearance);
            entry.Value.Content = value;
            entry.Value.Background = PreviewBrush(value);
            // Keep edit buttons legible for both pale and dark custom swatches.
            System.Windows.Media.Color swatch = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(value);
            // Weighted luma on 0–255 channels. "#236B50" gives .299*35 + .587*107 + .114*80 ≈
            // 82.4, so its label is white; pure white gives 255, so its label is black.
            double brightness = (.299 * swatch.R) + (.587 * swatch.G) + (.114 * swatch.B);
            entry.Value.Foreground = brightness > 145 ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.White;
        }
        AppearancePreview.Background = PreviewBrush(pendingAppearance.Background);
        PreviewSurface.Background = PreviewBrush(pendingAppearance.Surface);
        PreviewHeader.Background = PreviewBrush(pendingAppearance.Header1);
        PreviewHeader2.Background = PreviewBrush(pendingAppearance.Header2);
        PreviewHeader3.Background = PreviewBrush(pendingAppearance.Header3);
        // The preview button shows Header1 while matching is on, just as the saved setting will.
        PreviewButton.Background = PreviewBrush(pendingAppearance.MatchTableButtonsToHeaders ? pendingAppearance.Header1 : pendingAppearance.Buttons);
        PreviewField.Background = PreviewBrush(pendingAppearance.Fields);
        foreach (TextBlock text in new[] { PreviewHeaderText, PreviewHeader2Text, PreviewHeader3Text, PreviewPlayer, PreviewFieldText, PreviewButtonText })
            text.Foreground = PreviewBrush(pendingAppearance.Text);
        AppearanceStatus.Text = pendingAppearance.Preset +
            " — previewing on every open window. Save appearance keeps it; Cancel puts your saved colors back.";
        // Runs on every refresh, so each edit reaches all open windows at once.
        AppearanceStore.Preview(pendingAppearance);
    }

    /// <summary>
    /// Wraps the WPF window handle so the WinForms ShowDialog overload can use it as owner.
    /// </summary>
    private class PickerOwner : WinFormsOwner
    {
        public IntPtr Handle { get; private set; }
        public PickerOwner(IntPtr handle) => Handle = handle;
    }
}
