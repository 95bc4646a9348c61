/*
 * Stores the words used for one participant, several participants and an open place, and reads and
 * writes them as XML. Format rewrites "player" and "players" in text to those words.
 * ParticipantTerms.Current loads the labels lazily, and TermExtension applies Format to text given
 * in XAML.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Markup;
using System.Xml.Serialization;

namespace PokerWaitList;

public class ParticipantLabels
{
    public string Singular { get; set; }
    public string Plural { get; set; }
    public string Place { get; set; }

    /// <summary>
    /// These defaults apply when no file exists, and the object also serves as the starting value
    /// before loading.
    /// </summary>
    public ParticipantLabels()
    {
        Singular = "Player";
        Plural = "Players";
        Place = "Seat";
    }
}

public static class ParticipantTerms
{
    public static string FilePath = Path.Combine(SessionData.DataDirectory, "ParticipantLabels.xml");
    private static ParticipantLabels labels;

    public static ParticipantLabels Current
    {
        get
        {
            if (labels == null)
            {
                // Assigned before loading, so if reading or deserializing throws, the exception
                // reaches the caller and later reads return these defaults without retrying.
                labels = new ParticipantLabels();
                if (File.Exists(FilePath))
                    using (FileStream stream = File.OpenRead(FilePath))
                        labels = (ParticipantLabels)new XmlSerializer(typeof(ParticipantLabels)).Deserialize(stream);
            }
            return labels;
        }
    }

    public static string PlaceName
    {
        get
        {
            string place = Current.Place;
            // A blank place name falls back to "Seat"; any other name is trimmed.
            return string.IsNullOrWhiteSpace(place) ? "Seat" : place.Trim();
        }
    }

    public static void Save(string singular, string plural, string place)
    {
        ParticipantLabels next = new ParticipantLabels { Singular = singular.Trim(), Plural = plural.Trim(), Place = place.Trim() };
        if (string.IsNullOrWhiteSpace(next.Singular) || string.IsNullOrWhiteSpace(next.Plural) || string.IsNullOrWhiteSpace(next.Place))
            throw new ArgumentException("Enter a singular label, a plural label, and a name for an open place.");
        // Singular and plural are capped at 80 characters and the place name at 20, and control
        // characters such as line breaks are refused.
        if (next.Singular.Length > 80 || next.Plural.Length > 80 || next.Place.Length > 20 ||
            next.Singular.Any(char.IsControl) || next.Plural.Any(char.IsControl) || next.Place.Any(char.IsControl))
            throw new ArgumentException("Use labels of 1 to 80 characters on one line.");
        // Unchanged labels skip the write, but this comparison only happens once labels have been
        // loaded.
        if (labels != null && labels.Singular == next.Singular && labels.Plural == next.Plural && labels.Place == next.Place)
            return;

        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        string temp = FilePath + ".tmp";
        using (FileStream stream = File.Create(temp))
            new XmlSerializer(typeof(ParticipantLabels)).Serialize(stream, next);
        // Same temp-file swap with a .bak copy as the appearance file uses.
        if (File.Exists(FilePath)) File.Replace(temp, FilePath, FilePath + ".bak");
        else File.Move(temp, FilePath);
        labels = next;
    }

    public static string Format(string text)
    {
        // Matches whole words, ignoring case: "player" takes Singular and the seven-letter
        // "players" takes Plural. A lowercase first letter lowercases the whole substitute;
        // otherwise it is used as stored. With Plural "Members", "Add players" becomes "Add
        // members" and "PLAYERS" becomes "Members".
        return Regex.Replace(text, @"\bplayers?\b", match =>
        {
            string substitute = match.Value.Length == 7 ? Current.Plural : Current.Singular;
            return char.IsLower(match.Value[0]) ? substitute.ToLowerInvariant() : substitute;
        }, RegexOptions.IgnoreCase);
    }
}

public class TermExtension : MarkupExtension
{
    public string Text { get; set; }
    public TermExtension() { }
    public TermExtension(string text) { Text = text; }
    public override object ProvideValue(IServiceProvider serviceProvider)
        => ParticipantTerms.Format(Text ?? "");
}
