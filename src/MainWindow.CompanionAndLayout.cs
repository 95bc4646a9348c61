/*
 * Links the wait list to the player companion service and adapts the title bar to the window size.
 * Seat and ready commands are added to the journal and written to JournalFile. CommandAccepted
 * then polls the service's /commands list until that request is reported done or failed, or the
 * cloud link closes. The settings-saving methods push settings to the service, stop the cloud
 * timer, drop the change handlers and set cloudClosed, which ends this window's syncing.
 * SwitchCloudMode then calls ReloadAfterSettings, which replaces this window with a fresh
 * MainWindow. The layout code reacts to SizeChanged and to TvFit changes, switching to a compact
 * header when the window is shorter than CompactHeight.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Linq;
using System.Diagnostics;

namespace PokerWaitList
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Polls every 750 ms until cloudClosed is set. Returns true only when the service lists
        /// this request with status "done". It returns false on "failed" or when the loop ends
        /// because the link closed. Any other status shows "Notification queued" and keeps polling.
        /// A request missing from the first 200 listed commands also just keeps polling, so the
        /// wait ends only through done, failed or a closed link.
        /// </summary>
        private async Task<bool> CommandAccepted(string requestId)
        {
            while (!cloudClosed)
            {
                await Task.Delay(750);
                // The link can close during the delay, so this check stops before another request
                // goes out.
                if (cloudClosed) break;
                // A command still in the journal goes out now: an open dialog holds back the timed sync.
                if (journal.Commands.Any(c => Codec.Text(c, "requestId") == requestId)) await CloudTick(true);
                // A null reply or a missing or null "commands" is treated as empty, so a failed
                // fetch just waits for the next poll rather than ending the wait.
                var reply = await CloudApi("/commands?limit=200") as Dictionary<string, object>;
                object commands = reply != null && reply.ContainsKey("commands") ? reply["commands"] : null;
                foreach (var row in Codec.Rows(commands ?? new object[0]))
                {
                    // Rows for other requests are ignored; several pending commands can share one
                    // reply.
                    if (Codec.Text(row, "id") != requestId) continue;
                    string status = Codec.Text(row, "status");
                    if (status == "done") return true;
                    if (status == "failed")
                    {
                        // A failure turns the timed sync back on, so the journal is not left
                        // waiting for another command to finish.
                        if (cloudTimer != null) cloudTimer.IsEnabled = true;
                        ShowCloudStatus("Sync needs attention", "warning", Codec.Text(row, "message"));
                        return false;
                    }
                    ShowCloudStatus("Notification queued", "saving");
                    // This leaves only the foreach loop, so the while loop polls again after the
                    // next delay.
                    break;
                }
            }
            // Reached only once cloudClosed is true, so a closed link counts as not accepted.
            return false;
        }

        /// <summary>
        /// Returns without a notice for a player who did not join by phone, is already dismissed,
        /// or is OnTheWay or Seating, so a repeated call does not queue a second ready command. The
        /// row is dismissed only after the service reports "done"; on failure or a closed link it
        /// stays as it was.
        /// </summary>
        private async Task SendSeatReady(string id)
        {
            if (cloud == null || !cloud.Enabled || journal == null) { AppAlert.Show(this, "Enable the player companion before notifying a player."); return; }
            var status = RowStatus.Code(id);
            if (!PhonePlayer(id) || RowStatus.Dismissed(id) || status == "OnTheWay" || status == "Seating") return;
            // The journal goes to JournalFile before the wait, so the queued command is on disk
            // while CommandAccepted polls.
            string requestId = Enqueue("ready", id);
            Codec.Write(JournalFile, journal);
            if (!await CommandAccepted(requestId)) return;
            RowStatus.Dismiss(id);
            RefreshRowStatus();
        }

        /// <summary>
        /// Unlike SendSeatReady, this removes the row from the grid at once and ignores
        /// CommandAccepted's result. A failed seat command therefore leaves the row removed
        /// locally, and the warning shows only in the status chip.
        /// </summary>
        private async Task SeatPlayer(DataGrid grid, object item)
        {
            if (cloud == null || !cloud.Enabled || journal == null) { AppAlert.Show(this, "Enable the player companion before seating a player."); return; }
            string id = RowStatus.IdOf(item);
            if (!RowStatus.ReadyToSeat(id)) return;
            string requestId = Enqueue("seat", id);
            Codec.Write(JournalFile, journal);
            RemoveSeatedRow(grid, item);
            await CommandAccepted(requestId);
        }

        /// <summary>
        /// Needs a chosen list, an enabled companion and a selected player who joined by phone and
        /// is marked here. The ready notice itself comes from SendSeatReady, which applies its own
        /// status checks.
        /// </summary>
        private async Task CallNextReady()
        {
            if (chosenTable == null) { AppAlert.Show(this, "Select a list first."); return; }
            if (cloud == null || !cloud.Enabled || journal == null) { AppAlert.Show(this, "Enable the player companion before notifying a player."); return; }
            string id; bool here;
            if (!TrySelectedPlayer(chosenTable, out id, out here) || !here || !PhonePlayer(id))
            { AppAlert.Show(this, "Select a " + ParticipantTerms.Current.Singular.ToLowerInvariant() + " who joined from the phone and is here."); return; }
            // For a player who is not first, only a Yes answer continues. No and Cancel both abort
            // before the player is moved or notified.
            if (!SelectedIsFirst(chosenTable))
            {
                string message = "This will move " + SelectedName(chosenTable) + " to the top of " + ListTitle(chosenTable) + " and notify them.";
                if (AppAlert.Show(this, message, "Available", MessageBoxButton.YesNoCancel) != MessageBoxResult.Yes) return;
                MoveSelectedToTop(chosenTable);
            }
            await SendSeatReady(id);
        }

        // When a confirmed phone player arrived, in local time.
        // Null means "unknown".
        private DateTime? CloudArrivedLocal(string id)
        {
            // The lookup ignores case, matching the comparer that SyncHereClock uses for its id
            // set.
            if (string.IsNullOrWhiteSpace(id)) return null;
            var evt = cloudEntries.FirstOrDefault(e => string.Equals(Codec.Text(e, "id"), id, StringComparison.OrdinalIgnoreCase));
            if (evt == null || !Convert.ToBoolean(evt["arrivalConfirmed"])) return null;
            DateTime parsed;
            // arrivedUtc is tried first and joinedUtc is the fallback. RoundtripKind keeps a
            // trailing "Z" as Utc, so ToLocalTime shifts it to local time rather than treating it
            // as local already.
            foreach (var key in new[] { "arrivedUtc", "joinedUtc" })
                if (DateTime.TryParse(Codec.Text(evt, key), null, DateTimeStyles.RoundtripKind, out parsed))
                    return parsed.ToLocalTime();
            return null;
        }

        // Hand the live waiting players to the clock.
        private void SyncHereClock()
        {
            // Uses a case-insensitive set so ids match CloudArrivedLocal's lookup. Only ids
            // collected here reach HereClock.Keep.
            var live = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var data in CloudTables())
                foreach (DataRow row in data.Value.Rows)
                {
                    // Deleted and detached rows are skipped; reading their columns would throw.
                    if (row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached) continue;
                    // Only rows with IsHere explicitly false count as waiting. A null IsHere is
                    // skipped just like true.
                    if (row.IsNull("IsHere") || Convert.ToBoolean(row["IsHere"])) continue;
                    string id = Convert.ToString(row["CloudId"]);
                    if (string.IsNullOrWhiteSpace(id)) continue;
                    live.Add(id);
                    HereClock.Note(id, CloudArrivedLocal(id));
                }
            if (AdditionalTables != null)
                foreach (AdditionalTable t in AdditionalTables)
                    foreach (AdditionalPlayer p in t.Players)
                    {
                        // Players already called in, and those without a cloud id, are left out of
                        // the clock.
                        if (p.CalledIn || string.IsNullOrWhiteSpace(p.CloudId)) continue;
                        live.Add(p.CloudId);
                        HereClock.Note(p.CloudId, CloudArrivedLocal(p.CloudId));
                    }
            // Keep gets the complete set only after every Note call, so it sees all waiting ids at
            // once.
            HereClock.Keep(live);
        }

        /// <summary>
        /// Refuses to run during another sync instead of waiting for it. While enabled, a change of
        /// VenueId or Url is rejected. Settings go to /settings when the old or new state is
        /// enabled, and /snapshot is sent only when the new state is enabled. If either call
        /// throws, nothing is saved locally and this window keeps syncing.
        /// </summary>
        public async Task SaveCompanion(CompanionConfig config)
        {
            if (cloudBusy) throw new Exception("A sync is in progress. Please try again shortly.");
            cloudBusy = true;
            try
            {
                if (cloud.Enabled && (cloud.VenueId != config.VenueId || cloud.Url != config.Url))
                    throw new Exception("Disable and save the current room before changing connections.");
                if (config.Enabled || cloud.Enabled)
                {
                    await CloudApi("/settings", CloudMetadata(config), config);
                    if (config.Enabled) await CloudApi("/snapshot", null, config);
                }
                // After a successful push, the config is saved and this window's sync is shut
                // down. The status chip asks for a reopen to reconnect under the new settings.
                config.Save(); if (cloudTimer != null) cloudTimer.Stop();
                SessionData.Changed -= CloudChanged; AdditionalTableStore.Changed -= CloudChanged;
                cloudClosed = true; ShowCloudStatus("Reopen to reconnect", "off");
            }
            finally { cloudBusy = false; }
        }

        /// <summary>
        /// Takes a cancellation token, so a caller can abandon a suggestion request for an outdated
        /// query.
        /// </summary>
        public async Task<Dictionary<string, object>> LookupCompanionSuggestions(CompanionConfig config,
            string query, System.Threading.CancellationToken cancel)
        {
            return Codec.JsonObject(await CloudApi("/address/suggest", new { query = query },
                config, cancel));
        }

        public async Task<Dictionary<string, object>> LookupCompanionAddress(CompanionConfig config, string query)
        {
            return Codec.JsonObject(await CloudApi("/address/resolve", new { query = query }, config));
        }

        /// <summary>
        /// Two flags guard this method. settingsReloadQueued stops a second replacement window from
        /// being built. settingsReloadWaiting stops repeated calls from adding more Closed handlers
        /// while the settings window is open. When that window closes, the handler clears the
        /// waiting flag and calls this method again, and it then goes ahead.
        /// </summary>
        public void ReloadAfterSettings()
        {
            // Reload only after the settings window closes.
            if (settingsReloadQueued) return;
            // Only an owned, visible CustomAppSettings window delays the reload.
            var settings = OwnedWindows.OfType<CustomAppSettings>().FirstOrDefault(w => w.IsVisible);
            if (settings != null)
            {
                if (!settingsReloadWaiting)
                {
                    settingsReloadWaiting = true;
                    settings.Closed += delegate { settingsReloadWaiting = false; ReloadAfterSettings(); };
                }
                return;
            }
            settingsReloadQueued = true;
            // BeginInvoke runs the rebuild after the current handler returns, not in the middle of
            // it.
            Dispatcher.BeginInvoke(new Action(delegate
            {
                // Held removals are committed and pending changes are written to the journal
                // before this window stops syncing, so they do not stay only in the closing
                // window's memory.
                CommitHeldRemovals();
                if (cloud.Enabled && journal != null) { CaptureChanges(); Codec.Write(JournalFile, journal); }
                // Sync stops here before the replacement is created, so two windows never both
                // react to data changes.
                cloudClosed = true;
                if (cloudTimer != null) cloudTimer.Stop();
                SessionData.Changed -= CloudChanged; AdditionalTableStore.Changed -= CloudChanged;
                var replacement = new MainWindow();
                replacement.WindowState = WindowState;
                // Size and position are copied only for a normal window. A maximized or minimized
                // window passes on just its state.
                if (WindowState == WindowState.Normal)
                {
                    replacement.Width = ActualWidth;
                    replacement.Height = ActualHeight;
                    replacement.Left = Left;
                    replacement.Top = Top;
                }
                // The new window becomes the application's main window before this one closes.
                // This matters if shutdown is set to follow the main window.
                Application.Current.MainWindow = replacement;
                replacement.Show();
                Close();
            }));
        }

        /// <summary>
        /// An address is complete when street, city and country are present. The link is usable
        /// when Url is set and StaffKey has at least 32 characters. The same busy guard and
        /// connection check as SaveCompanion apply.
        /// </summary>
        public async Task SaveCompanionDetails(CompanionConfig config, CompanionAddressSettings address)
        {
            if (cloudBusy) throw new Exception("A sync is in progress. Please try again shortly.");
            cloudBusy = true;
            try
            {
                if (cloud.Enabled && (cloud.VenueId != config.VenueId || cloud.Url != config.Url))
                    throw new Exception("Disable and save the current venue before changing connections.");
                bool complete = !string.IsNullOrWhiteSpace(config.StreetAddress) &&
                    !string.IsNullOrWhiteSpace(config.City) && !string.IsNullOrWhiteSpace(address.Country);
                bool connected = !string.IsNullOrWhiteSpace(config.Url) && config.StaffKey.Length >= 32;
                var previousConnection = CompanionConfig.Load();
                var previousAddress = CompanionAddressSettings.Load(config.VenueId);
                // When the address can't be geocoded now but differs from the saved one, the old
                // coordinates and match are cleared rather than kept for the wrong place.
                if (!complete || !connected)
                {
                    if (previousAddress.Key(previousConnection) != address.Key(config))
                    {
                        config.Latitude = "";
                        config.Longitude = "";
                        address.GeocodedFor = "";
                        address.MatchedAddress = "";
                    }
                }
                // Geocoding runs only when the address key differs from GeocodedFor or a
                // coordinate is missing. An unchanged, resolved address makes no resolve call.
                if (complete && connected && (address.GeocodedFor != address.Key(config) ||
                    string.IsNullOrEmpty(config.Latitude) || string.IsNullOrEmpty(config.Longitude)))
                {
                    var resolved = Codec.JsonObject(await CloudApi("/address/resolve",
                        new
                        {
                            street = config.StreetAddress,
                            city = config.City,
                            state = config.Region,
                            postcode = address.PostalCode,
                            country = address.Country
                        }, config));
                    // "R" with the invariant culture gives a round-trip text with a dot. For
                    // example, 43.6532 is stored as "43.6532" even under a culture that uses a
                    // decimal comma.
                    config.Latitude = Convert.ToDouble(resolved["latitude"])
                        .ToString("R", CultureInfo.InvariantCulture);
                    config.Longitude = Convert.ToDouble(resolved["longitude"])
                        .ToString("R", CultureInfo.InvariantCulture);
                    address.MatchedAddress = Codec.Text(resolved, "matchedAddress");
                    address.GeocodedFor = address.Key(config);
                }
                // Settings are pushed when either state is enabled, or when a complete address and
                // a usable link are present.
                if (config.Enabled || cloud.Enabled || (complete && connected))
                {
                    // A JSON round trip turns the metadata object into a dictionary, so country
                    // and postalCode can be added before sending.
                    var meta = Codec.JsonObject(Codec.Json.DeserializeObject(
                        Codec.Json.Serialize(CloudMetadata(config))));
                    meta["country"] = address.Country;
                    meta["postalCode"] = address.PostalCode;
                    await CloudApi("/settings", meta, config);
                    if (config.Enabled) await CloudApi("/snapshot", null, config);
                }
                config.Save(); address.Save(config.VenueId);
                if (cloudTimer != null) cloudTimer.Stop();
                SessionData.Changed -= CloudChanged; AdditionalTableStore.Changed -= CloudChanged;
                cloudClosed = true; ShowCloudStatus("Settings saved", "off");
            }
            finally { cloudBusy = false; }
        }

        private UIElement CloudModeHeader()
        {
            // configured is worked out once, when the header is built, and the click handler keeps
            // that value. Later changes to the connection take effect only in a rebuilt window.
            bool configured = !string.IsNullOrWhiteSpace(cloud.Url) && !string.IsNullOrWhiteSpace(cloud.VenueId) && cloud.StaffKey.Length >= 32;
            // The chip doubles as the cloud connection toggle.
            cloudStatusChip.Cursor = Cursors.Hand;
            // While hovered, the chip shows the action a click would take. MouseLeave puts back
            // the saved status text.
            cloudStatusChip.MouseEnter += delegate
            {
                cloudChipHover = true;
                cloudStatus.Text = cloud.Enabled ? "Switch to local only" : "Connect to cloud";
            };
            cloudStatusChip.MouseLeave += delegate
            {
                cloudChipHover = false;
                cloudStatus.Text = cloudChipText;
            };
            cloudStatusChip.MouseLeftButtonUp += async delegate
            {
                // Hover is cleared before switching, so the chip shows status text rather than the
                // hover prompt during the switch.
                cloudChipHover = false;
                cloudStatus.Text = cloudChipText;
                await SwitchCloudMode(!cloud.Enabled, configured);
            };
            return WithAcceptingStatus(cloudStatusChip);
        }

        /// <summary>
        /// Connecting without a configured service only shows an alert, and disconnecting needs a
        /// Yes. The change is made on a JSON copy of the live config, so cloud stays unchanged if
        /// saving fails.
        /// </summary>
        private async Task SwitchCloudMode(bool connect, bool configured)
        {
            if (connect && !configured)
            {
                AppAlert.Show(this, ParticipantTerms.Format("Set up the service connection in Settings → Player companion first."));
                return;
            }
            if (!connect && AppAlert.Show(this, ParticipantTerms.Format("Switch to local only?\n\nPlayers won't be able to join from the app, and your lists stay only on this PC until you connect again."), "Local only", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;
            var toggled = Codec.Json.Deserialize<CompanionConfig>(Codec.Json.Serialize(cloud));
            toggled.Enabled = connect;
            try
            {
                await WaitForCloud(this, () => SaveCompanionDetails(toggled, CompanionAddressSettings.Load(toggled.VenueId)));
            }
            catch (Exception ex)
            {
                // A failed connect shows the error and stops, with no reload. A failed disconnect
                // still saves the disabled config locally and reloads, so local-only mode takes
                // effect even when the service can't be reached.
                if (connect)
                {
                    AppAlert.Show(this, "Couldn't connect to the cloud: " + ex.Message);
                    return;
                }
                toggled.Save();
                AppAlert.Show(this, "Switched to local only. The cloud couldn't be reached (" + ex.Message + "), so the app may keep showing your lists until you connect again.");
            }
            ReloadAfterSettings();
        }
        // Shared title bar: the sync chip and a matching player-accepting pill.
        private UIElement WithAcceptingStatus(Border statusChip)
        {
            acceptingDot = new Ellipse
            {
                Width = 10,
                Height = 10,
                VerticalAlignment = VerticalAlignment.Center
            };
            acceptingText = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };
            var acceptingContent = new StackPanel { Orientation = Orientation.Horizontal };
            acceptingContent.Children.Add(acceptingDot);
            acceptingContent.Children.Add(acceptingText);
            acceptingChip = new Border
            {
                Child = acceptingContent,
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14, 5, 14, 5),
                Margin = new Thickness(12, 4, 0, 0),
                Cursor = Cursors.Hand
            };
            acceptingChip.MouseLeftButtonUp += delegate { new CompanionSettingsDialog(this).ShowDialog(); };

            statusChip.Padding = new Thickness(16, 8, 18, 8);
            var chips = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            chips.Children.Add(statusChip);
            chips.Children.Add(acceptingChip);
            // The 30-second refresh keeps the pill current as opening hours pass. The timer is
            // stopped when the window closes.
            acceptingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            acceptingTimer.Tick += delegate { UpdateAcceptingStatus(); };
            acceptingTimer.Start();
            Closed += delegate { acceptingTimer.Stop(); };
            UpdateAcceptingStatus();
            return chips;
        }

        /// <summary>
        /// Shown in approval mode or whenever requests are pending. For example, instant mode with
        /// 2 pending still shows the button.
        /// </summary>
        private void UpdateRequestsButton(int pending)
        {
            if (requests != null) requests.Visibility = cloud != null && (cloud.JoinMode == "Approval" || pending > 0) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The order of checks decides the message. No connection comes first, then a pause with no
        /// list accepting, then closed hours, then a partial pause, and finally accepting. For
        /// example, a paused venue where some list still accepts, within open hours, shows
        /// "Accepting on some lists" in the saving colour. The pill is hidden while the companion
        /// is disabled.
        /// </summary>
        private void UpdateAcceptingStatus()
        {
            if (acceptingChip == null || cloud == null) return;
            acceptingChip.Visibility = cloud.Enabled ? Visibility.Visible : Visibility.Collapsed;
            // null: the venue is open for joining, or no opening hours exist and the
            // setting is off. Otherwise it explains why mobile joining is closed.
            string closed = cloud.HoursEnabled ? HoursClosedStatus(cloud, DateTime.Now) : null;
            bool paused = accepting != null && accepting.Paused;
            string text, detail, color;
            if (!cloudReachable) { text = "Not accepting players"; detail = "No connection to the wait list service, so phones can't join. It reconnects on its own."; color = "offline"; }
            else if (paused && !AnyListAccepting()) { text = "Not accepting players"; detail = "Stop Accepting is on. Click Reopen to take players from the app again."; color = "offline"; }
            else if (closed != null) { text = "Not accepting players"; detail = closed + "."; color = "offline"; }
            else if (paused) { text = "Accepting on some lists"; detail = "Stop Accepting is on for the other lists."; color = "saving"; }
            else { text = "Accepting players"; detail = cloud.JoinMode == "Approval" ? "Players can join from the app. Staff approve each request." : "Players can join from the app."; color = "online"; }
            string chipBack, chipText, chipDot;
            ChipColors(color, out chipBack, out chipText, out chipDot);
            acceptingText.Text = ParticipantTerms.Format(text);
            acceptingChip.ToolTip = ParticipantTerms.Format(detail + "\nClick to open Player companion settings.");
            acceptingChip.Background = ChipBrush(chipBack);
            acceptingText.Foreground = ChipBrush(chipText);
            acceptingDot.Fill = ChipBrush(chipDot);
        }

        // Why the venue isn't taking players from the phone right now, or null when
        // it is.
        private static string HoursClosedStatus(CompanionConfig config, DateTime now)
        {
            // Opening hours are keyed by day of week as an int, so Sunday is 0.
            var hours = CompanionSettingsDialog.ParseHours(config.OpenHours);
            var spans = new List<Tuple<DateTime, DateTime>>();
            // The spans cover yesterday through a week ahead. Yesterday is included so an
            // overnight span such as 20:00–02:00 that began yesterday still covers 01:00 today.
            for (int offset = -1; offset <= 7; offset++)
            {
                var day = now.Date.AddDays(offset);
                Tuple<TimeSpan, TimeSpan> bounds;
                if (!hours.TryGetValue((int)day.DayOfWeek, out bounds)) continue;
                var from = day + bounds.Item1;
                var to = day + bounds.Item2;
                // An end at or before the start belongs to the next day. For example, 20:00 to
                // 02:00 becomes 20:00 to 02:00 tomorrow.
                if (to <= from) to = to.AddDays(1);
                spans.Add(Tuple.Create(from, to));
            }
            if (spans.Any(s => s.Item1 <= now && now < s.Item2)) return null;
            var nextOpen = spans.Where(s => s.Item1 > now).OrderBy(s => s.Item1).FirstOrDefault();
            if (nextOpen == null) return "Closed, and no opening hours are set";
            // Mobile joining opens a little early, so quote that earliest time.
            var opens = nextOpen.Item1.AddMinutes(-config.EarlyJoinMinutes);
            // With an 18:00 opening and EarlyJoinMinutes of 30, joining opens at 17:30. At 17:45
            // this returns null, so the venue counts as accepting. At 17:00 the result is "Closed.
            // Mobile joining opens today at 5:30 PM".
            if (now >= opens) return null;
            return "Closed. Mobile joining opens " + AcceptingWhen(opens, now);
        }

        /// <summary>
        /// Uses en-US so AM/PM and weekday names stay the same whatever the system culture.
        /// On-the-hour times drop the minutes, so 17:00 shows "5 PM" and 17:30 shows "5:30 PM".
        /// Anything later than tomorrow gives only the weekday name.
        /// </summary>
        private static string AcceptingWhen(DateTime t, DateTime now)
        {
            var us = CultureInfo.GetCultureInfo("en-US");
            string clock = t.ToString(t.Minute == 0 ? "h tt" : "h:mm tt", us);
            if (t.Date == now.Date) return "today at " + clock;
            if (t.Date == now.Date.AddDays(1)) return "tomorrow at " + clock;
            return t.ToString("dddd", us) + " at " + clock;
        }

        public async Task<Dictionary<string, object>> LoadSavedVenueSettings(CompanionConfig connection)
        {
            return Codec.JsonObject(await CloudApi("/settings", null, connection));
        }

        /// <summary>
        /// Copies a settings reply from the service into local session settings, extra tables,
        /// participant terms, logo, companion config and address settings. Each is saved in turn.
        /// </summary>
        public void ApplySavedVenueSettings(CompanionConfig connection, Dictionary<string, object> saved)
        {
            // text gives a trimmed invariant string, or "" for a missing or null key. truth is
            // true only for an actual boolean true, so the string "true" reads as false.
            Func<string, string> text = k => saved.ContainsKey(k) && saved[k] != null
                ? Convert.ToString(saved[k], CultureInfo.InvariantCulture).Trim() : "";
            Func<string, bool> truth = k => saved.ContainsKey(k) && saved[k] is bool && (bool)saved[k];
            var data = SessionData.Settings;
            var app = data.AppSettings.Rows[0];
            // VenueName is overwritten only by a non-empty name, while Phone is always
            // overwritten, so an empty reply clears it.
            if (text("name").Length > 0) app["VenueName"] = text("name");
            app["Phone"] = text("phone");
            int minutes; if (int.TryParse(text("waitMinutes"), out minutes)) app["WaitTime"] = minutes;
            app["DeletePlayers"] = truth("autoExpire");
            string[] nameFields = { "FirstListName", "SecondListName", "ThirdListName" };
            string[] showFields = { "ShowFirstList", "ShowSecondList", "ShowThirdList" };
            var extras = AdditionalTableStore.Load();
            if (saved.ContainsKey("games") && saved["games"] != null)
                foreach (var g in Codec.Rows(saved["games"]))
                {
                    string key = Codec.Text(g, "key"), name = Codec.Text(g, "name"); bool visible = g.ContainsKey("visible") && g["visible"] is bool && (bool)g["visible"];
                    int number;
                    // "list-1" to "list-3" map to the fixed fields at index number-1; for example,
                    // "list-2" sets SecondListName and ShowSecondList. Other list numbers are
                    // ignored.
                    if (key.StartsWith("list-") && int.TryParse(key.Substring(5), out number) && number >= 1 && number <= 3)
                    { app[nameFields[number - 1]] = name; app[showFields[number - 1]] = visible; }
                    else if (key.StartsWith("extra-"))
                    {
                        string id = key.Substring(6);
                        var table = extras.FirstOrDefault(t => t.Id == id);
                        // An unknown extra table is created only if it is visible, so hidden
                        // tables unknown on this PC are not added.
                        if (table == null && !visible) continue;
                        if (table == null) { table = new AdditionalTable { Id = id }; extras.Add(table); }
                        table.Name = name; table.Visible = visible;
                    }
                }
            SessionData.SaveSettings(data);
            AdditionalTableStore.Save(extras);
            // Terms change only when both singular and plural are given, and the current place
            // name is kept.
            if (text("participantSingular").Length > 0 && text("participantPlural").Length > 0) ParticipantTerms.Save(text("participantSingular"), text("participantPlural"), ParticipantTerms.PlaceName);
            if (text("logoPng").Length > 0) VenueLogoStore.Save(Convert.FromBase64String(text("logoPng")));
            // Charity gaming state (title-bar banner, Settings dialog) arrives in
            // the same settings message.
            var c = CompanionConfig.Load();
            // Connection fields come from the given connection, not from the reply, so the
            // credentials in use are kept.
            c.Url = connection.Url; c.VenueId = connection.VenueId; c.StaffKey = connection.StaffKey;
            c.Enabled = truth("remoteEnabled");
            // Any join mode other than "Approval", including a missing one, becomes "Instant".
            c.JoinMode = text("joinMode") == "Approval" ? "Approval" : "Instant";
            c.StreetAddress = text("address"); c.City = text("city"); c.Region = text("region");
            c.Latitude = text("latitude"); c.Longitude = text("longitude");
            c.CharityGaming = truth("charityGaming");
            c.CharityName = text("charityName"); c.CharityLicense = text("charityLicense");
            c.CharityPurpose = text("charityPurpose");
            c.CharityStart = text("charityStart"); c.CharityEnd = text("charityEnd");
            c.CharityUpdatedUtc = text("charityUpdatedUtc");
            // Hours count as enabled whenever any opening hours text arrived.
            c.OpenHours = text("openHours"); c.HoursEnabled = c.OpenHours.Length > 0;
            int earlyJoin;
            if (int.TryParse(text("earlyJoinMinutes"), out earlyJoin)) c.EarlyJoinMinutes = earlyJoin;
            c.Save();
            var address = CompanionAddressSettings.Load(c.VenueId);
            address.Country = text("country"); address.PostalCode = text("postalCode");
            // With both coordinates present, the address is marked as already geocoded, so
            // SaveCompanionDetails won't resolve it again while it stays unchanged.
            if (c.Latitude.Length > 0 && c.Longitude.Length > 0) address.GeocodedFor = address.Key(c);
            address.Save(c.VenueId);
        }

        private double ListHeaderHeight { get { return compactLayout ? 46 : 62; } }

        /// <summary>
        /// Each size change reapplies the layout without forcing. The first call forces it, so the
        /// header is set up even when compact mode matches its starting value.
        /// </summary>
        private void InitializeCompactLayout()
        {
            SizeChanged += delegate { ApplyCompactLayout(false); };
            ApplyCompactLayout(true);
            InitializeHeaderClock();
        }

        private void SetCharityLines(bool oneLine)
        {
            // Does nothing unless the charity label is showing. The one-line form puts the charity
            // name and licence into one sentence.
            if (cloud == null || lblCharity.Visibility != Visibility.Visible) return;
            lblCharity.Text = oneLine
                ? "Proceeds to benefit " + cloud.CharityName + " · License#" + cloud.CharityLicense
                : CharityText(cloud.CharityName, cloud.CharityLicense);
        }

        // Local wall clock in the title bar.
        private void InitializeHeaderClock()
        {
            var us = CultureInfo.GetCultureInfo("en-US");
            // tick runs once before the timer starts, so the label is filled at once rather than
            // after the first second.
            Action tick = delegate
            {
                lblClock.Text = DateTime.Now.ToString("h:mm tt", us);
                lblClock.ToolTip = DateTime.Now.ToString("dddd, MMMM d, yyyy", us);
            };
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += delegate { tick(); };
            tick();
            timer.Start();
            Closed += delegate { timer.Stop(); };
        }

        private void ApplyCompactLayout(bool force)
        {
            // Before layout, ActualHeight is 0 and counts as not compact. Unless forced, the work
            // is skipped when the mode has not changed.
            bool compact = ActualHeight > 0 && ActualHeight < CompactHeight;
            if (compact == compactLayout && !force) return;
            compactLayout = compact;
            ApplyTvFit();

            MainHeader.Margin = new Thickness(5);
            MainHeader.LayoutTransform = compact ? new ScaleTransform(MinListScale, MinListScale) : Transform.Identity;
            lblVenueName_Copy.FontSize = compact ? 15 : 20;
            lblClock.FontSize = compact ? 26 : 32;
            var titleRow = lblVenueName_Copy.Parent as StackPanel;
            if (titleRow != null)
            {
                // The label is removed before it is re-inserted, because WPF throws when an
                // element is added to a panel that already holds it. Compact mode puts it first in
                // the row, and the full layout puts it last.
                titleRow.Children.Remove(lblVenueName_Copy);
                titleRow.Children.Insert(compact ? 0 : titleRow.Children.Count, lblVenueName_Copy);
                lblVenueName_Copy.Margin = compact ? new Thickness(0, 0, 16, 0) : new Thickness(0);
                btnChipsLeft.Margin = compact ? new Thickness(0) : new Thickness(0, 0, 16, 0);
            }
            lblAnnouncements.FontSize = compact ? 20 : 28;
            Border announcementChrome = (lblAnnouncements.Parent as FrameworkElement)?.Parent as Border;
            if (announcementChrome != null)
                announcementChrome.Padding = compact ? new Thickness(12, 6, 12, 6) : new Thickness(14, 10, 14, 10);
            foreach (var item in AcceptingGrids())
            {
                var header = item.Value == null ? null : item.Value.Parent as Grid;
                // Only header grids with exactly three rows get the new first-row height from
                // ListHeaderHeight.
                if (header != null && header.RowDefinitions.Count == 3) header.RowDefinitions[0].Height = new GridLength(ListHeaderHeight);
            }
            // Re-lay the charity banner out for the new height
            if (cloud != null) ShowCharityBanner();

            UpdateHeaderLayout();
        }
        private void InitializeTvFit()
        {
            // Unsubscribing on Closed keeps a closed window, such as one replaced by
            // ReloadAfterSettings, from still reacting to TvFit changes.
            SizeChanged += delegate { ApplyTvFit(); };
            TvFit.Changed += ApplyTvFit;
            Closed += delegate { TvFit.Changed -= ApplyTvFit; };
            ApplyTvFit();
        }

        private void FitToTv_Click(object sender, RoutedEventArgs e)
        {
            ShowTvFit();
        }
        private Thickness BaseContentMargin { get { return compactLayout ? new Thickness(10, 0, 10, 10) : new Thickness(18, 0, 18, 18); } }
    }
}
