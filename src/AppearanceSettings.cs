namespace PokerWaitList
{
    /// <summary>
    /// The colour theme. Public fields, because AppearanceStore and the dialog read them by
    /// reflection; a new instance is the "Original" theme.
    /// </summary>
    public class AppearanceSettings
    {
        public string Preset = "Original";
        public string Background = "#081222", Surface = "#0E1726", Fields = "#142039", Text = "#EAF0FF", Buttons = "#355DA6";
        public string Header1 = "#355DA6", Header2 = "#306545", Header3 = "#57409A";
        public bool MatchTableButtonsToHeaders = true;

        public AppearanceSettings Copy() { return (AppearanceSettings)MemberwiseClone(); }
    }
}
