// Plays the game's part for the plug-in on the stand-ins of stubs/: builds the world, adds
// SonoPlugin to a GameObject as BepInEx does, and turns each command into what the players, the
// network and the clock do. The plug-in's log, the messages, the RPCs that leave and the panel
// that OnGUI draws are printed as they happen.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Sono.Example
{
    public sealed class Host
    {
        private const float FrameSeconds = 0.02f;
        // The length of EnvMan's day.
        private const double DayLength = 1800d;
        private readonly Dictionary<long, ZDO> _characters = new Dictionary<long, ZDO>();
        private SonoPlugin _plugin;
        private KeyCode _key = KeyCode.None;
        private string _panel = "";

        public Host()
        {
            Engine.Reset();
            Localization.instance = new Localization();
        }

        public void Run(string line)
        {
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#"))
            {
                return;
            }
            try
            {
                Execute(words);
            }
            catch (Exception error)
            {
                Console.WriteLine($"[host] {line.Trim()}: {error.GetBaseException().Message}");
            }
        }

        // Destroys the plug-in, as the game does when it quits.
        public void End()
        {
            if (_plugin != null)
            {
                UnityEngine.Object.Destroy(_plugin);
            }
        }

        private void Execute(string[] words)
        {
            switch (words[0])
            {
                case "server":
                    Start(true, long.Parse(words[1]), words[2], long.Parse(words[1]));
                    break;
                case "client":
                    Start(false, long.Parse(words[1]), words[2], long.Parse(words[3]));
                    break;
                case "join":
                    Character(long.Parse(words[1]), words[2]);
                    break;
                case "bed":
                    _characters[long.Parse(words[1])].Set(ZDOVars.s_inBed, words[2] == "on");
                    break;
                case "hour":
                    SetHour(Number(words[1]));
                    break;
                case "key":
                    _key = (KeyCode)Enum.Parse(typeof(KeyCode), words[1], true);
                    break;
                case "rpc":
                    ZRoutedRpc.instance.HandleRoutedRPC(long.Parse(words[1]), words[2],
                        words.Length > 3 ? string.Join(" ", words, 3, words.Length - 3) : null);
                    break;
                case "effect":
                    Player.m_localPlayer.GetSEMan().AddStatusEffect(new StatusEffect(words[1], (float)Number(words[2])));
                    break;
                case "food":
                    Player.m_localPlayer.m_foods.Add(new Player.Food { m_name = words[1], m_time = (float)Number(words[2]) });
                    break;
                case "language":
                    Localization.instance.SetLanguage(words[1]);
                    break;
                case "run":
                    for (long frame = (long)Math.Round(Number(words[1]) / FrameSeconds); frame > 0; frame--)
                    {
                        Frame();
                    }
                    break;
                case "show":
                    Show();
                    break;
                default:
                    Console.WriteLine("[host] unknown command: " + words[0]);
                    break;
            }
        }

        private void Start(bool server, long uid, string name, long serverUid)
        {
            ZNet.instance = new ZNet(uid, server);
            ZRoutedRpc.instance = new ZRoutedRpc(serverUid);
            // BepInEx loads the plug-in before the game builds its world.
            _plugin = new GameObject().AddComponent<SonoPlugin>();
            var world = new GameObject();
            world.AddComponent<Game>();
            world.AddComponent<EnvMan>();
            Hud.instance = new Hud();
            Player.m_localPlayer = world.AddComponent<Player>();
            Player.m_localPlayer.m_characterZDO = Character(uid, name);
        }

        private ZDO Character(long uid, string name)
        {
            var zdo = new ZDO(uid);
            zdo.Set(ZDOVars.s_playerName, name);
            _characters[uid] = zdo;
            ZNet.instance.m_characters.Add(zdo);
            return zdo;
        }

        // Moves the clock on to the next time it shows this hour.
        private static void SetHour(double hour)
        {
            double f = hour / 24d;
            double fraction = f < 0.25 ? f / 0.25 * 0.15
                : f <= 0.75 ? 0.15 + (f - 0.25) / 0.5 * 0.7
                : 0.85 + (f - 0.75) / 0.25 * 0.15;
            double now = ZNet.instance.GetTimeSeconds();
            double time = Math.Floor(now / DayLength) * DayLength + fraction * DayLength;
            ZNet.instance.SetNetTime(time < now ? time + DayLength : time);
        }

        private void Frame()
        {
            Input.keyDown = _key;
            Input.anyKey = _key != KeyCode.None;
            _key = KeyCode.None;
            Engine.Frame(FrameSeconds);
            string panel = GUI.Drawn.Count == 0 ? "" : GUI.Drawn[GUI.Drawn.Count - 1];
            if (panel != _panel)
            {
                Console.WriteLine(panel.Length == 0 ? "[panel] hidden" : "[panel] " + panel.Replace("\n", " | "));
                _panel = panel;
            }
        }

        private static void Show()
        {
            Player player = Player.m_localPlayer;
            int minute = (int)Math.Round(SleepCore.ClockHour(ZNet.instance.GetTimeSeconds(), DayLength) * 60d) % 1440;
            Console.WriteLine($"[show] {minute / 60:00}:{minute % 60:00}, skipping: {EnvMan.instance.IsTimeSkipping()}, " +
                              $"in bed: {player.InBed()}, asleep: {player.IsSleeping()}");
            foreach (StatusEffect effect in player.GetSEMan().m_statusEffects)
            {
                Console.WriteLine($"[show] effect {effect.m_name}: {effect.GetRemainingTime():0.#} s left");
            }
            foreach (Player.Food food in player.m_foods)
            {
                Console.WriteLine($"[show] food {food.m_name}: {food.m_time:0.#} s left");
            }
        }

        private static double Number(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
