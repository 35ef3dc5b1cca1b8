using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using HarmonyLib;
using Xunit;

namespace Sono.Tests
{
    public class JobTests
    {
        // The rules line of a server with the default config.
        private const string Rules = "7|true|18|false|10|true|true|1|true|60|true|true|false|false|true|0|false";

        private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        // The time left on the local player's effect or food of that name.
        private static float Left(string name) =>
            Player.m_localPlayer.GetSEMan().m_statusEffects.Where(effect => effect.m_name == name)
                .Select(effect => effect.GetRemainingTime())
                .Concat(Player.m_localPlayer.m_foods.Where(food => food.m_name == name).Select(food => food.m_time))
                .FirstOrDefault();

        // Ann hosts and Bob joins; Ann sleeps alone in bed, or lets Bob sleep without her; then
        // 6 s of the skip from 20:00.
        private static Play Night(string config, bool annAsleep, params string[] items)
        {
            var play = new Play(config);
            play.Run("server 1 Ann", "join 2 Bob", "run 0.02");
            play.Run(items);
            play.Run(annAsleep ? "bed 1 on" : "key F7", annAsleep ? "rpc 2 Sono_SetPermit true" : "bed 2 on", "hour 20", "run 6");
            return play;
        }

        [Fact]
        public void LoadWritesTheConfigPatchesTheGameAndUnpatchesOnDestroy()
        {
            using (var play = new Play("[5 - Time]\nMaximumSkipSpeed = 500\n[2 - Starting Sleep]\nSleepFromHour = 21.5"))
            {
                string output = play.Run("server 1 Ann", "run 0.02");
                string config = File.ReadAllText(play.Config);
                Assert.Equal(7, Regex.Matches(config, @"^\[", RegexOptions.Multiline).Count);
                Assert.Equal(15, Regex.Matches(config, @"^\w+ = ", RegexOptions.Multiline).Count);
                Assert.Contains("Sono 1.4.1 loaded", output);
                Assert.Contains("7|true|21.5|false|10|true|true|1|true|240|", output);
                Assert.Equal(7, Harmony.GetAllPatchedMethods().Count());
            }
            Assert.False(Harmony.HasAnyPatches(SonoPlugin.PluginGuid));
        }

        [Fact]
        public void ServerSendsItsRulesToEverybodyAndToWhoeverAsks()
        {
            using (var play = new Play())
            {
                Assert.Contains("[net] Sono_SyncRules to everybody: " + Rules, play.Run("server 1 Ann", "run 0.02"));
                string answer = play.Run("rpc 2 Sono_RequestRules");
                Assert.Contains("[net] Sono_SyncRules to 2: " + Rules, answer);
                Assert.DoesNotContain("Sono_SkipState", answer);

                play.Run("hour 20", "bed 1 on", "run 1");
                Assert.Contains("[net] Sono_SkipState to 2: 1|", play.Run("rpc 2 Sono_RequestRules"));
            }
        }

        [Fact]
        public void ClientAsksForTheRulesAndTakesOnlyValidOnesFromTheServer()
        {
            using (var play = new Play())
            {
                play.Run("client 2 Bob 1");
                Assert.Equal(3, Count(play.Run("run 7"), "[net] Sono_RequestRules to everybody"));
                string output = play.Run("rpc 1 Sono_SyncRules " + Rules, "run 4");
                Assert.Contains("Sono rules received from the server.", output);
                Assert.DoesNotContain("Sono_RequestRules", output);
                Assert.DoesNotContain("[message]", output);

                string disabled = Rules.Replace("7|true|", "7|false|");
                Assert.Contains("[message] Sono DISABLED for the whole server.", play.Run("rpc 1 Sono_SyncRules " + disabled));
                Assert.Contains("Rules packet ignored: sender is not the server.", play.Run("rpc 3 Sono_SyncRules " + Rules));
                Assert.Contains("Invalid rules packet from the server; keeping the previous rules.",
                    play.Run("rpc 1 Sono_SyncRules " + Rules.Substring(2)));
                Assert.Contains("[message] Sono LIGADO para o servidor todo.",
                    play.Run("language Portuguese", "rpc 1 Sono_SyncRules " + Rules));
            }
        }

        [Fact]
        public void ServerSendsNewRulesWhenItsConfigFileIsEdited()
        {
            using (var play = new Play())
            {
                play.Run("server 1 Ann", "run 0.02");
                File.WriteAllText(play.Config, File.ReadAllText(play.Config).Replace("SleepFromHour = 18", "SleepFromHour = 21.5"));
                string output = "";
                for (int i = 0; i < 100 && !output.Contains("CFG reloaded"); i++)
                {
                    Thread.Sleep(50);
                    output += play.Run("run 0.02");
                }
                Assert.Contains("[net] Sono_SyncRules to everybody: 7|true|21.5|", output);
            }
        }

        [Fact]
        public void PermissionKeyTogglesSendsOrRecordsThePermission()
        {
            using (var play = new Play())
            {
                play.Run("client 2 Bob 1", "run 0.02", "rpc 1 Sono_SyncRules " + Rules, "run 0.1");
                string output = play.Run("key F7", "run 0.02");
                Assert.Contains("[message] Sleep: the others MAY sleep without you. Press F7 to change.", output);
                Assert.Contains("[net] Sono_SetPermit to everybody: True", output);
                Assert.Contains("[net] Sono_SetPermit to everybody: False", play.Run("key F7", "run 0.02"));
            }
            using (var play = new Play())
            {
                play.Run("server 1 Ann", "run 0.1");
                Assert.Contains("Sleep permission from 1: may sleep without them", play.Run("key F7", "run 0.02"));
            }
            using (var play = new Play("[4 - Permission]\nAllowPermission = false"))
            {
                string output = play.Run("server 1 Ann", "run 0.1", "key F7", "run 0.02");
                Assert.Contains("[message] The server requires everyone in bed; there is nothing to toggle.", output);
                Assert.DoesNotContain("may sleep without them", output);
            }
        }

        [Fact]
        public void IdlePlayerGivesPermissionUntilInputComes()
        {
            using (var play = new Play())
            {
                play.Run("client 2 Bob 1", "run 0.02", "rpc 1 Sono_SyncRules " + Rules);
                Assert.DoesNotContain("Sono_SetPermit to everybody: True", play.Run("run 59"));
                Assert.Contains("[net] Sono_SetPermit to everybody: True", play.Run("run 2"));
                Assert.Contains("[net] Sono_SetPermit to everybody: False", play.Run("key A", "run 0.02"));
            }
        }

        [Fact]
        public void ServerSkipsTheNightOnlyWhenItsRulesAllow()
        {
            using (var play = new Play("[2 - Starting Sleep]\nUseSleepDelay = true\nSleepDelaySeconds = 5"))
            {
                play.Run("server 1 Ann", "join 2 Bob", "hour 17", "run 0.1");
                Assert.Contains("Not sleeping yet: too early (sleep from 18:00).", play.Run("bed 1 on", "run 0.1"));
                Assert.Contains("Not sleeping yet: awake without permission: Bob.", play.Run("hour 20", "run 0.1"));
                string countdown = play.Run("rpc 2 Sono_SetPermit true", "run 4.9");
                Assert.Contains("Everyone is ready: 1/2 in bed.", countdown);
                Assert.DoesNotContain("SleepStart", countdown);
                Assert.Contains("[net] SleepStart to everybody", play.Run("run 0.2"));
                Assert.True(EnvMan.instance.IsTimeSkipping());
                Assert.Contains("[net] SleepStop to everybody", play.Run("run 13"));
                Assert.Equal(6.0, SleepCore.ClockHour(ZNet.instance.GetTimeSeconds(), 1800), 1);
            }
            using (var play = new Play("[1 - General]\nEnabled = false"))
            {
                play.Run("server 1 Ann", "join 2 Bob", "hour 20", "bed 1 on", "rpc 2 Sono_SetPermit true");
                Assert.DoesNotContain("SleepStart", play.Run("run 1"));
                string output = play.Run("bed 2 on", "run 0.02");
                Assert.Contains("[net] SleepStart to everybody", output);
                Assert.DoesNotContain("Everyone is ready", output);
            }
        }

        [Fact]
        public void PlayersInBedSeeWhoTheyWaitFor()
        {
            using (var play = new Play("[2 - Starting Sleep]\nUseSleepDelay = true"))
            {
                play.Run("server 1 Ann", "join 2 Bob", "run 0.02");
                string output = play.Run("hour 20", "bed 1 on", "run 0.1");
                Assert.Contains("Told 1 player(s) in bed they are waiting for: Bob.", output);
                Assert.Contains("[panel] <b>Waiting for:</b> | Bob", output);
                Assert.Contains("[net] Sono_WaitingFor to 3: Bob", play.Run("join 3 Cid", "bed 3 on", "run 0.1"));
                Assert.Contains("[panel] hidden", play.Run("rpc 2 Sono_SetPermit true", "run 0.1"));
                // Ann gets up while waiting for Bob and lies down again at noon: nothing to wait for.
                play.Run("rpc 2 Sono_SetPermit false", "run 0.1", "bed 1 off", "run 0.1", "hour 12", "run 0.1");
                Assert.DoesNotContain("[panel]", play.Run("bed 1 on", "run 0.1"));
            }
            using (var play = new Play("[7 - Messages]\nShowWaitingFor = false"))
            {
                play.Run("server 1 Ann", "join 2 Bob", "run 0.02");
                Assert.DoesNotContain("[panel]", play.Run("hour 20", "bed 1 on", "run 0.1", "rpc 1 Sono_WaitingFor Bob", "run 0.1"));
            }
        }

        [Fact]
        public void OnlyPlayersInBedFallAsleep()
        {
            using (var play = new Play())
            {
                play.Run("client 2 Bob 1", "run 0.02", "rpc 1 Sono_SyncRules " + Rules);
                Assert.DoesNotContain("falls asleep", play.Run("rpc 1 SleepStart"));
                Assert.Contains("[player] falls asleep", play.Run("bed 2 on", "rpc 1 SleepStart"));
                play.Run("rpc 1 SleepStop", "bed 2 off", "rpc 1 Sono_SyncRules " + Rules.Replace("|10|true|", "|10|false|"));
                Assert.Contains("[player] falls asleep", play.Run("rpc 1 SleepStart"));
            }
        }

        [Fact]
        public void SkipSpeedIsCappedAndTheSkipStateReachesTheClients()
        {
            using (var play = new Play("[2 - Starting Sleep]\nSleepFromHour = 12"))
            {
                string output = play.Run("server 1 Ann", "hour 12", "bed 1 on", "run 15");
                Assert.Contains("Skipping to morning at 60x.", output);
                Assert.Contains("[net] Sono_SkipState to everybody: 1|60|2070", output);
                Assert.True(EnvMan.instance.IsTimeSkipping());
                Assert.Contains("[net] Sono_SkipState to everybody: 0|60|2070", play.Run("run 5"));
            }
            using (var play = new Play("[2 - Starting Sleep]\nSleepFromHour = 12\n[5 - Time]\nCapSkipSpeed = false"))
            {
                Assert.Contains("Skipping to morning at 97.5x.", play.Run("server 1 Ann", "hour 12", "bed 1 on", "run 0.1"));
            }
            using (var play = new Play())
            {
                play.Run("client 2 Bob 1", "run 0.02", "rpc 1 Sono_SyncRules " + Rules, "effect Wet 100");
                Assert.Contains("Invalid time-skip packet; ignored.", play.Run("rpc 1 Sono_SkipState 1|fast|99999"));
                play.Run("rpc 1 Sono_SkipState 1|30|99999", "run 1");
                Assert.InRange(Left("Wet"), 68, 70);
                play.Run("rpc 1 Sono_SkipState 0|30|99999", "run 1");
                Assert.InRange(Left("Wet"), 67, 68);
            }
        }

        [Fact]
        public void StatusEffectsRunDownWithTheSkippedNight()
        {
            using (Night("", true, "effect Rested 600", "effect Wet 300"))
            {
                Assert.InRange(Left("Wet"), 50, 90);
                Assert.InRange(Left("Rested"), 590, 596);
            }
            using (Night("[6 - Consequences]\nStatusEffectsWhileAsleep = false", true, "effect Wet 300"))
            {
                Assert.InRange(Left("Wet"), 290, 296);
            }
            using (Night("", false, "effect Rested 600"))
            {
                Assert.InRange(Left("Rested"), 350, 390);
            }
        }

        [Fact]
        public void FoodRunsDownWithTheSkippedNightWhenTheRulesSay()
        {
            using (Night("", true, "food Bread 1000"))
            {
                Assert.InRange(Left("Bread"), 990, 996);
            }
            using (Night("[6 - Consequences]\nFoodWhileAsleep = true", true, "food Bread 1000"))
            {
                Assert.InRange(Left("Bread"), 750, 790);
            }
            using (Night("[6 - Consequences]\nFoodWhileAwake = true", false, "food Bread 1000"))
            {
                Assert.InRange(Left("Bread"), 750, 790);
            }
        }
    }
}
