/*
 * Rewrites the game's casualty penalty before it is applied: the dead count is replaced by
 * EndOfDayPolicy's figure, and insured bodies are capped to that figure. The per-round death list
 * is cleared afterward.
 */
using HarmonyLib;
using QuotaRevive.Logic;
using System;

namespace QuotaRevive
{
    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.ApplyPenalty))]
    internal static class PenaltyPatch
    {
        [HarmonyPrefix]
        private static void Prefix(ref int playersDead, ref int bodiesInsured)
        {
            try
            {
                int adjusted = EndOfDayPolicy.PenaltyCasualties(
                    VanillaReviveGatePatch.LastWasPartial,
                    playersDead, DeathTracker.DiedThisRound.Count);
                if (adjusted != playersDead)
                {
                    Plugin.Log.LogInfo($"Casualty penalty: {playersDead} dead, {adjusted} died today.");
                    playersDead = adjusted;
                    // Insured bodies can't exceed the casualties now counted; e.g. 3 dead and 2
                    // insured, adjusted to 1, leaves 1 insured.
                    bodiesInsured = Math.Min(bodiesInsured, adjusted);
                }
            }
            catch (Exception ex) { Plugin.Log.LogError($"Penalty patch: {ex}"); }
        }

        /// <summary>
        /// Runs after the penalty even if the prefix failed, so today's deaths never carry into the
        /// next round.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix() => DeathTracker.DiedThisRound.Clear();
    }
}
