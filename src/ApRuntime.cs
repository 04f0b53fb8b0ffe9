/*
 * Bridges a multiworld server connection and the game. Update drains the JSON messages that
 * ApSession queues and handles them on the main thread. A RoomInfo packet is answered with
 * Connect, and OnConnected loads the seed's item, map, achievement and goal tables from slot_data,
 * which ReceivedItems then uses to translate item ids into GameState grants. Once a second while
 * joined, grants that failed are retried and a GameState snapshot is compared with the sent and
 * server-checked locations to send LocationChecks. A watermark persisted in Plugin.AppliedItems
 * and tied to one seed and slot by Plugin.AppliedSeed keeps items from being granted twice across
 * restarts, while death and knockback links travel as Bounce packets driven by polled player
 * health.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using SaveFileKind = MilkshakeDev.UnityUtilities.Util.PlayerDataUtil.SaveFileKind;
using UnityEngine;

namespace SoulstoneAP
{
    /// <summary>
    /// The live AP connection, kept alive across title screens on a persistent
    /// MonoBehaviour. It owns the ApSession (worker thread + sockets), performs
    /// the AP handshake, grants received items and reports cleared maps as checks.
    /// </summary>
    public sealed class ApRuntime : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake. ShowNotice reads it statically and does nothing while it is null.
        /// </summary>
        private static ApRuntime _instance;
        /// <summary>
        /// Its Incoming queue is drained only from Update, so every message handler below runs on
        /// the main thread.
        /// </summary>
        private readonly ApSession _session = new ApSession();
        /// <summary>
        /// Location ids sent on this connection. HashSet.Add returning true is how ReportChecks
        /// recognises an id as new, so each check is sent at most once per connection. Connect and
        /// OnConnected both clear it.
        /// </summary>
        private readonly HashSet<int> _sentChecks = new HashSet<int>();
        /// <summary>
        /// Locations the server listed as already checked in its Connected packet. IsChecked
        /// consults this set together with _sentChecks.
        /// </summary>
        private readonly HashSet<int> _checkedLocations = new HashSet<int>();
        /// <summary>
        /// True from a Connected packet until Disconnect or the next Connect. It gates chat, grant
        /// retries, check reports and link polling.
        /// </summary>
        private bool _joined;
        /// <summary>
        /// Makes TryAutoConnect run on the first Update only, whatever its outcome.
        /// </summary>
        private bool _autoConnectTried;
        /// <summary>
        /// Next unscaled time for the once-a-second grant retry, check report and save attempt.
        /// </summary>
        private float _nextPoll;

        /// <summary>
        /// Server item names seen in ReceivedItems, matched case-insensitively by HasReceivedItem.
        /// It is cleared on each Connected and rebuilt from the server's replay.
        /// </summary>
        private readonly HashSet<string> _receivedItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // map name -> its location id (from slot_data's "maps")
        private readonly Dictionary<string, int> _mapLocations = new Dictionary<string, int>();
        /// <summary>
        /// Achievement id to location id, from slot_data's "achievements". A value that is not a
        /// number becomes 0.
        /// </summary>
        private readonly Dictionary<string, int> _achievementLocations = new Dictionary<string, int>();
        /// <summary>
        /// Goal map names from slot_data's goal_maps, with a leading "Clear " removed so they match
        /// the keys of _mapLocations.
        /// </summary>
        private readonly List<string> _goalMaps = new List<string>();
        /// <summary>
        /// The location ids that GoalTotal counts and GoalCleared tests.
        /// </summary>
        private readonly List<int> _goalLocations = new List<int>();
        private string _goalLabel = "maps";
        private string _serverLabel = "";
        /// <summary>
        /// Both link flags come from slot_data and start off on each parse. PollLinks does nothing
        /// unless one is set, and OnBounce ignores a tag whose flag is off.
        /// </summary>
        private bool _deathLinkEnabled;
        private bool _knockbackLinkEnabled;
        /// <summary>
        /// Edge detector for death. A DeathLink bounce goes out only on the poll where the player
        /// first reads as dead.
        /// </summary>
        private bool _wasDead;
        /// <summary>
        /// Earliest time another KnockbackLink may be sent. This keeps sends at least 5 seconds
        /// apart.
        /// </summary>
        private float _nextKnockbackSend;
        private float _nextLinkPoll;
        /// <summary>
        /// Until this time Status appends _effectNotice. ShowNotice sets it 6 seconds ahead.
        /// </summary>
        private float _effectNoticeUntil;
        // server item id -> our game-side command
        private readonly Dictionary<int, string> _itemCommands = new Dictionary<int, string>();
        /// <summary>
        /// Map names granted by items on this connection, mirrored into GameState.GrantedMaps.
        /// While maps are gated, ReportChecks holds back a cleared map's check until its name is
        /// here.
        /// </summary>
        private readonly HashSet<string> _grantedMaps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Grants that GameState refused, kept with their server index. RetryPendingGrants tries
        /// them each second, and SaveHeld mirrors their indices into config.
        /// </summary>
        private readonly List<PendingGrant> _pendingGrants = new List<PendingGrant>();
        /// <summary>
        /// Cap on _events. NoteEvent drops the oldest lines once the count goes past it.
        /// </summary>
        private const int MaxLogLines = 200;
        private readonly List<EventLine> _events = new List<EventLine>();
        /// <summary>
        /// Oldest-first list of at most 24 entries, filled by NoteFeed. The live list is returned,
        /// not a copy.
        /// </summary>
        public List<FeedEntry> Feed { get { return _feed; } }
        public string EventLog
        {
            // Rebuilt on every read. Lines are joined oldest first, one per line, and each is
            // wrapped in a rich-text colour tag from ColorOf, so a check line becomes
            // <color=#7BE0A3>You cleared ...</color>. EventLogVersion changes whenever the content
            // does.
            get
            {
                if (_events.Count == 0) return "";
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < _events.Count; i++)
                {
                    if (i > 0) sb.Append('\n');
                    sb.Append("<color=#" + ColorOf(_events[i].Class) + ">")
                      .Append(_events[i].Text).Append("</color>");
                }
                return sb.ToString();
            }
        }
        /// <summary>
        /// Bumped on every NoteEvent and when the log is cleared on join.
        /// </summary>
        public int EventLogVersion { get; private set; }
        private readonly Dictionary<int, string> _playerNames = new Dictionary<int, string>();
        /// <summary>
        /// Our slot number from the Connected packet. It stays -1 until that packet arrives.
        /// </summary>
        private int _ourSlot = -1;
        private readonly List<FeedEntry> _feed = new List<FeedEntry>();
        private AudioSource _audio;
        private AudioClip _goodTone;
        private AudioClip _badTone;
        /// <summary>
        /// Time at which MaybeSave writes the game's save files. A negative value means no save is
        /// due.
        /// </summary>
        private float _saveAt = -1f;
        /// <summary>
        /// Set from slot_data's maps_default. When true, every map was unlocked at join and
        /// ReportChecks never holds a map check back.
        /// </summary>
        private bool _mapsAreDefault;
        /// <summary>
        /// Limits the sound-failure warning to a single log line for this object.
        /// </summary>
        private bool _soundWarned;
        /// <summary>
        /// Chime rate limit. A tone requested within 0.4 seconds of the last one is skipped.
        /// </summary>
        private float _nextChime;
        private string _joinStatus = "";
        private string _slotName = "";
        /// <summary>
        /// Health at the previous link poll. A value of -1 means there is no reading yet, so the
        /// first reading is never counted as a hit.
        /// </summary>
        private float _lastHealth = -1f;

        private string _effectNotice = "";

        /// <summary>
        /// Pointer constructor for a managed type backed by a native object. It only passes the
        /// pointer to the base class.
        /// </summary>
        public ApRuntime(IntPtr ptr) : base(ptr)
        {
        }

        public static ApRuntime Instance { get { return _instance; } }

        /// <summary>Shown on the title screen and in logs.</summary>
        public string Status
        {
            // While the session has a retry countdown, its own status wins. When joined, the
            // plugin version and join summary are shown, with the effect notice appended during
            // its 6 seconds.
            get
            {
                if (_session.RetrySeconds > 0) return _session.Status;
                return _joined ? "In game (v" + Plugin.Version + "): " + _joinStatus
                        + (Time.unscaledTime < _effectNoticeUntil ? " | " + _effectNotice : "")
                    : _session.Status;
            }
        }
        public bool IsRunning { get { return _session.IsRunning; } }
        public bool IsJoined { get { return _joined; } }
        public string ServerLabel { get { return _serverLabel; } }
        public int RetrySeconds { get { return _session.RetrySeconds; } }
        /// <summary>
        /// The checks run in order. A retry countdown outranks any connection state, and a running
        /// session that is connected but not yet joined reports "joining".
        /// </summary>
        public string Phase
        {
            get
            {
                if (!_session.IsRunning) return "off";
                if (_session.RetrySeconds > 0) return "retrying";
                if (!_session.Connected) return "connecting";
                if (!_joined) return "joining";
                return "joined";
            }
        }

        public int GoalTotal { get { return _goalLocations.Count; } }
        public string GoalLabel { get { return _goalLabel; } }

        /// <summary>
        /// Recomputed on every read. A goal location counts when we sent it or the server listed it
        /// as checked, so goal locations {A, B, C} with only B checked give 1 of GoalTotal 3.
        /// </summary>
        public int GoalCleared
        {
            get
            {
                int done = 0;
                foreach (int id in _goalLocations)
                    if (IsChecked(id)) done++;
                return done;
            }
        }

        /// <summary>
        /// The most recent Awake wins, and Instance and ShowNotice use that object.
        /// </summary>
        private void Awake()
        {
            _instance = this;
        }

        // ------------------------------------------------------------------
        // Connection control (driven by the title-screen menu)
        // ------------------------------------------------------------------

        public void Connect(string host, int port, string slot, string password)
        {
            // Resets per-connection state before starting, so tables from a previous slot cannot
            // carry into the new one. _checkedLocations and _receivedItems are reset later in
            // OnConnected, and pending grants only when SyncAppliedSeed sees a new seed.
            _sentChecks.Clear();
            _slotName = slot;
            _serverLabel = host + ":" + port;
            _goalMaps.Clear();
            _goalLocations.Clear();
            _goalLabel = "maps";
            _wasDead = false;
            _lastHealth = -1f;
            _joined = false;
            _itemCommands.Clear();
            _mapLocations.Clear();
            _achievementLocations.Clear();
            _joinStatus = "";
            // The handshake continues asynchronously. The server's RoomInfo reaches HandleMessage,
            // which answers with SendConnect.
            _session.Start(host, port, slot, password);
        }

        /// <summary>Send a text command to the AP server (eg !help), as if typed in a client.</summary>
        public void SendChat(string command)
        {
            // Null and blank commands are dropped without a log line. Anything else is sent only
            // while joined and connected, and a refusal is noted in the event log.
            command = (command ?? "").Trim();
            if (command.Length == 0) return;
            if (!_joined || !_session.IsRunning || !_session.Connected)
            {
                NoteEvent("Not connected - chat command not sent.", "chat");
                return;
            }
            // A Say packet, wrapped in a one-element array because the protocol sends packets as a
            // JSON list.
            string packet = new Json().StartObject()
                .Name("cmd").Value("Say").Name("text").Value(command)
                .EndObject().ToString();
            _session.Send("[" + packet + "]");
            NoteEvent("> " + command, "chat");
        }

        public void Disconnect()
        {
            // Stops the session first, then clears the joined flag and goal data so the UI shows
            // no goals until the next join. Item tables, the event log and the feed are kept.
            _session.Stop();
            _joined = false;
            _joinStatus = "";
            _goalMaps.Clear();
            _goalLocations.Clear();
            _goalLabel = "maps";
        }

        // ------------------------------------------------------------------
        // Pump: main thread drains queues and maps messages to actions
        // ------------------------------------------------------------------

        private void Update()
        {
            // Tried once, on the first frame this object updates.
            if (!_autoConnectTried)
            {
                _autoConnectTried = true;
                TryAutoConnect();
            }

            // Drained every frame so messages are handled promptly. The slower work below runs at
            // most once a second.
            DrainIncoming();

            if (Time.unscaledTime >= _nextPoll)
            {
                _nextPoll = Time.unscaledTime + 1f;
                // Retries run before the report. A map item that lands on a retry therefore lets
                // its held check go out in the same pass.
                if (_joined) { RetryPendingGrants(); ReportChecks(); }
                // Runs even when not joined, so a save scheduled before a disconnect still
                // happens.
                MaybeSave();
            }

            // Link polling runs on its own quarter-second timer.
            PollLinks();
        }

        private void MaybeSave()
        {
            // _saveAt is set one or two seconds after a successful grant, so a burst of grants
            // shares one save.
            if (_saveAt < 0f || Time.unscaledTime < _saveAt) return;
            // 3 = PROFILE, 13 = STATISTICS, 4 = ACHIEVEMENTS, 2 = CURRENCY.
            string result = GameState.Save(new SaveFileKind[] { SaveFileKind.PROFILE, SaveFileKind.STATISTICS,
                SaveFileKind.ACHIEVEMENTS, SaveFileKind.CURRENCY });
            // Results are matched by text. A result starting with OK clears the schedule, one
            // containing BUSY retries after 1 second, and anything else retries after 5.
            if (result.StartsWith("OK", StringComparison.Ordinal))
            {
                _saveAt = -1f;
                Plugin.Logger?.LogInfo("AP: profile saved after item grants");
            }
            else if (result.Contains("BUSY"))
            {
                _saveAt = Time.unscaledTime + 1f;   // retry shortly
            }
            else
            {
                _saveAt = Time.unscaledTime + 5f;   // not ready; try again later
            }
        }

        private void TryAutoConnect()
        {
            // Needs both the AutoConnect setting and a non-blank slot name.
            if (!Plugin.AutoConnect.Value) return;
            if (string.IsNullOrWhiteSpace(Plugin.Slot.Value)) return;
            // Server is read as host:port. A value with no colon, or with a port that is not a
            // number, uses 38281.
            string[] pair = (Plugin.Server.Value ?? "localhost:38281")
                .Trim().Split(new char[] { ':' });
            string host = pair[0];
            int port = 38281;
            if (pair.Length > 1)
            {
                if (!int.TryParse(pair[1], out port)) port = 38281;
            }
            Plugin.Logger?.LogInfo("AP: auto-connecting to " + host + ":" + port
                + " as '" + Plugin.Slot.Value + "'");
            Connect(host, port, Plugin.Slot.Value, Plugin.Password.Value ?? "");
        }

        /// <summary>
        /// Retry items that arrived while no run was active, saving whenever
        /// one finally lands so the licence survives a crash.
        /// </summary>
        private void RetryPendingGrants()
        {
            // Tries every held grant again, in order, through GameState.Grant.
            if (_pendingGrants.Count == 0) return;
            bool changed = false;
            // Steps i back after RemoveAt, so the entry that slides into this position is not
            // skipped.
            for (int i = 0; i < _pendingGrants.Count; i++)
            {
                PendingGrant grant = _pendingGrants[i];
                string result = GameState.Grant(grant.Command);
                if (result.StartsWith("OK", StringComparison.Ordinal))
                {
                    Plugin.Logger?.LogInfo("AP: (retried) " + grant.Command + " -> " + result);
                    RememberItem(grant.Command);
                    // SaveHeld records the smaller held set before the watermark moves.
                    // AdvanceApplied only raises the watermark, so retrying an index lower than
                    // the current watermark changes nothing.
                    _pendingGrants.RemoveAt(i);
                    SaveHeld();
                    AdvanceApplied(grant.Index + 1);   // only once it actually applies
                    // A landed retry schedules a game save one second out.
                    _saveAt = Time.unscaledTime + 1f;
                    changed = true;
                    i--;
                }
            }
            // Config is written once after the loop, not once per grant.
            if (changed) Plugin.Instance?.Config.Save();
        }

        /// <summary>Keeps the held indices in the config, so that a restart grants them when the
        /// server sends them again.</summary>
        private void SaveHeld()
        {
            // Stores the held indices as a comma list, so held grants at 3 and 7 become "3,7". An
            // empty list stores "".
            Plugin.HeldItems.Value = string.Join(",", _pendingGrants.ConvertAll(p => p.Index.ToString()));
        }

        private static bool IsHeld(int index)
        {
            // Splits the stored list on every call and matches the index's decimal text exactly,
            // so 1 does not match "12".
            return Array.IndexOf(Plugin.HeldItems.Value.Split(','), index.ToString()) >= 0;
        }

        /// <summary>Advance the applied watermark, never backwards.</summary>
        private void AdvanceApplied(int count)
        {
            // The watermark is a count: handling item index 4 sets it to 5. Lower values are
            // ignored, so a late retry of index 2 leaves a watermark of 5 as it is.
            if (count <= Plugin.AppliedItems.Value) return;
            Plugin.AppliedItems.Value = count;
        }

        private static ManualLogSource Log { get { return Plugin.Logger; } }

        /// <summary>
        /// Each queued string may hold a JSON array of packets or a single packet, which is wrapped
        /// in a list. A parse error skips only that string and a handler exception skips only that
        /// packet, so one bad message does not stop the drain.
        /// </summary>
        private void DrainIncoming()
        {
            string raw;
            while (_session.Incoming.TryDequeue(out raw))
            {
                List<object> packets;
                try
                {
                    object parsed = JsonParser.Parse(raw);
                    packets = (parsed as List<object>) ?? new List<object> { parsed };
                }
                catch (Exception ex)
                {
                    Log?.LogWarning("AP: could not parse message: " + ex.Message);
                    continue;
                }

                foreach (object entry in packets)
                {
                    // Array entries that are not JSON objects are skipped.
                    Dictionary<string, object> message = JsonParser.AsObject(entry);
                    if (message == null) continue;
                    try
                    {
                        HandleMessage(message);
                    }
                    catch (Exception ex)
                    {
                        Log?.LogError("AP: handling '" + JsonParser.GetString(message, "cmd", null) + "' failed: " + ex);
                    }
                }
            }
        }

        private void HandleMessage(Dictionary<string, object> message)
        {
            // A missing or unknown cmd falls through the switch and is ignored.
            string cmd = JsonParser.GetString(message, "cmd", "");
            switch (cmd)
            {
                case "RoomInfo":
                    // RoomInfo is the server's greeting, and Connect is the reply that asks to
                    // join the slot.
                    SendConnect();
                    break;
                case "Connected":
                    OnConnected(message);
                    break;
                case "ReceivedItems":
                    OnReceivedItems(message);
                    break;
                case "Bounce":
                case "Bounced":
                    OnBounce(message);
                    break;
                case "PrintJSON":
                    OnPrintJson(message);
                    break;
                case "ChatPrint":
                case "Print":          // some servers print plain lines
                    NoteChat(JsonParser.GetString(message, "text", ""));
                    break;
                case "ConnectionRefused":
                    // Stop resets the status, so the refusal is written after it.
                    _session.Stop();
                    _session.Status = "Refused: " + FirstError(message);
                    Log?.LogWarning("AP: connection refused - " + FirstError(message));
                    break;
            }
        }

        /// <summary>
        /// Returns the first entry of errors, or "unknown" when the list is missing or empty or its
        /// first entry is not a string.
        /// </summary>
        private static string FirstError(Dictionary<string, object> message)
        {
            object errors;
            if (message.TryGetValue("errors", out errors))
            {
                List<object> list = JsonParser.AsArray(errors);
                if (list != null && list.Count > 0)
                    return JsonParser.AsString(list[0]) ?? "unknown";
            }
            return "unknown";
        }

        /// <summary>
        /// Renders AP's structured multiworld traffic. The important case is an
        /// ItemSend where another slot gets an item from another slot's world,
        /// so traffic that doesn't involve us still shows up in the feed.
        /// </summary>
        private void OnPrintJson(Dictionary<string, object> message)
        {
            // Chat and Hint messages go only to the event log. ItemSend and Goal messages go to
            // both the log and the feed.
            string type = JsonParser.GetString(message, "type", "");
            if (type == "Chat")
            {
                string text = JoinData(message);
                if (!string.IsNullOrEmpty(text)) NoteChat(text);
                return;
            }
            if (type == "Hint")
            {
                string text = HintText(message);
                if (!string.IsNullOrEmpty(text)) NoteChat(text);
                return;
            }
            if (type == "ItemSend")
            {
                object itemObj;
                Dictionary<string, object> item = message.TryGetValue("item", out itemObj)
                    ? JsonParser.AsObject(itemObj) : null;
                if (item == null) return;
                int finder = JsonParser.GetInt(item, "player", -1);
                int receiver = JsonParser.GetInt(message, "receiving", -1);
                if (finder == _ourSlot || receiver == _ourSlot) return; // our own grants already report
                // With finder slot 2 aliased A and an unnamed receiver in slot 3, this reads "A
                // found Sword for player 3".
                string text = PlayerName(finder) + " found "
                    + JsonParser.GetString(item, "name", "an item")
                    + " for " + PlayerName(receiver);
                // Coloured by the item's flags and added silently, so other players' progression
                // items never chime.
                string flagClass = ClassOfFlags(item);
                NoteEvent(text, flagClass);
                NoteFeed(text, "Other", "", flagClass, true);
                return;
            }
            if (type == "Goal")
            {
                // Another slot finished their game.
                int slot = JsonParser.GetInt(message, "slot", -1);
                // A goal message for our own slot, or one without a slot, is skipped.
                if (slot >= 0 && slot != _ourSlot)
                {
                    string text = PlayerName(slot) + " completed their goal";
                    NoteEvent(text, "goal");
                    NoteFeed(text, "Goal", "", "goal", false);
                }
                return;
            }
            // ItemCheat, and anything else: ignored silently.
        }

        private void SendConnect()
        {
            // Built fresh on each RoomInfo with the slot name given to Connect, a new random uuid
            // and the password setting from config.
            string packet = new Json()
                .StartObject()
                .Name("cmd").Value("Connect")
                .Name("game").Value("Soulstone Survivors")
                .Name("name").Value(_slotName)
                .Name("uuid").Value(Guid.NewGuid().ToString())
                .Name("version").StartObject()
                    .Name("major").Value(0).Name("minor").Value(6).Name("build").Value(8)
                    .Name("class").Value("Version").EndObject()
                // items_handling 0b111 = everything: our own locations, other
                // worlds' items, and our own-world starting inventory.
                .Name("items_handling").Value(7)
                .Name("tags").StartArray().Value("DeathLink").Value("KnockbackLink").EndArray()
                .Name("password").Value(Plugin.Password.Value ?? "")
                .EndObject().ToString();
            // Sent as a one-element packet list, like every other packet here.
            _session.Send("[" + packet + "]");
            // This status stays until a Connected or ConnectionRefused packet replaces it.
            _session.Status = "Joining slot '" + _slotName + "'...";
        }

        private void OnConnected(Dictionary<string, object> message)
        {
            // Everything from a previous join is cleared here. The server's full ReceivedItems
            // replay then rebuilds _receivedItems and the feed.
            _joined = true;
            _sentChecks.Clear();
            _checkedLocations.Clear();
            _receivedItems.Clear();
            object locObj;
            if (message.TryGetValue("checked_locations", out locObj))
            {
                List<object> locs = JsonParser.AsArray(locObj);
                if (locs != null)
                    foreach (object v in locs)
                    {
                        int id = JsonParser.AsInt(v, -1);
                        // Negative and non-numeric ids are dropped.
                        if (id >= 0) _checkedLocations.Add(id);
                    }
            }

            int slot = JsonParser.GetInt(message, "slot", -1);
            int teamSize = 0;
            object slotInfo;
            _ourSlot = slot;
            // The event log restarts on each join, but the feed does not.
            _events.Clear();
            EventLogVersion++;
            ReadPlayerNames(message);
            if (message.TryGetValue("slot_info", out slotInfo))
            {
                Dictionary<string, object> info = JsonParser.AsObject(slotInfo);
                // teamSize only feeds the log line below, and it is the number of slot_info
                // entries.
                if (info != null) teamSize = info.Count;
            }

            string summary = "";
            object slotData;
            if (message.TryGetValue("slot_data", out slotData))
            {
                Dictionary<string, object> data = JsonParser.AsObject(slotData);
                if (data != null) ParseSlotData(data, out summary);
            }

            // Runs after ParseSlotData and before any ReceivedItems packet is handled, because
            // handlers run in queue order. On a new seed it resets the watermark so the replay
            // grants everything again.
            SyncAppliedSeed(JsonParser.GetString(message, "seed_name", ""), slot);
            _joinStatus = "slot " + slot + ", " + summary;
            Log?.LogInfo("AP: joined slot " + slot + " (" + teamSize + " slots), "
                + _itemCommands.Count + " items, " + _mapLocations.Count + " maps, "
                + _achievementLocations.Count + " achievements, " + EndgameChecks.Count + " endgame checks");
        }

        /// <summary>Who's playing in our session (alias, falling back to the AP name).</summary>
        private void ReadPlayerNames(Dictionary<string, object> message)
        {
            // An alias wins over a name. An entry with neither stores an empty name, which
            // PlayerName replaces with "player N".
            _playerNames.Clear();
            object players;
            if (!message.TryGetValue("players", out players)) return;
            List<object> list = JsonParser.AsArray(players);
            if (list == null) return;
            foreach (object entry in list)
            {
                Dictionary<string, object> p = JsonParser.AsObject(entry);
                if (p == null) continue;
                int slot = JsonParser.GetInt(p, "slot", -1);
                if (slot < 0) continue;
                string alias = JsonParser.GetString(p, "alias", "");
                if (string.IsNullOrEmpty(alias)) alias = JsonParser.GetString(p, "name", "");
                _playerNames[slot] = alias;
            }
        }

        /// <summary>AP-client style line: classified, timestamp added by the UI.</summary>
        private void NoteEvent(string line, string cls = "")
        {
            // Empty lines are dropped. A null class becomes empty, which ColorOf maps to the
            // neutral colour.
            if (string.IsNullOrEmpty(line)) return;
            _events.Add(new EventLine { Text = line, Class = cls ?? "" });
            while (_events.Count > MaxLogLines) _events.RemoveAt(0);
            EventLogVersion++;
        }

        /// <summary>Journey feed entry with its AP-client colour class; optional chime.</summary>
        private void NoteFeed(string text, string kind, string key, string cls = "", bool silent = false)
        {
            // When no class is given it falls back to ClassOf(kind). Only progression and trap
            // entries chime, and only when not silent. The feed keeps its newest 24 entries.
            if (string.IsNullOrEmpty(text)) return;
            string c = string.IsNullOrEmpty(cls) ? ClassOf(kind) : cls;
            _feed.Add(new FeedEntry { Text = text, Kind = kind ?? "", Key = key ?? "",
                Class = c, Time = Time.unscaledTime });
            while (_feed.Count > 24) _feed.RemoveAt(0);
            if (!silent && (c == "progression" || c == "trap"))
                Chime(c == "trap");
        }

        /// <summary>Server chat, shown in the log.</summary>
        private void NoteChat(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Multi-line text becomes one chat event and one log line per non-empty line, with
            // trailing whitespace trimmed.
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.TrimEnd();
                if (line.Length == 0) continue;
                NoteEvent(line, "chat");
                Plugin.Logger?.LogInfo("AP chat: " + line);
            }
        }

        /// <summary>PrintJSON uses `text` when it is there, otherwise the `data` parts' "text" fields.</summary>
        private static string JoinData(Dictionary<string, object> message)
        {
            // A direct text field wins. Otherwise each part contributes its text, joined by
            // newlines, so parts with texts "A", "" and "B" give "A\nB".
            string direct = JsonParser.GetString(message, "text", "");
            if (!string.IsNullOrEmpty(direct)) return direct;
            object data;
            if (!message.TryGetValue("data", out data)) return "";
            List<object> parts = JsonParser.AsArray(data);
            if (parts == null) return "";
            StringBuilder sb = new StringBuilder();
            foreach (object part in parts)
            {
                Dictionary<string, object> p = JsonParser.AsObject(part);
                string t = p != null ? JsonParser.GetString(p, "text", "") : (JsonParser.AsString(part) ?? "");
                if (string.IsNullOrEmpty(t)) continue;
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(t);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Without an item object it falls back to JoinData. If our slot is 1 and slot 2 is aliased
        /// B, an item with player 1 at location Cave owned by slot 2 gives "Hint: Sword for you at
        /// Cave (B's world)", with " - already found" added when found is true.
        /// </summary>
        private string HintText(Dictionary<string, object> message)
        {
            object itemObj;
            Dictionary<string, object> item = message.TryGetValue("item", out itemObj)
                ? JsonParser.AsObject(itemObj) : null;
            if (item == null) return JoinData(message);
            object locObj;
            Dictionary<string, object> loc = message.TryGetValue("location", out locObj)
                ? JsonParser.AsObject(locObj) : null;
            string itemName = JsonParser.GetString(item, "name", "an item");
            int finder = JsonParser.GetInt(item, "player", -1);
            string where = loc != null ? JsonParser.GetString(loc, "name", "a location") : "a location";
            int owner = loc != null ? JsonParser.GetInt(loc, "player", -1) : -1;
            string s = "Hint: " + itemName + " for " + PlayerName(finder) + " at " + where;
            if (owner >= 0 && owner != finder) s += " (" + PlayerName(owner) + "'s world)";
            return s + (JsonParser.GetBool(message, "found", false) ? " - already found" : "");
        }

        /// <summary>AP item flags: 1 progression, 2 useful, 4 trap (0 = "regular filler").</summary>
        private static string ClassOfFlags(Dictionary<string, object> item)
        {
            // The trap bit is tested first, so flags 5 read as trap and flags 3 as progression. A
            // non-zero value without these bits, such as 8, gives filler, and 0 gives empty so
            // callers fall back to ClassOf.
            if (item == null) return "";
            int flags = JsonParser.GetInt(item, "flags", 0);
            if ((flags & 4) != 0) return "trap";
            if ((flags & 1) != 0) return "progression";
            if ((flags & 2) != 0) return "useful";
            return flags == 0 ? "" : "filler";
        }

        /// <summary>Our own command kinds to the AP client classes.</summary>
        private static string ClassOf(string kind)
        {
            // Matched case-insensitively, so command prefixes such as "Map" and feed kinds such as
            // "Check" share this table. Other kinds, such as "Other", get no class.
            switch ((kind ?? "").ToLowerInvariant())
            {
                case "char": case "mode": case "map": case "craft":
                case "curse": case "cursetier": case "weaponcap": return "progression";
                case "rune": case "weapon": case "resource": return "useful";
                case "souls": return "filler";
                case "trap": return "trap";
                case "check": return "check";
                case "goal": return "goal";
                default: return "";
            }
        }

        /// <summary>AP-client log colours (RGB hex, no #).</summary>
        internal static string ColorOf(string category)
        {
            // Null and unknown categories get the neutral colour.
            switch (category ?? "")
            {
                case "progression": return "FFC857";  // orange
                case "useful": return "6FB3FF";       // blue
                case "filler": return "9AA3B2";       // grey
                case "trap": return "FF6B6B";         // red
                case "check": return "7BE0A3";        // green
                case "goal": return "FFD166";         // gold
                case "chat": return "C9B6FF";         // lavender, like AP's chat boxes
                default: return "E8EDF5";             // neutral
            }
        }

        /// <summary>A gentle chime for progression items and traps; clips are built once.</summary>
        private void Chime(bool trap)
        {
            // Silent when the FeedSounds setting is missing or off.
            if (Plugin.FeedSounds == null || !Plugin.FeedSounds.Value) return;
            if (Time.unscaledTime < _nextChime) return;   // bundled grants: not a fanfare each
            _nextChime = Time.unscaledTime + 0.4f;
            try
            {
                // The AudioSource is added to this object on first use and reused after that.
                if (_audio == null)
                {
                    _audio = gameObject.AddComponent<AudioSource>();
                    _audio.playOnAwake = false;
                    _audio.spatialBlend = 0f;          // flat UI sound, no directionality
                    _audio.volume = 0.35f;             // subtle, even before the per-shot scale
                }
                if (trap)
                {
                    // Clips are synthesised once and cached: a lower, longer tone for traps and a
                    // higher, shorter one otherwise, with traps also played a little louder.
                    if (_badTone == null) _badTone = Tone(196f, 0.22f);
                    _audio.PlayOneShot(_badTone, 0.7f);
                }
                else
                {
                    if (_goodTone == null) _goodTone = Tone(659f, 0.14f);
                    _audio.PlayOneShot(_goodTone, 0.55f);
                }
            }
            catch (Exception ex)
            {
                // Never let a sound failure propagate to the game loop - mute quietly instead.
                if (_soundWarned) return;
                _soundWarned = true;
                Log?.LogWarning("AP: feed sound unavailable: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a mono 44.1 kHz sine clip at half amplitude. For 0.14 s that is 6174 samples, and
        /// the envelope rises over the first 1/60 s and falls over the last 1/30 s. Mathf.Max keeps
        /// at least one sample for a zero length.
        /// </summary>
        private static AudioClip Tone(float hz, float seconds)
        {
            int n = Mathf.Max(1, Mathf.CeilToInt(44100 * seconds));
            float[] samples = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                // sine with a short fade in/out so it never clicks
                float env = Mathf.Min(1f, t * 60f) * Mathf.Min(1f, (seconds - t) * 30f);
                samples[i] = Mathf.Sin(2f * Mathf.PI * hz * t) * 0.5f * env;
            }
            AudioClip clip = AudioClip.Create("ap_tone", n, 1, 44100, false);
            clip.SetData(samples, 0);
            return clip;
        }

        /// <summary>
        /// Checks already cleared before joining (server view + our own sends)
        /// are not resent. The menu health strip uses this for dimming.
        /// </summary>
        public bool IsChecked(int id)
        {
            return _sentChecks.Contains(id) || _checkedLocations.Contains(id);
        }

        public bool HasReceivedItem(string name)
        {
            // Null or empty names are never reported as received, and matching ignores case.
            return !string.IsNullOrEmpty(name) && _receivedItems.Contains(name);
        }

        /// <summary>Increments on every relevant server delivery for UI refresh.</summary>
        public int ProgressVersion { get; private set; }

        /// <summary>"you" / "player N" / the player's name (AP alias).</summary>
        private string PlayerName(int slot)
        {
            // A negative slot, which is what a missing player field reads as, becomes "another
            // world". This test comes before the check against our slot.
            if (slot < 0) return "another world";
            if (slot == _ourSlot) return "you";
            string name;
            return _playerNames.TryGetValue(slot, out name) && !string.IsNullOrEmpty(name)
                ? name : ("player " + slot);
        }

        private void NoteReceived(string command, Dictionary<string, object> item, bool silent = false)
        {
            // Splits the command at its first colon into a kind and a key. "Weapon:WeaponFireBolt"
            // from slot 2 aliased B gives the text "You received Fire Bolt (weapon) (from B)".
            // Item flags decide the class, and the kind's class is used when the flags are 0.
            string key = JsonParser.GetString(item, "name", "");
            if (!string.IsNullOrEmpty(key)) _receivedItems.Add(key);
            // Bumped for every noted item, including silent replays.
            ProgressVersion++;
            string finder = PlayerName(JsonParser.GetInt(item, "player", -1));
            string itemName = Describe(command) + (finder == "you" ? "" : " (from " + finder + ")");
            string text = "You received " + itemName;
            int colon = command.IndexOf(':');
            string kindOnly = colon > 0 ? command.Substring(0, colon) : command;
            string cls = ClassOfFlags(item);
            if (string.IsNullOrEmpty(cls)) cls = ClassOf(kindOnly);
            NoteEvent(text, cls);
            NoteFeed(text, kindOnly, colon > 0 ? command.Substring(colon + 1) : "", cls, silent);
        }

        private static string Describe(string command)
        {
            // Uses the same first-colon split as NoteReceived. Unknown kinds show the raw command.
            int colon = command.IndexOf(':');
            string kind = colon > 0 ? command.Substring(0, colon) : command;
            string key = colon > 0 ? command.Substring(colon + 1) : "";
            switch (kind)
            {
                case "Char":   return Spaced(key) + " (character)";
                case "Weapon": return Spaced(Strip(key, "Weapon")) + " (weapon)";
                case "Rune":   return Spaced(Strip(key, "Rune")) + " (rune)";
                case "Map":    return Spaced(Strip(key, "Survivors")) + " (map)";
                // Two internal mode names are shown under other display names, and any other mode
                // shows its key.
                case "Mode":   return (key == "Mastery" ? "Unholy Cathedral" : key == "Crusade" ? "Titan Hunt" : key) + " (mode)";
                case "Curse":  return "Curse tier " + key;
                // A key of -1 means no cap.
                case "WeaponCap": return key == "-1" ? "Weapon upgrades: unlimited" : "Weapon upgrades +" + key;
                // The key may carry a tier before the amount. "Souls:Greater:500" gives "500
                // Greater soulstones", and "Souls:250" gives "250 minor soulstones".
                case "Souls": {
                    string[] parts = key.Split(':');
                    string amount = parts[parts.Length - 1];
                    string tier = parts.Length > 1 ? parts[0] : "minor";
                    return amount + " " + Spaced(tier) + " soulstones";
                }
                case "Resource": return "Resource Cache";
                case "Craft":  return "Crafting licence: " + Spaced(key);
                case "Trap":   return "Trap: " + key;
                default:       return command;
            }
        }

        private static string Strip(string value, string prefix)
        {
            // Removes the prefix only when it is present, so "FireBolt" passes through unchanged.
            return value != null && value.StartsWith(prefix, StringComparison.Ordinal)
                ? value.Substring(prefix.Length) : value;
        }

        /// <summary>"CritMasteryT3" -> "Crit Mastery T3" (AP display expectation).</summary>
        internal static string Spaced(string text)
        {
            // Puts a space before an uppercase letter whose predecessor is not uppercase, a space
            // or a digit, and before the first digit of a run. "IceLance10" becomes "Ice Lance
            // 10", and "XP" stays "XP".
            if (string.IsNullOrEmpty(text)) return text ?? "";
            StringBuilder sb = new StringBuilder(text.Length + 8);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (i > 0)
                {
                    char p = text[i - 1];
                    if (char.IsUpper(c) && !char.IsUpper(p) && p != ' ' && !char.IsDigit(p))
                        sb.Append(' ');
                    else if (char.IsDigit(c) && !char.IsDigit(p) && p != ' ')
                        sb.Append(' ');
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        private void SyncAppliedSeed(string seedName, int slot)
        {
            // The key is seed, slot-name setting and slot number, for example "S1|Me|3", and a
            // missing seed name is written as "?". If the key matches the stored one, nothing
            // changes.
            string seed = (string.IsNullOrEmpty(seedName) ? "?" : seedName)
                + "|" + Plugin.Slot.Value + "|" + slot;
            if (string.Equals(Plugin.AppliedSeed.Value, seed, StringComparison.Ordinal))
                return;
            // Kept only for the log line below.
            int replaying = Plugin.AppliedItems.Value;
            Plugin.AppliedSeed.Value = seed;
            // On a new seed the watermark returns to 0 and held grants and licences are dropped,
            // so the server's full replay is granted again from index 0.
            Plugin.AppliedItems.Value = 0;
            _pendingGrants.Clear();
            Plugin.HeldItems.Value = "";
            GameState.ResetLicences();
            Plugin.Instance?.Config.Save();
            Log?.LogInfo("AP: new seed '" + seed + "' - replaying all " + replaying
                + " previously counted item(s)");
        }

        private void ParseSlotData(Dictionary<string, object> slotData, out string summary)
        {
            // Rebuilds every seed table from scratch before reading, so a key missing from
            // slot_data leaves its table empty rather than stale.
            _itemCommands.Clear();
            _mapLocations.Clear();
            _achievementLocations.Clear();
            _grantedMaps.Clear();
            GameState.GrantedMaps.Clear();   // recomputed from this seed's item->map mapping
            _mapsAreDefault = false;
            _goalMaps.Clear();
            _goalLocations.Clear();
            _goalLabel = "maps";
            _deathLinkEnabled = false;
            GameState.CraftLicences = false;
            _knockbackLinkEnabled = false;

            // Records whether the pool holds weapon or map items. These flags are used below when
            // slot_data has no *_default key.
            bool sawWeapon = false;
            bool sawMap = false;

            object itemsObj;
            if (slotData.TryGetValue("items", out itemsObj))
            {
                Dictionary<string, object> items = JsonParser.AsObject(itemsObj);
                if (items != null)
                    foreach (KeyValuePair<string, object> kv in items)
                    {
                        int id;
                        // Keys are item ids as strings. With {"kind":"weapon","value":"X"} under
                        // key "42", _itemCommands[42] becomes "Weapon:X". Non-numeric keys and
                        // unknown kinds are skipped.
                        if (!int.TryParse(kv.Key, out id)) continue;
                        Dictionary<string, object> entry = JsonParser.AsObject(kv.Value);
                        if (entry == null) continue;
                        string kind = JsonParser.GetString(entry, "kind", "");
                        string val = JsonParser.GetString(entry, "value", "");
                        switch (kind)
                        {
                            case "char":   _itemCommands[id] = "Char:" + val; break;
                            case "weapon": _itemCommands[id] = "Weapon:" + val; sawWeapon = true; break;
                            case "rune":   _itemCommands[id] = "Rune:" + val; break;
                            case "map":    _itemCommands[id] = "Map:" + val; sawMap = true; break;
                            case "craft":  _itemCommands[id] = "Craft:" + val; break;
                            case "trap":   _itemCommands[id] = "Trap:" + val; break;
                            case "souls":  _itemCommands[id] = "Souls:" + val; break;
                            case "resource": _itemCommands[id] = "Resource:" + val; break;
                            case "mode":   _itemCommands[id] = "Mode:" + val; break;
                            case "curse":  _itemCommands[id] = "Curse:" + val; break;
                            case "weaponcap": _itemCommands[id] = "WeaponCap:" + val; break;
                            default: break;
                        }
                    }
            }

            object mapsObj;
            if (slotData.TryGetValue("maps", out mapsObj))
            {
                Dictionary<string, object> maps = JsonParser.AsObject(mapsObj);
                if (maps != null)
                {
                    List<string> names = new List<string>();
                    foreach (KeyValuePair<string, object> kv in maps)
                    {
                        // Non-numeric location values become 0.
                        _mapLocations[kv.Key] = JsonParser.AsInt(kv.Value, 0);
                        names.Add(kv.Key);
                    }
                    // maps_default is read here only when a maps table exists.
                    _mapsAreDefault = JsonParser.GetBool(slotData, "maps_default", false);
                    object goalObj;
                    if (slotData.TryGetValue("goal_maps", out goalObj))
                    {
                        List<object> goal = JsonParser.AsArray(goalObj);
                        if (goal != null)
                            foreach (object v in goal)
                            {
                                string s = JsonParser.AsString(v);
                                if (!string.IsNullOrEmpty(s))
                                {
                                    // "Clear Forest" becomes "Forest", so it can be looked up in
                                    // _mapLocations.
                                    if (s.StartsWith("Clear ", StringComparison.Ordinal))
                                        s = s.Substring(6);
                                    _goalMaps.Add(s);
                                }
                            }
                    }

                    object goalLocObj;
                    // An explicit goal_locations list wins, with zero ids dropped. Without it,
                    // goal names are looked up in _mapLocations and names with no location are
                    // skipped.
                    List<object> locs = slotData.TryGetValue("goal_locations", out goalLocObj)
                        ? JsonParser.AsArray(goalLocObj) : null;
                    if (locs != null)
                    {
                        foreach (object v in locs)
                        {
                            int id = JsonParser.AsInt(v, 0);
                            if (id != 0) _goalLocations.Add(id);
                        }
                    }
                    else
                    {
                        foreach (string name in _goalMaps)
                        {
                            int id;
                            if (_mapLocations.TryGetValue(name, out id)) _goalLocations.Add(id);
                        }
                    }
                    // goal_label is read only inside the maps branch. Without a maps table it
                    // stays "maps".
                    _goalLabel = JsonParser.GetString(slotData, "goal_label", "maps");

                    if (_mapsAreDefault)
                    {
                        // Maps are free in this seed: grant every one right away.
                        string result = GameState.UnlockMaps(names);
                        Plugin.Logger?.LogInfo("maps unlocked by default: " + result);
                    }
                }
            }
            // Called whether or not the seed has a maps table.
            GameState.EnsureStartingMap();

            object achObj;
            if (slotData.TryGetValue("achievements", out achObj))
            {
                Dictionary<string, object> ach = JsonParser.AsObject(achObj);
                if (ach != null)
                    foreach (KeyValuePair<string, object> kv in ach)
                        _achievementLocations[kv.Key] = JsonParser.AsInt(kv.Value, 0);
            }

            // EndgameChecks and LocationBook read their own parts of slot_data. ReportChecks and
            // the log lines use them later.
            EndgameChecks.Load(slotData);

            // Weapon/map gating is OFF by default unless this yaml sets
            // weapons_default false / maps_default false with items in the
            // pool. Seeds without the key behave exactly as before.
            if (slotData.ContainsKey("weapons_default"))
            {
                // This method only ever sets WeaponsFromItems and MapsFromItems to false, never to
                // true.
                if (JsonParser.GetBool(slotData, "weapons_default", false))
                    GameState.WeaponsFromItems = false;
            }
            else if (!sawWeapon)
                GameState.WeaponsFromItems = false;   // pool has no weapons -> default
            if (slotData.ContainsKey("maps_default"))
            {
                if (JsonParser.GetBool(slotData, "maps_default", false))
                    GameState.MapsFromItems = false;
            }
            else if (!sawMap)
                GameState.MapsFromItems = false;      // seed has no map items -> all default

            // Read fresh for each seed; a missing key turns crafting licences off.
            GameState.CraftLicences = JsonParser.GetBool(slotData, "craft_licences", false);

            LocationBook.Load(slotData);

            _deathLinkEnabled = JsonParser.GetBool(slotData, "death_link", false);
            _knockbackLinkEnabled = JsonParser.GetBool(slotData, "knockback_link", false);

            // Reads like "12 items, 3 endgame runs, death link on".
            summary = _itemCommands.Count + " items, " + EndgameChecks.Count + " endgame runs"
                + (_deathLinkEnabled ? ", death link on" : "")
                + (_knockbackLinkEnabled ? ", knockback link on" : "");
        }

        // ------------------------------------------------------------------
        // Receiving items
        // ------------------------------------------------------------------

        /// <summary>
        /// Applies server items past our persisted watermark. AppliedItems
        /// advances past every item once it is handled, AppliedSeed pins the
        /// watermark to one seed+slot, and changed state is saved.
        /// </summary>
        private void OnReceivedItems(Dictionary<string, object> message)
        {
            // index is the position of this packet's first item in the server's full list, so item
            // i here has global index index + i.
            int startIndex = JsonParser.GetInt(message, "index", 0);
            object itemsObj;
            if (!message.TryGetValue("items", out itemsObj)) return;
            List<object> items = JsonParser.AsArray(itemsObj);
            if (items == null) return;

            // Read once. Advances made inside the loop do not change which items of this packet
            // count as replays.
            int watermark = Plugin.AppliedItems.Value;
            if (startIndex == 0 && _pendingGrants.Count == 0)
                Log?.LogInfo("AP: " + items.Count + " item(s) replayed, "
                    + watermark + " already applied");

            for (int i = 0; i < items.Count; i++)
            {
                int globalIndex = startIndex + i;
                // Items below the persisted watermark were already applied on this machine in an
                // earlier session, so they are never granted again, except those still held. They
                // are only re-noted silently (no chime) and their maps are remembered, which
                // rebuilds the feed, the received-name set and the granted-map view after a reconnect.
                if (globalIndex < watermark && !IsHeld(globalIndex))
                {
                    // Replayed at connect: on this machine already.
                    Dictionary<string, object> oldItem = JsonParser.AsObject(items[i]);
                    if (oldItem != null)
                    {
                        string oldCommand;
                        // Replayed ids with no mapping are skipped without a warning.
                        if (_itemCommands.TryGetValue(JsonParser.GetInt(oldItem, "item", -1), out oldCommand))
                        {
                            RememberItem(oldCommand);
                            NoteReceived(oldCommand, oldItem, silent: true);
                        }
                    }
                    continue;
                }
                Dictionary<string, object> item = JsonParser.AsObject(items[i]);
                if (item == null) continue;
                int itemId = JsonParser.GetInt(item, "item", -1);
                string command;
                if (!_itemCommands.TryGetValue(itemId, out command))
                {
                    Log?.LogWarning("AP: no mapping for item id " + itemId);
                    AdvanceApplied(globalIndex + 1);   // never re-ask about this one
                    continue;
                }
                // Noted before granting, so a held item still shows in the log and the feed when
                // it arrives.
                NoteReceived(command, item);

                // Traps are one-shot effects, not re-drainable state - replayed
                // releases must never re-fire as damage or confusion.
                if (command.StartsWith("Trap:", StringComparison.Ordinal))
                {
                    string trapName = command.Substring("Trap:".Length);
                    Entity trapPlayer;
                    // A trap applies only to a live player. Either way the watermark moves past it
                    // below, so each trap index is handled at most once.
                    if (PlayerRefs.TryGet(out trapPlayer))
                    {
                        string outcome = Traps.Apply(trapName, trapPlayer);
                        Log?.LogInfo("AP: trap " + globalIndex + " '" + trapName + "' -> " + outcome);
                        // Only a trap that reports OK shows the on-screen notice.
                        if (outcome.StartsWith("OK", StringComparison.Ordinal)) Notice("Trap: " + trapName);
                    }
                    else
                    {
                        // No run yet: ignore it rather than queueing - it fires the
                        // moment we next play, which would be surprising.
                        Log?.LogInfo("AP: trap '" + trapName + "' arrived with no run active - ignored");
                    }
                    AdvanceApplied(globalIndex + 1);
                    continue;
                }

                // GameState.Grant signals success with a result starting "OK". Anything else holds
                // the item.
                string result = GameState.Grant(command);
                if (result.StartsWith("OK", StringComparison.Ordinal))
                {
                    RememberItem(command);
                    // Drops any earlier held copy of this index before the held list is saved.
                    _pendingGrants.RemoveAll(p => p.Index == globalIndex);
                    SaveHeld();
                    Log?.LogInfo("AP: item " + globalIndex + " -> " + command + " (" + result + ")");
                    // The watermark advances only when the grant reports OK. A failed grant stays
                    // in _pendingGrants (its index in HeldItems, across restarts) and advances the
                    // watermark only when RetryPendingGrants lands it.
                    AdvanceApplied(globalIndex + 1);
                    // Each success sets the save two seconds out, so a burst of grants leads to a
                    // single save.
                    _saveAt = Time.unscaledTime + 2f;
                }
                else
                {
                    Log?.LogInfo("AP: holding " + command + " (" + result + ")");
                    // Held at most once per index. The watermark does not move, and IsHeld lets
                    // the index be granted again when it is replayed after a restart.
                    if (!_pendingGrants.Exists(p => p.Index == globalIndex))
                        _pendingGrants.Add(new PendingGrant { Index = globalIndex, Command = command });
                    SaveHeld();
                }
            }
            // Config is written after every packet, even when nothing changed.
            Plugin.Instance?.Config.Save();
        }

        private void Notice(string text) { ShowNotice(text); }

        /// <summary>Brief on-screen overlay line (trap/link notices); safe before run start.</summary>
        public static void ShowNotice(string text)
        {
            // Does nothing before Awake. The notice lasts 6 seconds, and Status shows it only
            // while joined with no retry countdown.
            if (_instance == null) return;
            _instance._effectNotice = text;
            _instance._effectNoticeUntil = Time.unscaledTime + 6f;
        }

        /// <summary>
        /// A refused grant: its server index and the command to retry.
        /// </summary>
        private sealed class PendingGrant
        {
            public int Index;
            public string Command;
        }

        /// <summary>
        /// One event-log line and its colour class.
        /// </summary>
        private sealed class EventLine
        {
            public string Text;
            public string Class;
        }

        /// <summary>
        /// Kind is the command prefix or a label such as Other, Goal or Check. Key is the text
        /// after the colon, and Time is the unscaled time the entry was added.
        /// </summary>
        public sealed class FeedEntry
        { public string Text; public string Kind; public string Key;
          public string Class; public float Time; }

        /// <summary>
        /// Samples player health every 0.25 s while joined with a link on. With knockback on,
        /// health 80 followed by 75 sends one KnockbackLink, and further drops within 5 s send
        /// nothing.
        /// </summary>
        private void PollLinks()
        {
            if (!_joined) return;
            if (!_deathLinkEnabled && !_knockbackLinkEnabled) return;
            if (Time.unscaledTime < _nextLinkPoll) return;
            _nextLinkPoll = Time.unscaledTime + 0.25f;

            Entity player;
            // With no player, the health baseline and death flag reset, so a new run starts with a
            // fresh baseline.
            if (!PlayerRefs.TryGet(out player))
            {
                _lastHealth = -1f;
                _wasDead = false;
                return;
            }

            HealthComponent health = player._health;
            if (health == null) return;
            float current = health.CurrentHealth;

            // A reading of zero counts as death even if HasBeenKilled is not set.
            bool dead = health.HasBeenKilled || current <= 0f;

            if (dead)
            {
                if (!_wasDead)
                {
                    _wasDead = true;
                    if (_deathLinkEnabled) SendBounce("DeathLink", "fell in Soulstone Survivors");
                }
            }
            else
            {
                // Alive again, so the next death sends a new bounce.
                _wasDead = false;
                // Losing health between polls is a hit.
                if (_knockbackLinkEnabled && _lastHealth >= 0f && current < _lastHealth - 0.01f
                    && Time.unscaledTime >= _nextKnockbackSend)
                {
                    _nextKnockbackSend = Time.unscaledTime + 5f;
                    SendBounce("KnockbackLink", "took a hit");
                }
            }
            // The baseline updates on every poll, including while dead.
            _lastHealth = current;
        }

        /// <summary>
        /// An incoming bounce: something to apply to us. Our own echoes are
        /// dropped first (bounces may or may not include ourselves).
        /// </summary>
        private void OnBounce(Dictionary<string, object> message)
        {
            // Bounces without a tags array are ignored. A bounce carrying both tags can apply both
            // effects.
            object tagsObj;
            if (!message.TryGetValue("tags", out tagsObj)) return;
            List<object> tags = JsonParser.AsArray(tagsObj);
            if (tags == null) return;

            bool deathTag = false;
            bool knockTag = false;
            foreach (object t in tags)
            {
                string tag = JsonParser.AsString(t);
                if (tag == "DeathLink") deathTag = true;
                else if (tag == "KnockbackLink") knockTag = true;
            }

            string source = "";
            object dataObj;
            if (message.TryGetValue("data", out dataObj))
            {
                Dictionary<string, object> data = JsonParser.AsObject(dataObj);
                if (data != null) source = JsonParser.GetString(data, "source", "");
            }
            // Compares data.source with our slot name. A bounce without a source is applied.
            if (!string.IsNullOrEmpty(source) && source == _slotName) return; // our own echo

            if (deathTag && _deathLinkEnabled) ApplyLink("death");
            if (knockTag && _knockbackLinkEnabled) ApplyLink("knockback");
        }

        private void ApplyLink(string kind)
        {
            // Needs an active run. Without one the link is logged and dropped, not queued.
            Entity player;
            if (!PlayerRefs.TryGet(out player))
            {
                Log?.LogInfo("AP: " + kind + " link received with no run active - ignored");
                return;
            }
            string result;
            if (kind == "death")
            {
                // Hand the choice to the player (main thread polls).
                CursedChoice.Show(player);
                result = "OK awaiting the player's choice";
            }
            else
            {
                // Knockback uses strength 22 and reports whatever Push returns.
                result = Knockback.Push(player, 22f);
            }
            Log?.LogInfo("AP: " + kind + " link -> " + result);
            // The notice cuts off the first three characters of an OK result, so "OK awaiting the
            // player's choice" shows as "awaiting the player's choice".
            if (result.StartsWith("OK", StringComparison.Ordinal))
                Notice(kind == "death" ? "Death link: " + result.Substring(3) : "Knockback link");
        }

        private void SendBounce(string tag, string cause)
        {
            // The data holds the Unix time in seconds cast to int, the slot name that OnBounce
            // uses to drop our own echoes, and a cause text.
            string packet = new Json()
                .StartObject()
                .Name("cmd").Value("Bounce")
                .Name("tags").StartArray().Value(tag).EndArray()
                .Name("data").StartObject()
                    .Name("time").Value((int)DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                    .Name("source").Value(_slotName)
                    .Name("cause").Value(cause)
                    .EndObject()
                .EndObject().ToString();
            _session.Send("[" + packet + "]");
            Log?.LogInfo("AP: sent " + tag + " bounce");
        }

        /// <summary>Keeps GameState's granted-map view fresh as items drain.</summary>
        private void RememberItem(string command)
        {
            // Only Map: commands matter, so "Map:Forest" adds Forest to both granted-map sets.
            if (command == null || !command.StartsWith("Map:", StringComparison.Ordinal)) return;
            string map = command.Substring("Map:".Length);
            _grantedMaps.Add(map);
            GameState.GrantedMaps.Add(map);
        }

        // ------------------------------------------------------------------
        // Checks: report cleared maps to the server
        // ------------------------------------------------------------------

        private void ReportChecks()
        {
            // Compares a fresh snapshot with _sentChecks across three sources: cleared maps,
            // finished achievements and endgame predicates. All new ids go out in one
            // LocationChecks packet, and their events are logged only after sending.
            GameSnapshot snap = GameState.Snapshot();
            if (snap == null) return;

            List<int> newLocations = new List<int>();
            List<string> events = new List<string>();   // "You cleared X" lines

            foreach (MapState map in snap.Maps)
            {
                // A completeness of 0.999 or more counts as cleared.
                if (map.Completeness < 0.999f) continue;
                // While maps are gated (a seed without map items turns gating off), a cleared map
                // whose map item has not arrived is not added to _sentChecks. It is therefore
                // re-evaluated every poll and sent once the item lands.
                if (!_mapsAreDefault && GameState.MapsFromItems && !_grantedMaps.Contains(map.Id))
                {
                    // Cleared without its map item: the check is held back.
                    int heldCheck;
                    if (_mapLocations.TryGetValue(map.Id, out heldCheck))
                        Log?.LogInfo("AP: cleared " + map.Id + " without its map item - check " + heldCheck + " not sent");
                    continue;
                }
                int checkId;
                // Maps with no location in this seed are ignored.
                if (!_mapLocations.TryGetValue(map.Id, out checkId)) continue;
                // Add returns false for ids already sent on this connection, which keeps each
                // check to one send.
                if (_sentChecks.Add(checkId))
                {
                    newLocations.Add(checkId);
                    events.Add("You cleared " + Spaced(map.Id));
                }
            }

            // Achievements completed in the game count as checks.
            foreach (AchievementState ach in snap.Achievements)
            {
                int achCheck;
                if (!ach.Done) continue;
                if (!_achievementLocations.TryGetValue(ach.Id, out achCheck)) continue;
                if (_sentChecks.Add(achCheck))
                {
                    newLocations.Add(achCheck);
                    // Uses the location's display name from LocationBook when it has one.
                    events.Add("You completed " + (LocationBook.NameForId(achCheck) ?? Spaced(ach.Id)));
                }
            }

            // Endgame predicates that the save file already satisfies are sent too.
            int endgameNew = 0;
            foreach (int endgameId in EndgameChecks.Evaluate(snap))
                if (_sentChecks.Add(endgameId)) { newLocations.Add(endgameId); endgameNew++; }
            // Endgame checks are summarised as one count line rather than named.
            if (endgameNew > 0) events.Add("You completed " + endgameNew + " endgame check(s)");

            if (newLocations.Count == 0) return;

            // Built by hand, so ids 10 and 11 give [{"cmd":"LocationChecks","locations":[10,11]}].
            StringBuilder sb = new StringBuilder("[{\"cmd\":\"LocationChecks\",\"locations\":[");
            for (int i = 0; i < newLocations.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(newLocations[i]);
            }
            sb.Append("]}]");
            // _sentChecks already holds these ids, so they are not sent again until the next
            // Connected clears the set.
            _session.Send(sb.ToString());
            foreach (string ev in events)
            {
                NoteEvent(ev, "check");
                NoteFeed(ev, "Check", "", "check", false);
            }
            // Lets the UI refresh goal and check displays.
            ProgressVersion++;
            Log?.LogInfo("AP: sent " + newLocations.Count + " check(s)");
        }
    }
}
