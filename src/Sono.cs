using System;
using System.Collections.Generic;
using System.Globalization;

namespace Sono
{
    // The sleep rules the server sets and sends to every client.
    internal sealed class ServerRules
    {
        internal bool Enabled;            // master switch
        internal double SleepFromHour;    // hour sleep becomes possible
        internal bool DelayEnabled;
        internal double DelaySeconds;
        internal bool BedPlayersOnly;
        internal bool PermissionAllowed;  // server-wide: may permitted awake players skip
        internal double AfkMinutes;       // no activity this long = AFK
        internal bool CapSpeed;           // off: the vanilla skip speed passes through
        internal double MaxSpeed;
        internal bool EffectsAsleep;      // apply the 1+skipSpeed multiplier while in bed
        internal bool EffectsAwake;       // and while skipping awake
        internal bool FoodAsleep;
        internal bool FoodAwake;
        internal bool ShowWaitingFor;     // name in "Waiting for Sleep" notices
        internal static ServerRules Defaults()
        {
            return new ServerRules{ Enabled = true,
                SleepFromHour = 18.0, DelayEnabled = false, DelaySeconds = SleepCore.VanillaSleepDelay,
                BedPlayersOnly = true, PermissionAllowed = true, AfkMinutes = 1.0,
                CapSpeed = true, MaxSpeed = 60.0,
                EffectsAsleep = true, EffectsAwake = true,
                FoodAsleep = false, FoodAwake = false,
                ShowWaitingFor = true };
        }
        // Format version 5: pipe-separated fields in declaration order.
        internal string Serialize()
        {
            string[] parts = { "5", B(Enabled), D(SleepFromHour), B(DelayEnabled), D(DelaySeconds),
                B(BedPlayersOnly), B(PermissionAllowed), D(AfkMinutes),
                B(CapSpeed), D(MaxSpeed), B(EffectsAsleep), B(EffectsAwake),
                B(FoodAsleep), B(FoodAwake), B(ShowWaitingFor) };
            return string.Join("|", parts);
        }
        internal static bool TryDeserialize(string payload, out ServerRules rules)
        {
            rules = null;
            if (string.IsNullOrEmpty(payload)) return false;
            string[] parts = payload.Split('|');
            // Exactly 15 fields with version tag "5" are required; a payload from another format
            // version is rejected whole rather than partly read.
            if (parts.Length != 15 || parts[0] != "5") return false;
            bool enabled, delayEnabled, permitted, bedOnly, capSpeed, fxAsleep, fxAwake, foodAsleep, foodAwake, showWaiting;
            double hour, delaySeconds, maxSpeed, afkMinutes;
            if (!bool.TryParse(parts[1], out enabled)) return false;
            if (!TryDouble(parts[2], out hour)) return false;
            if (!bool.TryParse(parts[3], out delayEnabled)) return false;
            if (!TryDouble(parts[4], out delaySeconds)) return false;
            if (!bool.TryParse(parts[5], out bedOnly)) return false;
            if (!bool.TryParse(parts[6], out permitted)) return false;
            if (!TryDouble(parts[7], out afkMinutes)) return false;
            if (!bool.TryParse(parts[8], out capSpeed)) return false;
            if (!TryDouble(parts[9], out maxSpeed)) return false;
            if (!bool.TryParse(parts[10], out fxAsleep)) return false;
            if (!bool.TryParse(parts[11], out fxAwake)) return false;
            if (!bool.TryParse(parts[12], out foodAsleep)) return false;
            if (!bool.TryParse(parts[13], out foodAwake)) return false;
            if (!bool.TryParse(parts[14], out showWaiting)) return false;
            // Received values are clamped before use: delay to 0..120 s, AFK to 0..60 min, max
            // speed to 1..240, and the hour through ClampHour.
            rules = new ServerRules { Enabled = enabled,
                SleepFromHour = ClampHour(hour), DelayEnabled = delayEnabled,
                DelaySeconds = Math.Max(0.0, Math.Min(120.0, delaySeconds)), BedPlayersOnly = bedOnly,
                PermissionAllowed = permitted, AfkMinutes = Math.Max(0.0, Math.Min(60.0, afkMinutes)),
                CapSpeed = capSpeed, MaxSpeed = Math.Max(1.0, Math.Min(240.0, maxSpeed)),
                EffectsAsleep = fxAsleep, EffectsAwake = fxAwake, FoodAsleep = foodAsleep, FoodAwake = foodAwake,
                ShowWaitingFor = showWaiting };
            return true;
        }
        internal static double ClampHour(double hour) { return Math.Max(0.0, Math.Min(SleepCore.MaxHour, hour)); }
        internal static string B(bool value) { return value ? "true" : "false"; }
        /// <summary>
        /// The "R" format with the invariant culture round-trips the exact double and never writes
        /// a comma decimal, so TryDouble reads the same value back on any client locale.
        /// </summary>
        internal static string D(double value) { return value.ToString("R", CultureInfo.InvariantCulture); }
        internal static bool TryDouble(string text, out double value)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }

    internal struct SleeperState
    {
        internal long Owner;
        internal bool InBed;
        internal string Name;      // for the "Waiting for Sleep" notices
        internal bool IgnoresSleep; // the player neither waits for nor blocks the night
        internal SleeperState(long owner, bool inBed, string name, bool ignoresSleep)
        { Owner = owner; InBed = inBed; Name = name; IgnoresSleep = ignoresSleep; }
    }

    internal static class SleepCore
    {
        internal const double VanillaSleepDelay = 10.0;
        internal const int MaxSubsteps = 240;
        internal const double DawnHour = 6.0;
        internal const double MaxHour = 23.99;

        // Maps a raw day fraction onto the rescaled clock: the middle 0.15..0.85 becomes
        // the day half, the ends become the night quarters.
        internal static double RescaleDayFraction(double fraction)
        {
            // Worked numbers: raw 0.15 maps to 0.25 (06:00), 0.5 to 0.5 (12:00), 0.85 to 0.75
            // (18:00), and 0.075 to 0.125 (03:00).
            if (fraction >= 0.15 && fraction <= 0.85)
                return 0.25 + ((fraction - 0.15) / 0.7 * 0.5);
            // Only fractions below 0.15 reach here, because the middle band returned above.
            if (fraction < 0.5) return fraction / 0.15 * 0.25;
            return 0.75 + ((fraction - 0.85) / 0.15 * 0.25);
        }

        internal static double ClockHour(double worldSeconds, double dayLengthSeconds)
        {
            // The % operator keeps the sign of worldSeconds, so a negative time gives a negative
            // fraction, which the next line shifts into 0..1.
            double fraction = (worldSeconds % dayLengthSeconds) / dayLengthSeconds;
            if (fraction < 0.0) fraction += 1.0;
            return RescaleDayFraction(Math.Max(0.0, Math.Min(1.0, fraction))) * 24.0;
        }

        // Sleep is allowed from fromHour until dawn, wrapping past midnight.
        internal static bool SleepAllowedAt(double hour, double fromHour)
        {
            // With fromHour 18 the window wraps midnight: 23:00 and 03:00 are allowed, 07:00 is
            // not. With fromHour 2 it is just 02:00 up to 06:00.
            if (fromHour >= DawnHour) return hour >= fromHour || hour < DawnHour;
            return hour >= fromHour && hour < DawnHour;
        }

        internal static bool EveryoneReady(IList<SleeperState> players, bool permissionAllowed,
            IDictionary<long, bool> permits, List<long> blockers, List<string> sleepers)
        {
            return EveryoneReady(players, permissionAllowed, permits, blockers, sleepers, null);
        }

        // permits: owner -> effective permission. An awake player without an effective
        // permission blocks the night; players who ignore sleep neither block nor count.
        // At least one player must be in bed.
        internal static bool EveryoneReady(IList<SleeperState> players, bool permissionAllowed,
            IDictionary<long, bool> permits, List<long> blockers, List<string> sleepers,
            List<string> blockerNames)
        {
            blockers.Clear();
            sleepers.Clear();
            if (blockerNames != null) blockerNames.Clear();
            for (int i = 0; i < players.Count; i++)
            {
                SleeperState player = players[i];
                // Being in bed is checked before IgnoresSleep, so a sleep-ignoring player in bed
                // still counts as a sleeper.
                if (player.InBed) { sleepers.Add(player.Name); continue; }
                if (player.IgnoresSleep) continue;
                bool permitted;
                // A player with no entry in permits is treated as not permitted and blocks, as
                // does everyone awake when the server disallows permission.
                if (!permissionAllowed || !permits.TryGetValue(player.Owner, out permitted) || !permitted)
                {
                    blockers.Add(player.Owner);
                    if (blockerNames != null) blockerNames.Add(player.Name);
                }
            }
            // An empty list or one made only of ignoring players never ends the night, because at
            // least one sleeper is needed.
            return sleepers.Count > 0 && blockers.Count == 0;
        }

        // Start value for the vanilla countdown so that the server's delay (or none) applies.
        internal static double CountdownStartValue(double now, ServerRules rules)
        {
            double extra = rules.DelayEnabled ? rules.DelaySeconds : 0.0;
            // The vanilla countdown runs VanillaSleepDelay seconds from this value. With the delay
            // off it starts 10 s in the past, so it is already done. A 30 s delay puts it 20 s in
            // the future, giving 30 s in all.
            return now - (VanillaSleepDelay - extra);
        }

        internal static bool IsAfk(double now, double lastActivity, double afkMinutes)
        {
            // Zero AFK minutes turns AFK detection off instead of marking everyone AFK at once.
            return afkMinutes > 0.0 && now - lastActivity >= afkMinutes * 60.0;
        }
        internal static double CappedSkipSpeed(double vanillaSpeed, ServerRules rules)
        {
            if (!rules.Enabled || !rules.CapSpeed) return vanillaSpeed;
            // Clamped to at least 1 so a cap never slows time below normal speed.
            return Math.Max(1.0, Math.Min(vanillaSpeed, rules.MaxSpeed));
        }

        // Skip multiplier for effects, with separate asleep/awake toggles.
        internal static float EffectMultiplier(ServerRules rules, bool asleep, bool skipActive,
            double skipSpeed, double skipEnd, double now)
        {
            if (!(asleep ? rules.EffectsAsleep : rules.EffectsAwake)) return 1.0f;
            return SkipMultiplier(rules, skipActive, skipSpeed, skipEnd, now);
        }

        // Same toggle for food.
        internal static float FoodMultiplier(ServerRules rules, bool asleep, bool skipActive,
            double skipSpeed, double skipEnd, double now)
        {
            if (!(asleep ? rules.FoodAsleep : rules.FoodAwake)) return 1.0f;
            return SkipMultiplier(rules, skipActive, skipSpeed, skipEnd, now);
        }

        private static float SkipMultiplier(ServerRules rules, bool skipActive, double skipSpeed,
            double skipEnd, double now)
        {
            // Outside an active skip, or once now reaches skipEnd, effects and food run at normal
            // rate.
            if (!rules.Enabled || !skipActive || now >= skipEnd) return 1.0f;
            double max = rules.CapSpeed ? rules.MaxSpeed : skipSpeed;
            // The multiplier is 1 + speed. With speed 60 and cap 60 it is 61; a speed of 100 with
            // the cap on at 60 still gives 61.
            return (float)(1.0 + Math.Max(0.0, Math.Min(skipSpeed, max)));
        }

        internal static bool HoldsRealTime(bool asleep, bool isRest, int substep)
        {
            // Only substeps after the first are held, so a sleeping player resting still advances
            // real time once per step.
            return asleep && isRest && substep > 0;
        }

        // Splits one step into up to MaxSubsteps slices; beyond that the multiplier
        // grows the per-substep dt.
        internal static void RunSubsteps(float dt, float multiplier, Action<float> step)
        {
            float scaled = dt * multiplier;
            // One substep per whole unit of multiplier, up to 240. For example, dt 0.02 with
            // multiplier 61 gives 61 slices of 0.02, while multiplier 500 gives 240 slices of
            // about 0.0417 each.
            int substeps = Math.Min(MaxSubsteps,
                Math.Max(1, (int)Math.Ceiling(multiplier)));
            // The slices always add up to dt * multiplier, whatever the substep count.
            float slice = scaled / substeps;
            for (int i = 0; i < substeps; i++) step(slice);
        }
    }

    // Wait notices as a summary: the blocker names (sorted) are sent to players in bed
    // when the summary changes, and to players who just got into bed while it is shown.
    internal sealed class WaitNotice
    {
        private readonly HashSet<long> _inBed = new HashSet<long>();
        private string _lastNames = "";

        internal List<long> Step(IList<SleeperState> players, List<string> blockerNames,
            bool active, out string names)
        {
            var sorted = new List<string>(blockerNames);
            sorted.Sort(StringComparer.OrdinalIgnoreCase);
            names = string.Join(", ", sorted.ToArray());
            bool show = active && names.Length > 0;
            // While inactive, or with nobody blocking, the summary is the empty string. Switching
            // to it counts as a change, so bed players receive an empty notice that clears the old
            // one.
            if (!show) names = "";
            bool changed = names != _lastNames;
            var send = new List<long>();
            var present = new List<long>();
            for (int i = 0; i < players.Count; i++)
            {
                if (!players[i].InBed) continue;
                long owner = players[i].Owner;
                present.Add(owner);
                // A newcomer to bed gets the current summary only while one is shown. The check
                // against send stops an owner who appears twice from being sent to twice.
                if ((changed || (show && !_inBed.Contains(owner))) && !send.Contains(owner))
                    send.Add(owner);
            }
            // The set is rebuilt from this call's bed players, so someone who leaves bed and
            // returns is treated as new again.
            _inBed.Clear();
            for (int i = 0; i < present.Count; i++) _inBed.Add(present[i]);
            _lastNames = names;
            return send;
        }
    }

    // Night start is an edge on the eligibility test. Returns -1 when eligibility is lost,
    // +1 when it is gained, 0 for nothing.
    internal sealed class SleepGate
    {
        private bool _wasEligible;

        /// <summary>
        /// After Reset, the next eligible step reports +1 again.
        /// </summary>
        internal void Reset() { _wasEligible = false; }

        internal int Step(bool eligible)
        {
            int action = 0;
            // Only transitions report; staying eligible or ineligible returns 0 every step.
            if (eligible && !_wasEligible) action = 1;
            else if (!eligible && _wasEligible) action = -1;
            _wasEligible = eligible;
            return action;
        }
    }

    // Per-player permission state: the manual toggle plus AFK activity.
    // Forget() makes the next NeedsSend report the current value again.
    internal sealed class PermissionState
    {
        internal bool Manual;
        private double _lastActivity;
        private bool _sent, _sentValue;

        /// <summary>
        /// Activity starts at construction time, so a new player is not AFK until AfkMinutes have
        /// passed.
        /// </summary>
        internal PermissionState(double now) { _lastActivity = now; }
        internal void Activity(double now) { _lastActivity = now; }
        internal void Forget() { _sent = false; }

        internal bool Effective(ServerRules rules, double now)
        {
            // The master switch or the server-wide permission flag being off forces false, even
            // when the manual toggle is set.
            return rules.Enabled && rules.PermissionAllowed &&
                (Manual || SleepCore.IsAfk(now, _lastActivity, rules.AfkMinutes));
        }

        // True when the effective value must be sent: it changed, or nothing was sent
        // since Forget().
        internal bool NeedsSend(ServerRules rules, double now, out bool value)
        {
            value = Effective(rules, now);
            // The first call after construction or Forget always reports, because _sent is false.
            if (_sent && value == _sentValue) return false;
            _sent = true;
            _sentValue = value;
            return true;
        }
    }
}
