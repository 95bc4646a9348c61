/*
 * Stores per-venue address details for geocoding and builds the shared styling and button row for
 * companion dialogs. Settings are read and written through Codec in one file per venue. Key joins
 * the config's street, city and region with this object's postal code and country to identify the
 * address.
 */
using System;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace PokerWaitList
{
public class CompanionAddressSettings
{
    public string Country="", PostalCode="", MatchedAddress="", GeocodedFor="";
    static string PathFor(string venue)
    {
        // Venue IDs that parse as a Guid are written in normalized form. Every other value shares
        // the "draft" file.
        Guid id;return Path.Combine(SessionData.DataDirectory,"CompanionAddress-"+(Guid.TryParse(venue,out id)?id.ToString():"draft")+".dat");
    }
    /// <summary>
    /// A missing file yields empty settings rather than an error.
    /// </summary>
    public static CompanionAddressSettings Load(string venue){return File.Exists(PathFor(venue))?Codec.Read<CompanionAddressSettings>(PathFor(venue)):new CompanionAddressSettings();}
    public void Save(string venue){Codec.Write(PathFor(venue),this);}
    /// <summary>
    /// Each part is trimmed and uppercased, and null becomes empty, so " 12 Main st" and "12 MAIN
    /// ST" give the same key.
    /// </summary>
    public string Key(CompanionConfig config){return string.Join("|",new[]{config.StreetAddress,config.City,config.Region,PostalCode,Country}.Select(v=>(v??"").Trim().ToUpperInvariant()));}
}
public static class CompanionWindowStyle
{
 /// <summary>
 /// The merged dictionary is added before AppearanceStore.Apply, and both run before the theme
 /// resource references are set.
 /// </summary>
 public static void Apply(Window w){w.Resources.MergedDictionaries.Add(new ResourceDictionary{Source=new Uri("pack://application:,,,/CompanionStyles.xaml")});AppearanceStore.Apply(w);w.SetResourceReference(Control.BackgroundProperty,"Theme081222");w.SetResourceReference(Control.ForegroundProperty,"ThemeEAF0FF");w.FontFamily=App.Font;w.FontSize=14;CompanionRequestStyle.Apply(w);}
 /// <summary>Adds the dialog's right-aligned Cancel button and default button; returns the default one.</summary>
 public static Button AddButtons(Panel p,string label){
  // Cancel is added to the panel first, so the default button sits at the right end.
  var ok=new Button{Content=label,IsDefault=true,Padding=new Thickness(22,6,22,6)};var cancel=new Button{Content="Cancel",IsCancel=true,Padding=new Thickness(22,6,22,6),Margin=new Thickness(0,0,12,0)};
  var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,20,0,0)};buttons.Children.Add(cancel);buttons.Children.Add(ok);p.Children.Add(buttons);return ok;}
}
}
