using System.Collections.Generic;
using Xunit;

namespace Sono.Tests
{
    public class RulesTests
    {
        private static readonly string Line = ServerRules.Defaults().Serialize();

        [Fact]
        public void ServerRulesRoundTripRejectAndClamp()
        {
            ServerRules rules = ServerRules.Defaults();
            rules.SleepFromHour = 21.5;
            rules.DelayEnabled = true;
            rules.FoodAwake = true;
            rules.MaxAwake = 3;
            Assert.True(ServerRules.TryDeserialize(rules.Serialize(), out ServerRules back));
            Assert.Equal(rules.Serialize(), back.Serialize());

            Assert.False(ServerRules.TryDeserialize(Line + "|true", out _));
            Assert.False(ServerRules.TryDeserialize("5" + Line.Substring(1), out _));
            Assert.False(ServerRules.TryDeserialize(Line.Replace("|60|", "|fast|"), out back));
            Assert.Null(back);
            Assert.False(ServerRules.TryDeserialize(null, out _));

            string[] parts = Line.Split('|');
            parts[2] = "30"; parts[4] = "300"; parts[7] = "-1"; parts[9] = "0.5"; parts[15] = "99";
            Assert.True(ServerRules.TryDeserialize(string.Join("|", parts), out back));
            Assert.Equal(new[] { 23.99, 120, 0, 1 }, new[] { back.SleepFromHour, back.DelaySeconds, back.AfkMinutes, back.MaxSpeed });
            Assert.Equal(64, back.MaxAwake);
        }

        [Fact]
        public void ClockHourMapsTheDayOntoTheClock()
        {
            Assert.Equal(12.0, SleepCore.ClockHour(500, 1000), 6);
            Assert.Equal(6.0, SleepCore.ClockHour(150, 1000), 6);
            Assert.Equal(18.0, SleepCore.ClockHour(850, 1000), 6);
            Assert.Equal(3.0, SleepCore.ClockHour(75, 1000), 6);
            Assert.Equal(18.0, SleepCore.ClockHour(-150, 1000), 6);
        }

        [Fact]
        public void SleepWindowRunsUntilDawn()
        {
            Assert.True(SleepCore.SleepAllowedAt(20, 18));
            Assert.True(SleepCore.SleepAllowedAt(3, 18));
            Assert.False(SleepCore.SleepAllowedAt(12, 18));
            Assert.False(SleepCore.SleepAllowedAt(6, 18));
            Assert.True(SleepCore.SleepAllowedAt(4, 2));
            Assert.False(SleepCore.SleepAllowedAt(1, 2));
            Assert.False(SleepCore.SleepAllowedAt(23, 2));
        }

        [Fact]
        public void EveryoneReadyCountsSleepersAndBlockers()
        {
            var players = new List<SleeperState>
            {
                new SleeperState(1, true, "Ann", false),
                new SleeperState(2, false, "Bob", false),
                new SleeperState(3, false, "Cid", false),
                new SleeperState(4, false, "Ghost", true),
            };
            var permits = new Dictionary<long, bool> { { 2, true }, { 3, false } };
            var blockers = new List<long>();
            var sleepers = new List<string>();
            var names = new List<string>();

            Assert.False(SleepCore.EveryoneReady(players, true, permits, blockers, sleepers, names));
            Assert.Equal(new[] { "Ann" }, sleepers);
            Assert.Equal(new long[] { 3 }, blockers);
            Assert.Equal(new[] { "Cid" }, names);

            permits[3] = true;
            Assert.True(SleepCore.EveryoneReady(players, true, permits, blockers, sleepers, names));
            Assert.False(SleepCore.EveryoneReady(players, false, permits, blockers, sleepers, names));
            Assert.Equal(new long[] { 2, 3 }, blockers);

            permits.Remove(2);
            Assert.False(SleepCore.EveryoneReady(players, true, permits, blockers, sleepers));
            Assert.Equal(new long[] { 2 }, blockers);

            players.RemoveAt(0);
            permits[2] = true;
            Assert.False(SleepCore.EveryoneReady(players, true, permits, blockers, sleepers, names));
            Assert.Empty(blockers);
        }

        [Fact]
        public void CountdownAfkAndSkipSpeed()
        {
            ServerRules rules = ServerRules.Defaults();
            rules.DelaySeconds = 30;
            Assert.Equal(90, SleepCore.CountdownStartValue(100, rules));
            rules.DelayEnabled = true;
            Assert.Equal(120, SleepCore.CountdownStartValue(100, rules));

            Assert.True(SleepCore.IsAfk(160, 100, 1));
            Assert.False(SleepCore.IsAfk(159, 100, 1));
            Assert.False(SleepCore.IsAfk(1e6, 0, 0));

            Assert.Equal(60, SleepCore.CappedSkipSpeed(100, rules));
            Assert.Equal(1, SleepCore.CappedSkipSpeed(0.5, rules));
            rules.CapSpeed = false;
            Assert.Equal(100, SleepCore.CappedSkipSpeed(100, rules));
            rules.CapSpeed = true;
            rules.Enabled = false;
            Assert.Equal(100, SleepCore.CappedSkipSpeed(100, rules));
        }

        [Fact]
        public void MultipliersFollowTheTogglesTheCapAndTheSkipEnd()
        {
            ServerRules rules = ServerRules.Defaults();
            Assert.Equal(61f, SleepCore.EffectMultiplier(rules, true, true, 100, 50, 10));
            Assert.Equal(1f, SleepCore.EffectMultiplier(rules, true, true, 100, 50, 50));
            Assert.Equal(1f, SleepCore.EffectMultiplier(rules, true, false, 100, 50, 10));
            Assert.Equal(1f, SleepCore.FoodMultiplier(rules, true, true, 30, 50, 10));
            rules.EffectsAwake = false;
            rules.FoodAwake = true;
            rules.CapSpeed = false;
            Assert.Equal(1f, SleepCore.EffectMultiplier(rules, false, true, 100, 50, 10));
            Assert.Equal(101f, SleepCore.FoodMultiplier(rules, false, true, 100, 50, 10));
            rules.Enabled = false;
            Assert.Equal(1f, SleepCore.FoodMultiplier(rules, false, true, 100, 50, 10));
        }

        [Fact]
        public void SubstepsAreCappedAndAddUpToTheScaledFrame()
        {
            var steps = new List<float>();
            SleepCore.RunSubsteps(0.02f, 2.5f, steps.Add);
            Assert.Equal(3, steps.Count);
            Assert.Equal(0.05f, steps[0] * 3, 5);

            steps.Clear();
            SleepCore.RunSubsteps(0.02f, 1000f, steps.Add);
            Assert.Equal(240, steps.Count);
            Assert.Equal(20f, steps[0] * 240, 3);
        }

        [Fact]
        public void WaitNoticeTellsOnChangeNewcomersAndClearing()
        {
            var notice = new WaitNotice();
            var players = new List<SleeperState> { new SleeperState(1, true, "Ann", false), new SleeperState(1, true, "Ann", false) };
            var blockers = new List<string> { "bob", "Cid" };

            Assert.Equal(new long[] { 1 }, notice.Step(players, blockers, true, out string names));
            Assert.Equal("bob, Cid", names);
            blockers.Reverse();
            Assert.Empty(notice.Step(players, blockers, true, out _));

            players.Add(new SleeperState(3, true, "Dan", false));
            Assert.Equal(new long[] { 3 }, notice.Step(players, blockers, true, out _));

            Assert.Equal(new long[] { 1, 3 }, notice.Step(players, blockers, false, out names));
            Assert.Equal("", names);
            Assert.Empty(notice.Step(players, new List<string>(), true, out _));
        }

        [Fact]
        public void SleepGateReportsEdgesAndResets()
        {
            var gate = new SleepGate();
            Assert.Equal(0, gate.Step(false));
            Assert.Equal(1, gate.Step(true));
            Assert.Equal(0, gate.Step(true));
            Assert.Equal(-1, gate.Step(false));
            gate.Step(true);
            gate.Reset();
            Assert.Equal(1, gate.Step(true));
        }

        [Fact]
        public void PermissionIsSentOnChangeAndAfterForget()
        {
            ServerRules rules = ServerRules.Defaults();
            var permission = new PermissionState(0);
            Assert.True(permission.NeedsSend(rules, 10, out bool value));
            Assert.False(value);
            Assert.False(permission.NeedsSend(rules, 20, out _));
            Assert.True(permission.NeedsSend(rules, 60, out value));
            Assert.True(value);

            permission.Activity(70);
            Assert.True(permission.NeedsSend(rules, 70, out value));
            Assert.False(value);
            permission.Forget();
            Assert.True(permission.NeedsSend(rules, 71, out _));

            permission.Manual = true;
            Assert.True(permission.Effective(rules, 71));
            rules.PermissionAllowed = false;
            Assert.False(permission.Effective(rules, 71));
        }
    }
}
