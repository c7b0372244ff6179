using GameNetcodeStuff;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace QuotaRevive
{
    // Vanilla refuses to open or submit chat while the local player is dead.
    // Every read of PlayerControllerB.isPlayerDead in EnableChat_performed and
    // SubmitChat_performed is replaced by a helper that reports "not dead"
    // when the setting allows dead players to chat.
    [HarmonyPatch]
    internal static class DeadChatPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(HUDManager), "EnableChat_performed");
            yield return AccessTools.Method(typeof(HUDManager), "SubmitChat_performed");
        }

        /// <summary>
        /// Keeps the stack shape of the replaced ldfld: it takes the player reference and leaves a
        /// bool.
        /// </summary>
        internal static bool IsDeadForChat(PlayerControllerB p)
            => p.isPlayerDead && !Settings.AllowDeadChat.Value;

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            var dead = AccessTools.Field(typeof(PlayerControllerB), nameof(PlayerControllerB.isPlayerDead));
            var repl = AccessTools.Method(typeof(DeadChatPatch), nameof(IsDeadForChat));
            int replaced = 0;
            foreach (var ins in instructions)
            {
                if (ins.opcode == OpCodes.Ldfld && ins.operand is FieldInfo f && f == dead)
                {
                    replaced++;
                    // Labels and exception blocks move to the call, so branches that jumped to the
                    // field load still land here.
                    yield return new CodeInstruction(OpCodes.Call, repl).MoveLabelsFrom(ins).MoveBlocksFrom(ins);
                    continue;
                }
                yield return ins;
            }
            // A count of zero means the method no longer reads the field and the patch has no
            // effect.
            Plugin.Log.LogInfo($"DeadChatPatch: {original.Name}: replaced {replaced} isPlayerDead check(s).");
        }
    }
}
