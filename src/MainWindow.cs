/*
 * Bridges the waiting-list window and the companion cloud service. It builds the venue metadata
 * that is sent, shows a reference-counted "Working…" overlay on any window during network work,
 * and runs a sync tick. Each tick flushes journaled commands in batches, fetches a snapshot, and
 * rebuilds the local lists from it. Commands are always written to the journal file before they
 * are sent. The journal is also consulted so that unsent work is never overwritten by server data.
 * Helpers also derive phone-request counts, notify-button visibility and the order of the selected
 * row from the live cloud entries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace PokerWaitList
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the settings payload: the three fixed lists come from the AppSettings row and the
        /// additional tables follow, each with an id, a display name, a visible flag, whether it
        /// accepts players and whether phones may join it.
        /// </summary>
        object CloudMetadata(CompanionConfig config)
        {
            // Only the first AppSettings row is read, so the table is expected to hold at least
            // one row.
            var settings = SessionData.Settings.AppSettings.Rows[0];
            var lists = new List<object>();
            string[] names = { "FirstListName", "SecondListName", "ThirdListName" };
            string[] visible = { "ShowFirstList", "ShowSecondList", "ShowThirdList" };
            // The fixed lists get ids "list-1" to "list-3", taken from the matching index in the
            // names and visible arrays. Additional tables use "extra-" plus their own Id, and the
            // same id is passed to NotAccepting.
            for (int i = 0; i < 3; i++)
                lists.Add(new { id = "list-" + (i + 1), name = Convert.ToString(settings[names[i]]), visible = Convert.ToBoolean(settings[visible[i]]), acceptingPlayers = !NotAccepting("list-" + (i + 1)), remote = RemoteList(config, Convert.ToString(settings[names[i]])) });
            foreach (var table in AdditionalTables)
                lists.Add(new { id = "extra-" + table.Id, name = table.Name, visible = table.Visible, acceptingPlayers = !NotAccepting("extra-" + table.Id), remote = RemoteList(config, table.Name) });
            // The anonymous object is serialized and parsed back into a dictionary so that an
            // optional key can be added below. WaitTime is clamped to 1..1440 minutes, so 0 is
            // sent as 1 and 2000 is sent as 1440. The draw-limit date is only filled in when
            // ChipsToday has a value.
            var metadata = Codec.JsonObject(Codec.Json.DeserializeObject(Codec.Json.Serialize(new
            {
                venueName = Convert.ToString(settings["VenueName"]),
                phone = Convert.ToString(settings["Phone"]),
                enabled = config.Enabled,
                joinMode = config.JoinMode,
                deleteEntries = Convert.ToBoolean(settings["DeletePlayers"]),
                waitTimeMinutes = Math.Max(1, Math.Min(1440, Convert.ToInt32(settings["WaitTime"]))),
                participantSingular = ParticipantTerms.Current.Singular,
                participantPlural = ParticipantTerms.Current.Plural,
                city = config.City, region = config.Region, streetAddress = config.StreetAddress,
                latitude = CloudCoordinate(config.Latitude), longitude = CloudCoordinate(config.Longitude),
                charityGaming = config.CharityGaming, charityName = config.CharityName ?? "", charityLicense = config.CharityLicense ?? "",
                charityPurpose = config.CharityPurpose ?? "", charityStartDate = config.CharityStart ?? "",
                charityExpirationDate = config.CharityEnd ?? "", charityUpdatedUtc = config.CharityUpdatedUtc ?? "",
                dailyCharityDrawLimitUsd = config.ChipsToday(),
                dailyCharityDrawLimitDate = config.ChipsToday().HasValue ? CompanionConfig.CharityToday().ToString("yyyy-MM-dd") : "",
                hoursEnabled = config.HoursEnabled, openHours = config.OpenHours ?? "",
                earlyJoinMinutes = config.EarlyJoinMinutes, timeZone = TimeZoneInfo.Local.Id,
                lists
            })));
            // The logo is added only when the target (URL plus venue id) differs from the one last
            // published, or when the logo itself changed. Otherwise the payload carries no logoPng
            // key at all.
            string logo = VenueLogoStore.CompanionLogo;
            if (cloudLogoPublishedKey != config.Url + "|" + config.VenueId || cloudLogoPublished != logo) metadata["logoPng"] = logo;
            return metadata;
        }

        // A dialog open for the operator blocks background refreshes.  Their
        // own actions still run.
        bool CloudDialogOpen()
        {
            // Only owned windows count, and only the visible ones, so a hidden but still-owned
            // window does not block refreshes.
            return OwnedWindows.Cast<Window>().Any(window => window.IsVisible);
        }

        /// <summary>
        /// Builds a semi-transparent overlay with a rotating dashed ring and a caption.
        /// IsHitTestVisible on the border makes it absorb clicks aimed at the content beneath it.
        /// </summary>
        static UIElement CloudSpinner()
        {
            var ring = new Ellipse { Width = 48, Height = 48, StrokeThickness = 4, Stroke = new SolidColorBrush(Color.FromRgb(142, 180, 255)), StrokeDashArray = new DoubleCollection { 8, 18 }, StrokeDashCap = PenLineCap.Round, RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new RotateTransform(), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // The endless 0–360° rotation, one turn per 700 ms, starts only once the ring is
            // loaded into the visual tree.
            ring.Loaded += (_, __) => ((RotateTransform)ring.RenderTransform).BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, new Duration(TimeSpan.FromMilliseconds(700))) { RepeatBehavior = RepeatBehavior.Forever });
            var content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            content.Children.Add(ring);
            content.Children.Add(new TextBlock { Text = "Working…", FontSize = 16, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 14, 0, 0), Foreground = new SolidColorBrush(Color.FromRgb(234, 240, 255)) });
            return new Border { Background = new SolidColorBrush(Color.FromArgb(160, 8, 18, 34)), Child = content, IsHitTestVisible = true };
        }

        // Opens a local-only wait screen, performs the work, and then
        // restores the dialog's existing content.  The operator's form values
        // stay in their controls; no local dialog data is discarded.
        public async Task WaitForCloud(Window window, Func<Task> work)
        {
            // A null window puts the overlay on the main window itself.
            Window host = window ?? this;
            ShowCloudWait(host);
            try
            {
                // Let Windows paint the wait state before starting network work.
                // Otherwise the connection can start while the window is still
                // showing the old content, making Save and Close appear inert.
                await host.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
                while (cloudBusy && !cloudClosed) await Task.Delay(40);
                // Any exception from the work propagates to the caller, but the finally block
                // still removes the overlay.
                await work();
            }
            finally { HideCloudWait(host); }
        }

        /// <summary>
        /// Overlays are counted per window: only the first call swaps the content, and nested calls
        /// just raise the count. For example, two overlapping waits give counts 1 and 2, and the
        /// spinner is added only once.
        /// </summary>
        void ShowCloudWait(Window window)
        {
            int count;
            cloudWaitCounts.TryGetValue(window, out count);
            cloudWaitCounts[window] = count + 1;
            if (count > 0) return;
            // The current content is detached before being re-parented into the grid, because a
            // WPF element cannot belong to two parents at once.
            UIElement original = window.Content as UIElement;
            window.Content = null;
            var host = new Grid();
            // The original content goes in first, at index 0, which is the slot HideCloudWait
            // restores from. The spinner sits on top of it.
            if (original != null) host.Children.Add(original);
            host.Children.Add(CloudSpinner());
            cloudWaitHosts[window] = host;
            window.Content = host;
        }

        /// <summary>
        /// The mirror of ShowCloudWait. Calls with no outstanding count are ignored, and the
        /// original content comes back only when the count returns to zero.
        /// </summary>
        void HideCloudWait(Window window)
        {
            int count;
            if (!cloudWaitCounts.TryGetValue(window, out count) || count == 0) return;
            cloudWaitCounts[window] = --count;
            if (count > 0) return;
            Grid host;
            if (!cloudWaitHosts.TryGetValue(window, out host)) return;
            // Child 0 is the original content placed there by ShowCloudWait. It is removed from
            // the grid before it is set as the window's content again.
            UIElement original = host.Children.Count > 0 ? host.Children[0] : null;
            if (original != null) host.Children.Remove(original);
            window.Content = original;
            cloudWaitHosts.Remove(window);
        }

        /// <summary>
        /// Runs one sync. It returns false without doing anything when the companion is disabled,
        /// another tick is running, the service is closed, or this is a background tick while a
        /// dialog is open. A user-started tick ignores open dialogs. It returns true when the sync
        /// completed, even if the lists were left untouched.
        /// </summary>
        async Task<bool> CloudTick(bool user = false)
        {
            if (!cloud.Enabled || cloudBusy || cloudClosed || (!user && CloudDialogOpen())) return false;
            cloudBusy = true;
            // Editing changes may occur during this async send.  Marking busy
            // before the awaits makes those changes durable in the journal
            // instead of immediately sending an unguarded settings request.
            try
            {
                // Local edits are turned into journal commands before anything is sent, so they go
                // out in this same tick.
                CaptureChanges();
                await SendCloudSettings(user);
                while (journal.Commands.Count > 0)
                {
                    // Commands are sent oldest first, in groups of at most 100. A group is removed
                    // from the journal only after the server accepts it, and the journal file is
                    // rewritten after each group, so a crash resends only the unacknowledged
                    // group.
                    var batch = journal.Commands.Take(100).ToArray();
                    try { await CloudApi("/commands", new { commands = batch }); journal.Commands.RemoveRange(0, batch.Length); }
                    catch (CloudConflict conflict)
                    {
                        // Do not retry a conflicting command forever; discard
                        // only that command.
                        journal.Commands.RemoveAll(c => Codec.Text(c, "requestId") == conflict.Id);
                        // After the conflicting command is dropped and the journal saved, the
                        // rethrow reaches the outer catch. That catch marks the service
                        // unreachable and ends the tick.
                        ShowCloudStatus(conflict.Message, "offline");
                        Codec.Write(JournalFile, journal);
                        throw;
                    }
                    Codec.Write(JournalFile, journal);
                }
                // The blocked-phone count is kept current even while a dialog
                // is open; the lists are left alone until it closes.
                var snapshot = Codec.JsonObject(await CloudApi("/snapshot"));
                // A snapshot without a blockedPhones key counts as zero blocked phones.
                cloudBlockedPhones = snapshot.ContainsKey("blockedPhones") ? Convert.ToInt32(snapshot["blockedPhones"]) : 0;
                if (cloudClosed || CloudDialogOpen())
                {
                    return true;
                }
                // Edits made while the snapshot was loading are captured here. If any commands are
                // now pending, the snapshot is discarded so it cannot overwrite them, and the next
                // tick sends them first.
                CaptureChanges();            // Never replace pending offline work.
                if (journal.Commands.Count > 0) { ShowCloudStatus("Saving…", "saving"); return true; }
                // The order matters: entries are stored first, then charity data, then the lists
                // are rebuilt. Request counting and the banner read the freshly stored entries.
                cloudEntries = Codec.Rows(snapshot["entries"]).ToList();
                AdoptCharity(snapshot);
                ApplyCloud();
                int requestCount = NotePhoneRequests();
                UpdateRequestsButton(requestCount);
                ShowCharityBanner();
                // When charity gaming is on but no license is current, the status says so. Pending
                // phone requests are appended, for example "Connected · 3 pending".
                string state = cloud.CharityGaming && !cloud.CharityCurrent() ? "Connected · No current charity license" : "Connected";
                SetCloudReachable(true);
                ShowCloudStatus(requestCount == 0 ? state : state + " · " + requestCount + " pending", "online");
                return true;
            }
            catch (Exception ex)
            {
                SetCloudReachable(false);
                // The detailed message includes how many commands are still journaled, so the
                // operator can see that their changes are kept.
                ShowCloudStatus("Offline", "offline", "Offline / retrying · " + journal.Commands.Count + " saved changes · " + ex.Message);
                return false;
            }
            finally { cloudBusy = false; }
        }

        // This visible status is calculated from live server entries rather
        // than remembered button clicks.  A seated or removed person cannot
        // leave an old Online/Ready highlight behind.
        public void ReturnToWait(string id)
        {
            // Any earlier dismissal is cleared first, so the entry can be offered again.
            RowStatus.ClearDismissed(id);
            string code = RowStatus.Code(id);
            // Only the three notified states go back to Waiting; any other status code is left as
            // it is.
            if (code == "Ready" || code == "OnTheWay" || code == "Seating") RowStatus.Set(id, "Waiting");
        }

        /// <summary>
        /// Rebuilds the per-entry status map from the last snapshot. It records which entries are
        /// mobile, "True" in any case or "1", and which entries belong to the compact Must Move or
        /// Table Change lists.
        /// </summary>
        void ApplyDisplayedStatus()
        {
            var statuses = new List<KeyValuePair<string, string>>();
            var mobile = new List<string>();
            foreach (var entry in cloudEntries)
            {
                var id = Codec.Text(entry, "id"); statuses.Add(new KeyValuePair<string, string>(id, Codec.Text(entry, "status")));
                var m = Codec.Text(entry, "mobile");
                if (m.Equals("True", StringComparison.OrdinalIgnoreCase) || m == "1") mobile.Add(id);
            }
            RowStatus.Replace(statuses); RowStatus.SetPhone(mobile);
            // Must Move and Table Change entries form the seated list.
            RowStatus.SetSeatedList(cloudEntries.Where(entry => CompactGame(Codec.Text(entry, "gameName"))).Select(entry => Codec.Text(entry, "id")));
            // A ready command that has not reached the server yet still
            // shows as Ready locally.
            if (journal == null) return;
            // Commands still in the journal override the server status, so a ready command that
            // has not been sent yet shows as Ready. An entry already at Ready, OnTheWay or Seating
            // is not downgraded.
            foreach (var c in journal.Commands)
            {
                var kind = Codec.Text(c, "kind"); var entryId = Codec.Text(c, "entryId"); var current = RowStatus.Code(entryId);
                if (kind == "ready" && current != "Ready" && current != "OnTheWay" && current != "Seating") RowStatus.Set(entryId, "Ready");
            }
        }

        static string CloudName(Dictionary<string, object> e)
        {
            // Emoji are stripped before trimming. A name that becomes empty is shown as "Player".
            var n = NameCase.StripEmoji(Codec.Text(e, "displayName")).Trim();
            return n.Length == 0 ? "Player" : n;
        }

        /// <summary>
        /// Replaces every list with the snapshot's entries. cloudApplying is set for the whole
        /// rebuild and cleared in finally, even if a save throws.
        /// </summary>
        void ApplyCloud()
        {
            cloudApplying = true;
            try
            {
                // The selection is remembered before the tables are cleared. The grids are rebound
                // further down.
                RememberGridSelection();
                foreach (var pair in CloudTables())
                {
                    pair.Value.Clear();
                    // Pending entries are awaiting approval and do not belong
                    // in the waiting lists.  They still travel through the
                    // snapshot and status screens.  Held removals stay out too.
                    foreach (var e in cloudEntries.Where(e => Codec.Text(e, "gameKey") == pair.Key && Codec.Text(e, "status") != "Pending" && !IsHeldRemoval(Codec.Text(e, "id"))))
                    {
                        // Local IDs are renumbered from 1 in snapshot order, and the server id is
                        // kept in CloudId.
                        var row = pair.Value.NewRow(); row["ID"] = pair.Value.Rows.Count + 1; row["CloudId"] = Codec.Text(e, "id");
                        row["Name"] = CloudName(e);
                        bool arrived = Convert.ToBoolean(e["arrivalConfirmed"]);
                        // IsHere holds the inverse of arrivalConfirmed: true means the person has
                        // not confirmed arrival. TrySelectedPlayer and FirstPhoneHereId invert it
                        // back.
                        row["IsHere"] = !arrived;
                        // The join time is shown only for entries that have not arrived and are
                        // not on a compact list. Everyone else gets a blank.
                        row["Date"] = arrived || CompactGame(Codec.Text(e, "gameName")) ? "" : CloudTime(e);
                        row["IsDeleted"] = "0"; pair.Value.Rows.Add(row);
                    }
                    // AcceptChanges marks the rebuilt rows as unchanged before the data set is
                    // saved.
                    pair.Value.AcceptChanges(); SessionData.Save(pair.Value.DataSet);
                }
                foreach (var table in AdditionalTables)
                {
                    // Additional tables apply the same filters as the fixed lists. CalledIn plays
                    // the role that IsHere plays for rows, and compact tables get a null Date.
                    table.Players = cloudEntries
                        .Where(e => Codec.Text(e, "gameKey") == "extra-" + table.Id && Codec.Text(e, "status") != "Pending" && !IsHeldRemoval(Codec.Text(e, "id")))
                        .Select(e => new AdditionalPlayer { CloudId = Codec.Text(e, "id"), Name = CloudName(e), CalledIn = !Convert.ToBoolean(e["arrivalConfirmed"]), Date = Convert.ToBoolean(e["arrivalConfirmed"]) || table.IsCompact ? null : CloudTime(e) }).ToList();
                }
                AdditionalTableStore.Save(AdditionalTables);
                ApplyDisplayedStatus(); SyncHereClock(); bindGrids(); RefreshAdditionalPlayers();
                // The resulting player set, with held removals added back, is stored as the
                // observed baseline. Later calls to CaptureChanges can then diff against what the
                // server last showed.
                journal.Observed = WithHeldRemovals(CapturePlayers()); Codec.Write(JournalFile, journal);
            }
            finally { cloudApplying = false; }
        }

        /// <summary>
        /// Formats the join time as a local clock time, for example a UTC value shown as "7:05 PM"
        /// in the local zone. The time zone is the machine's local zone.
        /// </summary>
        static string CloudTime(Dictionary<string, object> e)
        {
            // The join time arrives in UTC.  Keeping that kind makes the
            // conversion to local time happen exactly once.
            var joined = DateTime.Parse(Codec.Text(e, "joinedUtc"), null, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime();
            return joined.ToString("h:mm tt");
        }

        /// <summary>
        /// Null is treated as empty. The match ignores case and surrounding spaces, so " must move
        /// " counts as compact.
        /// </summary>
        static bool CompactGame(string name)
        {
            name = (name ?? "").Trim();
            return name.Equals("Must Move", StringComparison.OrdinalIgnoreCase) || name.Equals("Table Change", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The config parameter is not read. Only the name decides whether the list is offered, so
        /// every list except Must Move, matched case-insensitively, is open to phones.
        /// </summary>
        static bool RemoteList(CompanionConfig config, string name)
        {
            // The Must Move list is never offered to phones.
            return !(name ?? "").Trim().Equals("Must Move", StringComparison.OrdinalIgnoreCase);
        }

        // Only people who joined remotely ask the operator to approve or
        // reject.
        bool MobileJoinRequest(Dictionary<string, object> e)
        {
            // Seated statuses and any other status are excluded. So are entries on Must Move and
            // entries without a mobile flag.
            string status = Codec.Text(e, "status");
            if (status != "Pending" && status != "Waiting" && status != "Ready" && status != "OnTheWay") return false;
            if (!RemoteList(cloud, Codec.Text(e, "gameName"))) return false;
            var mobile = Codec.Text(e, "mobile");
            return mobile.Equals("True", StringComparison.OrdinalIgnoreCase) || mobile == "1";
        }

        // The request and notification queue cover only people who asked
        // to join from the phone queue.
        void ShowCloudRequests()
        {
            // When the companion is disabled, only an alert is shown and no window opens.
            if (!cloud.Enabled) { AppAlert.Show(this, ParticipantTerms.Format("Enable the player companion in its settings first.")); return; }
            var w = new Window { Title = "Mobile requests and seat notifications", Owner = this, Width = 650, Height = 550, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var panel = new StackPanel { Margin = new Thickness(18) }; w.Content = new ScrollViewer { Content = panel };
            foreach (var e in cloudEntries.Where(MobileJoinRequest))
            {
                panel.Children.Add(new TextBlock { Text = Codec.Text(e, "displayName") + " · " + Codec.Text(e, "gameName") + " · " + Codec.Text(e, "status"), Margin = new Thickness(0, 12, 0, 4) });
                // Pending requests get Approve and Reject. Requests that are already accepted get
                // a single "Available" button, which sends the ready command.
                var commands = Codec.Text(e, "status") == "Pending" ? new[] { "approve", "reject" } : new[] { "ready" };
                foreach (string command in commands)
                {
                    var b = new Button { Content = command == "ready" ? "Available" : command == "approve" ? "Approve" : "Reject", Margin = new Thickness(3) };
                    // Each handler captures its own command and entry. A successful send closes
                    // this window, which SendOperatorCommand does.
                    panel.Children.Add(b); b.Click += async delegate { await SendOperatorCommand(w, command, Codec.Text(e, "id")); };
                }
                var block = new Button { Content = "Block", Margin = new Thickness(3), ToolTip = "Remove this person and stop their phone from joining your lists" };
                panel.Children.Add(block);
                // Blocking needs a confirmation. Cancelling the confirmation sends nothing.
                block.Click += async delegate { var result = new ConfirmWindow { Owner = w, Message = ParticipantTerms.Format("Remove this participant from the venue queue and block their phone from joining again?") }; if (result.ShowDialog() == true) await SendOperatorCommand(w, "block", Codec.Text(e, "id")); };
            }
            CompanionWindowStyle.Apply(w);
            w.ShowDialog();
        }

        /// <summary>
        /// The value comes from the last snapshot or the last blocks lookup. It is zero until one
        /// of them has run.
        /// </summary>
        public int BlockedPhones { get { return cloudBlockedPhones; } }

        /// <summary>
        /// Throws when the companion is off. Otherwise it fetches the blocked players and updates
        /// the cached count from how many rows came back.
        /// </summary>
        public async Task<List<Dictionary<string, object>>> LoadBlockedPlayers()
        {
            if (cloud == null || !cloud.Enabled) throw new Exception(ParticipantTerms.Format("Enable the player companion first."));
            var rows = Codec.Rows(Codec.JsonObject(await CloudApi("/blocks"))["players"]).ToList();
            cloudBlockedPhones = rows.Count;           // Keep the setting status current.
            return rows;
        }

        public Task UnblockPlayer(string playerId)
        {
            // Unblocking targets a player rather than an entry, so the entry id is null and the
            // player id travels as an extra field pair.
            return SendCommand("unblock", null, "playerId", playerId);
        }

        async Task SendCommand(string kind, string entryId, params object[] fields)
        {
            // A missing config, a disabled companion and a missing journal all raise the same
            // message.
            if (cloud == null || !cloud.Enabled || journal == null) throw new Exception(ParticipantTerms.Format("Enable the player companion first."));
            // The command is journaled and saved before any network call. If the service cannot be
            // reached, it is sent on reconnect.
            string id = Enqueue(kind, entryId, fields);
            // The journal is saved before the network attempt, so the command survives even if the
            // app closes while sending.
            Codec.Write(JournalFile, journal);
            // A false result is reported as an error even though the command stays journaled, so
            // callers show the message and the change is retried on reconnect.
            if (!await CommandAccepted(id)) throw new Exception("Could not reach the companion service. The change is saved and will be sent when it reconnects.");
        }

        // The operator's answer to a phone request, sent from the requests window (owner).
        async Task SendOperatorCommand(Window owner, string command, string entryId)
        {
            try
            {
                // The overlay covers the requests window while the command is sent.
                await WaitForCloud(owner, () => SendCommand(command, entryId));
                // Closed before the sync, which leaves the lists alone while a dialog is open.
                owner.Close();
                // This tick runs as user-started, so it is not skipped for an open dialog, and any
                // failure lands in the alert below.
                await CloudTick(true);
            }
            catch (Exception ex) { AppAlert.Show(owner, ex.Message); }
        }

        // A small overlay keeps the main operator buttons at their original
        // size while making waiting approvals noticeable.
        void AddRequestBadge(Button button)
        {
            // The button's existing content is moved into a grid, with the badge layered in the
            // top-right corner.
            var cell = new Grid();
            UIElement content = button.Content as UIElement;
            button.Content = null;
            if (content != null) cell.Children.Add(content);
            // The badge and its text are kept in fields so NotePhoneRequests can update them on
            // each poll. It starts collapsed and does not take clicks, so the button still
            // receives them.
            requestBadgeText = new TextBlock
            {
                FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            requestBadge = new Border
            {
                Child = requestBadgeText, Background = new SolidColorBrush(Color.FromRgb(209, 52, 56)),
                CornerRadius = new CornerRadius(9), MinWidth = 18, Height = 18, Padding = new Thickness(4, 0, 4, 0),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 2, 0), Visibility = Visibility.Collapsed, IsHitTestVisible = false
            };
            cell.Children.Add(requestBadge);
            button.Content = cell;
        }

        // A new phone request produces the system alert sound; already-seen
        // requests do not repeat it on every poll.
        int NotePhoneRequests()
        {
            // Collects the ids of pending mobile requests, compared case-insensitively.
            var r = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in cloudEntries) if (Codec.Text(e, "status") == "Pending" && MobileJoinRequest(e)) r.Add(Codec.Text(e, "id"));
            // On the first call there is no earlier set, so existing requests make no sound.
            // Later, one sound plays if any id is new, however many new ids there are.
            if (heardRequestIds != null) foreach (var id in r) if (!heardRequestIds.Contains(id)) { System.Media.SystemSounds.Asterisk.Play(); break; }
            heardRequestIds = r;
            // The badge is hidden at zero and caps its text, so 12 requests show "9+".
            if (requestBadge != null) { requestBadge.Visibility = r.Count > 0 ? Visibility.Visible : Visibility.Collapsed; requestBadgeText.Text = r.Count > 9 ? "9+" : r.Count.ToString(); }
            return r.Count;
        }

        /// <summary>
        /// The three fixed grids take their title from their labels, and additional grids use their
        /// table's name. An unknown grid is called "this list".
        /// </summary>
        string ListTitle(DataGrid grid)
        {
            if (grid == dataGrid1) return Convert.ToString(lblGame1.Content);
            if (grid == dataGrid2) return Convert.ToString(lblGame2.Content);
            if (grid == dataGrid3) return Convert.ToString(lblGame3.Content);
            var table = additionalGrids.FirstOrDefault(pair => pair.Value == grid).Key;
            return table == null ? "this list" : table.Name;
        }

        // Whether the entry with this id joined from a phone.
        bool PhonePlayer(string id)
        {
            // Blank ids and ids not found in the snapshot both count as not a phone player.
            if (string.IsNullOrWhiteSpace(id)) return false;
            var entry = cloudEntries.FirstOrDefault(e => string.Equals(Codec.Text(e, "id"), id, StringComparison.OrdinalIgnoreCase));
            if (entry == null) return false;
            var mobile = Codec.Text(entry, "mobile");
            return mobile.Equals("True", StringComparison.OrdinalIgnoreCase) || mobile == "1";
        }

        // Determine from the durable row, never from whether a phone is
        // currently connected.
        bool TrySelectedPlayer(DataGrid grid, out string id, out bool here)
        {
            // The out values are reset first, so callers get null and false whenever this returns
            // false.
            id = null; here = false;
            if (grid == null) return false;
            var row = grid.SelectedItem as DataRowView;
            if (row != null)
            {
                // Rows that are deleted or detached can no longer be read, so they are rejected
                // before any column is accessed.
                if (row.Row.RowState == DataRowState.Deleted || row.Row.RowState == DataRowState.Detached) return false;
                id = Convert.ToString(row["CloudId"]);
                // A null IsHere is read as not here. Otherwise "here" is the inverse of the stored
                // flag, meaning arrival confirmed.
                here = !row.Row.IsNull("IsHere") && !Convert.ToBoolean(row["IsHere"]);
                return !string.IsNullOrWhiteSpace(id);
            }
            // When the selection is not a DataRowView, the grid is treated as an additional table.
            // Its item's CalledIn flag gives the answer.
            var player = grid.SelectedItem as AdditionalPlayer;
            if (player == null) return false;
            id = player.CloudId; here = !player.CalledIn;
            return !string.IsNullOrWhiteSpace(id);
        }

        /// <summary>
        /// Walks the grid in display order and returns the first phone player whose arrival is
        /// confirmed. It returns null when there is none.
        /// </summary>
        string FirstPhoneHereId(DataGrid grid)
        {
            if (grid == null) return null;
            foreach (var item in grid.Items)
            {
                var row = item as DataRowView;
                if (row != null)
                {
                    // Rows are skipped when they are deleted or detached, have a null IsHere, or
                    // have not confirmed arrival (IsHere true).
                    if (row.Row.RowState == DataRowState.Deleted || row.Row.RowState == DataRowState.Detached
                        || row.Row.IsNull("IsHere") || Convert.ToBoolean(row["IsHere"])) continue;
                    var id = Convert.ToString(row["CloudId"]);
                    if (!PhonePlayer(id)) continue;
                    return id;
                }
                var player = item as AdditionalPlayer;
                if (player != null && !player.CalledIn && PhonePlayer(player.CloudId)) return player.CloudId;
            }
            return null;
        }

        void UpdateNotifyButton()
        {
            // Without a notify button, nothing is updated.
            if (notifyButton == null) return;
            // Mouse-down and mouse-up can bracket this polling operation.
            // Updating an auto-size button while it is pressed can change its
            // own visual size and complete the click as a grid drop.
            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                // At most one deferred refresh is queued while the mouse is held down. It runs at
                // ApplicationIdle, and if the button is still pressed then it queues itself again.
                if (notifyRefreshQueued) return;
                notifyRefreshQueued = true;
                Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => { notifyRefreshQueued = false; UpdateNotifyButton(); }));
                return;
            }
            string id = null; bool here = false;
            bool selected = chosenTable != null && TrySelectedPlayer(chosenTable, out id, out here);
            // The button is shown only for a selected phone player who has confirmed arrival, has
            // not been dismissed, and is not already OnTheWay or Seating.
            bool phone = selected && here && PhonePlayer(id) && !RowStatus.Dismissed(id) && RowStatus.Code(id) != "OnTheWay" && RowStatus.Code(id) != "Seating";
            notifyButton.Visibility = phone ? Visibility.Visible : Visibility.Collapsed;
        }

        string SelectedName(DataGrid grid)
        {
            var row = grid.SelectedItem as DataRowView;
            if (row != null) return Convert.ToString(row["Name"]);
            var player = grid.SelectedItem as AdditionalPlayer;
            // When nothing usable is selected, the singular participant term is returned instead
            // of a name.
            return player == null ? ParticipantTerms.Current.Singular : player.Name;
        }

        bool SelectedIsFirst(DataGrid grid)
        {
            var row = grid.SelectedItem as DataRowView;
            // A row at index 0, or one no longer in its table (-1), counts as first.
            if (row != null) return row.Row.Table.Rows.IndexOf(row.Row) <= 0;
            var t = additionalGrids.FirstOrDefault(pair => pair.Value == grid).Key;
            var player = grid.SelectedItem as AdditionalPlayer;
            // A grid that is not an additional table, an empty selection, and a player not in the
            // list all count as first.
            return t == null || player == null || t.Players.IndexOf(player) <= 0;
        }

        /// <summary>
        /// Moves the selected entry to position 0 of its own list and saves. Selection is restored
        /// in finally, so it also runs after the early returns.
        /// </summary>
        void MoveSelectedToTop(DataGrid grid)
        {
            RememberGridSelection();
            try
            {
            var row = grid.SelectedItem as DataRowView;
            if (row != null)
            {
                var table = row.Row.Table;
                int old = table.Rows.IndexOf(row.Row); if (old <= 0) return;
                // A row cannot be reinserted once removed, so a copy with the same values is
                // inserted instead.
                var replacement = table.NewRow(); replacement.ItemArray = row.Row.ItemArray;
                // Constraints are turned off while the old row and its copy briefly share key
                // values. The previous setting comes back in finally.
                bool enforce = table.DataSet.EnforceConstraints; table.DataSet.EnforceConstraints = false;
                // Resequence runs after the move, and AcceptChanges then commits the new order
                // before the data set is saved.
                try { table.Rows.RemoveAt(old); table.Rows.InsertAt(replacement, 0); SessionData.Resequence(table); table.AcceptChanges(); }
                finally { table.DataSet.EnforceConstraints = enforce; }
                SessionData.Save(table.DataSet); return;
            }
            var t = additionalGrids.FirstOrDefault(pair => pair.Value == grid).Key;
            var player = grid.SelectedItem as AdditionalPlayer; if (t == null || player == null) return;
            int index = t.Players.IndexOf(player); if (index <= 0) return;
            // Additional tables reorder their Players list directly and then persist it.
            t.Players.RemoveAt(index); t.Players.Insert(0, player); SaveAdditionalPlayers();
            }
            finally { RestoreGridSelection(); }
        }
    }
}
