namespace PokerWaitList
{
    /// <summary>Single source for the application's name and developer-facing title.</summary>
    public static class ApplicationTitleStore
    {
        public const string Current = "Wait List App";

        /// <summary>
        /// Window title text built from the application name.
        /// </summary>
        public static string WindowTitle
        {
            get { return Current + " By Jordan Ellery"; }
        }
    }
}
