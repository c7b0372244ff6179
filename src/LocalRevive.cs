using GameNetcodeStuff;
using Unity.Netcode;

namespace QuotaRevive
{
    /// <summary>
    /// Applies one revive on this peer. Every peer runs it for the same message, so each one's copy
    /// of the player ends up alike.
    /// </summary>
    internal static class LocalRevive
    {
        internal static void Apply(ReviveInfo info)
        {
            StartOfRound sor = StartOfRound.Instance;
            PlayerControllerB p = sor.allPlayerScripts[info.PlayerId];
            bool wasDead = p.isPlayerDead;
            if (wasDead)
            {
                p.isPlayerDead = false;
                p.isPlayerControlled = true;
                sor.livingPlayers++;
                sor.allPlayersDead = false;
                RemoveBody(p);
                // The local player leaves the spectator camera.
                if (p == GameNetworkManager.Instance.localPlayerController) p.spectatedPlayerScript = null;
            }
            // A living target (RequireTargetDead off) is only healed and brought to the ship.
            p.health = info.Health;
            if (info.Stamina) p.sprintMeter = 1f;
            if (info.Insanity) p.insanityLevel = 0f;
            p.isInsideFactory = false;
            p.isInHangarShipRoom = true;
            p.TeleportPlayer(sor.GetPlayerSpawnPosition((int)p.playerClientId));
            DeathTracker.Remove(info.PlayerId);
            Plugin.Log.LogInfo($"{p.playerUsername} {(wasDead ? "revived" : "healed")} in the ship (health {p.health}).");
        }

        /// <summary>
        /// Each peer hides its own body; the host also despawns the networked ragdoll item, so it
        /// cannot be carried or sold afterwards.
        /// </summary>
        private static void RemoveBody(PlayerControllerB p)
        {
            if (p.deadBody == null) return;
            if (NetworkManager.Singleton.IsServer && p.deadBody.grabBodyObject is RagdollGrabbableObject rag)
                HostController.Instance?.DespawnLater(rag);
            p.deadBody.DeactivateBody(false);
            p.deadBody = null;
        }
    }
}
