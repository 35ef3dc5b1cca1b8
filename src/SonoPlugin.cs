/*
 * Replaces the game's night-skip check with rules that the server reads from its config file and
 * sends to clients as a serialized packet over routed RPCs, which clients request every few
 * seconds until one arrives. Each Update registers the RPC handlers on every new routed-RPC
 * instance, applies a pending live config reload, ends a finished skip, asks for the rules and
 * sends the local player's permission. On the server, a Harmony prefix on Game.UpdateSleeping
 * builds the player list from character ZDOs, decides readiness and sleep time, and starts the
 * skip; a postfix on SkipToMorning caps its speed and mirrors it to clients. While a skip is
 * active, the status-effect and food prefixes run the vanilla updates in substeps, so these
 * systems advance with the skipped night. The patches share static state: the rules, the skip
 * flag, speed and end time, the waiting-for names and the per-peer permissions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Sono
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class SonoPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the Harmony id, so the UnpatchAll call in OnDestroy removes only the patches made
        /// under this id.
        /// </summary>
        public const string PluginGuid = "renritix.sono";
        public const string PluginName = "Sono";
        public const string PluginVersion = "1.4.1";

        /// <summary>
        /// Routed RPC names registered in RegisterRpcIfNeeded; server and clients must use
        /// identical strings for the calls to match.
        /// </summary>
        private const string PermitRpc = "Sono_SetPermit";
        private const string RulesRequestRpc = "Sono_RequestRules";
        private const string RulesSyncRpc = "Sono_SyncRules";
        private const string SkipStateRpc = "Sono_SkipState";
        private const string WaitingForRpc = "Sono_WaitingFor";
        /// <summary>
        /// Seconds of unscaled time between rules requests while a client still has none.
        /// </summary>
        private const float RulesRequestInterval = 3f;

        /// <summary>
        /// Assigned in Awake; the static handlers and patches log through it, so they rely on Awake
        /// having run first.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Entries tagged [SERVER RULE] are copied into ServerRules by ReadRulesFromConfiguration;
        /// ToggleKey is read only locally and never sent.
        /// </summary>
        internal static ConfigEntry<bool> ModEnabled;
        internal static ConfigEntry<double> SleepFromHour;
        internal static ConfigEntry<bool> UseSleepDelay;
        internal static ConfigEntry<double> SleepDelaySeconds;
        internal static ConfigEntry<bool> OnlyBedPlayersSleep;
        internal static ConfigEntry<bool> AllowPermission;
        internal static ConfigEntry<double> AfkMinutes;
        internal static ConfigEntry<KeyCode> ToggleKey;
        internal static ConfigEntry<bool> CapSkipSpeed;
        internal static ConfigEntry<double> MaximumSkipSpeed;
        internal static ConfigEntry<bool> EffectsWhileAsleep;
        internal static ConfigEntry<bool> EffectsWhileAwake;
        internal static ConfigEntry<bool> FoodWhileAsleep;
        internal static ConfigEntry<bool> FoodWhileAwake;
        internal static ConfigEntry<bool> ShowWaitingFor;

        /// <summary>
        /// On the server, the last permission each peer UID sent; it is cleared only when a new
        /// routed-RPC instance is registered.
        /// </summary>
        private static readonly Dictionary<long, bool> PermittedByPeer = new Dictionary<long, bool>();
        /// <summary>
        /// Scratch lists refilled by WhyNotSleeping and SleepCore.EveryoneReady on each check;
        /// their contents describe only the most recent check.
        /// </summary>
        private static readonly List<SleeperState> Players = new List<SleeperState>();
        private static readonly List<long> Blockers = new List<long>();
        private static readonly List<string> SleeperNames = new List<string>();
        private static readonly List<string> BlockerNames = new List<string>();
        /// <summary>
        /// Step turns the ready flag into a positive, negative or zero transition, which
        /// UpdateSleepingPatch uses to start or cancel the countdown.
        /// </summary>
        private static readonly SleepGate Gate = new SleepGate();
        private static readonly WaitNotice Notice = new WaitNotice();
        /// <summary>
        /// Key of a per-character ZDO bool, read for each SleeperState in WhyNotSleeping.
        /// </summary>
        private static readonly int GhostIgnoreSleepHash = "DEV_GhostIgnoreSleep".GetHashCode();
        /// <summary>
        /// The last reason handled by UpdateSleepingPatch, so an unchanged reason is logged only
        /// once.
        /// </summary>
        private static string _lastReason = "";
        /// <summary>
        /// The reflected members below are null when not found; the patches check for null and then
        /// fall back to vanilla or do nothing.
        /// </summary>
        private static readonly FieldInfo LastSleepTimeField =
            AccessTools.Field(typeof(Game), "m_lastSleepTime");
        private static readonly FieldInfo SleepingField =
            AccessTools.Field(typeof(Game), "m_sleeping");
        private static readonly FieldInfo TimeSkipSpeedField =
            AccessTools.Field(typeof(EnvMan), "m_timeSkipSpeed");
        private static readonly FieldInfo SkipToTimeField =
            AccessTools.Field(typeof(EnvMan), "m_skipToTime");
        private static readonly FieldInfo DayLengthField =
            AccessTools.Field(typeof(EnvMan), "m_dayLengthSec");
        private static readonly MethodInfo GetServerPeerIdMethod =
            AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID");
        /// <summary>
        /// Clients use DefaultRules until a valid packet arrives; _rules holds the server's own
        /// config on the server and the last received rules on a client.
        /// </summary>
        private static readonly ServerRules DefaultRules = ServerRules.Defaults();
        private static ServerRules _rules = ServerRules.Defaults();
        /// <summary>
        /// True once rules exist: after reading the config on the server, or after a valid rules
        /// packet on a client.
        /// </summary>
        private static bool _receivedServerRules;
        /// <summary>
        /// The active skip, its speed and its end time; set on the server by SkipToMorningPatch and
        /// mirrored to clients by RpcReceiveSkipState.
        /// </summary>
        private static bool _skipActive;
        private static double _skipSpeed = 1d;
        private static double _skipEnd;
        /// <summary>
        /// Names sent by the server to a player in bed; drawn by OnGUI and cleared on getting up or
        /// on SleepStart.
        /// </summary>
        private static string[] _waitingFor = new string[0];

        private Harmony _harmony;
        private float _nextRulesRequest;
        /// <summary>
        /// The instance the handlers were last registered on; a different instance means a new
        /// session.
        /// </summary>
        private ZRoutedRpc _registeredRpc;
        private FileSystemWatcher _configWatcher;
        /// <summary>
        /// Set from the watcher's event threads and read on the main thread in Update, hence
        /// volatile.
        /// </summary>
        private volatile bool _configReloadRequested;
        private PermissionState _permission;
        private Vector3 _lastMousePosition;
        private static GUIStyle _panelStyle;
        private static GUIStyle _panelShadow;

        /// <summary>
        /// The order matters: entries must be bound before ReadRulesFromConfiguration reads them.
        /// On a client this also sets _receivedServerRules, but RegisterRpcIfNeeded clears it once
        /// a routed-RPC instance appears, so the client's own file never becomes its rules.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            BindConfiguration();
            ReadRulesFromConfiguration();
            SubscribeToRuleChanges();
            StartConfigWatcher();
            _permission = new PermissionState(Time.unscaledTime);
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(SonoPlugin).Assembly);
            Logger.LogInfo($"{PluginName} {PluginVersion} loaded; waiting for the server rules.");
        }

        /// <summary>
        /// Entries with a value range are bound directly with the tag written into their
        /// description; BindServer only covers bools with a plain description.
        /// </summary>
        private void BindConfiguration()
        {
            ModEnabled = BindServer("1 - General", "Enabled", true,
                "Turns every Sono change on or off. False restores vanilla sleep. " +
                "Editing the server CFG while it runs applies to everyone immediately.");

            // Any value outside 0 to SleepCore.MaxHour is limited to that range by the
            // AcceptableValueRange.
            SleepFromHour = Config.Bind("2 - Starting Sleep", "SleepFromHour", 18d,
                new ConfigDescription(
                    "Earliest clock hour (24 h, as MyLittleUI shows it) at which the night can be skipped; " +
                    "sleep is allowed from this hour until dawn at 6:00. " +
                    "18 = nightfall (only at night), 12 = vanilla (afternoon too), 21.5 = 21:30. [SERVER RULE]",
                    new AcceptableValueRange<double>(0d, SleepCore.MaxHour)));

            UseSleepDelay = BindServer("2 - Starting Sleep", "UseSleepDelay", false,
                "Waits SleepDelaySeconds before skipping to morning. Off by default: like vanilla, " +
                "the night skips as soon as everyone is ready.");

            SleepDelaySeconds = Config.Bind("2 - Starting Sleep", "SleepDelaySeconds", 10d,
                new ConfigDescription(
                    "Seconds between the conditions being met and the skip to morning. Vanilla has no such " +
                    "wait: sleep starts almost as soon as everyone lies down. 0 matches vanilla. [SERVER RULE]",
                    new AcceptableValueRange<double>(0d, 120d)));

            OnlyBedPlayersSleep = BindServer("3 - Experience", "OnlyPlayersInBedSleep", true,
                "Only players in bed get the sleep screen, text, dream and Rested bonus. " +
                "False uses vanilla SleepStart for everyone.");

            AllowPermission = BindServer("4 - Permission", "AllowPermission", true,
                "Like vanilla, the night only skips when every player is in bed, but a player can press the " +
                "key to let the others sleep without them. False requires everyone in bed, exactly like vanilla.");

            AfkMinutes = Config.Bind("4 - Permission", "AfkMinutes", 1d,
                new ConfigDescription(
                    "A player with no mouse or keyboard input for this many minutes counts as letting the others " +
                    "sleep, until they move again. 0 turns it off. [SERVER RULE]",
                    new AcceptableValueRange<double>(0d, 60d)));

            ToggleKey = Config.Bind("4 - Permission", "TogglePermissionKey", KeyCode.F7,
                "Local client setting, not enforced by the server. Toggles whether the others may sleep without you.");

            CapSkipSpeed = BindServer("5 - Time", "CapSkipSpeed", true,
                "Caps the skip-to-morning speed at MaximumSkipSpeed. Vanilla skips the rest of the night in " +
                "12 real seconds at a constant speed and stops at dawn.");

            MaximumSkipSpeed = Config.Bind("5 - Time", "MaximumSkipSpeed", 60d,
                new ConfigDescription(
                    "Maximum world seconds per real second when CapSkipSpeed=true. Night is 30% of the day, so " +
                    "from nightfall vanilla skips at about 45x with a 30-minute day; only a lower cap makes the skip longer. [SERVER RULE]",
                    new AcceptableValueRange<double>(1d, 240d)));

            EffectsWhileAsleep = BindServer("6 - Consequences", "StatusEffectsWhileAsleep", true,
                "Players asleep through the skip: their buffs, debuffs and ticks run down with the skipped night. " +
                "Rested and Resting never do while asleep, like vanilla, and Rested is refreshed on waking.");

            EffectsWhileAwake = BindServer("6 - Consequences", "StatusEffectsWhileAwake", true,
                "Players awake during the skip (F7 or AFK): their buffs, debuffs and ticks run down with the " +
                "skipped night, Rested included. They get no new Rested.");

            FoodWhileAsleep = BindServer("6 - Consequences", "FoodWhileAsleep", false,
                "Players asleep through the skip: their food runs down with the skipped night (food regen included). " +
                "False leaves it untouched, like vanilla.");

            FoodWhileAwake = BindServer("6 - Consequences", "FoodWhileAwake", false,
                "Players awake during the skip (F7 or AFK): their food runs down with the skipped night (food regen " +
                "included). False leaves it untouched, like vanilla.");

            ShowWaitingFor = BindServer("7 - Messages", "ShowWaitingFor", true,
                "While a player lies in bed at sleep time, a small panel in the centre, just below the crosshair, " +
                "lists who is still awake without permission. It updates as people lie down or press the permission key.");
        }

        /// <summary>
        /// Appends the [SERVER RULE] tag, so bool entries match the inline-tagged ones.
        /// </summary>
        private ConfigEntry<bool> BindServer(string section, string key, bool value, string description)
        {
            return Config.Bind(section, key, value, description + " [SERVER RULE]");
        }

        /// <summary>
        /// Any setting change or file reload calls ApplyAndBroadcastServerRules, which only acts on
        /// the server.
        /// </summary>
        private void SubscribeToRuleChanges()
        {
            Config.SettingChanged += OnServerRuleChanged;
            Config.ConfigReloaded += OnServerConfigReloaded;
        }

        /// <summary>
        /// Watches only the config file itself. The events arrive off the main thread, so the
        /// handlers just raise a flag and Update does the reload. Without a directory or file name,
        /// no watcher is created and live edits are not seen.
        /// </summary>
        private void StartConfigWatcher()
        {
            string path = Config.ConfigFilePath;
            string directory = Path.GetDirectoryName(path);
            string fileName = Path.GetFileName(path);
            if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(fileName))
            {
                return;
            }

            _configWatcher = new FileSystemWatcher(directory, fileName);
            _configWatcher.NotifyFilter = NotifyFilters.FileName |
                                          NotifyFilters.LastWrite | NotifyFilters.Size;
            _configWatcher.Changed += OnConfigFileChanged;
            _configWatcher.Created += OnConfigFileChanged;
            _configWatcher.Renamed += OnConfigFileRenamed;
            _configWatcher.EnableRaisingEvents = true;
        }

        private void OnConfigFileChanged(object sender, FileSystemEventArgs args)
        {
            _configReloadRequested = true;
        }

        private void OnConfigFileRenamed(object sender, RenamedEventArgs args)
        {
            _configReloadRequested = true;
        }

        private void OnServerRuleChanged(object sender, SettingChangedEventArgs args)
        {
            ApplyAndBroadcastServerRules();
        }

        private void OnServerConfigReloaded(object sender, EventArgs args)
        {
            ApplyAndBroadcastServerRules();
        }

        /// <summary>
        /// Clients return at once: their rules come only from the server, so local edits there
        /// change nothing.
        /// </summary>
        private static void ApplyAndBroadcastServerRules()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            ReadRulesFromConfiguration();
            BroadcastRules();
        }

        /// <summary>
        /// Snapshots every server-rule entry into a fresh ServerRules and marks rules as present.
        /// </summary>
        private static void ReadRulesFromConfiguration()
        {
            _rules = new ServerRules
            {
                Enabled = ModEnabled.Value,
                SleepFromHour = SleepFromHour.Value,
                DelayEnabled = UseSleepDelay.Value,
                DelaySeconds = SleepDelaySeconds.Value,
                BedPlayersOnly = OnlyBedPlayersSleep.Value,
                PermissionAllowed = AllowPermission.Value,
                AfkMinutes = AfkMinutes.Value,
                CapSpeed = CapSkipSpeed.Value,
                MaxSpeed = MaximumSkipSpeed.Value,
                EffectsAsleep = EffectsWhileAsleep.Value,
                EffectsAwake = EffectsWhileAwake.Value,
                FoodAsleep = FoodWhileAsleep.Value,
                FoodAwake = FoodWhileAwake.Value,
                ShowWaitingFor = ShowWaitingFor.Value
            };
            _receivedServerRules = true;
        }

        /// <summary>
        /// The server always uses its own config. A client uses the defaults until the first valid
        /// packet arrives, so its local cfg values never take effect.
        /// </summary>
        private static ServerRules Rules
        {
            get
            {
                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    return _rules;
                }

                return _receivedServerRules ? _rules : DefaultRules;
            }
        }

        /// <summary>
        /// Stops the watcher before disposing it so no event raises the flag afterwards, then
        /// removes this plugin's patches.
        /// </summary>
        private void OnDestroy()
        {
            if (_configWatcher != null)
            {
                _configWatcher.EnableRaisingEvents = false;
                _configWatcher.Dispose();
                _configWatcher = null;
            }

            if (_harmony != null)
            {
                _harmony.UnpatchAll(_harmony.Id);
            }
        }

        /// <summary>
        /// Registration comes first so the reset in RegisterRpcIfNeeded happens before any send
        /// this frame. A client clears the reload flag without reloading.
        /// </summary>
        private void Update()
        {
            RegisterRpcIfNeeded();

            if (_configReloadRequested)
            {
                _configReloadRequested = false;
                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    try
                    {
                        // Reload raises ConfigReloaded, whose handler rereads the rules and
                        // broadcasts them; that is why the log line says the rules were sent.
                        Config.Reload();
                        Log.LogInfo("CFG reloaded live; rules sent to clients.");
                    }
                    catch (Exception error)
                    {
                        Log.LogWarning($"Failed to reload CFG live: {error.Message}");
                    }
                }
            }

            UpdateServerSkipState();
            RequestRulesWhenConnected();

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // The server tells only players in bed, and tells them again when they lie down, so the
            // line from an earlier stay in bed is dropped on getting up.
            if (_waitingFor.Length > 0 && !player.InBed())
            {
                _waitingFor = new string[0];
            }

            // Activity is tracked before the toggle and sync, so NeedsSend sees this frame's input
            // when it judges AFK.
            TrackActivity();
            ServerRules rules = Rules;

            if (ToggleKey != null && Input.GetKeyDown(ToggleKey.Value))
            {
                TogglePermission(rules);
            }

            SyncPermission(rules);
        }

        /// <summary>
        /// Any held key, any mouse movement or any scroll counts as activity. The stored position
        /// starts at zero, so the first frame usually counts too.
        /// </summary>
        private void TrackActivity()
        {
            Vector3 mouse = Input.mousePosition;
            if (Input.anyKey || mouse != _lastMousePosition ||
                Input.mouseScrollDelta.sqrMagnitude > 0f)
            {
                _permission.Activity(Time.unscaledTime);
            }
            _lastMousePosition = mouse;
        }

        /// <summary>
        /// Picks the Portuguese text when the selected language name starts with "Portuguese", and
        /// English otherwise, including before Localization exists.
        /// </summary>
        private static string T(string english, string portuguese)
        {
            return IsPortuguese() ? portuguese : english;
        }

        private static bool IsPortuguese()
        {
            if (Localization.instance == null)
            {
                return false;
            }

            string language = Localization.instance.GetSelectedLanguage();
            return language != null && language.StartsWith("Portuguese", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Flips the manual permission only when the rules allow it, then shows the new state
        /// together with the key to press.
        /// </summary>
        private void TogglePermission(ServerRules rules)
        {
            if (!rules.Enabled || !rules.PermissionAllowed)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    T("The server requires everyone in bed; there is nothing to toggle.",
                      "O servidor exige todos na cama; não há o que alternar."));
                return;
            }

            _permission.Manual = !_permission.Manual;
            string state = _permission.Manual
                ? T("the others MAY sleep without you", "os outros PODEM dormir sem você")
                : T("the others must WAIT for you", "os outros devem ESPERAR por você");
            Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                T("Sleep: ", "Sono: ") + state + T(". Press ", ". Aperte ") +
                ToggleKey.Value + T(" to change.", " para mudar."));
        }

        /// <summary>
        /// A client sends nothing until it has the server rules, so permission is judged under the
        /// real rules. NeedsSend decides both whether to send and the value. A host writes its own
        /// entry directly; a client sends to everybody, but only the server's RpcSetPermit stores
        /// it.
        /// </summary>
        private void SyncPermission(ServerRules rules)
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null)
            {
                return;
            }
            if (!ZNet.instance.IsServer() && !_receivedServerRules)
            {
                return;
            }

            if (!_permission.NeedsSend(rules, Time.unscaledTime, out bool allowed))
            {
                return;
            }

            if (ZNet.instance.IsServer())
            {
                SetPermitted(ZNet.GetUID(), allowed);
            }
            else
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, PermitRpc, allowed);
            }
        }

        /// <summary>
        /// A new routed-RPC instance means a new session, so skip state, the local permission and
        /// every peer's permission are reset. The server then rereads its config and broadcasts it;
        /// a client drops its rules and sets the next request time to zero, so it asks straight
        /// away.
        /// </summary>
        private void RegisterRpcIfNeeded()
        {
            ZRoutedRpc routedRpc = ZRoutedRpc.instance;
            if (routedRpc == null || ReferenceEquals(routedRpc, _registeredRpc))
            {
                return;
            }

            routedRpc.Register<bool>(PermitRpc, RpcSetPermit);
            routedRpc.Register(RulesRequestRpc, RpcRequestRules);
            routedRpc.Register<string>(RulesSyncRpc, RpcReceiveRules);
            routedRpc.Register<string>(SkipStateRpc, RpcReceiveSkipState);
            routedRpc.Register<string>(WaitingForRpc, RpcReceiveWaitingFor);
            _registeredRpc = routedRpc;
            _skipActive = false;
            _permission.Forget();
            PermittedByPeer.Clear();

            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                ReadRulesFromConfiguration();
                BroadcastRules();
            }
            else
            {
                _receivedServerRules = false;
                _nextRulesRequest = 0f;
            }
        }

        /// <summary>
        /// Asks only once the server peer is ready, and at most every RulesRequestInterval seconds:
        /// a request at 10 s blocks the next one until 13 s. It stops once rules arrive.
        /// </summary>
        private void RequestRulesWhenConnected()
        {
            if (_receivedServerRules || ZRoutedRpc.instance == null || ZNet.instance == null ||
                ZNet.instance.IsServer())
            {
                return;
            }

            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null || !server.IsReady() || Time.unscaledTime < _nextRulesRequest)
            {
                return;
            }

            _nextRulesRequest = Time.unscaledTime + RulesRequestInterval;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RulesRequestRpc);
        }

        /// <summary>
        /// The server keeps the flag set while EnvMan is still skipping; when the skip ends it
        /// clears the flag and sends the ended state.
        /// </summary>
        private static void UpdateServerSkipState()
        {
            if (!_skipActive || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            // Once the time skip has ended, mirror the flag onto clients.
            if (EnvMan.instance != null && EnvMan.instance.IsTimeSkipping())
            {
                return;
            }

            _skipActive = false;
            BroadcastSkipState(0L);
        }

        /// <summary>
        /// Only the server stores permissions, keyed by the sender's peer id.
        /// </summary>
        private static void RpcSetPermit(long sender, bool permit)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            SetPermitted(sender, permit);
        }

        private static void SetPermitted(long peerId, bool permit)
        {
            PermittedByPeer[peerId] = permit;
            Log.LogInfo($"Sleep permission from {peerId}: {(permit ? "may sleep without them" : "wait for them")}");
        }

        /// <summary>
        /// Replies only to the requester. If a skip is running, it also sends the skip state, so a
        /// player who joins mid-skip gets the same multipliers.
        /// </summary>
        private static void RpcRequestRules(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RulesSyncRpc, _rules.Serialize());
            if (_skipActive)
            {
                BroadcastSkipState(sender);
            }
        }

        /// <summary>
        /// The payload is "active|speed|end", with the numbers formatted by ServerRules.D and
        /// parsed back by ServerRules.TryDouble in RpcReceiveSkipState.
        /// </summary>
        private static void BroadcastSkipState(long target)
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            string payload = (_skipActive ? "1" : "0") + "|" + ServerRules.D(_skipSpeed) + "|" +
                             ServerRules.D(_skipEnd);
            ZRoutedRpc.instance.InvokeRoutedRPC(target, SkipStateRpc, payload);
        }

        /// <summary>
        /// When the server peer id cannot be read, 0 is returned and any sender is accepted.
        /// </summary>
        private static bool IsFromServer(long sender)
        {
            long serverPeer = GetServerPeerId();
            return serverPeer == 0L || sender == serverPeer;
        }

        /// <summary>
        /// A packet must have exactly three fields with parsable numbers; otherwise the previous
        /// state stays. The speed is clamped to 1 to 240, the range of MaximumSkipSpeed: 500
        /// becomes 240 and 0.5 becomes 1.
        /// </summary>
        private static void RpcReceiveSkipState(long sender, string payload)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer() || !IsFromServer(sender))
            {
                return;
            }

            string[] fields = (payload ?? "").Split('|');
            if (fields.Length != 3 || !ServerRules.TryDouble(fields[1], out double speed) ||
                !ServerRules.TryDouble(fields[2], out double end))
            {
                Log.LogWarning("Invalid time-skip packet; ignored.");
                return;
            }

            _skipActive = fields[0] == "1";
            _skipSpeed = Math.Max(1d, Math.Min(240d, speed));
            _skipEnd = end;
        }

        // Sent only to sleepers, only when the list changes. Empty names mean "nothing to report".
        private static void RpcReceiveWaitingFor(long sender, string names)
        {
            if (!IsFromServer(sender))
            {
                return;
            }

            _waitingFor = string.IsNullOrEmpty(names)
                ? new string[0]
                : names.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Draws only for a local player lying in bed but not yet sleeping, with the rules on and
        /// ShowWaitingFor enabled.
        /// </summary>
        private void OnGUI()
        {
            if (_waitingFor.Length == 0)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null || !player.InBed() || player.IsSleeping() || !Rules.Enabled ||
                !Rules.ShowWaitingFor)
            {
                return;
            }

            // The HUD root is hidden during cutscenes and dialogues; stay out of the way then.
            if (Hud.instance != null && !Hud.instance.m_rootObject.activeSelf)
            {
                return;
            }

            // Sizes scale with screen height against 1080: at 1440 the scale is 1.333 and the font
            // is round(25.33) = 25; at 720 it is round(12.67) = 13. The font never goes below 10.
            float scale = Screen.height / 1080f;
            int textSize = Mathf.Max(10, Mathf.RoundToInt(19f * scale));
            // The styles are rebuilt only when the font size changes; the shadow copies the panel
            // style with dark text.
            if (_panelStyle == null || _panelStyle.fontSize != textSize)
            {
                _panelStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = textSize,
                    wordWrap = false,
                    richText = true,
                    alignment = TextAnchor.UpperCenter
                };
                _panelStyle.normal.textColor = new Color(0.92f, 0.88f, 0.78f);
                _panelShadow = new GUIStyle(_panelStyle);
                _panelShadow.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
            }

            string text = "<b>" + T("Waiting for:", "Esperando por:") + "</b>";
            for (int i = 0; i < _waitingFor.Length; i++)
            {
                text += "\n" + _waitingFor[i];
            }

            var content = new GUIContent(text);
            // The panel is 600 scaled pixels wide and as tall as the wrapped text, centred
            // horizontally with its top at 57% of the screen height.
            float width = 600f * scale;
            float height = _panelStyle.CalcHeight(content, width);
            // Just below the crosshair, out of vanilla HUD's way (its chat and alerts sit lower).
            var panel = new Rect(
                (Screen.width - width) * 0.5f,
                Screen.height * 0.57f,
                width, height);
            // The shadow is drawn first, offset by 2 pixels, so the main text sits on top of it.
            GUI.Label(new Rect(panel.x + 2f, panel.y + 2f, panel.width, panel.height), content, _panelShadow);
            GUI.Label(panel, content, _panelStyle);
        }

        /// <summary>
        /// Notice.Step picks which sleepers to notify and builds the text. The list is shown only
        /// when ShowWaitingFor is on and it is sleep time; an empty text tells the receivers to
        /// clear their list.
        /// </summary>
        private static void TellSleepers(ServerRules rules, bool sleepTime)
        {
            List<long> sleepersToTell = Notice.Step(Players, BlockerNames, rules.ShowWaitingFor && sleepTime, out string text);
            if (sleepersToTell.Count == 0 || ZRoutedRpc.instance == null)
            {
                return;
            }

            for (int i = 0; i < sleepersToTell.Count; i++)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(sleepersToTell[i], WaitingForRpc, text);
            }

            if (text.Length > 0)
            {
                Log.LogInfo($"Told {sleepersToTell.Count} player(s) in bed they are waiting for: {text}.");
            }
        }

        /// <summary>
        /// Sends the current rules to everybody; only clients act on the packet.
        /// </summary>
        private static void BroadcastRules()
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RulesSyncRpc, _rules.Serialize());
        }

        /// <summary>
        /// The server ignores the packet, and a packet from another sender is rejected. A bad
        /// payload keeps the previous rules. The centre message appears only when Enabled flips
        /// after earlier rules, so the first packet is silent.
        /// </summary>
        private static void RpcReceiveRules(long sender, string payload)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer())
            {
                return;
            }

            if (!IsFromServer(sender))
            {
                Log.LogWarning("Rules packet ignored: sender is not the server.");
                return;
            }

            if (!ServerRules.TryDeserialize(payload, out ServerRules rules))
            {
                Log.LogWarning("Invalid rules packet from the server; keeping the previous rules.");
                return;
            }

            bool changedState = _receivedServerRules && _rules.Enabled != rules.Enabled;
            _rules = rules;
            _receivedServerRules = true;
            if (changedState && Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    T("Sono " + (rules.Enabled ? "ENABLED" : "DISABLED") + " for the whole server.",
                      "Sono " + (rules.Enabled ? "LIGADO" : "DESLIGADO") + " para o servidor todo."));
            }
            Log.LogInfo("Sono rules received from the server.");
        }

        /// <summary>
        /// Reads the server peer id by reflection; it gives 0 without a routed-RPC instance or the
        /// reflected method.
        /// </summary>
        private static long GetServerPeerId()
        {
            return ZRoutedRpc.instance == null || GetServerPeerIdMethod == null
                ? 0L
                : (long)GetServerPeerIdMethod.Invoke(ZRoutedRpc.instance, null);
        }

        /// <summary>
        /// Rebuilds Players from every character ZDO: owner, in-bed flag, name (defaulting to "?")
        /// and the flag read through GhostIgnoreSleepHash. It returns "" when sleep can start,
        /// otherwise a reason. It also fills SleeperNames and BlockerNames.
        /// </summary>
        private static string WhyNotSleeping(ServerRules rules)
        {
            Players.Clear();
            List<ZDO> zdos = ZNet.instance.GetAllCharacterZDOS();
            for (int i = 0; i < zdos.Count; i++)
            {
                ZDO zdo = zdos[i];
                Players.Add(new SleeperState(
                    zdo.GetOwner(),
                    zdo.GetBool(ZDOVars.s_inBed, false),
                    zdo.GetString(ZDOVars.s_playerName, "?"),
                    zdo.GetBool(GhostIgnoreSleepHash, false)));
            }

            bool everyoneReady = SleepCore.EveryoneReady(Players, rules.PermissionAllowed, PermittedByPeer,
                Blockers, SleeperNames, BlockerNames);

            // With SleepFromHour 18, the hours from 18:00 until dawn count as sleep time, as
            // SleepCore.SleepAllowedAt decides.
            bool sleepTime;
            if (TryGetClockHour(out double hour))
            {
                sleepTime = SleepCore.SleepAllowedAt(hour, rules.SleepFromHour);
            }
            else
            {
                // Clock unavailable: fall back to vanilla's night check.
                sleepTime = EnvMan.IsNight();
            }

            // Runs before the early returns, so players in bed are told, or told to clear, even
            // when it is too early or everyone is ready.
            TellSleepers(rules, sleepTime);

            if (!sleepTime)
            {
                return "too early (sleep from " + FormatHour(rules.SleepFromHour) + ")";
            }
            if (!everyoneReady)
            {
                return SleeperNames.Count == 0
                    ? "nobody in bed"
                    : "awake without permission: " + string.Join(", ", BlockerNames.ToArray());
            }
            return "";
        }

        /// <summary>
        /// Fails when a reflected member or instance is missing, or when the day length is zero or
        /// less, which avoids a division by zero in the clock conversion; the caller then uses
        /// vanilla's night check.
        /// </summary>
        private static bool TryGetClockHour(out double hour)
        {
            hour = 0d;
            if (EnvMan.instance == null || ZNet.instance == null || DayLengthField == null)
            {
                return false;
            }
            long dayLength = (long)DayLengthField.GetValue(EnvMan.instance);
            if (dayLength <= 0L)
            {
                return false;
            }
            hour = SleepCore.ClockHour(ZNet.instance.GetTimeSeconds(), dayLength);
            return true;
        }

        /// <summary>
        /// Rounds to the nearest minute and wraps at 1440: 21.5 gives 1290 minutes, "21:30"; 23.999
        /// gives 1440, which wraps to 0, "00:00".
        /// </summary>
        private static string FormatHour(double hour)
        {
            int minute = (int)(Math.Floor(hour * 60d + 0.5d) % 1440);
            return (minute / 60).ToString("00") + ":" + (minute % 60).ToString("00");
        }

        // Replaces vanilla's sleep check on the server with the server rules.
        [HarmonyPatch(typeof(Game), "UpdateSleeping")]
        private static class UpdateSleepingPatch
        {
            /// <summary>
            /// Returns true, running vanilla, when the mod is off or the reflected fields are
            /// missing. Any other machine without a server returns false, so vanilla's check never
            /// runs on clients while the mod is on.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Game __instance)
            {
                ServerRules rules = Rules;
                if (!rules.Enabled || SleepingField == null || LastSleepTimeField == null)
                {
                    return true;
                }
                if (ZNet.instance == null || !ZNet.instance.IsServer() || EnvMan.instance == null)
                {
                    return false;
                }

                double now = ZNet.instance.GetTimeSeconds();
                bool sleeping = (bool)SleepingField.GetValue(__instance);
                // While sleeping, it waits until both the time skip and any cinematic end. It then
                // records now as the last sleep time, clears the flag and tells everybody to stop
                // sleeping.
                if (sleeping)
                {
                    if (EnvMan.instance.IsTimeSkipping() || CinematicsManager.IsPlaying())
                    {
                        return false;
                    }
                    LastSleepTimeField.SetValue(__instance, now);
                    SleepingField.SetValue(__instance, false);
                    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "SleepStop");
                    return false;
                }

                if (EnvMan.instance.IsTimeSkipping())
                {
                    return false;
                }

                // A reason is logged only when it changes and someone is in bed; with nobody in
                // bed the stored reason resets to "", so the next reason is logged again once
                // someone lies down.
                string reason = WhyNotSleeping(rules);
                bool ready = reason.Length == 0;
                if (reason != _lastReason)
                {
                    if (reason.Length > 0 && SleeperNames.Count > 0)
                    {
                        Log.LogInfo("Not sleeping yet: " + reason + ".");
                    }
                    _lastReason = SleeperNames.Count > 0 ? reason : "";
                }

                // On becoming ready, the last sleep time is set to CountdownStartValue, so the
                // wait checked below follows the delay rules. Losing readiness is only logged;
                // readiness itself gates the skip.
                int transition = Gate.Step(ready);
                if (transition > 0)
                {
                    LastSleepTimeField.SetValue(__instance, SleepCore.CountdownStartValue(now, rules));
                    Log.LogInfo($"Everyone is ready: {SleeperNames.Count}/{Players.Count} in bed.");
                }
                else if (transition < 0)
                {
                    Log.LogInfo("Sleep cancelled: conditions no longer met.");
                }

                if (!ready)
                {
                    return false;
                }
                // The elapsed time is measured from the value stored at the ready transition, and
                // the skip starts once it reaches SleepCore.VanillaSleepDelay.
                if (now - (double)LastSleepTimeField.GetValue(__instance) < SleepCore.VanillaSleepDelay)
                {
                    return false;
                }

                // SkipToMorningPatch runs inside this call, so the skip state is broadcast before
                // SleepStart.
                EnvMan.instance.SkipToMorning();
                SleepingField.SetValue(__instance, true);
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "SleepStart");
                return false;
            }
        }

        [HarmonyPatch(typeof(Game), "SleepStart")]
        private static class SleepStartPatch
        {
            /// <summary>
            /// Runs wherever SleepStart arrives: it resets the gate for the next night and clears
            /// the waiting list. With BedPlayersOnly on, only a local player in bed is put to sleep
            /// and vanilla's screen for everyone is skipped.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix()
            {
                Gate.Reset();
                _waitingFor = new string[0];
                ServerRules rules = Rules;
                if (!rules.Enabled || !rules.BedPlayersOnly)
                {
                    return true;
                }

                Player player = Player.m_localPlayer;
                if (player != null && player.InBed())
                {
                    player.SetSleeping(true);
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(Game), "SleepStop")]
        private static class SleepStopPatch
        {
            /// <summary>
            /// Clears the local skip flag, so the substep patches stop at once even before the next
            /// skip-state packet.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix()
            {
                _skipActive = false;
            }
        }

        // Caps the skip speed vanilla computed and tells clients about the skip.
        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SkipToMorning))]
        private static class SkipToMorningPatch
        {
            /// <summary>
            /// Reads the speed vanilla chose and replaces it if the cap gives a different value,
            /// then records the speed and end time and broadcasts them.
            /// </summary>
            private static void Postfix(EnvMan __instance)
            {
                if (TimeSkipSpeedField == null || SkipToTimeField == null)
                {
                    return;
                }

                double wanted = (double)TimeSkipSpeedField.GetValue(__instance);
                double capped = SleepCore.CappedSkipSpeed(wanted, Rules);
                if (capped != wanted)
                {
                    TimeSkipSpeedField.SetValue(__instance, capped);
                }

                Log.LogInfo($"Skipping to morning at {capped:0.##}x.");
                _skipActive = true;
                _skipSpeed = capped;
                _skipEnd = (double)SkipToTimeField.GetValue(__instance);
                BroadcastSkipState(0L);
            }
        }

        // Runs SEMan.Update in substeps so status effects advance with the skipped time.
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.Update))]
        private static class StatusEffectTimePatch
        {
            /// <summary>
            /// Guards against re-entry: the substep calls to Update go back through this prefix,
            /// which must then let vanilla run.
            /// </summary>
            private static bool _inSubstep;
            /// <summary>
            /// Read by RestTimePatch during each substep; it is always cleared in the finally
            /// block, even if a substep throws.
            /// </summary>
            internal static bool HoldRest;

            /// <summary>
            /// Acts only on the local player's SEMan. A multiplier of 1 or less runs vanilla once;
            /// a higher one makes SleepCore.RunSubsteps split the frame's time scaled by the
            /// multiplier into vanilla updates, each given its step.
            /// </summary>
            private static bool Prefix(SEMan __instance, ZDO zdo, float dt)
            {
                if (_inSubstep)
                {
                    return true;
                }

                Player localPlayer = Player.m_localPlayer;
                if (localPlayer == null || !ReferenceEquals(__instance, localPlayer.GetSEMan()) ||
                    ZNet.instance == null)
                {
                    return true;
                }

                bool asleep = localPlayer.IsSleeping();
                float multiplier = SleepCore.EffectMultiplier(Rules, asleep, _skipActive, _skipSpeed, _skipEnd,
                    ZNet.instance.GetTimeSeconds());
                if (multiplier <= 1f)
                {
                    return true;
                }

                _inSubstep = true;
                try
                {
                    int substep = 0;
                    SleepCore.RunSubsteps(dt, multiplier, step =>
                    {
                        // Each substep asks SleepCore.HoldsRealTime, given the sleeping state and
                        // the substep index, whether Rested and Resting should be held for it.
                        HoldRest = SleepCore.HoldsRealTime(asleep, true, substep++);
                        __instance.Update(zdo, step);
                    });
                }
                finally
                {
                    _inSubstep = false;
                    HoldRest = false;
                }

                return false;
            }
        }

        // Rested and Resting do not advance during substeps flagged by HoldRest.
        [HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.UpdateStatusEffect))]
        private static class RestTimePatch
        {
            /// <summary>
            /// Returning false skips the update of Rested and Resting for the flagged substep,
            /// while every other effect still advances.
            /// </summary>
            private static bool Prefix(StatusEffect __instance)
            {
                if (!StatusEffectTimePatch.HoldRest)
                {
                    return true;
                }

                int nameHash = __instance.NameHash();
                return nameHash != SEMan.s_statusEffectRested && nameHash != SEMan.s_statusEffectResting;
            }
        }

        // Runs Player.UpdateFood in substeps so food advances with the skipped time.
        [HarmonyPatch(typeof(Player), "UpdateFood")]
        private static class FoodTimePatch
        {
            /// <summary>
            /// A delegate to UpdateFood; each substep call goes back through this prefix, where
            /// _inSubstep makes it run vanilla.
            /// </summary>
            private static readonly Action<Player, float, bool> UpdateFood =
                AccessTools.MethodDelegate<Action<Player, float, bool>>(
                    AccessTools.Method(typeof(Player), "UpdateFood"));

            private static bool _inSubstep;

            /// <summary>
            /// Calls with forceUpdate, calls for other players and calls made inside a substep all
            /// pass straight to vanilla.
            /// </summary>
            private static bool Prefix(Player __instance, float dt, bool forceUpdate)
            {
                if (_inSubstep || forceUpdate || !ReferenceEquals(__instance, Player.m_localPlayer) ||
                    ZNet.instance == null)
                {
                    return true;
                }

                // The food multiplier depends on whether this player is asleep and on the food
                // rules for sleepers and waking players; a value of 1 or less leaves the update to
                // vanilla.
                float multiplier = SleepCore.FoodMultiplier(Rules, __instance.IsSleeping(), _skipActive, _skipSpeed,
                    _skipEnd, ZNet.instance.GetTimeSeconds());
                if (multiplier <= 1f)
                {
                    return true;
                }

                _inSubstep = true;
                try
                {
                    SleepCore.RunSubsteps(dt, multiplier, step => UpdateFood(__instance, step, false));
                }
                finally
                {
                    _inSubstep = false;
                }

                return false;
            }
        }
    }
}
