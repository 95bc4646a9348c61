/*
 * Two small dialogs over the main window edit charity gaming details. One edits the charity's
 * name, licence number, purpose and licence dates. The other sets or clears today's chips-left
 * figure. Each builds its form in code and checks the input when Save is clicked. It disables Save
 * while the owner's async save runs, closes only when that save completes, and on any exception
 * shows the message and enables Save again.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace PokerWaitList
{
/// <summary>The charity that the night's proceeds benefit, and its gaming licence.</summary>
public class CharityLicenseWindow:Window{
 public CharityLicenseWindow(MainWindow owner){
  Owner=owner;Title="Charity license";Width=460;SizeToContent=SizeToContent.Height;WindowStartupLocation=WindowStartupLocation.CenterOwner;ResizeMode=ResizeMode.NoResize;
  // When the owner has no settings loaded yet, the stored config is read instead, so the form
  // still opens with saved values.
  var c=owner.CompanionSettings??CompanionConfig.Load();
  var p=new StackPanel{Margin=new Thickness(22)};Content=p;
  Func<string,string,TextBox> addText=(label,value)=>{p.Children.Add(new TextBlock{Text=label,Margin=new Thickness(0,12,0,4)});var t=new TextBox{Text=value};p.Children.Add(t);return t;};
  // Dates are kept as yyyy-MM-dd text; text that isn't exactly in that form, such as "next year",
  // leaves the picker empty, and Save then refuses it.
  Func<string,string,DatePicker> addDate=(label,value)=>{p.Children.Add(new TextBlock{Text=label,Margin=new Thickness(0,12,0,4)});DateTime d;
   var t=new DatePicker{SelectedDate=DateTime.TryParseExact(value,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out d)?(DateTime?)d:null};p.Children.Add(t);return t;};
  var name=addText("Charity name",c.CharityName);var license=addText("License number",c.CharityLicense);var purpose=addText("Purpose",c.CharityPurpose);
  var start=addDate("License starts",c.CharityStart);var end=addDate("License ends",c.CharityEnd);
  var save=CompanionWindowStyle.AddButtons(p,"Save");
  save.Click+=async delegate{
   try{
    if(string.IsNullOrWhiteSpace(name.Text)||string.IsNullOrWhiteSpace(license.Text))throw new Exception("Enter the charity name and license number.");
    // Equal start and end dates pass, so a one-day licence is allowed.
    if(start.SelectedDate==null||end.SelectedDate==null||start.SelectedDate>end.SelectedDate)throw new Exception("Choose a start date on or before the end date.");
    // Disabled before the await so a second click can't start a second save while the first is
    // running.
    save.IsEnabled=false;
    await owner.SaveCharityLicense(name.Text.Trim(),license.Text.Trim(),purpose.Text.Trim(),start.SelectedDate.Value,end.SelectedDate.Value);
    // Reached only when the save didn't throw; on an error the window stays open with the entries
    // intact.
    Close();
   }catch(Exception ex){AppAlert.Show(this,ex.Message);}finally{save.IsEnabled=true;}
  };
  CompanionWindowStyle.Apply(this);
 }
}

/// <summary>Today's chips left under charity gaming.</summary>
public class ChipsLeftWindow:Window{
 public ChipsLeftWindow(MainWindow owner){
  Owner=owner;Title="Chips left";Width=380;SizeToContent=SizeToContent.Height;WindowStartupLocation=WindowStartupLocation.CenterOwner;ResizeMode=ResizeMode.NoResize;
  // Null means there is no figure for today, and the box starts blank.
  decimal? today=owner.CompanionSettings.ChipsToday();
  var p=new StackPanel{Margin=new Thickness(22)};Content=p;
  p.Children.Add(new TextBlock{Text="Chips left today (leave blank to clear)",Margin=new Thickness(0,0,0,4)});
  // Written with the invariant culture so the value shows with a point decimal, the same form the
  // Save handler parses.
  var chips=new TextBox{Text=today.HasValue?today.Value.ToString(CultureInfo.InvariantCulture):""};p.Children.Add(chips);
  var save=CompanionWindowStyle.AddButtons(p,"Save");
  save.Click+=async delegate{
   try{
    decimal value;decimal? left=null;
    // Blank text saves null, which clears the figure; "1500.5" saves 1500.5, and a negative number
    // or unreadable text stops the save with a message.
    if(chips.Text.Trim().Length>0){if(!decimal.TryParse(chips.Text.Trim(),NumberStyles.Number,CultureInfo.InvariantCulture,out value)||value<0)throw new Exception("Enter a number of 0 or more, or leave it blank.");left=value;}
    save.IsEnabled=false;
    await owner.SaveChipsLeft(left);
    Close();
   }catch(Exception ex){AppAlert.Show(this,ex.Message);}finally{save.IsEnabled=true;}
  };
  CompanionWindowStyle.Apply(this);
 }
}
}
