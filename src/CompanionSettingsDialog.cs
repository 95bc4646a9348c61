/*
 * Builds the window that connects the desk to the player app service: connection, room address,
 * join mode, opening hours, charity gaming, blocked phones and loading a room's saved settings.
 * The typed() helper reads the form on top of the owner's current config. The typedPlace() helper
 * writes country and postal code into the per-room address record loaded when the window opens.
 * Typing a street address starts a delayed suggestion lookup, and picking a suggestion fills the
 * address fields and coordinates and records which address they were found for. Save checks every
 * field, including the opening hours through ParseHours, before handing both records to the owner
 * and reloading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PokerWaitList
{
public class CompanionSettingsDialog:Window{
 public CompanionSettingsDialog(MainWindow owner){
  Owner=owner;Title=ParticipantTerms.Format("Player companion settings");Width=590;Height=570;WindowStartupLocation=
  WindowStartupLocation.CenterOwner;var c=CompanionConfig.Load();
  var p=new StackPanel{Margin=new Thickness(22)};Content=new ScrollViewer{Content=p};
  p.Children.Add(new TextBlock{Text=ParticipantTerms.Format("Connect the player app to your room"),FontSize=23,Margin=new Thickness(0,0,0,15)});
  var enabled=new CheckBox{Content="Enable mobile joining",IsChecked=c.Enabled}; p.Children.Add(enabled);
  Func<string,string,TextBox> addText=(label,value)=>{p.Children.Add(new TextBlock{Text=label,Margin=new Thickness(0,12,0,4)});var t=new TextBox{Text=value};p.Children.Add(t);return t;};
  var url=addText("HTTPS API address",c.Url);var venue=addText("Room ID",c.VenueId);
  var city=addText("City",c.City);var region=addText("State / region",c.Region);
  var address=addText("Public street address",c.StreetAddress);var latitude=addText("Latitude (optional for Near me)",c.Latitude);var longitude=addText("Longitude (optional for Near me)",c.Longitude);
  p.Children.Add(new TextBlock{Text="Private staff key",Margin=new Thickness(0,12,0,4)});var key=new PasswordBox{Password=c.StaffKey};p.Children.Add(key);
  p.Children.Add(new TextBlock{Text="New mobile joins",Margin=new Thickness(0,12,0,4)});var mode=new ComboBox();
  // Any stored JoinMode other than "Approval" shows as joining instantly; typed() writes back
  // either "Approval" or "Instant".
  mode.ItemsSource=new[]{"Join instantly","Staff must approve"}; mode.SelectedIndex=c.JoinMode=="Approval"?1:0;
  Resources.MergedDictionaries.Add(new ResourceDictionary{Source=new Uri("pack://application:,,,/DropdownStyles.xaml")});
  mode.Style=TryFindResource("AppDropDownStyle") as Style;
  p.Children.Add(mode);
  // The room's country and postal code are kept per room beside the config.
  var place=CompanionAddressSettings.Load(c.VenueId);
  var country=addText("Country",place.Country);var postal=addText("Postal code",place.PostalCode);
  // The matched text is inserted right after the address box.
  var matched=new TextBlock{Text=place.MatchedAddress,TextWrapping=TextWrapping.Wrap,Opacity=0.8};p.Children.Insert(p.Children.IndexOf(address)+1,matched);
  // The suggestions list is inserted at the same spot, so the order becomes address box,
  // suggestions, matched address.
  var suggestions=new ListBox{MaxHeight=140,Visibility=Visibility.Collapsed};p.Children.Insert(p.Children.IndexOf(address)+1,suggestions);
  var hoursOn=new CheckBox{Content="Mobile joining only during opening hours",IsChecked=c.HoursEnabled,Margin=new Thickness(0,16,0,0)};p.Children.Add(hoursOn);
  var hours=addText("Opening hours, e.g. Mon-Thu 18:00-02:00; Fri-Sat 16:00-04:00",c.OpenHours);var early=addText("Minutes before opening that mobile joining starts",c.EarlyJoinMinutes.ToString(CultureInfo.InvariantCulture));
  var charity=new CheckBox{Content="Charity gaming",IsChecked=c.CharityGaming,Margin=new Thickness(0,16,0,0)};p.Children.Add(charity);
  var license=new Button{Content="Charity license…",HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,6,0,0)};p.Children.Add(license);
  license.Click+=delegate{new CharityLicenseWindow(owner).ShowDialog();};
  // What the dialog doesn't show (charity license, chips left) comes from the current config.
  Func<CompanionConfig> typed=()=>{var t=Codec.Json.Deserialize<CompanionConfig>(Codec.Json.Serialize(owner.CompanionSettings??c));
   // EarlyJoinMinutes is not read here, so it keeps the config's value until the Save handler sets
   // it from the form.
   t.Enabled=enabled.IsChecked==true;t.Url=url.Text.Trim().TrimEnd('/');t.VenueId=venue.Text.Trim();t.StaffKey=key.Password;t.City=city.Text.Trim();t.Region=region.Text.Trim();t.StreetAddress=address.Text.Trim();t.Latitude=latitude.Text.Trim();t.Longitude=longitude.Text.Trim();t.JoinMode=mode.SelectedIndex==1?"Approval":"Instant";
   t.HoursEnabled=hoursOn.IsChecked==true;t.OpenHours=hours.Text.Trim();t.CharityGaming=charity.IsChecked==true;return t;};
  // This changes the same place object on every call, so the MatchedAddress and GeocodedFor set
  // when a suggestion is picked are still there when Save passes it on.
  Func<CompanionAddressSettings> typedPlace=()=>{place.Country=country.Text.Trim();place.PostalCode=postal.Text.Trim();return place;};
  // Holds the token of the newest address lookup, so a later keystroke or a picked suggestion can
  // cancel it.
  CancellationTokenSource lookup=null;
  address.TextChanged+=async delegate{
   // Each change cancels the previous lookup and restarts a 400 ms wait, so only text left
   // unchanged for 400 ms reaches the service; typing five letters quickly sends one query.
   if(lookup!=null)lookup.Cancel();var mine=lookup=new CancellationTokenSource();
   try{await Task.Delay(400,mine.Token);var connection=typed();
    // Suggestions come from the service, so they wait for its address and staff key.
    if(address.Text.Trim().Length<4||connection.Url.Length==0||connection.StaffKey.Length<32){suggestions.Visibility=Visibility.Collapsed;return;}
    // Checking the token again after the await drops results from a lookup that was replaced while
    // the call was running.
    var found=await owner.LookupCompanionSuggestions(connection,address.Text.Trim(),mine.Token);if(mine.IsCancellationRequested)return;
    // A missing or null "suggestions" entry gives an empty list; each item is turned into a
    // string, and the selection handler reads that string back.
    suggestions.ItemsSource=found.ContainsKey("suggestions")&&found["suggestions"]!=null?((System.Collections.IEnumerable)found["suggestions"]).Cast<object>().Select(Convert.ToString).ToList():new List<string>();
    // Cancelled lookups end silently, and other errors are shown only if this lookup is still the
    // newest.
    suggestions.Visibility=suggestions.Items.Count>0?Visibility.Visible:Visibility.Collapsed;
   }catch(OperationCanceledException){}catch(Exception ex){if(!mine.IsCancellationRequested)AppAlert.Show(this,ex.Message);}
  };
  suggestions.SelectionChanged+=async delegate{
   // Replacing ItemsSource can fire this with no selection, which is ignored.
   var picked=suggestions.SelectedItem as string;if(picked==null)return;
   try{var r=await owner.LookupCompanionAddress(typed(),picked);
    // The service's street, city, state, postcode and country values fill the matching boxes.
    address.Text=Codec.Text(r,"street");city.Text=Codec.Text(r,"city");region.Text=Codec.Text(r,"state");postal.Text=Codec.Text(r,"postcode");country.Text=Codec.Text(r,"country");
    // Missing latitude or longitude keys leave those boxes blank.
    latitude.Text=Convert.ToString(r.ContainsKey("latitude")?r["latitude"]:"",CultureInfo.InvariantCulture);longitude.Text=Convert.ToString(r.ContainsKey("longitude")?r["longitude"]:"",CultureInfo.InvariantCulture);
    // Filling the street starts a lookup of its own, which is dropped.
    if(lookup!=null)lookup.Cancel();suggestions.Visibility=Visibility.Collapsed;
    // The coordinates now belong to this address, so Save doesn't resolve it again.
    place.MatchedAddress=matched.Text=Codec.Text(r,"matchedAddress");place.GeocodedFor=typedPlace().Key(typed());
   }catch(Exception ex){AppAlert.Show(this,ex.Message);}
  };
  // Starts from the owner's count, and is replaced by the loaded count once the list is shown.
  var blocked=new TextBlock{Text="Blocked phones: "+owner.BlockedPhones,Margin=new Thickness(0,16,0,4)};p.Children.Add(blocked);
  var blockedList=new StackPanel();var showBlocked=new Button{Content="Show blocked phones",HorizontalAlignment=HorizontalAlignment.Left};p.Children.Add(showBlocked);p.Children.Add(blockedList);
  showBlocked.Click+=async delegate{
   // The rows variable is assigned inside the callback that WaitForCloud runs.
   try{List<Dictionary<string,object>> rows=null;await owner.WaitForCloud(this,async()=>rows=await owner.LoadBlockedPlayers());
    // The list is cleared before it is rebuilt, so clicking again doesn't duplicate lines.
    blocked.Text="Blocked phones: "+rows.Count;blockedList.Children.Clear();
    foreach(var row in rows){var line=new DockPanel{Margin=new Thickness(0,4,0,0)};var unblock=new Button{Content="Unblock"};DockPanel.SetDock(unblock,Dock.Right);
     line.Children.Add(unblock);line.Children.Add(new TextBlock{Text=Codec.Text(row,"displayName"),VerticalAlignment=VerticalAlignment.Center});blockedList.Children.Add(line);
     // The id is captured per row, so each Unblock button unblocks only its own player.
     string id=Codec.Text(row,"id");
     // After an unblock the count is taken from the lines still listed, without reloading.
     unblock.Click+=async delegate{try{await owner.WaitForCloud(this,()=>owner.UnblockPlayer(id));blockedList.Children.Remove(line);blocked.Text="Blocked phones: "+blockedList.Children.Count;}catch(Exception ex){AppAlert.Show(this,ex.Message);}};}
   }catch(Exception ex){AppAlert.Show(this,ex.Message);}
  };
  p.Children.Add(new TextBlock{Text="Pending requests do not take a position until approved. Mark Here remains a staff action. Changes made offline are saved and sent when the service reconnects.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,16,0,16)});
  var load=new Button{Content="Load saved settings",ToolTip="For a PC joining a room that already exists",Margin=new Thickness(0,0,0,8)};p.Children.Add(load);
  load.Click+=async delegate{
   // The typed connection is used, so an address, room ID and key entered but not yet saved are
   // enough to fetch a room's settings.
   try{var connection=typed();Dictionary<string,object> saved=null;await owner.WaitForCloud(this,async()=>saved=await owner.LoadSavedVenueSettings(connection));
    owner.ApplySavedVenueSettings(connection,saved);
    // An open Settings window still shows what it read before; its Save would write that back.
    foreach(var settings in owner.OwnedWindows.OfType<CustomAppSettings>().ToList())settings.Close();
    // The window closes before the owner reloads.
    Close();owner.ReloadAfterSettings();
   }catch(Exception ex){AppAlert.Show(this,ex.Message);}
  };
  var save=new Button{Content="Save companion settings"};p.Children.Add(save);
  save.Click+=async delegate{
   try{Uri u; Guid gid; double lat,lng;
    if(enabled.IsChecked==true&&(!Uri.TryCreate(url.Text.Trim(),UriKind.Absolute,out u)||(u.Scheme!="https"&&(u.Scheme!="http"||u.Host!="127.0.0.1"||string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("WAITLIST_TEST_DATA"))))||u.UserInfo.Length>0||u.AbsolutePath!="/"||!Guid.TryParse(venue.Text,out gid)||key.Password.Length<32))throw new Exception("Enter a valid HTTPS API address, room ID, and staff key.");
    // Coordinates are both blank or both valid, parsed invariantly so a comma decimal is rejected.
    if(latitude.Text.Trim().Length>0||longitude.Text.Trim().Length>0)if(!double.TryParse(latitude.Text,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out lat)||!double.TryParse(longitude.Text,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out lng)||double.IsNaN(lat)||double.IsNaN(lng)||lat<-90||lat>90||lng<-180||lng>180)throw new Exception("Enter valid latitude and longitude, or leave both blank.");
    // The parsed hours are discarded; the call is here only so a badly written entry throws its
    // FormatException and stops the save, even when the hours switch is off.
    ParseHours(hours.Text);int minutes;
    // NumberStyles.None rejects signs, spaces and separators, so "-5" and "1,000" fail while "0"
    // and "45" pass.
    if(!int.TryParse(early.Text.Trim(),NumberStyles.None,CultureInfo.InvariantCulture,out minutes))throw new Exception("Enter the minutes before opening as a whole number of 0 or more.");
    save.IsEnabled=false;
    // The trailing slash is trimmed so paths can be appended to the URL.
    var config=typed();config.EarlyJoinMinutes=minutes;
    // Minutes are set on the config only after all the checks above have passed.
    await owner.WaitForCloud(this,()=>owner.SaveCompanionDetails(config,typedPlace()));
    // Close comes before reload; the finally still re-enables the button after an error.
    Close(); owner.ReloadAfterSettings();
   }catch(Exception ex){AppAlert.Show(this,ex.Message);}finally{save.IsEnabled=true;}
  };
  CompanionWindowStyle.Apply(this);
 }
 /// <summary>
 /// Index matches DayOfWeek, so Sunday is 0 and Saturday is 6.
 /// </summary>
 static readonly string[] Days={"Sun","Mon","Tue","Wed","Thu","Fri","Sat"};
 /// <summary>
 /// Opening hours keyed by (int)DayOfWeek, from entries such as "Mon-Thu 18:00-02:00; Fri-Sat
 /// 16:00-04:00" separated by ';' or new lines. An end at or before the start runs past midnight.
 /// </summary>
 public static Dictionary<int,Tuple<TimeSpan,TimeSpan>> ParseHours(string openHours){
  var hours=new Dictionary<int,Tuple<TimeSpan,TimeSpan>>();
  // Null or blank text yields an empty dictionary; entries are split on semicolons and line
  // breaks, and empty ones are dropped.
  foreach(string entry in (openHours??"").Split(new[]{';','\n','\r'},StringSplitOptions.RemoveEmptyEntries).Select(e=>e.Trim()).Where(e=>e.Length>0)){
   // The pattern is a three-letter day, an optional dash and second day, whitespace, then two h:mm
   // times joined by a dash.
   var m=Regex.Match(entry,@"^([A-Za-z]{3})(?:\s*-\s*([A-Za-z]{3}))?\s+(\d{1,2}:\d{2})\s*-\s*(\d{1,2}:\d{2})$");
   // A failed match, or three letters that are not a day name, gives -1 and is rejected below.
   int from=m.Success?Array.FindIndex(Days,d=>d.Equals(m.Groups[1].Value,StringComparison.OrdinalIgnoreCase)):-1;
   // With no second day the entry covers only its first day.
   int to=m.Success&&m.Groups[2].Success?Array.FindIndex(Days,d=>d.Equals(m.Groups[2].Value,StringComparison.OrdinalIgnoreCase)):from;
   TimeSpan open=TimeSpan.Zero,close=TimeSpan.Zero;
   if(from<0||to<0||!TimeSpan.TryParseExact(m.Groups[3].Value,@"h\:mm",CultureInfo.InvariantCulture,out open)||!TimeSpan.TryParseExact(m.Groups[4].Value,@"h\:mm",CultureInfo.InvariantCulture,out close))
    throw new FormatException("Opening hours: can't read \""+entry+"\". Use entries such as Mon-Thu 18:00-02:00; Fri-Sat 16:00-04:00.");
   // A range such as Fri-Mon runs through the weekend.
   for(int day=from;;day=(day+1)%7){hours[day]=Tuple.Create(open,close);if(day==to)break;}
  }
  return hours;
 }
}
}
