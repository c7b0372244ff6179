using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace QuotaRevive.Logic
{
    /// <summary>Revive counts per round, per quota and in total. A limit of 0 is unlimited.</summary>
    public sealed class ReviveLimits
    {
        public int Round { get; private set; }
        public int Quota { get; private set; }
        public int Total { get; private set; }

        /// <summary>How many of n fit under all three limits.</summary>
        public int Allow(int n, int perRound, int perQuota, int total)
        {
            int allowed = n;
            if (perRound > 0) allowed = Math.Min(allowed, perRound - Round);
            if (perQuota > 0) allowed = Math.Min(allowed, perQuota - Quota);
            if (total > 0) allowed = Math.Min(allowed, total - Total);
            return Math.Max(0, allowed);
        }

        public void Record(int n)
        {
            Round += n;
            Quota += n;
            Total += n;
        }

        public void ResetRound() => Round = 0;
        public void ResetQuota() => Quota = 0;
        public void ResetAll() => Round = Quota = Total = 0;
    }

    /// <summary>Fires once when the elapsed time reaches the delay, then every repeatEvery after it.</summary>
    public sealed class TimeTrigger
    {
        private readonly double repeatEvery;
        private double next;

        public TimeTrigger(double delay, double repeatEvery)
        {
            next = delay;
            this.repeatEvery = repeatEvery;
        }

        public bool Poll(double elapsed)
        {
            if (elapsed < next) return false;
            // A late poll (a trigger rebuilt mid-landing) fires once: the repeats it missed count as this one.
            next = repeatEvery > 0 ? next + repeatEvery * (Math.Floor((elapsed - next) / repeatEvery) + 1) : double.PositiveInfinity;
            return true;
        }
    }

    /// <summary>True once when the sold total reaches the quota; a new quota starts from zero again.</summary>
    public sealed class QuotaWatcher
    {
        private bool reached;

        public bool Update(int profitQuota, int quotaFulfilled)
        {
            bool now = profitQuota > 0 && quotaFulfilled >= profitQuota;
            bool fire = now && !reached;
            reached = now;
            return fire;
        }
    }

    /// <summary>True once per quota when sold scrap plus the scrap in the ship reaches it.</summary>
    public sealed class ScrapQuotaWatcher
    {
        private int firedForQuota = -1;

        public bool Update(int timesFulfilledQuota, int profitQuota, int quotaFulfilled, int scrapInShip)
        {
            if (firedForQuota == timesFulfilledQuota || profitQuota <= 0 || quotaFulfilled + scrapInShip < profitQuota) return false;
            firedForQuota = timesFulfilledQuota;
            return true;
        }
    }

    /// <summary>Counts the configured trigger and lets every N-th occurrence through.</summary>
    public sealed class QuotaPlanner
    {
        private int count;

        public bool Fire(QuotaTrigger occurred, QuotaTrigger configured, int everyN)
        {
            if (occurred != configured) return false;
            count++;
            return count % Math.Max(1, everyN) == 0;
        }

        public void Reset() => count = 0;
    }

    public static class TargetPicker
    {
        /// <summary>The first max ids of the death order, all of them when max is 0.</summary>
        public static List<int> Pick(IEnumerable<int> deadInOrder, int max) =>
            (max > 0 ? deadInOrder.Take(max) : deadInOrder).ToList();
    }

    public static class TemplateFormatter
    {
        private static readonly Regex Token = new Regex(@"\{(\w+)\}");

        /// <summary>Replaces each {name} that values hold; anything else stays as typed.</summary>
        public static string Format(string template, IDictionary<string, string> values) =>
            Token.Replace(template ?? "", m => values.TryGetValue(m.Groups[1].Value, out string v) ? v ?? "" : m.Value);
    }

    public static class ChatParser
    {
        /// <summary>"/name" in any case, alone or followed by a space; args is the rest, trimmed.</summary>
        public static bool TryParseCommand(string message, string commandName, out string args)
        {
            args = "";
            string m = (message ?? "").Trim();
            string prefix = "/" + commandName;
            if (!m.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
            if (m.Length > prefix.Length && m[prefix.Length] != ' ') return false;
            args = m.Substring(prefix.Length).Trim();
            return true;
        }

        /// <summary>1 for "1" (yes), 2 for "2" (no), 0 for anything else.</summary>
        public static int ParseVote(string message)
        {
            string m = (message ?? "").Trim();
            return m == "1" ? 1 : m == "2" ? 2 : 0;
        }
    }

    public static class EndOfDayPolicy
    {
        public static bool DisableVanillaEffective(ReviveMode mode, bool disableVanillaRevive) =>
            mode != ReviveMode.Normal && disableVanillaRevive;

        /// <summary>
        /// Players left dead by the last end-of-day revive were charged on their own day, so only
        /// today's deaths count then.
        /// </summary>
        public static int PenaltyCasualties(bool lastWasPartial, int playersDead, int diedThisRound) =>
            lastWasPartial ? Math.Min(playersDead, diedThisRound) : playersDead;
    }
}
