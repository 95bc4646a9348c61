/*
 * Shows a themed modal alert in place of the standard message box and returns the button the user
 * chose. AppAlert.Show picks an owner window, builds an AlertDialog, optionally recolors it with
 * an accent brush, then blocks in ShowDialog and reads Result. The dialog constructor sets a
 * fallback Result first and adds buttons through AddAction, whose click handlers overwrite it.
 * ApplyAccent must run after the constructor, since it restyles the buttons already added.
 * TableAccent takes that accent from the header row of the table around a given element.
 */
using System.Windows;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PokerWaitList
{
public partial class AlertDialog : Window
{
    /// <summary>
    /// Starts as the fallback from the constructor and changes only when a button is clicked, so
    /// Escape or the close button return that fallback.
    /// </summary>
    public MessageBoxResult Result { get; private set; }

    public AlertDialog(string message, string caption, MessageBoxButton buttons, MessageBoxImage icon)
    {
        InitializeComponent();
        AppearanceStore.Apply(this);
        foreach (var source in new[]{new[]{"AlertHover","Theme4777C8"},new[]{"AlertHoverBorder","Theme7396D1"},new[]{"AlertOutline","Theme355DA6"},new[]{"AlertPressed","Theme27477F"}})
        {
            // Copies the theme brushes under the Alert* keys the buttons reference. A theme key
            // that does not resolve leaves any existing brush for that key in place.
            if (TryFindResource(source[1]) is Brush b) Resources[source[0]]=b;
        }
        Title = string.IsNullOrWhiteSpace(caption) ? "Wait List App" : caption;
        Heading.Text = Title;
        Message.Text = message;
        bool modern = buttons != MessageBoxButton.OK;
        // Fallback result when no button is pressed: YesNo gives No, OKCancel and YesNoCancel give
        // Cancel, and OK gives OK.
        Result = buttons == MessageBoxButton.YesNo ? MessageBoxResult.No : modern ? MessageBoxResult.Cancel : MessageBoxResult.OK;
        AlertIcon.Text = icon == MessageBoxImage.Exclamation ? "\uE7BA" : icon == MessageBoxImage.Hand ? "\uEA39" : modern ? "\uE9CE" : "\uE946";
        if (icon == MessageBoxImage.Exclamation || icon == MessageBoxImage.Hand)
        {
            IconBadge.Background = (Brush)new BrushConverter().ConvertFromString(icon == MessageBoxImage.Hand ? "#542B3B" : "#4B3C22");
            AlertIcon.Foreground = (Brush)new BrushConverter().ConvertFromString(icon == MessageBoxImage.Hand ? "#FFACB7" : "#FFD38C");
        }
        // Buttons are added left to right, so a Cancel button comes first. For YesNo, No is both
        // default and cancel. For YesNoCancel, No is default and Cancel handles cancel.
        if (buttons == MessageBoxButton.YesNo || buttons == MessageBoxButton.YesNoCancel)
        {
            if (buttons== MessageBoxButton.YesNoCancel) AddAction("_Cancel", MessageBoxResult.Cancel, false, true);
            AddAction("_Yes", MessageBoxResult.Yes, false, false);
            AddAction("_No", MessageBoxResult.No, true, buttons == MessageBoxButton.YesNo);
        }
        else
        {
            if (buttons == MessageBoxButton.OKCancel) AddAction("_Cancel", MessageBoxResult.Cancel, true, true);
            // With OK alone, OK is both default and cancel. With OKCancel, Cancel takes both roles
            // and OK takes neither.
            AddAction("_OK", MessageBoxResult.OK, !modern, !modern);
        }
        // Moves focus to the default button once the window has loaded, so Enter triggers it.
        Loaded += delegate
        {
            var defaultAction = Actions.Children.OfType<Button>().FirstOrDefault(d => d.IsDefault);
            if (defaultAction != null) defaultAction.Focus();
        };
        PreviewKeyDown += delegate(object sender, KeyEventArgs e)
        {
            // Escape closes without touching Result, so the fallback from the constructor is
            // returned.
            if (e.Key == Key.Escape) { e.Handled = true; Close(); }
        };
    }
    public void ApplyAccent(Brush accent)
    {
        // A null or non-solid accent leaves the theme brushes copied in the constructor unchanged,
        // which is the usual case because most Show overloads pass null.
        var source = accent as SolidColorBrush; if (source == null) return;
        var c = source.Color;
        // Moves each channel 18% of the way toward 255. For example, R=100 becomes
        // 100+155*0.18=127.9, which the cast truncates to 127.
        var hover = new SolidColorBrush(Color.FromRgb((byte)(c.R + (255-c.R)*.18), (byte)(c.G + (255-c.G)*.18), (byte)(c.B + (255-c.B)*.18)));
        var pressed = new SolidColorBrush(Color.FromRgb((byte)(c.R * .75), (byte)(c.G * .75), (byte)(c.B * .75)));
        Resources["AlertFocus"] = new SolidColorBrush(Color.FromRgb((byte)(255-c.R),(byte)(255-c.G),(byte)(255-c.B)));
        Resources["AlertOutline"] = accent;
        Resources["AlertHover"] = hover;
        Resources["AlertHoverBorder"] = new SolidColorBrush(Color.FromRgb((byte)(c.R + (255-c.R)*.40), (byte)(c.G + (255-c.G)*.40), (byte)(c.B + (255-c.B)*.40)));
        Resources["AlertPressed"] = pressed;
        DialogFrame.BorderBrush = accent;
        IconBadge.Background = accent;
        AlertIcon.Foreground = Brushes.White;
        foreach (var b in Actions.Children.OfType<Button>())
        {
            bool affirmative = (MessageBoxResult)b.Tag == MessageBoxResult.Yes || (MessageBoxResult)b.Tag == MessageBoxResult.OK;
            // Assigning a local Background here replaces the AlertOutline resource reference that
            // AddAction set, so later resource changes no longer reach these buttons.
            b.Background = affirmative ? accent : Brushes.Transparent;
            b.BorderBrush = accent;
        }
    }
    private void AddAction(string label, MessageBoxResult result, bool isDefault, bool isCancel)
    {
        // The result is stored in Tag because ApplyAccent casts Tag back to MessageBoxResult to
        // tell affirmative buttons from the others.
        var button = new Button { Content = label, Tag = result, Name = result == MessageBoxResult.Yes ? "YesAction" : "",
            IsDefault=isDefault, IsCancel=isCancel, Margin=new Thickness(8,0,0,0) };
        // No and Cancel get a clear fill with a themed border. Yes and OK get the themed fill.
        if (result == MessageBoxResult.No || result == MessageBoxResult.Cancel)
        {
            button.Background = Brushes.Transparent;
            button.SetResourceReference(Control.BorderBrushProperty, "AlertOutline");
        }
        if (result == MessageBoxResult.Yes || result == MessageBoxResult.OK)
            button.SetResourceReference(Control.BackgroundProperty, "AlertOutline");
        button.Click += delegate { Result = result; Close(); };
        Actions.Children.Add(button);
    }
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Drags only when the press lands on a TextBlock, so other controls in the header keep
        // their own mouse handling.
        if (e.ChangedButton == MouseButton.Left && e.Source is TextBlock) DragMove();
    }
    private void Close_Click(object sender, RoutedEventArgs e) { Close(); }
}

public static class AppAlert
{
    public static Brush TableAccent(FrameworkElement source)
    {
        // Steps upward through visual parents, and through logical parents for non-visual nodes. A
        // null source skips the loop and returns null.
        for (DependencyObject p = source; p != null; p = p is Visual ? VisualTreeHelper.GetParent(p) : LogicalTreeHelper.GetParent(p))
        {
            // The table is recognized as a Border whose Grid child holds a DataGrid. The first
            // Border in row 0 of that Grid supplies the accent.
            if (p is Border b && b.Child is Grid g && g.Children.OfType<DataGrid>().Any())
            {
                var head = g.Children.OfType<Border>().FirstOrDefault(x=>Grid.GetRow(x)==0);
                if (head != null) return head.Background;
            }
        }
        return null;
    }
    public static MessageBoxResult ShowForTable(FrameworkElement source, string message, string caption = null,
        MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.Information)
    { return Show(source == null ? null : Window.GetWindow(source), message, caption, buttons, icon, TableAccent(source)); }
    public static MessageBoxResult Show(string message)
    { return Show(null, message, null, MessageBoxButton.OK, MessageBoxImage.Information); }
    public static MessageBoxResult Show(string message, string caption, MessageBoxButton buttons, MessageBoxImage icon)
    { return Show(null, message, caption, buttons, icon); }
    public static MessageBoxResult Show(Window owner, string message)
    { return Show(owner, message, null, MessageBoxButton.OK, MessageBoxImage.Information); }
    public static MessageBoxResult Show(Window owner, string message, string caption)
    { return Show(owner, message, caption, MessageBoxButton.OK, MessageBoxImage.Information); }
    /// <summary>
    /// Unlike the other short overloads, this one defaults the icon to Question.
    /// </summary>
    public static MessageBoxResult Show(Window owner, string message, string caption, MessageBoxButton buttons)
    { return Show(owner, message, caption, buttons, MessageBoxImage.Question); }
    public static MessageBoxResult Show(Window owner, string message, string caption, MessageBoxButton buttons, MessageBoxImage icon, Brush accent = null)
    {
        var app = Application.Current;
        if (owner == null && app != null)
            owner = app.Windows.Cast<Window>().FirstOrDefault(w => w.IsActive) ?? app.MainWindow;
        var dialog = new AlertDialog(message, caption, buttons, icon);
        dialog.ApplyAccent(accent);
        // A hidden owner is not used as the parent, and the dialog is centered on screen instead.
        if (owner != null && owner.IsVisible) dialog.Owner = owner;
        else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.ShowDialog();
        return dialog.Result;
    }
}
}
