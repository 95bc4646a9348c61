/*
 * Holds a pause flag and a list of strings, which starts empty rather than null.
 */
using System.Collections.Generic;

namespace PokerWaitList
{
    public class AcceptingSettings
    {
        public bool Paused { get; set; }
        public List<string> KeepOpen { get; set; }

        public AcceptingSettings()
        {
            KeepOpen = new List<string>();
        }
    }
}
