// Stand-in for the game's own classes: what the plug-in calls, reads and patches, with plain
// versions of the network, the clock, the sleep check, status effects and food so that the
// plug-in's calls land. The methods that the plug-in patches are kept from being inlined.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class ZNet
{
    public static ZNet instance;
    private static long s_uid;
    private readonly bool m_isServer;
    private readonly ZNetPeer m_serverPeer;
    private double m_netTime;
    // Every player's character, as the server sees them.
    public readonly List<ZDO> m_characters = new List<ZDO>();

    public ZNet(long uid, bool isServer)
    {
        s_uid = uid;
        m_isServer = isServer;
        m_serverPeer = isServer ? null : new ZNetPeer();
    }

    public static long GetUID() => s_uid;

    public bool IsServer() => m_isServer;

    public ZNetPeer GetServerPeer() => m_serverPeer;

    public List<ZDO> GetAllCharacterZDOS() => new List<ZDO>(m_characters);

    public double GetTimeSeconds() => m_netTime;

    public void SetNetTime(double time) => m_netTime = time;
}

public sealed class ZNetPeer
{
    public bool IsReady() => true;
}

// Every call that leaves this machine is printed as one line: that print is the network.
public sealed class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly long m_serverPeerID;
    private readonly Dictionary<string, Action<long, object>> m_functions = new Dictionary<string, Action<long, object>>();

    public ZRoutedRpc(long serverPeerID)
    {
        m_serverPeerID = serverPeerID;
    }

    public void Register(string name, Action<long> f)
    {
        m_functions[name] = (sender, parameter) => f(sender);
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name] = (sender, parameter) =>
            f(sender, (T)Convert.ChangeType(parameter, typeof(T), CultureInfo.InvariantCulture));
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long self = ZNet.GetUID();
        if (targetPeerID != self)
        {
            Console.WriteLine($"[net] {methodName} to {(targetPeerID == Everybody ? "everybody" : targetPeerID.ToString())}" +
                              (parameters.Length > 0 ? ": " + string.Join(" ", parameters) : ""));
        }
        if (targetPeerID == Everybody || targetPeerID == self)
        {
            HandleRoutedRPC(self, methodName, parameters.Length > 0 ? parameters[0] : null);
        }
    }

    // A call that arrives from peer sender; one for no registered method is dropped.
    public void HandleRoutedRPC(long sender, string methodName, object parameter)
    {
        if (m_functions.TryGetValue(methodName, out Action<long, object> f))
        {
            f(sender, parameter);
        }
    }

    private long GetServerPeerID() => m_serverPeerID;
}

public sealed class ZDO
{
    private readonly long m_owner;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public ZDO(long owner)
    {
        m_owner = owner;
    }

    public long GetOwner() => m_owner;

    public bool GetBool(int hash, bool defaultValue = false) =>
        m_values.TryGetValue(hash, out object value) ? (bool)value : defaultValue;

    public string GetString(int hash, string defaultValue = "") =>
        m_values.TryGetValue(hash, out object value) ? (string)value : defaultValue;

    public void Set(int hash, bool value) => m_values[hash] = value;

    public void Set(int hash, string value) => m_values[hash] = value;
}

public static class ZDOVars
{
    public static readonly int s_inBed = "inBed".GetHashCode();
    public static readonly int s_playerName = "playerName".GetHashCode();
}

public sealed class Game : MonoBehaviour
{
    private bool m_sleeping;
    private double m_lastSleepTime;

    private void Awake()
    {
        ZRoutedRpc.instance.Register("SleepStart", SleepStart);
        ZRoutedRpc.instance.Register("SleepStop", SleepStop);
    }

    private void Update()
    {
        UpdateSleeping();
    }

    // The plain check: every character in bed at night skips to morning; after the skip, all wake.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSleeping()
    {
        if (!ZNet.instance.IsServer())
        {
            return;
        }
        if (m_sleeping)
        {
            if (!EnvMan.instance.IsTimeSkipping())
            {
                m_lastSleepTime = ZNet.instance.GetTimeSeconds();
                m_sleeping = false;
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "SleepStop");
            }
            return;
        }
        List<ZDO> characters = ZNet.instance.GetAllCharacterZDOS();
        if (EnvMan.IsNight() && characters.Count > 0 && characters.TrueForAll(zdo => zdo.GetBool(ZDOVars.s_inBed)))
        {
            EnvMan.instance.SkipToMorning();
            m_sleeping = true;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "SleepStart");
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SleepStart(long sender)
    {
        Player.m_localPlayer?.SetSleeping(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SleepStop(long sender)
    {
        Player.m_localPlayer?.SetSleeping(false);
    }
}

// The clock: a day of m_dayLengthSec seconds whose fractions 0.15 and 0.85 are 06:00 and 18:00.
public sealed class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    private long m_dayLengthSec = 1800L;
    private double m_timeSkipSpeed = 1d;
    private double m_skipToTime;
    private bool m_skipTime;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        double time = ZNet.instance.GetTimeSeconds() + Time.deltaTime * (m_skipTime ? m_timeSkipSpeed : 1d);
        if (m_skipTime && time >= m_skipToTime)
        {
            time = m_skipToTime;
            m_skipTime = false;
        }
        ZNet.instance.SetNetTime(time);
    }

    // Skips to the next 06:00 in 12 seconds.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SkipToMorning()
    {
        double now = ZNet.instance.GetTimeSeconds();
        double dawn = m_dayLengthSec * 0.15;
        m_skipToTime = (Math.Floor((now - dawn) / m_dayLengthSec) + 1d) * m_dayLengthSec + dawn;
        m_timeSkipSpeed = (m_skipToTime - now) / 12d;
        m_skipTime = true;
    }

    public bool IsTimeSkipping() => m_skipTime;

    public static bool IsNight()
    {
        double fraction = ZNet.instance.GetTimeSeconds() % instance.m_dayLengthSec / instance.m_dayLengthSec;
        return fraction < 0.15 || fraction > 0.85;
    }
}

public sealed class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public ZDO m_characterZDO;
    public readonly List<Food> m_foods = new List<Food>();
    private readonly SEMan m_seman = new SEMan();
    private bool m_sleeping;

    private void Update()
    {
        m_seman.Update(m_characterZDO, Time.deltaTime);
        UpdateFood(Time.deltaTime, false);
    }

    public void Message(MessageHud.MessageType type, string msg)
    {
        Console.WriteLine("[message] " + msg);
    }

    public bool InBed() => m_characterZDO.GetBool(ZDOVars.s_inBed);

    public bool IsSleeping() => m_sleeping;

    public void SetSleeping(bool sleep)
    {
        if (sleep != m_sleeping)
        {
            Console.WriteLine(sleep ? "[player] falls asleep" : "[player] wakes up");
        }
        m_sleeping = sleep;
    }

    public SEMan GetSEMan() => m_seman;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateFood(float dt, bool forceUpdate)
    {
        foreach (Food food in m_foods)
        {
            food.m_time -= dt;
        }
        m_foods.RemoveAll(food => food.m_time <= 0f);
    }

    public sealed class Food
    {
        public string m_name;
        public float m_time;
    }
}

public sealed class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetHashCode();
    public static readonly int s_statusEffectResting = "Resting".GetHashCode();
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public void AddStatusEffect(StatusEffect statusEffect) => m_statusEffects.Add(statusEffect);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update(ZDO zdo, float dt)
    {
        foreach (StatusEffect statusEffect in m_statusEffects)
        {
            statusEffect.UpdateStatusEffect(dt);
        }
        m_statusEffects.RemoveAll(statusEffect => statusEffect.IsDone());
    }
}

public sealed class StatusEffect
{
    public readonly string m_name;
    public readonly float m_ttl;
    private float m_time;

    public StatusEffect(string name, float ttl)
    {
        m_name = name;
        m_ttl = ttl;
    }

    public int NameHash() => m_name.GetHashCode();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStatusEffect(float dt) => m_time += dt;

    public bool IsDone() => m_time >= m_ttl;

    public float GetRemainingTime() => m_ttl - m_time;
}

public static class MessageHud
{
    public enum MessageType
    {
        Center
    }
}

public sealed class Localization
{
    public static Localization instance;
    private string m_language = "English";

    public string GetSelectedLanguage() => m_language;

    public void SetLanguage(string language) => m_language = language;
}

public sealed class Hud
{
    public static Hud instance;
    public GameObject m_rootObject = new GameObject();
}

public static class CinematicsManager
{
    public static bool IsPlaying() => false;
}
