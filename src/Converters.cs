using System;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace PokerWaitList
{
    /// <summary>Shows a call-in time in 12-hour form; an edited time is stored as 24-hour "HH:mm".</summary>
    public class CallInTimeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value == null || value is DBNull ? "" : CallInTime.Display(System.Convert.ToString(value));
        }

        // Text CallInTime can't read goes back as typed, for the row-edit check to refuse.
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string text = System.Convert.ToString(value);
            DateTime time;
            return CallInTime.TryParse(text, out time) ? time.ToString("HH:mm", CultureInfo.InvariantCulture) : text;
        }
    }

    /// <summary>The phone icon shows on rows that joined from a phone.</summary>
    public class PhoneLinkConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return RowStatus.IsPhone(RowStatus.IdOf(value)) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        { return Binding.DoNothing; }
    }

    /// <summary>Parameter "spinner" shows while the row's alert is being sent; "bell" shows otherwise.</summary>
    public class AlertSendingConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool sending = RowStatus.Sending(RowStatus.IdOf(value));
            return sending == ((parameter as string) == "spinner") ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        { return Binding.DoNothing; }
    }

    /// <summary>The bell's tooltip, naming the row's player.</summary>
    public class AlertTipConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var row = value as DataRowView;
            var player = value as AdditionalPlayer;
            string name = RowStatus.IdOf(value) == null ? null : row != null ? System.Convert.ToString(row["Name"]) : player.Name;
            return ParticipantTerms.Format("Tell " + (string.IsNullOrWhiteSpace(name) ? "the player" : name) + " a spot is available");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        { return Binding.DoNothing; }
    }

    /// <summary>Scales the list icons with the list's font.</summary>
    public class IconScaleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double scale = System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return new ScaleTransform(scale, scale);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        { return Binding.DoNothing; }
    }
}
