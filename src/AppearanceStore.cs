/*
 * Keeps one process-wide appearance setting, loads it lazily from an XML file, and turns fixed hex
 * colors used in window resources into themed brushes. Resolve maps each known hex color to a
 * role, then either reads a settings field or blends two fields with Mix. Apply writes the results
 * into a window's resources under "Theme"+hex keys. Preview and Revert replace or clear the cached
 * settings and reapply them to every open window, while Save validates the settings, writes them
 * through a temp file and caches a copy.
 */
using System;
using System.IO;
using System.Windows;

namespace PokerWaitList;

public static class AppearanceStore
{
    public static string FilePath => Path.Combine(SessionData.DataDirectory, "Appearance.xml");
    /// <summary>
    /// Cached settings. Null means the next read of Current reloads from disk, which Revert relies
    /// on.
    /// </summary>
    private static AppearanceSettings current;

    public static AppearanceSettings Current
    {
        get
        {
            // Reached on first access or after Revert. It starts from the defaults, so a missing
            // file gives the default colors.
            if (current == null)
            {
                current = new AppearanceSettings();
                try
                {
                    if (File.Exists(FilePath))
                        using (FileStream stream = File.OpenRead(FilePath))
                            current = (AppearanceSettings)new System.Xml.Serialization.XmlSerializer(typeof(AppearanceSettings)).Deserialize(stream);
                }
                catch (Exception ex) when (ex is IOException || ex is InvalidOperationException || ex is UnauthorizedAccessException)
                {
                    // An unreadable or malformed file falls back to the defaults. Other exception
                    // types still propagate.
                    current = new AppearanceSettings();
                }

                // Each color field that is blank or unparsable, e.g. a hand-edited "#12", is
                // replaced by the default instance's value, so ColorOf in Brush and Header can
                // parse every field.
                foreach (string field in ColorFields)
                    if (!Valid((string)typeof(AppearanceSettings).GetField(field).GetValue(current)))
                        typeof(AppearanceSettings).GetField(field).SetValue(current, typeof(AppearanceSettings).GetField(field).GetValue(new AppearanceSettings()));
            }
            return current;
        }
    }

    /// <summary>
    /// This order sets the dialog's list order. "Original" must stay first because the reset button
    /// selects index 0, and cycling wraps on this length.
    /// </summary>
    public static readonly string[] Presets = { "Original", "Emerald", "Purple", "Ocean", "Warm charcoal", "Midnight", "Sapphire", "Royal blue", "Arctic", "Teal", "Sea glass", "Forest", "Moss", "Olive", "Bronze", "Copper", "Amber", "Sunset", "Crimson", "Ruby", "Burgundy", "Rose", "Plum", "Amethyst", "Lavender", "Slate", "Graphite", "Espresso", "Mocha", "High contrast" };
    /// <summary>
    /// Each entry must name a public field of AppearanceSettings, because every reader looks it up
    /// with GetField. The dialog pairs its labels with this order.
    /// </summary>
    public static readonly string[] ColorFields = { "Background", "Surface", "Fields", "Text", "Buttons", "Header1", "Header2", "Header3" };

    public static bool Valid(string value)
    {
        // ConvertFromString throws on an unparsable string, and the catch turns that into false. A
        // null or blank value is rejected before parsing.
        try { return !string.IsNullOrWhiteSpace(value) && System.Windows.Media.ColorConverter.ConvertFromString(value) is System.Windows.Media.Color; }
        catch { return false; }
    }

    public static AppearanceSettings Preset(string name)
    {
        // Starts from the defaults and overrides seven fields. Text is never set here, so every
        // preset keeps the default text color. "Original" or an unknown name returns the plain
        // defaults tagged with that name.
        AppearanceSettings settings = new AppearanceSettings { Preset = name };
        switch (name)
        {
            // Every preset sets Buttons to the same value as Header1.
            case "Emerald": settings.Background = "#071A15"; settings.Surface = "#10271F"; settings.Fields = "#19362B"; settings.Buttons = "#236B50"; settings.Header1 = "#236B50"; settings.Header2 = "#426B2B"; settings.Header3 = "#27696B"; break;
            case "Purple": settings.Background = "#140E23"; settings.Surface = "#21182F"; settings.Fields = "#302440"; settings.Buttons = "#674599"; settings.Header1 = "#674599"; settings.Header2 = "#944568"; settings.Header3 = "#425E9A"; break;
            case "Ocean": settings.Background = "#06191F"; settings.Surface = "#102831"; settings.Fields = "#193A45"; settings.Buttons = "#176B80"; settings.Header1 = "#176B80"; settings.Header2 = "#286D55"; settings.Header3 = "#445B9A"; break;
            case "Warm charcoal": settings.Background = "#181511"; settings.Surface = "#27221C"; settings.Fields = "#393027"; settings.Buttons = "#815A2B"; settings.Header1 = "#815A2B"; settings.Header2 = "#636933"; settings.Header3 = "#845148"; break;
            case "Midnight": settings.Background = "#080E1C"; settings.Surface = "#111C30"; settings.Fields = "#1B2B45"; settings.Buttons = "#365B98"; settings.Header1 = "#365B98"; settings.Header2 = "#3D527C"; settings.Header3 = "#564981"; break;
            case "Sapphire": settings.Background = "#081326"; settings.Surface = "#10233C"; settings.Fields = "#1A3454"; settings.Buttons = "#285E9B"; settings.Header1 = "#285E9B"; settings.Header2 = "#315C7E"; settings.Header3 = "#52558D"; break;
            case "Royal blue": settings.Background = "#0C1028"; settings.Surface = "#181F40"; settings.Fields = "#252E56"; settings.Buttons = "#3D50A0"; settings.Header1 = "#3D50A0"; settings.Header2 = "#60468D"; settings.Header3 = "#286A81"; break;
            case "Arctic": settings.Background = "#0C1923"; settings.Surface = "#182B39"; settings.Fields = "#233E50"; settings.Buttons = "#326B86"; settings.Header1 = "#326B86"; settings.Header2 = "#436A7B"; settings.Header3 = "#536485"; break;
            case "Teal": settings.Background = "#071C1C"; settings.Surface = "#102E2D"; settings.Fields = "#1B4240"; settings.Buttons = "#256E67"; settings.Header1 = "#256E67"; settings.Header2 = "#356F4F"; settings.Header3 = "#3D627B"; break;
            case "Sea glass": settings.Background = "#0C1C20"; settings.Surface = "#173037"; settings.Fields = "#23454A"; settings.Buttons = "#337477"; settings.Header1 = "#337477"; settings.Header2 = "#3E705F"; settings.Header3 = "#4B6882"; break;
            case "Forest": settings.Background = "#0A170D"; settings.Surface = "#162C1B"; settings.Fields = "#233E29"; settings.Buttons = "#376C40"; settings.Header1 = "#376C40"; settings.Header2 = "#5C692E"; settings.Header3 = "#2F6970"; break;
            case "Moss": settings.Background = "#141A0D"; settings.Surface = "#252F1B"; settings.Fields = "#37432A"; settings.Buttons = "#596D37"; settings.Header1 = "#596D37"; settings.Header2 = "#3D6C50"; settings.Header3 = "#776132"; break;
            case "Olive": settings.Background = "#181A0D"; settings.Surface = "#2C301B"; settings.Fields = "#40452B"; settings.Buttons = "#6B7136"; settings.Header1 = "#6B7136"; settings.Header2 = "#506C42"; settings.Header3 = "#7B5C38"; break;
            case "Bronze": settings.Background = "#1B160D"; settings.Surface = "#302719"; settings.Fields = "#443B2A"; settings.Buttons = "#7D6335"; settings.Header1 = "#7D6335"; settings.Header2 = "#6B6934"; settings.Header3 = "#74514B"; break;
            case "Copper": settings.Background = "#1F110C"; settings.Surface = "#362119"; settings.Fields = "#4A3025"; settings.Buttons = "#8E512E"; settings.Header1 = "#8E512E"; settings.Header2 = "#795E35"; settings.Header3 = "#78505B"; break;
            case "Amber": settings.Background = "#1B1608"; settings.Surface = "#302811"; settings.Fields = "#45391E"; settings.Buttons = "#806423"; settings.Header1 = "#806423"; settings.Header2 = "#6A6B2A"; settings.Header3 = "#825039"; break;
            case "Sunset": settings.Background = "#211018"; settings.Surface = "#381E28"; settings.Fields = "#4D2B38"; settings.Buttons = "#94485B"; settings.Header1 = "#94485B"; settings.Header2 = "#8D5A35"; settings.Header3 = "#674C8A"; break;
            case "Crimson": settings.Background = "#210C13"; settings.Surface = "#361721"; settings.Fields = "#4B2633"; settings.Buttons = "#943447"; settings.Header1 = "#943447"; settings.Header2 = "#704271"; settings.Header3 = "#785437"; break;
            case "Ruby": settings.Background = "#220C1B"; settings.Surface = "#38182D"; settings.Fields = "#4C2940"; settings.Buttons = "#913C68"; settings.Header1 = "#913C68"; settings.Header2 = "#6D4885"; settings.Header3 = "#3D647E"; break;
            case "Burgundy": settings.Background = "#1C0E16"; settings.Surface = "#301D29"; settings.Fields = "#422C3B"; settings.Buttons = "#783B59"; settings.Header1 = "#783B59"; settings.Header2 = "#634778"; settings.Header3 = "#7D553E"; break;
            case "Rose": settings.Background = "#21121C"; settings.Surface = "#382330"; settings.Fields = "#4C3242"; settings.Buttons = "#8B4D70"; settings.Header1 = "#8B4D70"; settings.Header2 = "#725280"; settings.Header3 = "#4D6E70"; break;
            case "Plum": settings.Background = "#1A0F24"; settings.Surface = "#2D1E39"; settings.Fields = "#412D4E"; settings.Buttons = "#75458D"; settings.Header1 = "#75458D"; settings.Header2 = "#8B456D"; settings.Header3 = "#4B5F8C"; break;
            case "Amethyst": settings.Background = "#171127"; settings.Surface = "#281F3E"; settings.Fields = "#3C2E54"; settings.Buttons = "#694D9A"; settings.Header1 = "#694D9A"; settings.Header2 = "#4F5B99"; settings.Header3 = "#875179"; break;
            case "Lavender": settings.Background = "#171522"; settings.Surface = "#28253A"; settings.Fields = "#3B3650"; settings.Buttons = "#6C5C91"; settings.Header1 = "#6C5C91"; settings.Header2 = "#556A8E"; settings.Header3 = "#855D7D"; break;
            case "Slate": settings.Background = "#111820"; settings.Surface = "#202C38"; settings.Fields = "#2E3E4E"; settings.Buttons = "#506A86"; settings.Header1 = "#506A86"; settings.Header2 = "#496F70"; settings.Header3 = "#6B5E80"; break;
            case "Graphite": settings.Background = "#121416"; settings.Surface = "#232629"; settings.Fields = "#34383C"; settings.Buttons = "#5A646E"; settings.Header1 = "#5A646E"; settings.Header2 = "#4F6A60"; settings.Header3 = "#6C596A"; break;
            case "Espresso": settings.Background = "#18110D"; settings.Surface = "#2C211B"; settings.Fields = "#403129"; settings.Buttons = "#775644"; settings.Header1 = "#775644"; settings.Header2 = "#6D643F"; settings.Header3 = "#735263"; break;
            case "Mocha": settings.Background = "#1C1512"; settings.Surface = "#302620"; settings.Fields = "#45382F"; settings.Buttons = "#82634E"; settings.Header1 = "#82634E"; settings.Header2 = "#716B48"; settings.Header3 = "#795C70"; break;
            case "High contrast": settings.Background = "#000000"; settings.Surface = "#101010"; settings.Fields = "#242424"; settings.Buttons = "#204E9B"; settings.Header1 = "#204E9B"; settings.Header2 = "#216139"; settings.Header3 = "#653D91"; break;
        }
        return settings;
    }

    /// <summary>
    /// Keys are hex colors without '#', compared case-insensitively, and several shades share one
    /// role. Every role name other than Alternate, ColumnHeader, Hover, Border, Focus and Muted
    /// must equal an AppearanceSettings field name for Resolve's reflection lookup.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> Roles = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        {"081222","Background"}, {"0B1525","Background"}, {"0E1726","Surface"}, {"101D31","Surface"}, {"101D30","Surface"},
        {"142034","Alternate"}, {"172846","ColumnHeader"}, {"142039","Fields"}, {"1C2940","Fields"}, {"1C2A45","Fields"}, {"122038","Fields"}, {"172741","Fields"},
        {"355DA6","Buttons"}, {"4D78F5","Buttons"}, {"4777C8","Buttons"}, {"27477F","Buttons"}, {"294875","Buttons"}, {"243E68","Buttons"}, {"263F66","Hover"},
        {"25334A","Border"}, {"48618A","Border"}, {"567AB8","Border"}, {"567BC0","Border"}, {"3B5072","Border"},
        {"77A0FF","Focus"}, {"85ABFF","Focus"}, {"7EA1FF","Focus"}, {"80AAFF","Focus"}, {"7396D1","Focus"},
        {"91A3C2","Muted"}, {"BCCAE0","Muted"}, {"C3D1F5","Muted"}, {"C5D1E8","Muted"},
        {"D4E0FF","Text"}, {"DCE4F3","Text"}, {"EAF0FF","Text"}, {"EDF2FF","Text"}, {"EDF2FA","Text"}, {"EEF3FF","Text"}, {"FFFFFF","Text"}
    };

    private static System.Windows.Media.Color ColorOf(string value) => (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(value);
    /// <summary>
    /// Blends linearly per channel from a toward b, and the byte cast truncates. Mix("#000000",
    /// "#FFFFFF", .2) gives 255*.2 = 51 per channel, returned as "#FF333333"; FromRgb always yields
    /// full alpha.
    /// </summary>
    private static string Mix(string a, string b, double fraction)
    {
        System.Windows.Media.Color first = ColorOf(a), second = ColorOf(b);
        return System.Windows.Media.Color.FromRgb((byte)(first.R + (second.R - first.R) * fraction),
            (byte)(first.G + (second.G - first.G) * fraction), (byte)(first.B + (second.B - first.B) * fraction)).ToString();
    }

    public static System.Windows.Media.Brush Brush(string original)
    {
        // Any color not in Roles comes back unchanged, as does every color under the Original
        // preset.
        return new System.Windows.Media.SolidColorBrush(ColorOf(Resolve(original, Current)));
    }

    public static System.Windows.Media.Brush Header(int index)
    {
        AppearanceSettings settings = Current;
        // Cycles headers by index: 0 and 3 take Header1, 1 and 4 take Header2, 2 and 5 take
        // Header3. A negative index such as -1 has remainder -1 and falls to Header3.
        return new System.Windows.Media.SolidColorBrush(ColorOf(index % 3 == 0 ? settings.Header1 : index % 3 == 1 ? settings.Header2 : settings.Header3));
    }

    public static string Resolve(string original, AppearanceSettings s)
    {
        // The Original preset keeps each window's built-in colors exactly and ignores the
        // settings' fields.
        if (s.Preset == "Original") return original;
        // The '#' is stripped before lookup, so "#355DA6" finds the Buttons role.
        if (!Roles.TryGetValue(original.TrimStart('#'), out string role)) return original;
        switch (role)
        {
            // Derived roles blend two fields, and each fraction says how far the first color moves
            // toward the second. For example, Muted is the text color moved 20% of the way toward
            // the background.
            case "Alternate": return Mix(s.Surface, s.Text, .035);
            case "ColumnHeader": return Mix(s.Surface, s.Buttons, .25);
            case "Hover": return Mix(s.Buttons, s.Text, .18);
            case "Border": return Mix(s.Fields, s.Text, .30);
            case "Focus": return Mix(s.Buttons, s.Text, .55);
            case "Muted": return Mix(s.Text, s.Background, .20);
            // The remaining roles (Background, Surface, Fields, Buttons, Text) read the field of
            // the same name by reflection.
            default: return (string)typeof(AppearanceSettings).GetField(role).GetValue(s);
        }
    }

    public static void Apply(Window window)
    {
        // Every known hex gets a resource; for example, key "Theme355DA6" holds the resolved
        // Buttons brush. Each call creates new brushes that replace the earlier entries.
        foreach (string color in Roles.Keys)
            window.Resources["Theme" + color] = Brush("#" + color);
        // Uses the Text field directly rather than Resolve, so it follows the settings even under
        // the Original preset.
        window.Resources["ThemeText"] = new System.Windows.Media.SolidColorBrush(ColorOf(Current.Text));
    }

    public static void Preview(AppearanceSettings settings)
    {
        // Stores a copy, so later changes to the dialog's working object take effect only through
        // another Preview call.
        current = settings.Copy();
        ApplyAll();
    }

    public static void Revert()
    {
        // Dropping the cache makes the reapplication below read Current, which reloads the saved
        // file.
        current = null;
        ApplyAll();
    }

    private static void ApplyAll()
    {
        // Every open window of the application is rethemed, the calling dialog included, and
        // MainWindow also gets RefreshAppearance.
        foreach (Window window in System.Windows.Application.Current.Windows)
        {
            Apply(window);
            if (window is MainWindow main)
                main.RefreshAppearance();
        }
    }

    public static void Save(AppearanceSettings settings)
    {
        // Checks every field before touching the disk, so a bad value leaves both the file and the
        // cache unchanged. The dialog shows this exception's message.
        foreach (string field in ColorFields)
            if (!Valid((string)typeof(AppearanceSettings).GetField(field).GetValue(settings)))
                throw new ArgumentException("Choose a valid color for " + field + ".");
        Directory.CreateDirectory(SessionData.DataDirectory);
        // Writes a complete temp file first. File.Replace then swaps it in and keeps the previous
        // file as Appearance.xml.bak, while a first save simply moves it into place.
        string temp = FilePath + ".tmp";
        using (FileStream stream = File.Create(temp))
            new System.Xml.Serialization.XmlSerializer(typeof(AppearanceSettings)).Serialize(stream, settings);
        if (File.Exists(FilePath)) File.Replace(temp, FilePath, FilePath + ".bak");
        else File.Move(temp, FilePath);
        // Cached only once the file is in place, and as a copy, so the caller's object stays
        // separate from the store.
        current = settings.Copy();
    }
}
