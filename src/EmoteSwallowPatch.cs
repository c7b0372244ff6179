using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.InputSystem;

namespace QuotaRevive
{
    // While the yes/no popup captures the vote keys, swallow them in the emote
    // handlers so a vote key press doesn't also trigger an emote.
    [HarmonyPatch]
    internal static class EmoteSwallowPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            // Both handlers take the same CallbackContext argument, so one prefix serves them.
            yield return AccessTools.Method(typeof(PlayerControllerB), "Emote1_performed");
            yield return AccessTools.Method(typeof(PlayerControllerB), "Emote2_performed");
        }

        /// <summary>
        /// Returning false skips the vanilla emote handler. An exception falls through to true so
        /// emotes keep working.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(InputAction.CallbackContext context)
        {
            try
            {
                if (VotePopupUI.CapturesVoteKeys && VotePopupUI.IsVoteKey(context.control))
                    return false;
            }
            catch (Exception ex) { Plugin.Log.LogError($"Emote swallow: {ex}"); }
            return true;
        }
    }
}
