/*
 * Keeps one death record per player client id, stamped with real time and the current
 * LandedSeconds and LandedHours values. Record adds entries, Scan reconciles them with the player
 * array, and Remove or Clear also empty DiedThisRound.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace QuotaRevive {
    internal sealed class DeathRecord {
        public int    Id;
        public float  RealTime;
        /// <summary>
        /// Copied when the record is made, so later changes to LandedSeconds do not alter it.
        /// </summary>
        public double LandedSecondsAtDeath;
        public double LandedHoursAtDeath;
    }

    internal static class DeathTracker {
        private static readonly List<DeathRecord> records = new();
        internal static readonly HashSet<int> DiedThisRound = new();

        internal static double LandedSeconds;
        internal static double LandedHours;

        internal static IReadOnlyList<DeathRecord> All => records;

        internal static DeathRecord Get(int id) {
            foreach (var d in records)
                if (d.Id == id) return d;
            return null;
        }

        internal static void Record(PlayerControllerB p, string source) {
            if (p == null) return;
            // This id is the record key and also the index Scan uses into allPlayerScripts.
            int id = (int)p.playerClientId;
            // A second death for the same id keeps the first record's timestamps, so repeated
            // scans add no copies.
            if (Get(id) != null) return;

            records.Add(new DeathRecord {
                Id                    = id,
                RealTime              = Time.realtimeSinceStartup,
                LandedSecondsAtDeath  = LandedSeconds,
                LandedHoursAtDeath    = LandedHours,
            });
            Plugin.DebugLog($"Death recorded ({source}): {p.playerUsername} id={id}");
        }

        internal static void Remove(int id) {
            records.RemoveAll(r => r.Id == id);
            DiedThisRound.Remove(id);
        }

        internal static void Clear() {
            records.Clear();
            DiedThisRound.Clear();
        }

        /// <summary>Sync records with the player array: adds dead players, drops ones no longer dead.</summary>
        internal static void Scan(StartOfRound sor) {
            foreach (var p in sor.allPlayerScripts)
                if (p != null && p.isPlayerDead) Record(p, "scan");

            // Drops ids beyond the array and players no longer dead, such as revived ones, but
            // leaves DiedThisRound unchanged.
            records.RemoveAll(r =>
                r.Id >= sor.allPlayerScripts.Length ||
                !sor.allPlayerScripts[r.Id].isPlayerDead);
        }
    }
}
