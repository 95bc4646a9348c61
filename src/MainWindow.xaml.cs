/*
 * Runs the main wait-list window and mirrors its players to a mobile sign-up service. The
 * constructor calls a fixed chain of initializers, watches the three list labels, and sends
 * idle-timer ticks to pointer parking. When mobile joining is enabled, changes raised by
 * SessionData and AdditionalTableStore are batched onto the dispatcher. CaptureChanges compares
 * them with the journal's last observed players and turns the differences into add, remove, move,
 * edit and order commands, which it saves to a per-venue journal file. A five-second timer runs
 * CloudTick, and CloudApi builds each HTTP call with the venue key and turns error replies into
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ellipse = System.Windows.Shapes.Ellipse;


namespace PokerWaitList {
  public partial class MainWindow : Window {

    Border acceptingChip;
    TextBlock acceptingText;
    Ellipse acceptingDot;
    DispatcherTimer acceptingTimer;
    const double CompactHeight = 900;
    bool compactLayout;
    Border tvFitGuide;
    bool tvFitGuideOn;
    const int UndoSeconds = 10;
    Border undoToast;
    TextBlock undoText;
    DispatcherTimer undoTimer;
    const double MaxListScale = 1.7;
    const double MinListScale = 0.8;
    const double BaseRowHeight = 44;
    const double ListScaleStep = 0.1;
    const double NameRoom = 120;
    const double MinNameScale = 0.5;
    const double NameSlack = 36;
    static MainWindow presenceWindow;
    static bool presenceHooked;
    static bool suspended;
    bool additionalTablesInitialized;
    const double EmptyListShare = 0.5;
    const double EmptyListMinWidth = 220;
    const double ScrollingListWidth = 420;
    bool listScrolls;
    string emptyListSignature;
    TimeSpan? lastTableRenderTime;
    bool tableRenderingAttached;
    bool tableScrollResetPending;
    bool tableScrollPausedByClick;
    bool tableScrollResetQueued;
    int tableScrollInteractionVersion;
    DataGrid pendingTableFocus;
    DataGrid chosenTable;
    string waitLabelSignature;
    AcceptingSettings accepting;
    static bool acceptingLaunchReset;
    Button acceptingButton;
    bool cursorParked;
    int WaitTime;
    DispatcherTimer scrollTimer;
    // Window_Loaded turns these off for hidden lists and when players stay until removed.
    bool Game1Visible = true, Game2Visible = true, Game3Visible = true;
    bool AutoDelete = true;
    /// <summary>
    /// Its Tick handler, wired in the constructor, runs ParkIdlePointer.
    /// </summary>
    DispatcherTimer dispatcherTimer = new DispatcherTimer();
    DateTime tableScrollResumeAt;
    /// <summary>
    /// CapturePlayers reads these tables, in list order, as extra games keyed "extra-" plus the
    /// table Id.
    /// </summary>
    public List<AdditionalTable> AdditionalTables = new List<AdditionalTable>();
    Dictionary<AdditionalTable, DataGrid> additionalGrids = new Dictionary<AdditionalTable, DataGrid>();
    Dictionary<AdditionalTable, TextBlock> additionalCounters = new Dictionary<AdditionalTable, TextBlock>();
    List<HeldRemoval> heldRemovals = new List<HeldRemoval>();
    Dictionary<DataGridColumn, double> listBaseWidth = new Dictionary<DataGridColumn, double>();
    Dictionary<DataGrid, double> listBaseFont = new Dictionary<DataGrid, double>();
    Dictionary<DataGrid, double> listBaseHeader = new Dictionary<DataGrid, double>();
    Dictionary<DataGrid, double> listHeaderScale = new Dictionary<DataGrid, double>();
    Dictionary<DataGrid, string> listFitKey = new Dictionary<DataGrid, string>();
    Dictionary<DataGrid, string> keptSelection = new Dictionary<DataGrid, string>();
    Dictionary<ColumnDefinition, double> listBaseWeight = new Dictionary<ColumnDefinition, double>();
    Dictionary<DataGridTextColumn, Style> listBaseStyle = new Dictionary<DataGridTextColumn, Style>();
    Dictionary<string, Style> tableButtonStyles = new Dictionary<string, Style>();
    Dictionary<DataGrid, DataGridColumn> seatColumns = new Dictionary<DataGrid, DataGridColumn>();
    Dictionary<DataGrid, DataGridTemplateColumn> mustMoveDeleteColumns = new Dictionary<DataGrid, DataGridTemplateColumn>();

    /// <summary>
    /// Both imports serve ParkIdlePointer: one reads the time of the last keyboard or mouse input,
    /// the other moves the pointer.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetLastInputInfo")]
    static extern bool GetLastInputInfo(ref LastInputInfo info);
    [DllImport("user32.dll", EntryPoint = "SetCursorPos")]
    static extern bool SetCursorPos(int x, int y);

    #region Mobile sign-up companion

    /// <summary>
    /// Loaded in InitializeCompanion. The journal stays null while mobile joining is off, which
    /// CloudLinkingEnabled and OfferClaimCode check before using it.
    /// </summary>
    CompanionConfig cloud;
    CompanionJournal journal;
    DispatcherTimer cloudTimer;
    /// <summary>
    /// cloudApplying makes CloudChanged ignore store changes. cloudCaptureQueued lets only one
    /// capture wait on the dispatcher at a time. cloudClosed is set when the window closes so that
    /// captures still queued do nothing.
    /// </summary>
    bool cloudBusy, cloudApplying, cloudCaptureQueued, cloudClosed;

    Border cloudStatusChip;
    Ellipse cloudStatusDot;
    TextBlock cloudStatus;
    Border requestBadge;
    TextBlock requestBadgeText;
    HashSet<string> heardRequestIds = new HashSet<string>();
    Button notifyButton, requests;

    /// <summary>
    /// Static, so the charity license prompt appears at most once per process, even if several
    /// windows are opened.
    /// </summary>
    static bool charityAsked;

    /// <summary>
    /// cloudLogoPublished and its url|venue key are recorded only after a successful /settings post
    /// that carried a logo. cloudSettingsSent holds the signature of the last settings sent, and
    /// setting it to null forces a resend.
    /// </summary>
    string cloudLogoPublished, cloudLogoPublishedKey, cloudSettingsSent;
    DateTime cloudSettingsSentUtc;
    int cloudBlockedPhones;
    bool cloudReachable;
    bool notifyRefreshQueued, settingsReloadQueued, settingsReloadWaiting;
    bool cloudChipHover;
    string cloudChipText;
    // The entries of the last snapshot; empty until the first one arrives.
    List<Dictionary<string, object>> cloudEntries = new List<Dictionary<string, object>>();
    Dictionary<Window, int> cloudWaitCounts = new Dictionary<Window, int>();
    Dictionary<Window, Grid> cloudWaitHosts = new Dictionary<Window, Grid>();
    /// <summary>
    /// Holds codes offered for ids that are not yet in journal.Observed; CaptureChanges moves each
    /// one onto that player's add command. Lookups ignore case.
    /// </summary>
    Dictionary<string, string> pendingClaimCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds every code offered in this session; ClaimCodeFor checks it before the last snapshot.
    /// </summary>
    Dictionary<string, string> issuedClaimCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public MainWindow() {
      InitializeComponent();
      AppearanceStore.Apply(this);
      Title = ApplicationTitleStore.WindowTitle;
      InitializeAdditionalTables();
      InitializeListFontFit();
      InitializeCompanion();
      InitializeAccepting();
      InitializeUndoRemove();
      InitializeCompactLayout();
      InitializeTvFit();
      ApplyVenueLogo();
      // Label.Content has no change event, so a property descriptor is used to call
      // ListLabelChanged whenever the content of lblGame1, lblGame2 or lblGame3 changes.
      var title = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(ContentControl.ContentProperty, typeof(Label));
      foreach (Label label in new[] { lblGame1, lblGame2, lblGame3 }) {
        title.AddValueChanged(label, ListLabelChanged);
        // The descriptor is static, so the window unhooks itself when it closes.
        Closed += delegate { title.RemoveValueChanged(label, ListLabelChanged); };
      }
      dispatcherTimer.Tick += delegate { ParkIdlePointer(); };
    }

    // After IdleLimit without input the pointer moves once to the screen's bottom-right corner,
    // off the TV picture; new input lets it be parked again.
    void ParkIdlePointer() {
      // GetLastInputInfo needs the structure size filled in before the call; if the call fails,
      // the pointer is left alone.
      LastInputInfo info = new LastInputInfo { Size = (uint)Marshal.SizeOf(typeof(LastInputInfo)) };
      if (!GetLastInputInfo(ref info)) return;
      // The unchecked unsigned subtraction survives tick-count wraparound. For example, a tick
      // count of 5 just after wrapping minus a last input of 4294967290 gives 11 ms. Any input
      // newer than IdleLimit clears the parked flag.
      if (TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.Time)) < IdleLimit) { cursorParked = false; return; }
      // The flag limits moves to one per idle stretch, so the pointer is not pulled back on every
      // tick.
      if (cursorParked) return;
      cursorParked = true;
      System.Drawing.Rectangle screen = System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(this).Handle).Bounds;
      // Screen bounds are exclusive on the right and bottom, so subtracting one keeps the pointer
      // on the last visible pixel.
      SetCursorPos(screen.Right - 1, screen.Bottom - 1);
    }

    // White-label logo — the venue logo when published, the default mark otherwise
    void ApplyVenueLogo() {
      try {
        // The two images have opposite visibility: a null circular image shows the default mark.
        // Any exception while loading also falls back to the default mark.
        venueLogoImage.Source = VenueLogoStore.CircularImage(VenueLogoStore.Current, 256);
        venueLogoImage.Visibility = venueLogoImage.Source == null ? Visibility.Collapsed : Visibility.Visible;
        defaultVenueLogo.Visibility = venueLogoImage.Source == null ? Visibility.Visible : Visibility.Collapsed;
      } catch {
        venueLogoImage.Visibility = Visibility.Collapsed;
        defaultVenueLogo.Visibility = Visibility.Visible;
      }
    }

    /// <summary>
    /// One journal file per venue id, so queued commands for different venues stay apart. Reading
    /// this needs cloud to be loaded.
    /// </summary>
    string JournalFile { get { return Path.Combine(SessionData.DataDirectory, "CompanionQueue-" + cloud.VenueId + ".dat"); } }

    // One room-wide sync status in the header — never a box per page
    static SolidColorBrush ChipBrush(string hex) { SolidColorBrush b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); b.Freeze(); return b; }
    /// <summary>
    /// Only "online", "saving" and "offline" have their own palettes; any other tone, such as
    /// "off", gets the last one.
    /// </summary>
    static void ChipColors(string tone, out string fill, out string ink, out string dot) {
      if (tone == "online") { fill = "#214232"; ink = "#B9E8CA"; dot = "#3DDC84"; }
      else if (tone == "saving") { fill = "#3A3420"; ink = "#F6E3A4"; dot = "#E6C15A"; }
      else if (tone == "offline") { fill = "#4A2424"; ink = "#FFC9C2"; dot = "#FF6B6B"; }
      else { fill = "#243044"; ink = "#D5DEEE"; dot = "#8A97AD"; }
    }
    void ShowCloudStatus(string text, string tone, string tip = null) {
      // Text longer than 48 characters is cut to 45 plus an ellipsis; for example, a 60-character
      // message shows 46 characters. The full text still goes to the tooltip unless a tip is
      // given.
      cloudChipText = text.Length > 48 ? text.Substring(0, 45) + "…" : text;
      // While the pointer is over the chip, the new text is only stored, so whatever the hover
      // shows is not overwritten.
      if (!cloudChipHover) cloudStatus.Text = cloudChipText;
      cloudStatusChip.ToolTip = tip ?? text;
      string fill, ink, dot; ChipColors(tone, out fill, out ink, out dot);
      cloudStatusChip.Background = ChipBrush(fill);
      cloudStatus.Foreground = ChipBrush(ink);
      cloudStatusDot.Fill = ChipBrush(dot);
    }
    // The high-touch button shells the floor uses — icon above a centered word
    Button HeaderCompanionButton(string icon, string label, string tip, RoutedEventHandler click,
                                 double width = 112, bool wrap = false) {
      TextBlock symbol = new TextBlock { Text = icon, FontFamily = new FontFamily("Segoe MDL2 Assets"),
        FontSize = 30, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 5, 0, 5) };
      symbol.SetResourceReference(TextBlock.ForegroundProperty, "Theme77A0FF");
      StackPanel content = new StackPanel();
      content.Children.Add(symbol);
      content.Children.Add(new TextBlock { Text = label, FontSize = wrap ? 13 : 14,
        TextAlignment = TextAlignment.Center, TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(0, 0, 0, 4) });
      Button button = new Button { Content = content,
        Width = width, Height = 78, Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(12, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center, Cursor = System.Windows.Input.Cursors.Hand, ToolTip = tip };
      button.SetResourceReference(Control.BackgroundProperty, "Theme355DA6");
      button.SetResourceReference(Control.BorderBrushProperty, "Theme567AB8");
      button.SetResourceReference(Control.ForegroundProperty, "ThemeEDF2FF");
      button.Click += click;
      return button;
    }
    void BuildCloudHeader() {
      cloudStatusDot = new Ellipse { Width = 14, Height = 14, VerticalAlignment = VerticalAlignment.Center };
      cloudStatus = new TextBlock { FontSize = 18, FontWeight = FontWeights.SemiBold,
        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
      StackPanel content = new StackPanel { Orientation = Orientation.Horizontal };
      content.Children.Add(cloudStatusDot); content.Children.Add(cloudStatus);
      cloudStatusChip = new Border { Child = content, CornerRadius = new CornerRadius(18),
        Padding = new Thickness(16, 12, 18, 12), VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(12, 0, 0, 0) };
      // One calm phrase plus a dot — never a raw exception in the header
      ShowCloudStatus(cloud.Enabled ? "Connecting…" : "Mobile joining off", cloud.Enabled ? "saving" : "off");
      // Control up front: mode, floor, requests, then notifications
      requests = HeaderCompanionButton("\uE716", "Requests", "Mobile requests", async (_, __) => {
        // First runs a forced CloudTick(true) through WaitForCloud, so the requests list is built
        // after a fresh sync. Any failure is shown as an alert.
        try { await WaitForCloud(this, delegate { return CloudTick(true); }); ShowCloudRequests(); }
        catch (Exception ex) { AppAlert.Show(this, ex.Message); } }, width: 112);
      AddRequestBadge(requests);
      notifyButton = HeaderCompanionButton("\uE7ED", "Available", "Tell the selected player a spot is available",
        async (_, __) => { try { await CallNextReady(); } catch (Exception ex) { AppAlert.Show(this, ex.Message); } }, width: 112);
      Button floor = HeaderCompanionButton("\uE717", "Floor", "Code for the floor phone",
        async (_, __) => { try { await ShowFloorCode(); } catch (Exception ex) { AppAlert.Show(this, ex.Message); } }, width: 96);
      // Each button is inserted at index 0, so the last one inserted appears first. The calls
      // therefore run in the reverse of the on-screen order.
      HeaderActions.Children.Insert(0, notifyButton);
      HeaderActions.Children.Insert(0, requests);
      HeaderActions.Children.Insert(0, floor);
      HeaderActions.Children.Insert(0, CloudModeHeader());
      UpdateNotifyButton();
      UpdateRequestsButton(0);
    }
    void InitializeCompanion() {
      cloud = CompanionConfig.Load();
      // The header is built even when mobile joining is off, so the chip can say so.
      BuildCloudHeader();
      ShowCharityBanner();

      // The license reminder is dismissible and only asked once while open
      if (cloud.CharityGaming && !cloud.CharityCurrent() && !charityAsked) {
        charityAsked = true;
        // Deferred to ApplicationIdle so the dialog opens after the window is up. It is skipped if
        // the window is no longer loaded by then.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,
          (Action)delegate {
            if (IsLoaded) new CharityLicenseWindow(this).ShowDialog();
          });
      }
      if (!cloud.Enabled) return;
      // Restores the commands and observed players saved by an earlier run; with no file, the
      // queue starts empty.
      journal = File.Exists(JournalFile) ? Codec.Read<CompanionJournal>(JournalFile) : new CompanionJournal();
      SessionData.Changed += CloudChanged;
      AdditionalTableStore.Changed += CloudChanged;
      // The store events are static, so they are unhooked here; otherwise a closed window would
      // keep capturing. This handler exists only when the timer was created.
      Closed += delegate { cloudClosed = true; cloudTimer.Stop(); SessionData.Changed -= CloudChanged;
        AdditionalTableStore.Changed -= CloudChanged; };
      cloudTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
      cloudTimer.Tick += async delegate { await CloudTick(false); };
      cloudTimer.Start();
      StartHeartbeat();
      // Starts the first sync right away instead of waiting five seconds for the timer.
      Dispatcher.BeginInvoke((Action)(async () => await CloudTick(false)));
    }

    public CompanionConfig CompanionSettings { get { return cloud; } }

    public async Task SaveCharityLicense(string name, string license, string purpose, DateTime start, DateTime end) {
      cloud.CharityName = name; cloud.CharityLicense = license; cloud.CharityPurpose = purpose;
      // Dates are stored as yyyy-MM-dd text.
      cloud.CharityStart = start.ToString("yyyy-MM-dd"); cloud.CharityEnd = end.ToString("yyyy-MM-dd");
      cloud.StampCharity();
      cloud.Save();
      ShowCharityBanner();
      // Clearing the sent signature makes the next settings send go out even if it matches the
      // last one.
      cloudSettingsSent = null;
      if (cloud.Enabled) await CloudTick(true);
    }
    public static string CharityText(string name, string license) {
      return "Proceeds to benefit\n" + name + "\nLicense#" + license;
    }
    void ShowCharityBanner() {
      bool charity = cloud.CharityGaming && cloud.CharityCurrent();
      lblCharity.Text = charity ? CharityText(cloud.CharityName, cloud.CharityLicense) : "";
      lblCharity.Visibility = charity ? Visibility.Visible : Visibility.Collapsed;
      decimal? chips = cloud.ChipsToday();
      // Shown as en-US currency with no decimals; for example, 1500 becomes "$1,500".
      lblChipsLeft.Text = chips.HasValue ? "Chips left: " + chips.Value.ToString("C0", CultureInfo.GetCultureInfo("en-US")) + " · Update"
        : "Chips left: not set · Update";
      btnChipsLeft.Visibility = charity ? Visibility.Visible : Visibility.Collapsed;
      UpdateHeaderLayout();
    }
    void ChipsLeft_Click(object sender, RoutedEventArgs e) { new ChipsLeftWindow(this).ShowDialog(); }
    public async Task SaveChipsLeft(decimal? chips) {
      // Stored in the invariant culture so it reads back the same on any locale. A null amount
      // clears both the amount and its day.
      cloud.ChipsLeft = chips.HasValue ? chips.Value.ToString(CultureInfo.InvariantCulture) : "";
      cloud.ChipsLeftDay = chips.HasValue ? CompanionConfig.CharityToday().ToString("yyyy-MM-dd") : "";
      cloud.Save();
      ShowCharityBanner();
      cloudSettingsSent = null;
      if (cloud.Enabled) await CloudTick(true);
    }

    /// <summary>
    /// These fixed keys are the game keys used in commands; each one stands for one session table.
    /// </summary>
    IEnumerable<KeyValuePair<string, DataTable>> CloudTables() {
      yield return new KeyValuePair<string, DataTable>("list-1", SessionData.First.CallList12);
      yield return new KeyValuePair<string, DataTable>("list-2", SessionData.Second.CallList25);
      yield return new KeyValuePair<string, DataTable>("list-3", SessionData.Third.CallListRXR);
    }
    /// <summary>
    /// Row order is kept per game, and CaptureChanges compares it when deciding whether to send an
    /// order command.
    /// </summary>
    List<CloudPlayer> CapturePlayers() {
      List<CloudPlayer> players = new List<CloudPlayer>();
      foreach (KeyValuePair<string, DataTable> table in CloudTables())
        foreach (DataRow r in table.Value.Rows)
          players.Add(new CloudPlayer { Id = Convert.ToString(r["CloudId"]), Game = table.Key,
            Name = Convert.ToString(r["Name"]), Here = !Convert.ToBoolean(r["IsHere"]), Time = Convert.ToString(r["Date"]) });
      foreach (AdditionalTable add in AdditionalTables)
        foreach (AdditionalPlayer p in add.Players)
          players.Add(new CloudPlayer { Id = p.CloudId, Game = "extra-" + add.Id, Name = p.Name, Here = !p.CalledIn, Time = p.Date });
      return players;
    }
    void CloudChanged() {
      // A burst of changes posts only one capture; later changes return here until that capture
      // runs.
      if (cloudApplying || cloudCaptureQueued || cloudClosed) return;
      cloudCaptureQueued = true;
      Dispatcher.BeginInvoke((Action)delegate { cloudCaptureQueued = false; if (!cloudApplying && !cloudClosed) CaptureChanges(); });
    }
    /// <summary>
    /// After the id, fields come as name/value pairs. For example, Enqueue("move", id, "gameKey",
    /// "list-2") queues requestId, kind "move", entryId id and gameKey "list-2". The caller writes
    /// the journal file.
    /// </summary>
    string Enqueue(string kind, string id, params object[] fields) {
      string request = Guid.NewGuid().ToString();
      Dictionary<string, object> c = new Dictionary<string, object> { { "requestId", request }, { "kind", kind } };
      if (id != null) c["entryId"] = id;
      for (int i = 0; i < fields.Length; i += 2) c[(string)fields[i]] = fields[i + 1];
      journal.Commands.Add(c);
      return request;
    }

    public bool CloudLinkingEnabled {
      get { return cloud != null && cloud.Enabled && journal != null && !cloudClosed; }
    }
    // Robust against an identifier being echoed with different casing
    public HashSet<string> CloudIdsNow() {
      // Built fresh from the current tables on every call.
      return new HashSet<string>(CapturePlayers().Select(p => p.Id), StringComparer.OrdinalIgnoreCase);
    }
    public bool LinkedToPhone(string id) { return PhonePlayer(id); }
    // From the last confirmed queue — never a guess.
    public string ClaimCodeFor(string id) {
      if (string.IsNullOrWhiteSpace(id)) return null;
      // An offer that did not reach the queue is still shown while the app stays open
      string offered;
      if (issuedClaimCodes.TryGetValue(id, out offered)) return offered;
      Dictionary<string, object> entry = cloudEntries.FirstOrDefault(
        e => string.Equals(Codec.Text(e, "id"), id, StringComparison.OrdinalIgnoreCase));
      string code = entry == null ? "" : Codec.Text(entry, "claimCode");
      // A missing entry gives an empty string, and any code that is not exactly six characters
      // long counts as no code.
      return code.Length == 6 ? code : null;
    }
    // A code just offered on the floor travels with the next add
    public void OfferClaimCode(string id, string code) {
      if (journal == null || string.IsNullOrWhiteSpace(id)) return;
      issuedClaimCodes[id] = code;
      // If the player's add is still waiting in the queue, the code rides on that command and the
      // journal is saved again.
      Dictionary<string, object> queued = journal.Commands.FirstOrDefault(
        c => Codec.Text(c, "kind") == "add" && string.Equals(Codec.Text(c, "entryId"), id, StringComparison.OrdinalIgnoreCase));
      if (queued != null) { queued["claimCode"] = code; Codec.Write(JournalFile, journal); return; }
      // If the player has not been captured yet, the code waits in pendingClaimCodes until
      // CaptureChanges queues the add.
      if (!journal.Observed.Any(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase))) {
        pendingClaimCodes[id] = code;
        return;
      }
      // If the player is already known, a separate claimcode command is queued and a forced tick
      // is started.
      Enqueue("claimcode", id, "claimCode", code);
      Codec.Write(JournalFile, journal);
      SendClaimCodeSoon();
    }
    /// <summary>
    /// Runs a forced tick without waiting for it. Failures are swallowed so this call never throws
    /// into the floor action.
    /// </summary>
    async void SendClaimCodeSoon() { try { await CloudTick(true); } catch { } }
    void CaptureChanges() {
      // Ids must be unique across all games, because ToDictionary throws on a duplicate id.
      List<CloudPlayer> current = WithHeldRemovals(CapturePlayers());
      Dictionary<string, CloudPlayer> known = journal.Observed.ToDictionary(p => p.Id);
      Dictionary<string, CloudPlayer> now = current.ToDictionary(p => p.Id);
      // Any observed player missing from the current capture is queued for removal first.
      foreach (CloudPlayer player in journal.Observed)
        if (!now.ContainsKey(player.Id)) Enqueue("remove", player.Id);
      foreach (CloudPlayer player in current) {
        CloudPlayer before;
        if (!known.TryGetValue(player.Id, out before)) {
          DateTime waitStart; DateTime joined = DateTime.Now;
          // The row's time of day is placed on today, or on yesterday if that would be in the
          // future. For example, at 00:30 a row stamped 23:50 becomes yesterday at 23:50. Without
          // a time that can be read, the current time is used.
          if (!player.Here && DateTime.TryParse(player.Time, out waitStart)) { joined = DateTime.Today.Add(waitStart.TimeOfDay); if (joined > DateTime.Now) joined = joined.AddDays(-1); }
          Enqueue("add", player.Id, "gameKey", player.Game, "displayName", player.Name, "arrivalConfirmed", player.Here,
            "joinedUtc", joined.ToUniversalTime().ToString("o"));
          string offered;
          // The add just queued is the last command, so the pending claim code is attached to it.
          if (pendingClaimCodes.TryGetValue(player.Id, out offered)) { journal.Commands[journal.Commands.Count - 1]["claimCode"] = offered; pendingClaimCodes.Remove(player.Id); }
        } else {
          if (before.Game != player.Game) Enqueue("move", player.Id, "gameKey", player.Game);
          List<object> changed = new List<object>();
          if (before.Name != player.Name) { changed.Add("displayName"); changed.Add(player.Name); }
          if (before.Here != player.Here) {
            changed.Add("arrivalConfirmed"); changed.Add(player.Here);
            if (!player.Here) {
              DateTime waitStart; DateTime joined = DateTime.Now;
              if (DateTime.TryParse(player.Time, out waitStart)) { joined = DateTime.Today.Add(waitStart.TimeOfDay); if (joined > DateTime.Now) joined = joined.AddDays(-1); }
              changed.Add("joinedUtc"); changed.Add(joined.ToUniversalTime().ToString("o"));
              // Arrival was undone with "more" — bring the phone player back too
              ReturnToWait(player.Id);
            }
          }
          // Changed fields are collected as name/value pairs and sent as a single edit command.
          if (changed.Count > 0) Enqueue("edit", player.Id, changed.ToArray());
        }
      }
      // Each game with current players is compared id by id with its observed order; any
      // difference queues that game's full order. A game that is now empty is covered by the
      // remove commands.
      foreach (var group in current.GroupBy(p => p.Game)) {
        string[] ids = group.Select(p => p.Id).ToArray();
        if (!journal.Observed.Where(p => p.Game == group.Key).Select(p => p.Id).SequenceEqual(ids))
          Enqueue("order", null, "gameKey", group.Key, "ids", ids);
      }
      // The new snapshot is saved with the queued commands, so the next comparison starts from
      // here.
      journal.Observed = current; Codec.Write(JournalFile, journal);
    }
    async Task SendCloudSettings(bool user) {
      Dictionary<string, object> values = (Dictionary<string, object>)CloudMetadata(cloud);
      // The signature covers url, venue and every setting except the logo.
      string settings = cloud.Url + "|" + cloud.VenueId + "|" + Codec.Json.Serialize(values.Where(p => p.Key != "logoPng").ToDictionary(p => p.Key, p => p.Value));
      // A payload with a logo is always sent. An unchanged signature is skipped on user-triggered
      // calls, and on background calls within a minute of the last send, so background sends
      // repeat unchanged settings about once a minute.
      if (!values.ContainsKey("logoPng") && settings == cloudSettingsSent && (user || DateTime.UtcNow - cloudSettingsSentUtc < TimeSpan.FromMinutes(1))) return;
      await CloudApi("/settings", values);
      cloudSettingsSent = settings; cloudSettingsSentUtc = DateTime.UtcNow;
    }
    /// <summary>
    /// Sends a GET when there is no body and a JSON POST when there is one. Passing config uses
    /// those settings in place of the saved ones.
    /// </summary>
    async Task<object> CloudApi(string path, object body = null, CompanionConfig config = null, CancellationToken cancellation = default(CancellationToken)) {
      CompanionConfig active = config ?? cloud;
      using (HttpRequestMessage request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post,
        active.Url.TrimEnd('/') + "/staff/" + active.VenueId + path)) {
        request.Headers.Add("X-Venue-Key", active.StaffKey);
        // Turns off the Expect: 100-continue handshake, which would otherwise add a wait before
        // the body is sent.
        request.Headers.ExpectContinue = false;
        if (body != null)
          request.Content = new StringContent(Codec.Json.Serialize(body), Encoding.UTF8, "application/json");
        using (HttpResponseMessage response = await cloudHttp.SendAsync(request, cancellation)) {
          string text = await response.Content.ReadAsStringAsync();
          // The reply is parsed before the status is checked, so error replies can pass on the
          // server's message.
          Dictionary<string, object> result = Codec.JsonObject(Codec.Json.DeserializeObject(text));
          if (!response.IsSuccessStatusCode) {
            // A 409 reply that names a conflicting command becomes a CloudConflict carrying that
            // command id; every other failure becomes a plain exception with the server's message.
            if (response.StatusCode == HttpStatusCode.Conflict && result.ContainsKey("conflictCommandId") && result["conflictCommandId"] != null)
              throw new CloudConflict(Codec.Text(result, "message"), Codec.Text(result, "conflictCommandId"));
            throw new Exception(Codec.Text(result, "message"));
          }
          // The published logo is recorded only after the server has accepted the settings.
          if (path == "/settings" && body is Dictionary<string, object> settings && settings.ContainsKey("logoPng")) { cloudLogoPublished = Codec.Text(settings, "logoPng"); cloudLogoPublishedKey = active.Url + "|" + active.VenueId; }
          return result;
        }
      }
    }
    /// <summary>
    /// Reads the text in the invariant culture, so "45.5" gives 45.5 even on comma-decimal locales.
    /// Text that cannot be parsed gives null.
    /// </summary>
    static double? CloudCoordinate(string text) { double value; return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? (double?)value : null; }
    #endregion

  }
}
