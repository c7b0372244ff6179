using GameNetcodeStuff;
using HarmonyLib;

namespace QuotaRevive
{
    /// <summary>Every peer notes who died today, for the casualty penalty.</summary>
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
    internal static class DeathPatch
    {
        [HarmonyPostfix]
        private static void Postfix(PlayerControllerB __instance)
        {
            if (__instance.isPlayerDead) DeathTracker.DiedThisRound.Add((int)__instance.playerClientId);
        }
    }
}
