using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace QuotaRevive.Logic
{
    /// <summary>A player candidate for name matching.</summary>
    public struct NameEntry
    {
        public int Id;
        public string Name;
        public NameEntry(int id, string name) { Id = id; Name = name; }
    }

    public sealed class NameMatchResult
    {
        public MatchKind Kind;
        /// <summary>
        /// -1 for None and Ambiguous.
        /// </summary>
        public int Id = -1; // valid only for Single
        public List<NameEntry> Candidates = new List<NameEntry>();
    }

    public static class NameMatcher
    {
        /// <summary>
        /// Case-insensitive, most specific tier wins: exact display name, then name start,
        /// then plain substring. A lone result in a tier is accepted even when that tier is looser.
        /// An empty or whitespace query returns no match. Blank entries never match.
        /// </summary>
        public static NameMatchResult Match(string query, IEnumerable<NameEntry> players)
        {
            var result = new NameMatchResult { Kind = MatchKind.None };
            if (string.IsNullOrWhiteSpace(query) || players == null) return result;
            string q = Normalize(query);
            // Null or empty names are dropped. Whitespace-only names normalize to empty and can
            // never match a non-empty query.
            var pool = players.Where(p => !string.IsNullOrEmpty(p.Name)).ToList();

            Func<string, bool>[] tiers =
            {
                n => n == q,
                n => n.StartsWith(q, StringComparison.Ordinal),
                n => n.Contains(q)
            };
            // Only the first tier with any hit counts. For the query "al" against "Al" and
            // "Alice", the exact tier finds "Al" alone and returns Single, and the looser tiers
            // are never checked. Two players with the same name always come back Ambiguous.
            for (int i = 0; i < tiers.Length; i++)
            {
                var tier = tiers[i];
                var hits = pool.Where(p => tier(Normalize(p.Name))).ToList();
                if (hits.Count == 1) { result.Kind = MatchKind.Single; result.Id = hits[0].Id; result.Candidates = hits; return result; }
                if (hits.Count > 1) { result.Kind = MatchKind.Ambiguous; result.Candidates = hits; return result; }
            }
            return result;
        }

        /// <summary>
        /// Null is treated as empty. Invariant lowering keeps matching the same on every system
        /// culture.
        /// </summary>
        public static string Normalize(string s) => (s ?? "").Trim().ToLowerInvariant();
    }

    /// <summary>Plain state behind the vote popup.</summary>
    public sealed class PopupStateData
    {
        public int Yes, No, Needed, Eligible;
        public int MyVote;
        public string Header = "";
        public string YesLabel = "ACCEPT";
        public string NoLabel = "DENY";
        public float Duration = 30f;
        public float SecondsLeft = 30f;
        public bool CanVote = true;
    }

    /// <summary>Display strings for the popup.</summary>
    public static class PopupFormat
    {
        /// <summary>Countdown as M:SS, rounding up so 0:30 stays on screen for the whole 30 seconds.</summary>
        public static string Timer(float secondsLeft)
        {
            // Rounding up means 29.2 shows "0:30", 75.5 shows "1:16", 0.01 shows "0:01", and
            // anything at or below zero shows "0:00".
            int s = (int)Math.Ceiling(Math.Max(0f, secondsLeft));
            return (s / 60).ToString(CultureInfo.InvariantCulture) + ":" + (s % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        public static string Counts(int yes, int no, int needed) => "YES " + yes + "   NO " + no + "   NEED " + needed;

        public static string Button(string keyName, string label, bool selected) =>
            "[" + keyName + "] " + label + (selected ? "  <" : "");

        /// <summary>Short key names for the buttons: "Digit1" reads as "1", "Numpad1" as "Num1".</summary>
        public static string ShortKeyName(string enumName)
        {
            if (string.IsNullOrEmpty(enumName)) return "?";
            // Any name starting with "Digit" or "Numpad" loses that prefix, whatever follows.
            if (enumName.StartsWith("Digit")) return enumName.Substring(5);
            if (enumName.StartsWith("Numpad")) return "Num" + enumName.Substring(6);
            if (enumName == "LeftAlt") return "L-Alt";
            if (enumName == "RightAlt") return "R-Alt";
            return enumName;
        }

        /// <summary>Bar fill for a duration; zero when there is no duration.</summary>
        public static float Progress(float left, float duration) =>
            duration <= 0f ? 0f : Math.Min(1f, Math.Max(0f, left / duration));
    }
}
