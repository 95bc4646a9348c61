/*
 * Recolours phone-request buttons by their text label once the window has loaded. Apply hooks
 * Loaded, and Paint then walks the whole logical tree recursively.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PokerWaitList
{
    /// <summary>Colours the phone-request actions that ShowCloudRequests puts in a companion window.</summary>
    public static class CompanionRequestStyle
    {
        private static readonly Brush Refuse = Frozen(Color.FromRgb(0xA8, 0x32, 0x3E));

        public static void Apply(Window window)
        {
            // Paint runs on each Loaded event, not at this call, so the buttons must be in the
            // tree by then.
            window.Loaded += delegate { Paint(window); };
        }

        private static void Paint(DependencyObject parent)
        {
            foreach (DependencyObject child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
            {
                var button = child as Button;
                // A button whose Content is not a plain string gets a null label and keeps its
                // colour.
                string label = button == null ? null : button.Content as string;
                // Approve and Available take the theme's button colour, Reject and Block a red tone.
                if (label == "Approve" || label == "Available") button.SetResourceReference(Control.BackgroundProperty, "Theme355DA6");
                else if (label == "Reject" || label == "Block") button.Background = Refuse;
                // Recursion covers every child, so buttons nested inside panels are reached too.
                Paint(child);
            }
        }

        private static Brush Frozen(Color color)
        {
            var brush = new SolidColorBrush(color);
            // Freezing makes the brush read-only, so the one static Refuse brush can be shared by
            // every button.
            brush.Freeze();
            return brush;
        }
    }
}
