using HarmonyLib;
using System.Linq;

namespace QuotaRevive
{
    /// <summary>
    /// Runs on every peer and follows HostPolicy, which the host's policy messages set. The game's
    /// revive only brings back the dead, so skipping it leaves living players unaffected.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ReviveDeadPlayers))]
    internal static class VanillaReviveGatePatch
    {
        /// <summary>Whether the last end-of-day revive left someone dead.</summary>
        internal static bool LastWasPartial;

        [HarmonyPrefix]
        private static bool Prefix(StartOfRound __instance)
        {
            var present = __instance.allPlayerScripts.Where(p => p != null && (p.isPlayerControlled || p.isPlayerDead)).ToList();
            int dead = present.Count(p => p.isPlayerDead);
            bool everyoneDead = dead > 0 && dead == present.Count;
            // Being fired starts a new run, and a crew that is all dead would otherwise softlock.
            bool skip = HostPolicy.SkipDead && !__instance.firingPlayersCutsceneRunning
                && !(everyoneDead && HostPolicy.ReviveAllIfEveryoneDead);
            LastWasPartial = skip && dead > 0;
            if (LastWasPartial) Plugin.Log.LogInfo($"End-of-day revive skipped: {dead} dead player(s) stay dead.");
            return !skip;
        }
    }
}
