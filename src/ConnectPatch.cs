/*
 * Once the local client is bound to its player object, registers the mod's network message
 * handlers.
 */
using GameNetcodeStuff;
using HarmonyLib;

namespace QuotaRevive
{
    [HarmonyPatch(typeof(PlayerControllerB), "ConnectClientToPlayerObject")]
    internal static class ConnectPatch
    {
        [HarmonyPostfix]
        private static void Postfix() => ReviveNet.EnsureRegistered();
    }
}
