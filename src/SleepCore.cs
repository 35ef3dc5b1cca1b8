/*
 * Settings travel as a pipe-separated line of 17 fields: a layout tag "7" followed by each setting
 * in a fixed order, and values that arrive are clamped when parsed. SleepCore is stateless: it
 * takes a ServerRules and per-player SleeperState snapshots and returns decisions for the clock,
 * readiness, countdown start, skip speed and rate multipliers. WaitNotice, SleepGate and
 * PermissionState keep state between calls, so each instance must be stepped repeatedly and
 * compares the current call with the previous one. PermissionState produces the per-owner permits
 * that EveryoneReady looks up by Owner.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Sono
{
    /// <summary>
    /// A mutable bag of settings. Defaults supplies the starting values, and Serialize and
    /// TryDeserialize round-trip the settings through one text line whose field order both methods
    /// must share.
    /// </summary>
    internal sealed class ServerRules
    {
        internal bool Enabled;
        /// <summary>
        /// Clock hour in 0..23.99 after parsing, and read by SleepAllowedAt as the start of the
        /// sleep window.
        /// </summary>
        internal double SleepFromHour;
        internal bool DelayEnabled;
        internal double DelaySeconds;
        internal bool BedPlayersOnly;
        internal bool PermissionAllowed;
        /// <summary>
        /// Zero turns off idle-based permission because IsAfk then always returns false.
        /// </summary>
        internal double AfkMinutes;
        internal bool CapSpeed;
        internal double MaxSpeed;
        internal bool EffectsAsleep;
        internal bool EffectsAwake;
        internal bool FoodAsleep;
        internal bool FoodAwake;
        internal bool ShowWaitingFor;
        /// <summary>
        /// Zero means no limit, since EveryoneReady only applies the limit when maxAwake &gt; 0.
        /// </summary>
        internal int MaxAwake;
        internal bool PermissionUntilDawn;

        internal static ServerRules Defaults()
        {
            return new ServerRules
            {
                Enabled = true,
                SleepFromHour = 18.0,
                DelayEnabled = false,
                DelaySeconds = SleepCore.VanillaSleepDelay,
                BedPlayersOnly = true,
                PermissionAllowed = true,
                AfkMinutes = 1.0,
                CapSpeed = true,
                MaxSpeed = 60.0,
                EffectsAsleep = true,
                EffectsAwake = true,
                FoodAsleep = false,
                FoodAwake = false,
                ShowWaitingFor = true,
                MaxAwake = 1,
                PermissionUntilDawn = true,
            };
        }

        /// <summary>
        /// Element order here must match the parts[n] indices in TryDeserialize. Adding a field
        /// means changing both methods and the count of 17, or the receiver rejects the line.
        /// </summary>
        internal string Serialize()
        {
            string[] parts =
            {
                "7",
                B(Enabled), D(SleepFromHour),
                B(DelayEnabled), D(DelaySeconds),
                B(BedPlayersOnly), B(PermissionAllowed), D(AfkMinutes),
                B(CapSpeed), D(MaxSpeed),
                B(EffectsAsleep), B(EffectsAwake), B(FoodAsleep), B(FoodAwake), B(ShowWaitingFor),
                MaxAwake.ToString(CultureInfo.InvariantCulture),
                B(PermissionUntilDawn),
            };
            // No field can contain '|' because every field is a bool or an invariant number, so
            // splitting on '|' recovers exactly 17 parts.
            return string.Join("|", parts);
        }

        internal static bool TryDeserialize(string payload, out ServerRules rules)
        {
            rules = null;
            if (string.IsNullOrEmpty(payload)) return false;
            string[] parts = payload.Split('|');
            // A line with the wrong field count or a different tag is rejected as a whole rather
            // than partly read.
            if (parts.Length != 17 || parts[0] != "7") return false;

            bool enabled, delayEnabled, bedOnly, permitted, capSpeed, fxAsleep, fxAwake, foodAsleep, foodAwake, showWaiting, permissionUntilDawn;
            double fromHour, delaySeconds, afkMinutes, maxSpeed;
            int maxAwake;
            // The first field that fails to parse ends the chain, leaving rules null.
            // bool.TryParse accepts "true" and "false" in any letter case.
            if (!bool.TryParse(parts[1], out enabled)
                || !TryDouble(parts[2], out fromHour)
                || !bool.TryParse(parts[3], out delayEnabled)
                || !TryDouble(parts[4], out delaySeconds)
                || !bool.TryParse(parts[5], out bedOnly)
                || !bool.TryParse(parts[6], out permitted)
                || !TryDouble(parts[7], out afkMinutes)
                || !bool.TryParse(parts[8], out capSpeed)
                || !TryDouble(parts[9], out maxSpeed)
                || !bool.TryParse(parts[10], out fxAsleep)
                || !bool.TryParse(parts[11], out fxAwake)
                || !bool.TryParse(parts[12], out foodAsleep)
                || !bool.TryParse(parts[13], out foodAwake)
                || !bool.TryParse(parts[14], out showWaiting)
                || !int.TryParse(parts[15], NumberStyles.Integer, CultureInfo.InvariantCulture, out maxAwake)
                || !bool.TryParse(parts[16], out permissionUntilDawn))
            {
                return false;
            }
            // Received numbers are forced into range here: for example a delay of 300 becomes 120,
            // a max speed of 0.5 becomes 1, and a max-awake value of -3 becomes 0.
            rules = new ServerRules
            {
                Enabled = enabled,
                SleepFromHour = ClampHour(fromHour),
                DelayEnabled = delayEnabled,
                DelaySeconds = Math.Max(0.0, Math.Min(120.0, delaySeconds)),
                BedPlayersOnly = bedOnly,
                PermissionAllowed = permitted,
                AfkMinutes = Math.Max(0.0, Math.Min(60.0, afkMinutes)),
                CapSpeed = capSpeed,
                MaxSpeed = Math.Max(1.0, Math.Min(240.0, maxSpeed)),
                EffectsAsleep = fxAsleep,
                EffectsAwake = fxAwake,
                FoodAsleep = foodAsleep,
                FoodAwake = foodAwake,
                ShowWaitingFor = showWaiting,
                MaxAwake = ClampMaxAwake(maxAwake),
                PermissionUntilDawn = permissionUntilDawn,
            };
            return true;
        }

        internal static double ClampHour(double hour)
        {
            return Math.Max(0.0, Math.Min(SleepCore.MaxHour, hour));
        }

        internal static int ClampMaxAwake(int value)
        {
            return Math.Max(0, Math.Min(SleepCore.MaxAwakeLimit, value));
        }

        internal static string B(bool value)
        {
            return value ? "true" : "false";
        }

        internal static string D(double value)
        {
            // The "R" format with invariant culture writes a value that parses back to the same
            // double, with '.' as the decimal point under any locale.
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        internal static bool TryDouble(string text, out double value)
        {
            // NumberStyles.Float accepts a sign, a decimal point and an exponent but no thousands
            // separators, matching what D writes.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }

    /// <summary>
    /// A per-player snapshot passed into EveryoneReady and WaitNotice.Step.
    /// </summary>
    internal struct SleeperState
    {
        /// <summary>
        /// Key used for lookups in the permits map and for the owners returned as blockers and
        /// notify targets.
        /// </summary>
        internal long Owner;
        internal bool InBed;
        internal string Name;
        /// <summary>
        /// Only checked for players who are out of bed. A player in bed counts as a sleeper even
        /// when this is set.
        /// </summary>
        internal bool IgnoresSleep;

        internal SleeperState(long owner, bool inBed, string name, bool ignoresSleep)
        {
            Owner = owner;
            InBed = inBed;
            Name = name;
            IgnoresSleep = ignoresSleep;
        }
    }

    // Pure sleep rules, free of game types.
    internal static class SleepCore
    {
        // EnvMan hardcodes a 10 s countdown before the skip starts.
        internal const double VanillaSleepDelay = 10.0;
        // Sub-steps per frame are capped.
        internal const int MaxSubsteps = 240;
        // EnvMan's aDayFraction-to-real-time mapping reaches dawn at 6:00.
        internal const double DawnHour = 6.0;
        // Whole-day sleep extends to the last instant of the day.
        internal const double MaxHour = 23.99;
        internal const int MaxAwakeLimit = 64;

        // The same mapping EnvMan.GetClockHour applies: night spans 85%-15%
        // of a day. Identity at noon (0.5) and midnight (0.0).
        internal static double RescaleDayFraction(double fraction)
        {
            // Worked values: 0.15 maps to 0.25 (6:00), 0.85 maps to 0.75 (18:00), and 0.5 goes
            // through 0.25 + 0.35/0.7*0.5 = 0.5.
            if (fraction >= 0.15 && fraction <= 0.85)
            {
                return 0.25 + (fraction - 0.15) / 0.7 * 0.5;
            }
            // Only fractions below 0.15 reach here, because the middle band has already returned.
            // For example 0.075 becomes 0.125, which is 3:00.
            if (fraction < 0.5)
            {
                return fraction / 0.15 * 0.25;
            }
            return 0.75 + (fraction - 0.85) / 0.15 * 0.25;
        }

        // Day index under dawn = GameTime.GetDawnTime() semantics.
        internal static long DawnIndex(double worldSeconds, double dayLengthSeconds)
        {
            // Subtracting 15% of a day makes the index step at dawn rather than at midnight. With
            // a day of 1000 s, 1100 s gives floor(0.95) = 0 and 1150 s gives 1. Before 150 s the
            // floor gives -1.
            return (long)Math.Floor((worldSeconds - dayLengthSeconds * 0.15) / dayLengthSeconds);
        }

        // World clock time of day in hours, the way Valheim's EnvMan computes
        // it (aDayFraction mapped onto real time).
        internal static double ClockHour(double worldSeconds, double dayLengthSeconds)
        {
            // C# % keeps the sign of the dividend, so a negative world time yields a negative
            // fraction, which is then wrapped into 0..1.
            double fraction = (worldSeconds % dayLengthSeconds) / dayLengthSeconds;
            if (fraction < 0.0)
            {
                fraction += 1.0;
            }
            // Example: 500 s into a 1000 s day gives fraction 0.5, which maps to 0.5 and then to
            // 12.0 hours.
            return RescaleDayFraction(Math.Max(0.0, Math.Min(1.0, fraction))) * 24.0;
        }

        // Whether a sleep request is allowed at this hour. From dawn or later
        // the window wraps overnight until dawn; from before dawn it runs
        // from that hour until dawn.
        internal static bool SleepAllowedAt(double hour, double fromHour)
        {
            // With fromHour 18, hours 20 and 3 are allowed and 12 is not. With fromHour 2, hour 4
            // is allowed but 7 and 23 are not. A fromHour of 0 allows only midnight to dawn.
            if (fromHour >= DawnHour)
            {
                return hour >= fromHour || hour < DawnHour;
            }
            return hour >= fromHour && hour < DawnHour;
        }

        // A sleeper counts when in a bed; players that ignore sleep are
        // skipped. Blockers are awake players without permission, or every
        // permitted awake player once more than maxAwake of them are up.
        internal static bool EveryoneReady(
            IList<SleeperState> players,
            bool permissionAllowed,
            IDictionary<long, bool> permits,
            List<long> blockers,
            List<string> sleepers)
        {
            // Passing 0 for maxAwake turns off the cap on awake permitted players.
            return EveryoneReady(players, permissionAllowed, 0, permits, blockers, sleepers, null);
        }

        internal static bool EveryoneReady(
            IList<SleeperState> players,
            bool permissionAllowed,
            IDictionary<long, bool> permits,
            List<long> blockers,
            List<string> sleepers,
            List<string> blockerNames)
        {
            return EveryoneReady(players, permissionAllowed, 0, permits, blockers, sleepers, blockerNames);
        }

        internal static bool EveryoneReady(
            IList<SleeperState> players,
            bool permissionAllowed,
            int maxAwake,
            IDictionary<long, bool> permits,
            List<long> blockers,
            List<string> sleepers,
            List<string> blockerNames)
        {
            // Stores indices into players so that the owners and names can be reported later if
            // the cap is exceeded.
            List<int> awakeWithPermission = new List<int>();
            // The caller's lists are emptied first, so they only ever hold this call's results.
            // blockerNames is optional.
            blockers.Clear();
            sleepers.Clear();
            if (blockerNames != null)
            {
                blockerNames.Clear();
            }

            for (int i = 0; i < players.Count; i++)
            {
                SleeperState player = players[i];
                if (player.InBed)
                {
                    sleepers.Add(player.Name);
                    continue;
                }

                if (player.IgnoresSleep)
                {
                    continue;
                }

                bool permitted;
                // An owner missing from permits counts as having no permission. When
                // permissionAllowed is false, every awake player who does not ignore sleep blocks.
                if (!permissionAllowed || !permits.TryGetValue(player.Owner, out permitted) || !permitted)
                {
                    blockers.Add(player.Owner);
                    if (blockerNames != null) blockerNames.Add(player.Name);
                }
                else
                {
                    awakeWithPermission.Add(i);
                }
            }
            // Example: with maxAwake 1, two permitted awake players both become blockers. A single
            // permitted awake player blocks nothing.
            if (maxAwake > 0 && awakeWithPermission.Count > maxAwake)
            {
                for (int i = 0; i < awakeWithPermission.Count; i++)
                {
                    blockers.Add(players[awakeWithPermission[i]].Owner);
                    if (blockerNames != null) blockerNames.Add(players[awakeWithPermission[i]].Name);
                }
            }
            // Without at least one player in bed the result is false even when nobody blocks, so
            // an empty or all-awake server never skips.
            return sleepers.Count > 0 && blockers.Count == 0;
        }

        // Start value for EnvMan's countdown, shifted so the skip begins
        // after the configured delay instead of the vanilla one.
        internal static double CountdownStartValue(double now, ServerRules rules)
        {
            // The countdown ends VanillaSleepDelay after the start value. With the delay off, the
            // start is now - 10, so it has already elapsed. With a 30 s delay, the start is now +
            // 20, giving 30 s in total.
            double configuredDelay = rules.DelayEnabled ? rules.DelaySeconds : 0.0;
            return now - (VanillaSleepDelay - configuredDelay);
        }

        internal static bool IsAfk(double now, double lastActivity, double afkMinutes)
        {
            // Example: with afkMinutes 1, a player idle for exactly 60 s counts as idle.
            return afkMinutes > 0.0 && now - lastActivity >= afkMinutes * 60.0;
        }

        // Limits the skip speed to the configured maximum when capping is on.
        internal static double CappedSkipSpeed(double vanillaSpeed, ServerRules rules)
        {
            if (!rules.Enabled || !rules.CapSpeed)
            {
                return vanillaSpeed;
            }
            // The floor of 1 also lifts a lower vanilla speed. With a max of 60, a vanilla speed
            // of 100 becomes 60 and 0.5 becomes 1.
            return Math.Max(1.0, Math.Min(vanillaSpeed, rules.MaxSpeed));
        }

        internal static float EffectMultiplier(
            ServerRules rules, bool asleep, bool skipActive, double skipSpeed, double skipEnd, double now)
        {
            // Whether the player is asleep selects which of the two flags gates the speed-up.
            bool enabled = asleep ? rules.EffectsAsleep : rules.EffectsAwake;
            if (!enabled)
            {
                return 1.0f;
            }
            return SkipMultiplier(rules, skipActive, skipSpeed, skipEnd, now);
        }

        internal static float FoodMultiplier(
            ServerRules rules, bool asleep, bool skipActive, double skipSpeed, double skipEnd, double now)
        {
            bool enabled = asleep ? rules.FoodAsleep : rules.FoodAwake;
            if (!enabled)
            {
                return 1.0f;
            }
            return SkipMultiplier(rules, skipActive, skipSpeed, skipEnd, now);
        }

        private static float SkipMultiplier(
            ServerRules rules, bool skipActive, double skipSpeed, double skipEnd, double now)
        {
            // Once now reaches skipEnd, the rate returns to 1 even if skipActive is still set.
            if (!rules.Enabled || !skipActive || now >= skipEnd)
            {
                return 1.0f;
            }
            // With capping off, cap equals skipSpeed, so the Min has no effect. The result adds
            // one to the speed: 60 gives 61, and a negative speed gives 1.
            double cap = rules.CapSpeed ? rules.MaxSpeed : skipSpeed;
            return (float)(1.0 + Math.Max(0.0, Math.Min(skipSpeed, cap)));
        }

        internal static bool HoldsRealTime(bool asleep, bool isRest, int substep)
        {
            // False for the first substep (index 0), for anyone awake, and whenever isRest is
            // false.
            return asleep && isRest && substep > 0;
        }

        // Splits one frame's scaled dt into up to MaxSubsteps equal steps.
        // The substeps sum to dt * multiplier regardless of the frame rate.
        internal static void RunSubsteps(float dt, float multiplier, Action<float> step)
        {
            float scaled = dt * multiplier;
            // Example: a multiplier of 2.5 with dt 0.02 gives 3 substeps of about 0.0167 each. A
            // multiplier of 1000 is held to 240 larger steps. A multiplier of 0 or less still runs
            // one step of the scaled dt.
            int substeps = Math.Min(MaxSubsteps, Math.Max(1, (int)Math.Ceiling(multiplier)));
            float portion = scaled / substeps;
            for (int i = 0; i < substeps; i++)
            {
                step(portion);
            }
        }
    }

    // Tracks who is in bed for the waiting-for line. Step returns the bed
    // owners to notify this frame: all of them when the blocker names
    // change, otherwise only newcomers to bed while the line is active.
    internal sealed class WaitNotice
    {
        /// <summary>
        /// Owners who were in bed on the previous call. _lastNames starts empty, so a first call
        /// with no blocker names notifies nobody.
        /// </summary>
        private readonly HashSet<long> _inBed = new HashSet<long>();
        private string _lastNames = "";

        internal List<long> Step(
            IList<SleeperState> players,
            List<string> blockerNames,
            bool active,
            out string names)
        {
            // Works on a copy so the caller's list is not reordered. A case-insensitive sort means
            // a mere reordering of the same names does not count as a change.
            List<string> sorted = new List<string>(blockerNames);
            sorted.Sort(StringComparer.OrdinalIgnoreCase);
            names = string.Join(", ", sorted.ToArray());
            // When the line is inactive or has no names, names becomes empty. Going from non-empty
            // to empty is itself a change, so every bed owner is notified once with the empty
            // string.
            bool show = active && names.Length > 0;
            if (!show)
            {
                names = "";
            }
            bool namesChanged = names != _lastNames;

            List<long> notify = new List<long>();
            List<long> currentInBed = new List<long>();
            for (int i = 0; i < players.Count; i++)
            {
                if (!players[i].InBed) continue;
                long owner = players[i].Owner;
                currentInBed.Add(owner);
                // Newcomers only qualify while names is non-empty. The Contains check keeps an
                // owner who appears twice in players from being notified twice.
                if ((namesChanged || (show && !_inBed.Contains(owner))) && !notify.Contains(owner))
                {
                    notify.Add(owner);
                }
            }
            // The set is rebuilt on every call, so a player who leaves bed and returns is treated
            // as a newcomer again.
            _inBed.Clear();
            for (int i = 0; i < currentInBed.Count; i++)
            {
                _inBed.Add(currentInBed[i]);
            }
            _lastNames = names;
            return notify;
        }
    }

    // Notices when the sleep precondition starts or stops holding.
    internal sealed class SleepGate
    {
        /// <summary>
        /// Starts false, so the first eligible Step returns 1.
        /// </summary>
        private bool _wasEligible;

        /// <summary>
        /// After a reset, a precondition that already holds reports 1 again on the next Step.
        /// </summary>
        internal void Reset()
        {
            _wasEligible = false;
        }

        // 1 on a false-to-true edge, -1 on true-to-false.
        internal int Step(bool eligible)
        {
            int edge = 0;
            if (eligible && !_wasEligible)
            {
                edge = 1;
            }
            else if (!eligible && _wasEligible)
            {
                edge = -1;
            }
            _wasEligible = eligible;
            return edge;
        }
    }

    // Whether this player allows a fast skip. Auto permission follows
    // idle time since the last input activity.
    internal sealed class PermissionState
    {
        /// <summary>
        /// Set by the caller. ExpireAtDawn clears it when the dawn index advances.
        /// </summary>
        internal bool Manual;
        private double _lastActivity;
        private bool _sent;
        private bool _sentValue;
        /// <summary>
        /// The first ExpireAtDawn call only records the dawn index, so a permission is not cleared
        /// on first observation.
        /// </summary>
        private bool _seenDawn;
        private long _dawn;

        /// <summary>
        /// Activity starts at construction time, so a new player is not treated as idle until
        /// AfkMinutes have passed.
        /// </summary>
        internal PermissionState(double now)
        {
            _lastActivity = now;
        }

        internal void Activity(double now)
        {
            _lastActivity = now;
        }

        internal bool ExpireAtDawn(ServerRules rules, long dawn)
        {
            // Only an increase in the index counts as crossing dawn. The index is recorded even
            // when the method returns false, so a crossing missed while the rules forbid expiry is
            // not applied later.
            bool crossed = _seenDawn && dawn > _dawn;
            _seenDawn = true;
            _dawn = dawn;
            if (!crossed || !Manual || !rules.Enabled || !rules.PermissionUntilDawn)
            {
                return false;
            }
            Manual = false;
            return true;
        }

        // Makes the permit go out again even if the state is unchanged.
        internal void Forget()
        {
            _sent = false;
        }

        internal bool Effective(ServerRules rules, double now)
        {
            // A manual permit has no effect unless the rules are enabled and allow permission.
            return rules.Enabled
                && rules.PermissionAllowed
                && (Manual || SleepCore.IsAfk(now, _lastActivity, rules.AfkMinutes));
        }

        // Returns true (and the value to send) when the effective
        // permission changes or has not been sent yet.
        internal bool NeedsSend(ServerRules rules, double now, out bool value)
        {
            // The idle part can flip as time passes with no input, so calling this repeatedly is
            // what makes an idle permit go out.
            value = Effective(rules, now);
            // An unchanged value that has already been sent is suppressed, and Forget clears _sent
            // to force one more send.
            if (_sent && value == _sentValue)
            {
                return false;
            }
            _sent = true;
            _sentValue = value;
            return true;
        }
    }
}
