/*
 * Names the revive logic's choices and results: when dead players come back and whether all at
 * once, which quota event triggers it, who may vote and how abstaining counts, and the outcomes of
 * name matching, vote starts, ballots, votes and popup phases.
 */
namespace QuotaRevive.Logic
{
    public enum ReviveMode { Normal, AfterTimeOnPlanet, AfterQuota, Vote }
    public enum TimeBasis { SinceLanding, SincePlayerDeath }
    public enum TimeUnit { RealSeconds, GameHours }
    public enum ReviveSelection { All, OneAtATime }
    public enum QuotaTrigger { QuotaFulfilled, ScrapCollectedReachesQuota, NewQuotaStarted, DeadlineDay }
    public enum WhoCanVote { AliveOnly, EveryoneIncludingDead }
    public enum AbstainRule { CountsAsNo, Ignore }
    public enum MatchKind { None, Single, Ambiguous }
    public enum StartCheck { Ok, AlreadyRunning, GlobalCooldown, PlayerCooldown, RoundLimit }
    public enum CastResult { Counted, Changed, NotEligible, SameVote, VoteIsFinal }
    public enum VoteOutcome { StillOpen, Passed, Failed }
    public enum PopupPhase { Voting, Result }
}
