using System;
using System.Collections.Generic;

namespace QuotaRevive.Logic
{
    /// <summary>The vote settings as they were when the vote started.</summary>
    public sealed class VoteSettings
    {
        public int DurationSeconds = 30;
        public int RequiredYesPercent = 50;
        public int MinimumYesVotes = 1;
        public bool AbstainCountsAsNo = true;
        public bool EndEarlyWhenDecided = true;
        public bool AllowChangingVote = true;
    }

    /// <summary>One running vote: who may vote, what they voted, and when it is decided.</summary>
    public sealed class VoteSession
    {
        private readonly VoteSettings settings;
        private readonly double startedAt;
        // Voter id -> 0 (none yet), 1 (yes) or 2 (no), the values the popup reads.
        private readonly Dictionary<int, int> ballots = new Dictionary<int, int>();

        public int RequesterId { get; }
        public int TargetId { get; }

        public VoteSession(VoteSettings settings, int requesterId, int targetId, IEnumerable<int> voters, double now)
        {
            this.settings = settings;
            RequesterId = requesterId;
            TargetId = targetId;
            startedAt = now;
            foreach (int v in voters) ballots[v] = 0;
        }

        public int Eligible => ballots.Count;
        public int Yes => Count(1);
        public int No => Count(2);

        /// <summary>
        /// Yes votes needed now: every eligible voter is the denominator under CountsAsNo, only
        /// the cast votes under Ignore.
        /// </summary>
        public int Needed => NeededFor(settings.AbstainCountsAsNo ? Eligible : Yes + No);

        public bool IsEligible(int id) => ballots.ContainsKey(id);
        public int VoteOf(int id) => ballots.TryGetValue(id, out int v) ? v : 0;
        public void RemoveVoter(int id) => ballots.Remove(id);
        public double SecondsLeft(double now) => Math.Max(0, startedAt + settings.DurationSeconds - now);

        public CastResult Cast(int id, bool yes)
        {
            if (!ballots.TryGetValue(id, out int old)) return CastResult.NotEligible;
            int v = yes ? 1 : 2;
            if (old == v) return CastResult.SameVote;
            if (old != 0 && !settings.AllowChangingVote) return CastResult.VoteIsFinal;
            ballots[id] = v;
            return old == 0 ? CastResult.Counted : CastResult.Changed;
        }

        public VoteOutcome Evaluate(double now)
        {
            if (SecondsLeft(now) <= 0) return Yes >= Needed ? VoteOutcome.Passed : VoteOutcome.Failed;
            if (!settings.EndEarlyWhenDecided) return VoteOutcome.StillOpen;
            // Once every missing vote is cast, both rules divide by all eligible voters: the
            // outcome is fixed when all missing votes going either way can't change it.
            int missing = Eligible - Yes - No;
            int neededAtEnd = NeededFor(Eligible);
            if (Yes >= neededAtEnd) return VoteOutcome.Passed;
            if (Yes + missing < neededAtEnd) return VoteOutcome.Failed;
            return VoteOutcome.StillOpen;
        }

        /// <summary>
        /// Strictly more than RequiredYesPercent of the denominator, all of it at 100, and never
        /// fewer than MinimumYesVotes.
        /// </summary>
        private int NeededFor(int denominator)
        {
            int pct = settings.RequiredYesPercent;
            int byPercent = pct >= 100 ? denominator : pct * denominator / 100 + 1;
            return Math.Max(byPercent, settings.MinimumYesVotes);
        }

        private int Count(int v)
        {
            int n = 0;
            foreach (int b in ballots.Values) if (b == v) n++;
            return n;
        }
    }

    /// <summary>At most one vote at a time, with the cooldowns and the per-round cap.</summary>
    public sealed class VoteCoordinator
    {
        private double cooldownFrom = double.NegativeInfinity;
        private readonly Dictionary<int, double> lastRequest = new Dictionary<int, double>();
        private int startedThisRound;

        public VoteSession Current { get; private set; }
        public bool Active => Current != null;

        public StartCheck CanStart(int requester, double now, double cooldown, double perPlayerCooldown, int maxPerRound, out double secondsLeft)
        {
            secondsLeft = 0;
            if (Active) return StartCheck.AlreadyRunning;
            if (cooldown > 0 && now < cooldownFrom + cooldown)
            {
                secondsLeft = cooldownFrom + cooldown - now;
                return StartCheck.GlobalCooldown;
            }
            if (perPlayerCooldown > 0 && lastRequest.TryGetValue(requester, out double at) && now < at + perPlayerCooldown)
            {
                secondsLeft = at + perPlayerCooldown - now;
                return StartCheck.PlayerCooldown;
            }
            if (maxPerRound > 0 && startedThisRound >= maxPerRound) return StartCheck.RoundLimit;
            return StartCheck.Ok;
        }

        public void Begin(VoteSession session, double now)
        {
            Current = session;
            lastRequest[session.RequesterId] = now;
            startedThisRound++;
        }

        public void End(double now)
        {
            Current = null;
            cooldownFrom = now;
        }

        public void Cancel() => Current = null;

        public void NewRound() => startedThisRound = 0;

        public void ResetAll()
        {
            Current = null;
            cooldownFrom = double.NegativeInfinity;
            lastRequest.Clear();
            startedThisRound = 0;
        }
    }
}
