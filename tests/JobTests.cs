/*
 * Drives each plug-in feature end to end through the example host's text commands and then checks
 * the captured log, chat lines, screen text and player state. Every test builds a fresh Host and
 * disposes it, because the plug-in keeps static state between runs. Timings come from Host.Run:
 * each command costs one 0.05 s frame and wait N adds N seconds of frames, so thresholds are
 * crossed by a margin of a few frames. The last two tests start real client processes and poll
 * with Until rather than asserting straight away.
 */
using LethalConfig;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace QuotaRevive.Tests
{
    /// <summary>One test a job of DESIGN.md, run through the example host's commands.</summary>
    public class JobTests
    {
        [Fact]
        public void Load_WritesSevenSectionsAndForwardsSettingChanges()
        {
            using var h = new Host();
            Assert.Contains("[Info:QuotaRevive] QuotaRevive 1.0.0 loaded (mode: Normal)", h.Log);
            Assert.Contains("LethalConfig not found", h.Log);
            string cfg = Path.Combine(h.ConfigDir, "Renravio.QuotaRevive.cfg");
            // Matches only lines that begin with a numbered section header, so exactly seven
            // headers numbered 1 to 7 must appear in the file, in order.
            var sections = Regex.Matches(File.ReadAllText(cfg), @"^\[(\d)\. ", RegexOptions.Multiline).Select(m => m.Groups[1].Value);
            Assert.Equal(new[] { "1", "2", "3", "4", "5", "6", "7" }, sections);

            // The change notice shows only after LogDebug is on, and the second assertion shows
            // that the changed value is written back to the file.
            Assert.Contains("[debug] Setting changed: [1. General] Mode = Vote", h.During("set 7 LogDebug true", "set 1 Mode Vote"));
            Assert.Contains("Mode = Vote", File.ReadAllText(cfg));
        }

        [Fact]
        public void Load_WithLethalConfig_EverySettingIsInTheMenuAndEditsIt()
        {
            using var h = new Host("--lethalconfig");
            Assert.Equal(h.World.Plugin.Config.Values, LethalConfigManager.Items.Select(i => i.Entry));
            Assert.Contains("[1. General] ReviveHealth: slider 1..100", h.Log);
            Assert.Contains("[1. General] Mode: drop-down (Normal/AfterTimeOnPlanet/AfterQuota/Vote)", h.Log);
            Assert.Contains("[4. Vote] Command: text field", h.Log);
            // 500 lies outside the slider's 1 to 100 range and is read back as 100. Changing the
            // command text field changes the chat command's name.
            h.Run("set 1 ReviveHealth 500", "set 4 Command rez");
            Assert.Equal(100, Settings.ReviveHealth.Value);
            Assert.Equal("rez", Settings.CommandName);
        }

        [Fact]
        public void EndOfDay_KeepsTheDeadDeadUnlessAllDeadOrFired_AndChargesOnlyTodaysDead()
        {
            using var h = new Host();
            h.Run("set 1 Mode AfterQuota", "players Host bob carol", "land", "kill bob", "leave");
            Assert.True(h.P("bob").isPlayerDead);

            // bob is still dead from the first day, so two are dead, but only carol died today,
            // and the penalty message counts only her.
            Assert.Contains("Casualty penalty: 2 dead, 1 died today.", h.During("land", "kill carol", "leave"));
            Assert.True(h.P("carol").isPlayerDead);

            // With Host killed, nobody is left alive, and leaving then revives every player,
            // including bob and carol from earlier days.
            h.Run("land", "kill Host", "leave");
            Assert.All(h.World.Round.allPlayerScripts, p => Assert.False(p.isPlayerDead));

            // The deadline day with the quota unmet: fired.
            Assert.Contains("The crew has been fired", h.During("days 0", "land", "kill bob", "leave"));
            Assert.False(h.P("bob").isPlayerDead);
        }

        [Fact]
        public void TimeSinceLanding_RevivesOneAtATimeAndRepeats_InSecondsAndGameHours()
        {
            using var h = new Host();
            h.Run("set 1 Mode AfterTimeOnPlanet", "set 2 Delay 3", "set 2 RepeatEvery 2", "set 2 ReviveSelection OneAtATime",
                "players Host bob carol", "land", "kill bob", "kill carol", "wait 2.7");
            Assert.True(h.P("bob").isPlayerDead);
            h.Run("wait 0.5");
            Assert.False(h.P("bob").isPlayerDead);
            Assert.True(h.P("carol").isPlayerDead);
            h.Run("wait 2");
            Assert.False(h.P("carol").isPlayerDead);

            // Half a game hour is 5 real seconds.
            h.Run("leave", "set 2 Unit GameHours", "set 2 Delay 0.5", "set 2 ReviveSelection All", "land", "kill bob", "kill carol", "wait 4.5");
            Assert.True(h.P("bob").isPlayerDead);
            h.Run("wait 0.8");
            Assert.False(h.P("bob").isPlayerDead || h.P("carol").isPlayerDead);

            // Nobody alive: the timer fires and revives nobody.
            h.Run("leave", "land", "kill Host", "kill bob", "kill carol", "wait 6");
            Assert.All(h.World.Round.allPlayerScripts, p => Assert.True(p.isPlayerDead));
        }

        [Fact]
        public void TimeSincePlayerDeath_EachAfterTheirOwnDelay()
        {
            using var h = new Host();
            h.Run("set 1 Mode AfterTimeOnPlanet", "set 2 Basis SincePlayerDeath", "set 2 Delay 3",
                "players Host bob carol", "land", "kill bob", "wait 2", "kill carol", "wait 1.2");
            Assert.False(h.P("bob").isPlayerDead);
            Assert.True(h.P("carol").isPlayerDead);
            h.Run("wait 2");
            Assert.False(h.P("carol").isPlayerDead);
        }

        [Fact]
        public void AfterQuota_EachTrigger_WithReviveCountAndOrbitDeferral()
        {
            using var h = new Host();
            // The first scrap amount leaves the trigger unmet and the second one meets it. The 2.5
            // s waits leave room for the revive to land.
            h.Run("set 1 Mode AfterQuota", "set 3 Trigger ScrapCollectedReachesQuota", "players Host bob carol", "land", "kill bob", "scrap 100", "wait 2.5");
            Assert.True(h.P("bob").isPlayerDead);
            h.Run("scrap 30", "wait 2.5");
            Assert.False(h.P("bob").isPlayerDead);

            // Selling the needed amount fulfils the quota, which revives carol within one frame.
            h.Run("set 3 Trigger QuotaFulfilled", "kill carol", "sell 130", "wait 0.1");
            Assert.False(h.P("carol").isPlayerDead);

            // The new quota starts in orbit: applied at the next landing, to the first death only.
            h.Run("set 3 Trigger NewQuotaStarted", "set 3 ReviveCount 1", "kill bob", "kill carol", "days 0", "leave");
            Assert.True(h.P("bob").isPlayerDead);
            h.Run("land", "wait 0.1");
            Assert.False(h.P("bob").isPlayerDead);
            Assert.True(h.P("carol").isPlayerDead);

            // Landing on the deadline day fires this trigger. A ReviveCount of 0 still revives
            // carol, so zero does not mean nobody here.
            h.Run("set 3 Trigger DeadlineDay", "set 3 ReviveCount 0", "leave", "days 0", "land", "wait 0.1");
            Assert.False(h.P("carol").isPlayerDead);
        }

        [Fact]
        public void Vote_AnswersEveryRefusal()
        {
            using var h = new Host();
            // Keeps only chat lines not spoken by one of the five players, that is, the system's
            // replies, and returns the text of the last one.
            string Answer(string line) => Regex.Matches(h.During(line), @"^\[chat\] (?!(Host|bob|carol|carla|dave): )(.*)$", RegexOptions.Multiline).Last().Groups[2].Value.Trim();
            h.Run("players Host bob carol carla dave");
            Assert.Equal("Revive votes are not enabled on this host.", Answer("chat bob /revive carol"));
            h.Run("set 1 Mode Vote");
            Assert.Equal("Revives are only possible while the ship is on a moon.", Answer("chat bob /revive carol"));
            h.Run("land");
            Assert.Equal("Usage: /revive <player>. Dead players: none", Answer("chat bob /revive"));
            Assert.Equal("No player matches 'zed'.", Answer("chat bob /revive zed"));
            // The command name is matched case-insensitively, and a partial name matching two
            // players is refused with both names listed.
            Assert.Equal("'car' matches several players: carol, carla.", Answer("chat bob /REVIVE car"));
            Assert.Equal("dave is not dead.", Answer("chat bob /revive dave"));
            h.Run("kill carol", "kill dave");
            Assert.Equal("Dead players cannot start a revive vote.", Answer("chat dave /revive carol"));
            Assert.StartsWith("bob requested a vote to revive carol!", Answer("chat bob /revive carol"));
            Assert.Equal("A revive vote is already running.", Answer("chat Host /revive carol"));
            // With carol and dave dead, three players can vote, and the requester counts as a yes.
            // Host's and carla's two no votes make it 1 yes to 2 no, short of the 2 needed.
            h.Run("chat Host 2");
            Assert.Equal("Vote failed (1 yes / 2 no, needed 2). carol stays dead.", Answer("chat carla 2"));
            Assert.Equal("Revive votes are on cooldown for 120 more seconds.", Answer("chat bob /revive carol"));
            h.Run("set 4 CooldownSeconds 0", "set 4 MaxVotesPerRound 1");
            Assert.Equal("The revive limit has been reached.", Answer("chat bob /revive carol"));
            // Only bob is left alive, and he is also the target, so no player remains who can
            // vote.
            h.Run("set 4 MaxVotesPerRound 0", "set 4 RequireTargetDead false", "kill carla", "kill Host");
            Assert.Equal("Nobody can vote right now.", Answer("chat bob /revive bob"));
        }

        [Fact]
        public void Vote_PassesFailsOnTimeAndByForce_AndHealsALivingTarget()
        {
            using var h = new Host();
            h.Run("set 1 Mode Vote", "set 4 CooldownSeconds 0", "players Host bob carol dave", "land", "kill carol", "chat bob /revive carol");
            // carol is dead, so three players can vote. bob's request and Host's yes make 2 yes,
            // which settles the vote at once.
            Assert.Contains("Vote passed (2 yes / 0 no)! Reviving carol.", h.During("chat Host 1"));
            Assert.False(h.P("carol").isPlayerDead);

            // Host votes yes, then no, and only his last vote counts, giving 1 yes and 1 no. With
            // early ending off, the vote runs its full 5 s and fails when time runs out, not
            // before.
            h.Run("set 4 EndVoteEarlyWhenDecided false", "set 4 DurationSeconds 5", "kill carol", "chat bob /revive carol", "chat Host 1", "chat Host 2", "wait 4.5");
            Assert.Contains("Vote failed (1 yes / 1 no, needed 2)", h.During("wait 1"));

            h.Run("set 4 AllowHostForceRevive true", "chat Host /revive carol");
            Assert.False(h.P("carol").isPlayerDead);

            // With a living target, a passed vote heals dave to the set health instead of reviving
            // him.
            h.Run("set 4 AllowHostForceRevive false", "set 4 RequireTargetDead false", "set 1 ReviveHealth 70", "chat bob /revive dave", "chat Host 1");
            Assert.Contains("dave healed in the ship (health 70)", h.During("wait 5"));
        }

        [Fact]
        public void Vote_IsCancelledByRoundEndTargetLeavingAndModeChange()
        {
            using var h = new Host();
            const string Cancelled = "The revive vote for carol was cancelled.";
            h.Run("set 1 Mode Vote", "set 4 CooldownSeconds 0", "players Host bob carol dave", "land", "kill carol", "chat bob /revive carol");
            // Each cancel path is checked in turn: the round ending, the mode leaving Vote, and
            // the target's client disconnecting. The disconnect is seen only on the frames that
            // follow it.
            Assert.Contains(Cancelled, h.During("leave", "land"));
            h.Run("chat bob /revive carol");
            Assert.Contains(Cancelled, h.During("set 1 Mode AfterQuota"));
            h.Run("set 1 Mode Vote", "chat bob /revive carol");
            h.World.Round.OnClientDisconnect(h.P("carol").OwnerClientId);
            Assert.Contains(Cancelled, h.During("wait 0.2"));
        }

        [Fact]
        public void Popup_ShowsTheVoteAndTakesEveryInput_ThenTheResultFor4Seconds()
        {
            using var h = new Host();
            string Screen() => h.During("screen");
            h.Run("set 1 Mode Vote", "set 4 EndVoteEarlyWhenDecided false", "set 4 DurationSeconds 20",
                "players Host bob carol dave", "land", "kill carol", "chat bob /revive carol", "wait 0.2");
            var shown = Screen();
            foreach (var part in new[] { "bob requested a vote to revive carol", "0:20", "[bar ", "YES 1   NO 0   NEED 2", "[1] ACCEPT\n", "[2] DENY\n", "Hold L-Alt" })
                Assert.Contains(part, shown.Replace("\r", ""));

            // While the popup is open, the number keys vote instead of triggering emotes.
            Assert.DoesNotContain("performs emote", h.During("emote 1 Digit1", "wait 0.1"));
            // The screen shows the local player's selection. Each later input replaces their
            // earlier vote: Digit2 picks deny, then Numpad1 switches to yes, the gamepad's right
            // switches back to no, and clicking Yes restores yes.
            Assert.Contains("[2] DENY  <", h.During("press Digit2", "wait 0.2", "screen"));
            Assert.Contains("YES 2   NO 0", h.During("press Numpad1", "wait 0.2", "screen"));
            Assert.Contains("NO 1", h.During("pad right", "wait 0.2", "screen"));
            Assert.Contains("(nothing shown)", h.During("menu open", "screen", "menu close"));
            // Holding Left Alt frees the cursor so the popup's buttons can be clicked, and
            // releasing it locks the cursor again.
            h.Run("hold LeftAlt");
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.Contains("YES 2   NO 0", h.During("click Yes", "wait 0.2", "screen"));
            h.Run("release LeftAlt");
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

            // Early ending is off, so the vote passes only when its 20 s run out. The result then
            // stays on screen for 4 s.
            Assert.Contains("[screen] Vote passed: carol is being revived!", h.During("wait 20", "screen"));
            Assert.Contains("(nothing shown)", h.During("wait 4", "screen"));
        }

        [Fact]
        public void Revive_BringsThePlayerBackInTheShipAsSet_AfterTheCountdown_WithinLimits()
        {
            using var h = new Host();
            h.Run("set 1 Mode AfterTimeOnPlanet", "set 2 Delay 1", "set 2 RepeatEvery 1", "set 1 ReviveHealth 40", "set 1 ReviveDelaySeconds 2",
                "set 1 MaxRevivesPerRound 1", "players Host bob carol", "land", "wait 1");
            var item = new GameObject("flashlight").AddComponent<GrabbableObject>();
            h.P("bob").currentlyHeldObjectServer = item;
            Assert.Contains("[chat] Reviving bob in 2s...", h.During("kill bob", "wait 1.5"));
            Assert.True(h.P("bob").isPlayerDead);
            Assert.Contains("[chat] bob has been revived!", h.During("wait 2"));
            var bob = h.P("bob");
            Assert.True(!bob.isPlayerDead && bob.isPlayerControlled && bob.isInHangarShipRoom);
            Assert.Equal((40, 1f), (bob.health, bob.sprintMeter));
            // The revive lowers bob's insanity, drops the item he held without destroying it, and
            // removes his body and ragdoll.
            Assert.True(bob.insanityLevel < h.P("carol").insanityLevel - 1);
            Assert.Null(bob.currentlyHeldObjectServer);
            Assert.True(item != null && !item.isHeld);
            Assert.Null(bob.deadBody);
            Assert.Null(Object.FindObjectOfType<RagdollGrabbableObject>());

            Assert.Contains("The revive limit has been reached.", h.During("kill carol", "wait 1.5"));
            Assert.True(h.P("carol").isPlayerDead);

            // A revive still counting down holds its place under the limit.
            Assert.Contains("[chat] Reviving carol in 2s...", h.During("leave", "land", "wait 1.5"));
            // The new round resets the counter to 0, yet carol's pending revive takes the one
            // slot, so bob is refused.
            Assert.Contains("Revive (time) blocked by limits (round 0", h.During("kill bob", "wait 1"));
        }

        [Fact]
        public void DeadChat_LetsTheDeadLocalPlayerChatWhenAllowed()
        {
            using var h = new Host();
            h.Run("players Host bob", "land", "kill Host");
            Assert.Contains("Chat is closed to the dead.", h.During("chat Host hello"));
            Assert.Contains("[chat] Host: hello", h.During("set 6 AllowDeadPlayersToChat true", "chat Host hello"));
        }

        [Fact]
        public void Client_AnnouncesItself_GetsThePolicyAndPopup_AndAppliesTheRevive()
        {
            using var h = new Host();
            h.Run("set 1 Mode Vote", "set 1 ReviveHealth 55", "players Host bob carol");
            using var bob = new Client(h.World.Port, "bob");
            bob.Send("players Host bob carol", "land", "kill carol");
            // The host learns the client's mod version and protocol, and the client learns the
            // host's policy on end-of-day revives. Both arrive over the network, so the test polls
            // for them.
            h.Until(() => h.Log.Contains("Client 1 has QuotaRevive 1.0.0 (protocol 2)."));
            h.Until(() => bob.Log.Contains("Host policy: vanilla end-of-day revive of dead players DISABLED"));

            h.Run("land", "kill carol", "chat Host /revive carol");
            // The screen is printed again on every poll until the client's popup shows Host's
            // opening yes. Pressing Digit1 then adds bob's yes, passing the vote, and the client
            // applies the revive with the host's health of 55.
            h.Until(() => bob.Log.Contains("[screen] YES 1   NO 0   NEED 2"), () => bob.Send("screen"));
            bob.Send("press Digit1");
            h.Until(() => bob.Log.Contains("carol revived in the ship (health 55)."));
            Assert.False(h.P("carol").isPlayerDead);
            h.Until(() => bob.Log.Contains("[screen] Vote passed: carol is being revived!"), () => bob.Send("screen"));
        }

        [Fact]
        public void ModMissing_OnAConnectedClient_BlocksRevives()
        {
            using var h = new Host();
            h.Run("set 1 Mode Vote", "set 4 AllowHostForceRevive true", "players Host bob carol");
            using var carol = new Client(h.World.Port, "carol", "--no-mod");
            h.Until(() => h.Log.Contains("(carol) connected"));
            h.Run("land", "kill bob");
            // One connected player without the mod blocks every revive, even the host's forced
            // one.
            Assert.Contains("[chat] Cannot revive: not every player has the QuotaRevive mod installed.", h.During("chat Host /revive bob"));
            Assert.True(h.P("bob").isPlayerDead);
        }
    }
}
