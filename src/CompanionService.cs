/*
 * Holds the companion service settings and the encrypted JSON persistence shared by every settings
 * file. Load and Save go through Codec, which encrypts the serialized JSON for the current Windows
 * user and swaps files in atomically. The charity methods judge chip limits and license dates
 * against a business day that is shifted from Eastern time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Globalization;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace PokerWaitList
{
public class CompanionConfig
{
    public bool Enabled, TableChangeFromApp, CharityGaming, HoursEnabled;
    public static readonly decimal MaxCharityChips = 20000m;
    public string City="", Region="", StreetAddress="", Latitude="", Longitude="";
    public void StampCharity() { CharityUpdatedUtc=DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ",CultureInfo.InvariantCulture); }
    public string Url="", VenueId="", StaffKey="", JoinMode="Instant";
    public string CharityName="", CharityLicense="", CharityPurpose="", CharityStart="", CharityEnd="";
    public string ChipsLeft="", ChipsLeftDay="", CharityUpdatedUtc="";
    public string OpenHours="";
    public int EarlyJoinMinutes=60;
    /// <summary>
    /// Stored chips count only when ChipsLeftDay equals today's business date. For charity gaming
    /// the value is capped, so "25000" gives 20000. A stale or unparsable value gives the cap for
    /// charity gaming and null otherwise.
    /// </summary>
    public decimal? ChipsToday()
    {
        decimal v; 
        if(ChipsLeftDay==CharityToday().ToString("yyyy-MM-dd") && decimal.TryParse(ChipsLeft,NumberStyles.Number,CultureInfo.InvariantCulture,out v))return CharityGaming ? Math.Min(v,MaxCharityChips) : v;
        if(CharityGaming)return MaxCharityChips;
        return null;
    }
    public static DateTime CharityToday()
    { DateTime eastern=TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow,TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time")); eastern=eastern.AddHours(-4); return eastern.Date; }
    public bool CharityCurrent()
    {
        DateTime s,e,today=CharityToday();
        // Both license dates must parse as yyyy-MM-dd, and today must fall within them inclusive
        // of each end.
        return !string.IsNullOrWhiteSpace(CharityName)&&!string.IsNullOrWhiteSpace(CharityLicense)&&
            DateTime.TryParseExact(CharityStart,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out s)&&
            DateTime.TryParseExact(CharityEnd,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out e)&&s<=today&&e>=today;
    }
    static string PathName{get{return Path.Combine(SessionData.DataDirectory,"CompanionSettings.dat");}}
    /// <summary>
    /// The service is turned off in memory only. The saved file keeps its Enabled value until Save
    /// is called.
    /// </summary>
    public static CompanionConfig Load(){ if(!File.Exists(PathName))return new CompanionConfig(); var c=Codec.Read<CompanionConfig>(PathName); if(c!=null && TestDataAgainstLiveService(c)) c.Enabled=false; return c; }
    static bool TestDataAgainstLiveService(CompanionConfig c)
    {
        if(string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("WAITLIST_TEST_DATA")))return false;
        Uri u; Guid live,id;
        bool loopback=Uri.TryCreate(c.Url??"",UriKind.Absolute,out u)&&u.IsLoopback;
        bool liveTable=Guid.TryParse(Environment.GetEnvironmentVariable("WAITLIST_LIVE_VENUE"),out live)&&Guid.TryParse(c.VenueId,out id)&&live==id;
        // Returns true when WAITLIST_TEST_DATA is set, the URL is not loopback, and the venue ID
        // differs from WAITLIST_LIVE_VENUE.
        return !loopback&&!liveTable;
    }
    public void Save(){ Codec.Write(PathName,this); }
}
static class Codec
{
    public static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=4000000};
    /// <summary>
    /// Decryption is bound to the current Windows user, so another account cannot read the file.
    /// </summary>
    public static T Read<T>(string file){ return Json.Deserialize<T>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file),null,DataProtectionScope.CurrentUser))); }
    public static void Write(string file, object value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        string tmp=file+".tmp";
        File.WriteAllBytes(tmp,ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Serialize(value)),null,DataProtectionScope.CurrentUser));
        // The data goes to a .tmp file first. An existing file is swapped in with File.Replace,
        // which keeps the prior copy as .bak.
        if(File.Exists(file)) File.Replace(tmp,file,file+".bak"); else File.Move(tmp,file);
    }
    /// <summary>
    /// A missing key gives "" instead of throwing.
    /// </summary>
    public static string Text(Dictionary<string,object> d,string k){ return d.ContainsKey(k)?Convert.ToString(d[k]):""; }
    public static Dictionary<string,object> JsonObject(object o){ return (Dictionary<string,object>)o; }
    /// <summary>
    /// Every element must be a JSON object, or the cast throws.
    /// </summary>
    public static IEnumerable<Dictionary<string,object>> Rows(object o){ return ((System.Collections.IEnumerable)o).Cast<object>().Select(JsonObject); }
}
public class CloudPlayer
{
    public string Id, Game, Name, Time; public bool Here;
}
public class CompanionJournal
{
    public List<CloudPlayer> Observed = new List<CloudPlayer>();
    public List<Dictionary<string,object>> Commands = new List<Dictionary<string,object>>();
}
sealed class CloudConflict : Exception
{
    public string Id; public CloudConflict(string message,string id):base(message){Id=id;}
}
}
