using System;
using System.Windows;
using System.Windows.Controls;

namespace PokerWaitList
{
public class CompanionSetupWindow:Window{
 public CompanionSetupWindow(MainWindow owner){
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
  mode.ItemsSource=new[]{"Join instantly","Staff must approve"}; mode.SelectedIndex=c.JoinMode=="Approval"?1:0;
  Resources.MergedDictionaries.Add(new ResourceDictionary{Source=new Uri("pack://application:,,,/DropdownStyles.xaml")});
  mode.Style=TryFindResource("AppDropDownStyle") as Style;
  p.Children.Add(mode);
  p.Children.Add(new TextBlock{Text="Pending requests do not take a position until approved. Mark Here remains a staff action. Changes made offline are saved and sent when the service reconnects.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,16,0,16)});
  var save=new Button{Content="Save companion settings"};p.Children.Add(save);
  save.Click+=async delegate{
   try{Uri u; Guid gid; double lat,lng;
    if(enabled.IsChecked==true&&(!Uri.TryCreate(url.Text.Trim(),UriKind.Absolute,out u)||(u.Scheme!="https"&&(u.Scheme!="http"||u.Host!="127.0.0.1"||string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("WAITLIST_TEST_DATA"))))||u.UserInfo.Length>0||u.AbsolutePath!="/"||!Guid.TryParse(venue.Text,out gid)||key.Password.Length<32))throw new Exception("Enter a valid HTTPS API address, room ID, and staff key.");
    // Coordinates are both blank or both valid, parsed invariantly so a comma decimal is rejected.
    if(latitude.Text.Trim().Length>0||longitude.Text.Trim().Length>0)if(!double.TryParse(latitude.Text,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out lat)||!double.TryParse(longitude.Text,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out lng)||double.IsNaN(lat)||double.IsNaN(lng)||lat<-90||lat>90||lng<-180||lng>180)throw new Exception("Enter valid latitude and longitude, or leave both blank.");
    save.IsEnabled=false;
    // The trailing slash is trimmed so paths can be appended to the URL.
    await ((MainWindow)owner).SaveCompanion(new CompanionConfig{Enabled=enabled.IsChecked==true,Url=url.Text.Trim().TrimEnd('/'),VenueId=venue.Text.Trim(),StaffKey=key.Password,City=city.Text.Trim(),Region=region.Text.Trim(),StreetAddress=address.Text.Trim(),Latitude=latitude.Text.Trim(),Longitude=longitude.Text.Trim(),JoinMode=mode.SelectedIndex==1?"Approval":"Instant"});
    // Close comes before reload; the finally still re-enables the button after an error.
    Close(); owner.ReloadAfterSettings();
   }catch(Exception ex){AppAlert.Show(this,ex.Message);}finally{save.IsEnabled=true;}
  };
  AppearanceStore.Apply(this);
 }
}
}
