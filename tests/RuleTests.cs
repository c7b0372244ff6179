/*
 * Tests of the vote, cooldown, limit, trigger, parsing, popup and revive-message rules, each
 * driven through small worked inputs whose expected outputs pin down the arithmetic. Most tests
 * build a VoteSession through the Session helper, in which voters are numbered from 0 and the vote
 * lasts 30 seconds. AtTheEnd casts the votes and then judges the session at second 30. The
 * coordinator, limit and trigger tests feed time or counts in a fixed order, because each call
 * depends on state left by the ones before it. The last test sends a revive message through a Host
 * script and reads each revived player back.
 */
using QuotaRevive.Logic;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace QuotaRevive.Tests
{
    /// <summary>The rules the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Eligible voter ids run from 0 to voters - 1, so a cast from any higher id is refused as
        /// NotEligible.
        /// </summary>
        private static VoteSession Session(int voters, int percent = 50, int minimumYes = 1, bool countsAsNo = true, bool endEarly = true, bool allowChange = true) =>
            new VoteSession(new VoteSettings
            {
                DurationSeconds = 30, RequiredYesPercent = percent, MinimumYesVotes = minimumYes,
                AbstainCountsAsNo = countsAsNo, EndEarlyWhenDecided = endEarly, AllowChangingVote = allowChange,
            }, 0, 99, Enumerable.Range(0, voters), 0);

        /// <summary>
        /// The first yes voters vote yes and the next no vote no, so yes + no must not exceed the
        /// session's voter count. Evaluating at 30 matches DurationSeconds, which judges the vote
        /// as it closes.
        /// </summary>
        private static VoteOutcome AtTheEnd(VoteSession s, int yes, int no = 0)
        {
            for (int i = 0; i < yes + no; i++) s.Cast(i, i < yes);
            return s.Evaluate(30);
        }

        [Fact]
        public void Thresholds_FollowTheSettingExamples()
        {
            // At 50% of 4 voters the test expects 3 yes votes, so an exact half of 2 is not
            // enough, as the next line confirms.
            Assert.Equal(3, Session(4).Needed);
            Assert.Equal(VoteOutcome.Failed, AtTheEnd(Session(4), 2));
            Assert.Equal(VoteOutcome.Passed, AtTheEnd(Session(1), 1));
            Assert.Equal(VoteOutcome.Failed, AtTheEnd(Session(1, minimumYes: 2), 1));
            Assert.Equal(VoteOutcome.Failed, AtTheEnd(Session(5), 2));
            // With 5 voters, 2 yes votes fail when silent voters count as no. The same 2 votes
            // pass when silence is ignored, because then only the 2 cast votes are weighed.
            Assert.Equal(VoteOutcome.Passed, AtTheEnd(Session(5, countsAsNo: false), 2));
            Assert.Equal(VoteOutcome.Failed, AtTheEnd(Session(3, percent: 100), 2));
            Assert.Equal(VoteOutcome.Passed, AtTheEnd(Session(3, percent: 100), 3));
            // A 0% threshold still needs MinimumYesVotes, which is 1 here, so a single yes passes.
            Assert.Equal(VoteOutcome.Passed, AtTheEnd(Session(4, percent: 0), 1));
        }

        [Fact]
        public void EarlyEnd_OnlyWhenTheMissingVotesCannotChangeIt()
        {
            var s = Session(4);
            s.Cast(0, true); s.Cast(1, true);
            // Two yes votes of the 3 needed leave the outcome open, because the two silent voters
            // could still decide it either way.
            Assert.Equal(VoteOutcome.StillOpen, s.Evaluate(1));
            s.Cast(2, true);
            Assert.Equal(VoteOutcome.Passed, s.Evaluate(1));

            var f = Session(4);
            f.Cast(0, false); f.Cast(1, false);
            // Two no votes leave only 2 possible yes votes against the 3 needed, so the session
            // fails at second 1.
            Assert.Equal(VoteOutcome.Failed, f.Evaluate(1));

            // Under Ignore, silent voters could still all vote no.
            var i = Session(4, countsAsNo: false);
            i.Cast(0, true); i.Cast(1, true);
            Assert.Equal(VoteOutcome.StillOpen, i.Evaluate(1));

            var off = Session(4, endEarly: false);
            AtTheEnd(off, 4);
            // With early ending off, even a unanimous vote stays open before the duration runs
            // out.
            Assert.Equal(VoteOutcome.StillOpen, off.Evaluate(29));
        }

        [Fact]
        public void Cast_CountsChangesOrRefuses_AndALeavingVoterTakesTheVote()
        {
            var s = Session(3);
            Assert.Equal(CastResult.Counted, s.Cast(0, true));
            Assert.Equal(CastResult.Changed, s.Cast(0, false));
            // Casting the same choice again is not counted as a new vote; the test checks only
            // that the result is something other than Counted.
            Assert.NotEqual(CastResult.Counted, s.Cast(0, false));
            // Voter 0's change from yes to no moves the vote between the tallies, and VoteOf
            // reports 2 for a no vote.
            Assert.Equal((0, 1, 2), (s.Yes, s.No, s.VoteOf(0)));
            Assert.Equal(CastResult.NotEligible, s.Cast(7, true));
            s.RemoveVoter(0);
            // Removing voter 0 drops that voter's no vote and lowers Eligible from 3 to 2, and
            // VoteOf then reports 0.
            Assert.Equal((0, 0, 2), (s.No, s.VoteOf(0), s.Eligible));

            var final = Session(3, allowChange: false);
            final.Cast(1, true);
            Assert.Equal(CastResult.VoteIsFinal, final.Cast(1, false));
            Assert.Equal(1, final.Yes);
        }

        [Fact]
        public void Coordinator_CooldownsAndPerRoundCap()
        {
            var c = new VoteCoordinator();
            c.Begin(Session(2), 0);
            Assert.Equal(StartCheck.AlreadyRunning, c.CanStart(1, 1, 10, 0, 0, out _));
            c.End(5);
            // End at second 5 plus the global cooldown of 10 reaches second 15, so at second 7
            // there are 8 seconds left.
            Assert.Equal(StartCheck.GlobalCooldown, c.CanStart(1, 7, 10, 0, 0, out double left));
            Assert.Equal(8, left);
            // Player 0 is held by the per-player cooldown, and the 44 seconds left equal 60 minus
            // the 16 seconds elapsed since time 0.
            Assert.Equal(StartCheck.PlayerCooldown, c.CanStart(0, 16, 10, 60, 0, out left));
            Assert.Equal(44, left);
            Assert.Equal(StartCheck.Ok, c.CanStart(1, 16, 10, 60, 0, out _));
            // The fifth argument caps votes per round. A cap of 1 is already reached by the
            // earlier vote, while 0 let the same call through.
            Assert.Equal(StartCheck.RoundLimit, c.CanStart(1, 16, 10, 60, 1, out _));
            c.NewRound();
            Assert.Equal(StartCheck.Ok, c.CanStart(1, 16, 10, 60, 1, out _));
            // A cancelled vote starts no cooldown.
            c.Begin(Session(2), 20);
            c.Cancel();
            // At second 20 the global cooldown of 10 would still block a start if Cancel had begun
            // one.
            Assert.Equal(StartCheck.Ok, c.CanStart(1, 20, 10, 0, 0, out _));
        }

        [Fact]
        public void ReviveLimits_TheTightestLimitWins_ZeroIsUnlimited()
        {
            var l = new ReviveLimits();
            // Zero caps leave the full request of 5.
            Assert.Equal(5, l.Allow(5, 0, 0, 0));
            l.Record(2);
            // After 2 revives have been recorded, a cap of 3 leaves 1 and a cap of 10 leaves 8,
            // and the smaller result of 1 is returned.
            Assert.Equal(1, l.Allow(5, 3, 10, 0));
            Assert.Equal(2, l.Allow(5, 0, 4, 10));
            // A cap of 2 against the 2 revives already recorded leaves 0.
            Assert.Equal(0, l.Allow(5, 0, 0, 2));
            l.ResetRound();
            // ResetRound clears only the count checked by the second argument, so the cap of 3 now
            // yields 3.
            Assert.Equal(3, l.Allow(5, 3, 10, 0));
            l.ResetQuota();
            // ResetQuota clears Quota but leaves Total at 2.
            Assert.Equal((0, 0, 2), (l.Round, l.Quota, l.Total));
        }

        [Fact]
        public void Triggers_TimeRepeatsAndQuotaFiresOncePerQuota()
        {
            var once = new TimeTrigger(3, 0);
            // With a repeat of 0 the trigger fires once at second 3 and never again.
            Assert.Equal(new[] { false, true, false }, new[] { 2.9, 3, 100 }.Select(once.Poll));
            var repeat = new TimeTrigger(3, 2);
            // The trigger repeats every 2 seconds from second 3, so it fires at 3, 5 and 7, but
            // not at 4.9.
            Assert.Equal(new[] { true, false, true, true }, new[] { 3, 4.9, 5, 7 }.Select(repeat.Poll));
            var late = new TimeTrigger(3, 2);
            // The first poll at 8.5 fires once for the missed times. The next firing is at 9, on
            // the same 3 + 2k schedule, not 2 seconds after the late poll.
            Assert.Equal(new[] { true, false, true }, new[] { 8.5, 8.9, 9 }.Select(late.Poll));

            var q = new QuotaWatcher();
            // The watcher fires once when the second value reaches the quota. It stays quiet above
            // the quota, then fires again only after the quota changes from 130 to 230.
            Assert.Equal(new[] { false, true, false, false, true }, new[] { (130, 100), (130, 130), (130, 200), (230, 0), (230, 230) }.Select(x => q.Update(x.Item1, x.Item2)));

            var scrap = new ScrapQuotaWatcher();
            // The third and fourth values are summed against 130, so 30 + 99 = 129 is short and 30
            // + 100 = 130 fires.
            Assert.False(scrap.Update(0, 130, 30, 99));
            Assert.True(scrap.Update(0, 130, 30, 100));
            Assert.False(scrap.Update(0, 130, 30, 500));
            // A new first argument starts a new quota, so the watcher can fire again.
            Assert.True(scrap.Update(1, 230, 0, 230));
        }

        [Fact]
        public void QuotaPlanner_EveryNthOccurrenceOfTheConfiguredTriggerOnly()
        {
            var p = new QuotaPlanner();
            Assert.False(p.Fire(QuotaTrigger.NewQuotaStarted, QuotaTrigger.DeadlineDay, 1));
            // With n = 2, only every second matching trigger fires. The earlier NewQuotaStarted
            // did not match DeadlineDay and so was not counted.
            Assert.Equal(new[] { false, true, false, true }, Enumerable.Range(0, 4).Select(_ => p.Fire(QuotaTrigger.DeadlineDay, QuotaTrigger.DeadlineDay, 2)));
            p.Reset();
            Assert.False(p.Fire(QuotaTrigger.DeadlineDay, QuotaTrigger.DeadlineDay, 2));
        }

        [Fact]
        public void TargetPicker_TakesTheFirstDeathsOrAll()
        {
            Assert.Equal(new[] { 4, 2, 7 }, TargetPicker.Pick(new[] { 4, 2, 7 }, 0));
            // A count of 0 returns every entry in the order given; a count of 2 returns the first
            // two.
            Assert.Equal(new[] { 4, 2 }, TargetPicker.Pick(new[] { 4, 2, 7 }, 2));
        }

        [Fact]
        public void NameMatcher_MostSpecificTierWins()
        {
            var players = new[] { new NameEntry(0, "Al"), new NameEntry(1, "Alice"), new NameEntry(2, "Malory"), new NameEntry(3, "Bob"), new NameEntry(4, "") };
            // The exact match on "Al" beats the prefix match on "Alice" and the substring match on
            // "Malory".
            Assert.Equal((MatchKind.Single, 0), Pick("al"));
            Assert.Equal((MatchKind.Single, 1), Pick(" ALI "));
            Assert.Equal((MatchKind.Single, 2), Pick("lor"));
            // "l" appears inside Al, Alice and Malory, so no single player is chosen.
            Assert.Equal((MatchKind.Ambiguous, -1), Pick("l"));
            // A blank query matches nothing, not even the entry whose name is empty.
            Assert.Equal((MatchKind.None, -1), Pick(" "));
            Assert.Equal((MatchKind.None, -1), Pick("zed"));
            (MatchKind, int) Pick(string q) { var m = NameMatcher.Match(q, players); return (m.Kind, m.Id); }
        }

        [Fact]
        public void ChatParser_CommandAndVotes()
        {
            // Leading spaces and letter case are ignored, the spacing inside the arguments is
            // kept, and trailing spaces are trimmed.
            Assert.True(ChatParser.TryParseCommand("  /Revive   bob smith ", "revive", out var args));
            Assert.Equal("bob smith", args);
            Assert.True(ChatParser.TryParseCommand("/revive", "revive", out args));
            Assert.Equal("", args);
            // The command word must be followed by a separator or the end of the text, and the
            // leading slash is required.
            Assert.False(ChatParser.TryParseCommand("/revivebob", "revive", out _));
            Assert.False(ChatParser.TryParseCommand("revive bob", "revive", out _));
            // Only 1 and 2, after trimming, are votes; any other text gives 0.
            Assert.Equal(new[] { 1, 2, 0, 0 }, new[] { "1", " 2 ", "3", "12" }.Select(ChatParser.ParseVote));
        }

        [Fact]
        public void TemplateFormatter_ReplacesKnownTokensOnly()
        {
            var values = new Dictionary<string, string> { ["target"] = "bob", ["seconds"] = "5" };
            // Misspelled or unknown tokens are left in the text exactly as written.
            Assert.Equal("Reviving bob in 5s {targte} {list}", TemplateFormatter.Format("Reviving {target} in {seconds}s {targte} {list}", values));
        }

        [Fact]
        public void PopupModel_ResultShowsFor4SecondsAndTheTimerRedraws()
        {
            var m = new VotePopupModel();
            m.ApplyState(new PopupStateData { Header = "vote", Duration = 30, SecondsLeft = 30, Yes = 1, Needed = 2, MyVote = 1 });
            Assert.True(m.CanVote);
            // The trailing marker shows that MyVote 1 selects the yes button.
            Assert.Equal("[1] ACCEPT  <", m.YesButton("1"));
            int v = m.Version;
            m.Tick(0.5f);
            // After 0.5 seconds, 29.5 seconds remain and Version is unchanged.
            Assert.Equal(v, m.Version);
            m.Tick(0.6f);
            // After 1.1 seconds in total, 28.9 seconds remain, shown rounded up to 29, and the
            // progress bar reads 28.9 of 30.
            Assert.Equal("0:29", m.TimerText);
            Assert.Equal(28.9f / 30, m.Progress, 3);
            Assert.NotEqual(v, m.Version);

            m.ApplyResult("passed", true);
            Assert.False(m.CanVote);
            m.Tick(3.9f);
            Assert.True(m.Visible);
            m.Tick(0.2f);
            // After the result, 3.9 seconds still show the popup and 4.1 seconds hide it.
            Assert.False(m.Visible);
        }

        [Fact]
        public void EndOfDayPolicy_AndPenaltyCount()
        {
            // The flag has no effect in Normal mode; only AfterQuota with the flag set disables
            // the game's own end-of-day handling.
            Assert.False(EndOfDayPolicy.DisableVanillaEffective(ReviveMode.Normal, true));
            Assert.False(EndOfDayPolicy.DisableVanillaEffective(ReviveMode.Vote, false));
            Assert.True(EndOfDayPolicy.DisableVanillaEffective(ReviveMode.AfterQuota, true));
            Assert.Equal(3, EndOfDayPolicy.PenaltyCasualties(false, 3, 1));
            // With the flag set, the penalty count is the smaller of the two counts: 1 of 3, and 2
            // of 5.
            Assert.Equal(1, EndOfDayPolicy.PenaltyCasualties(true, 3, 1));
            Assert.Equal(2, EndOfDayPolicy.PenaltyCasualties(true, 2, 5));
        }

        [Fact]
        public void ReviveMessage_IsReadBackFieldByField()
        {
            using var h = new Host();
            // Revived in orbit, where nobody's insanity grows.
            h.Run("set 1 Mode AfterQuota", "players Host bob carol", "land", "wait 1", "kill bob", "kill carol", "leave");
            // The entries are listed out of id order, so the asserts below show that each entry is
            // applied to the player named by its PlayerId and not by its position.
            ReviveNet.SendRevive(new[]
            {
                new ReviveInfo { PlayerId = 2, Health = 37, Stamina = false, Insanity = true },
                new ReviveInfo { PlayerId = 1, Health = 5, Stamina = true, Insanity = false },
            });
            // Bob's insanity is read before delivery, so that the later comparison shows the
            // message left it unchanged.
            var bobInsanity = h.P("bob").insanityLevel;
            // The wait gives the message time to arrive before the players are read.
            h.Run("wait 0.2");
            var (bob, carol) = (h.P("bob"), h.P("carol"));
            // Carol, sent with Insanity set, comes back alive with health 37 and an insanity level
            // of 0.
            Assert.Equal((37, 0f, 0f, false), (carol.health, carol.sprintMeter, carol.insanityLevel, carol.isPlayerDead));
            Assert.Equal((5, 1f, false), (bob.health, bob.sprintMeter, bob.isPlayerDead));
            // Bob, sent without Insanity, keeps his level of above 0.9, and with Stamina set his
            // sprint meter is full.
            Assert.True(bob.insanityLevel == bobInsanity && bobInsanity > 0.9f);
        }
    }
}
