using System.Windows;

namespace PokerWaitList
{
    /// <summary>A Yes/No question asked through the project's AlertDialog.</summary>
    public class ConfirmWindow
    {
        public string Message { get; set; }
        public Window Owner { get; set; }

        /// <summary>True when the operator answers Yes.</summary>
        public bool? ShowDialog()
        {
            return AppAlert.Show(Owner, Message, "Confirm", MessageBoxButton.YesNo) == MessageBoxResult.Yes;
        }
    }
}
