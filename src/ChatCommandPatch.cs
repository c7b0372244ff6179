using HarmonyLib;
using System;

namespace QuotaRevive
{
    /// <summary>
    /// Hands each chat line that reaches the server to the host controller, which ignores it
    /// unless this peer is hosting.
    /// </summary>
    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.AddPlayerChatMessageServerRpc))]
    internal static class ChatCommandPatch
    {
        [HarmonyPostfix]
        private static void Postfix(string chatMessage, int playerId)
        {
            try { HostController.Instance?.OnChat(playerId, chatMessage); }
            catch (Exception ex) { Plugin.Log.LogError($"Chat command: {ex}"); }
        }
    }
}
