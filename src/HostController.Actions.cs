/*
 * Runs the host's revive pipeline and the time and quota triggers that feed it. RequestRevive
 * filters the target ids and checks the game phase, the mod presence and the limits. It then
 * either queues a Pending entry, whose ids also go into pendingIds, or calls Execute at once.
 * ProcessPending later runs each due entry after checking again, and Execute sends the revive,
 * records it against the limits and announces it. Time revives come either from a TimeTrigger
 * polled against time since landing, or from per-player time since death with a 10 s retry wait.
 * Quota revives pass through quotaPlanner and are deferred through the deferredQuota flag when a
 * revive is not possible.
 */
using GameNetcodeStuff;
using QuotaRevive.Logic;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace QuotaRevive;

/// revive execution / pending state, time & quota trigger helpers (host only).
internal sealed partial class HostController
{
    // ---------------- helpers ----------------

    private static bool CanReviveNow(out string why)
    {
        StartOfRound sor = StartOfRound.Instance;
        why = null;
        // Uses the same landed test as Tick: the ship is down and the round is not in its ship
        // phase.
        bool landed = sor.shipHasLanded && !sor.inShipPhase;
        // The game-over check comes first. When the ship is not landed, a revive is blocked if
        // OnlyWhileLanded is set, and otherwise it is blocked unless the ship is leaving or in
        // orbit. Example: the ship is leaving and OnlyWhileLanded is off, so no reason is set and
        // the revive is allowed.
        if (sor.allPlayersDead || sor.firingPlayersCutsceneRunning) why = "game over sequence";
        else if (!landed && (Settings.OnlyWhileLanded.Value || (!sor.shipIsLeaving && !sor.inShipPhase)))
            why = sor.inShipPhase ? "ship is in orbit (OnlyWhileLanded)" : "ship is not landed";
        // The reason text is only used for logs; success means no reason was set.
        return why == null;
    }

    private static bool IsPresent(PlayerControllerB p)
    {
        // A player counts as present when controlled or dead, so a slot that is neither is left
        // out of voting, targets and popups.
        return p != null && (p.isPlayerControlled || p.isPlayerDead);
    }

    private static string NameOf(int id)
    {
        // Indexes allPlayerScripts directly, so id must already be a valid slot index.
        return StartOfRound.Instance.allPlayerScripts[id].playerUsername;
    }

    private static bool IsHostPlayer(PlayerControllerB p)
    {
        // The host is recognized by either the host-object flag or client id 0.
        return p.isHostPlayerObject || p.playerClientId == 0UL;
    }

    private static List<int> DeadInOrder()
    {
        StartOfRound sor = StartOfRound.Instance;
        // Orders death records by RealTime, earliest first, and drops those whose player is no
        // longer dead, so callers get the longest-dead players first.
        return DeathTracker.All.OrderBy(r => r.RealTime).Select(r => r.Id).Where(id => sor.allPlayerScripts[id].isPlayerDead).ToList();
    }

    private static int AliveCount()
    {
        return StartOfRound.Instance.allPlayerScripts.Count(p => p != null && p.isPlayerControlled && !p.isPlayerDead);
    }

    private bool Throttle(string key, double seconds)
    {
        // Holds one deadline per key. It returns true and sets the next deadline only when no
        // deadline is stored or the stored one has passed. Example: Throttle("limit",20) at
        // Now=100 returns true and stores 120; at 110 it returns false; at 121 it returns true and
        // stores 141.
        if (throttle.TryGetValue(key, out double t) && Now < t) return false;
        throttle[key] = Now + seconds;
        return true;
    }

    private void Chat(string text)
    {
        // Messages are silently skipped when empty or when no HUD exists yet.
        if (string.IsNullOrEmpty(text) || HUDManager.Instance == null) return;
        Plugin.DebugLog("chat: " + text);
        HUDManager.Instance.AddTextToChatOnServer(text, -1);
    }

    private static string Fmt(BepInEx.Configuration.ConfigEntry<string> template, params string[] kv)
    {
        var dict = new Dictionary<string, string>();
        // Arguments are read as key/value pairs; an odd trailing key is ignored and a repeated key
        // keeps its last value. Example: ("target","Ann","seconds") yields only target=Ann.
        for (int i = 0; i + 1 < kv.Length; i += 2) dict[kv[i]] = kv[i + 1];
        // always provide the configured command name
        dict["command"] = Settings.CommandName;
        return TemplateFormatter.Format(template.Value, dict);
    }

    private void RebuildTimeTrigger()
    {
        // A trigger only exists in the AfterTimeOnPlanet mode with the SinceLanding basis while
        // landed. Otherwise it is nulled, and TickTime rebuilds it when it is next needed.
        if (Settings.Mode.Value != ReviveMode.AfterTimeOnPlanet
            || Settings.TimeBasisEntry.Value != TimeBasis.SinceLanding
            || !lastLanded)
        {
            timeTrigger = null;
            return;
        }
        // A new instance is made from the delay and repeat settings on each rebuild.
        timeTrigger = new TimeTrigger(Settings.TimeDelay.Value, Settings.TimeRepeatEvery.Value);
    }

    private double ElapsedSince(float realStart, float dayStart)
    {
        // Real seconds come from realtime; otherwise the result is in game hours. Example:
        // currentDayTime 300, dayStart 100 and lengthOfHours 50 give 4 hours. It yields 0 when
        // there is no TimeOfDay or the hour length is not positive.
        if (Settings.TimeUnitEntry.Value == TimeUnit.RealSeconds)
            return Time.realtimeSinceStartup - realStart;
        TimeOfDay tod = TimeOfDay.Instance;
        return tod == null || tod.lengthOfHours <= 0 ? 0 : (tod.currentDayTime - dayStart) / tod.lengthOfHours;
    }

    private void TickTime(bool landed)
    {
        if (!landed) return;
        if (Settings.TimeBasisEntry.Value == TimeBasis.SinceLanding)
        {
            // Rebuilt when needed, because round end and some setting changes clear it.
            if (timeTrigger == null) RebuildTimeTrigger();
            if (timeTrigger != null && timeTrigger.Poll(ElapsedSince(landedReal, landedDayTime)))
            {
                List<int> dead = DeadInOrder();
                Plugin.DebugLog($"Time trigger fired; dead={dead.Count}");
                // When nobody is dead, or nobody is alive under TimeOnlyIfAtLeastOneAlive, the
                // firing is dropped with no retry.
                if (dead.Count == 0) return;
                if (Settings.TimeOnlyIfAtLeastOneAlive.Value && AliveCount() == 0) return;
                // OneAtATime passes 1 to TargetPicker.Pick; every other selection passes 0.
                int max = Settings.TimeSelection.Value == ReviveSelection.OneAtATime ? 1 : 0;
                RequestRevive(TargetPicker.Pick(dead, max), "time");
            }
        }
        else
        {
            // per-player: after they have been dead continuously for the delay
            List<int> queue = new List<int>();
            // Works through records in death order. Ids already queued and ids still waiting out a
            // retry time are skipped.
            foreach (DeathRecord r in DeathTracker.All.OrderBy(x => x.RealTime))
            {
                if (pendingIds.Contains(r.Id)) continue;
                if (retryAt.TryGetValue(r.Id, out double rt) && Now < rt) continue;
                // Both clocks advance only while landed, so time in orbit does not count. Example:
                // death at LandedSeconds 40, now 100, delay 60 gives a diff of 60, so the id is
                // queued.
                double diff = Settings.TimeUnitEntry.Value == TimeUnit.RealSeconds
                    ? DeathTracker.LandedSeconds - r.LandedSecondsAtDeath
                    : DeathTracker.LandedHours - r.LandedHoursAtDeath;
                // Records are not checked for isPlayerDead here; RequestRevive removes living
                // players.
                if (diff >= Settings.TimeDelay.Value) queue.Add(r.Id);
            }
            if (queue.Count == 0) return;
            if (Settings.TimeOnlyIfAtLeastOneAlive.Value && AliveCount() == 0) return;
            if (Settings.TimeSelection.Value == ReviveSelection.OneAtATime) queue = queue.Take(1).ToList();
            // After a refusal, each queued id waits 10 real seconds before it is considered again,
            // instead of being retried every frame.
            if (!RequestRevive(queue, "time-since-death"))
                foreach (int id in queue) retryAt[id] = Now + 10.0;
        }
    }

    private void TriggerQuota(QuotaTrigger occurred)
    {
        // The planner decides whether this occurrence fires under the configured trigger and
        // every-N setting.
        if (!quotaPlanner.Fire(occurred, Settings.QuotaTriggerEntry.Value, Settings.QuotaEveryN.Value)) return;
        if (!CanReviveNow(out string why))
        {
            // OnLanded consumes the flag and runs the deferred revive once.
            deferredQuota = true;
            Plugin.DebugLog($"Quota trigger {occurred} fired while revives are not possible ({why}); deferred to the next landing.");
            return;
        }
        DoQuotaRevive(occurred.ToString());
    }

    private void DoQuotaRevive(string what)
    {
        List<int> dead = DeadInOrder();
        Plugin.DebugLog($"Quota revive ({what}); dead={dead.Count}");
        if (dead.Count == 0) return;
        // The configured quota revive count is passed to the picker along with the dead, earliest
        // first.
        RequestRevive(TargetPicker.Pick(dead, Settings.QuotaReviveCount.Value), "quota:" + what);
    }

    private void TickScrapTrigger(bool landed)
    {
        // Active only while landed, in AfterQuota mode with the scrap trigger chosen.
        if (!landed || Settings.Mode.Value != ReviveMode.AfterQuota || Settings.QuotaTriggerEntry.Value != QuotaTrigger.ScrapCollectedReachesQuota) return;
        scrapTimer -= Time.deltaTime;
        if (scrapTimer > 0) return;
        // The timer counts down with frame time, so the scrap value is checked every 2 seconds.
        scrapTimer = 2.0f;
        TimeOfDay tod = TimeOfDay.Instance;
        if (tod == null) return;
        int scrap = StartOfRound.Instance.GetValueOfAllScrap(true, false);
        // The watcher receives the quota index, the quota, the amount already sold and the ship
        // scrap; a true result fires the quota trigger.
        if (scrapWatcher.Update(tod.timesFulfilledQuota, tod.profitQuota, tod.quotaFulfilled, scrap))
        {
            Plugin.Log.LogInfo($"Scrap on ship ({scrap}) + sold ({tod.quotaFulfilled}) reached the quota ({tod.profitQuota}).");
            TriggerQuota(QuotaTrigger.ScrapCollectedReachesQuota);
        }
    }

    private void AccumulateLandedTime(bool landed)
    {
        TimeOfDay tod = TimeOfDay.Instance;
        if (!landed || tod == null) return;
        // Landed seconds grow by frame time, which feeds the per-player since-death timing.
        DeathTracker.LandedSeconds += Time.deltaTime;
        float dt = tod.currentDayTime - prevDayTime;
        // Example: currentDayTime moves from 200 to 212 with lengthOfHours 60, adding 0.2 hours. A
        // delta that is negative or 500 or more adds nothing.
        if (dt > 0 && tod.lengthOfHours > 0 && dt < 500f) DeathTracker.LandedHours += dt / tod.lengthOfHours; // skip day rollovers
        // Updated even after a skipped jump, so the next delta starts from the new day time.
        prevDayTime = tod.currentDayTime;
    }

    private void UpdatePolicy()
    {
        bool skip = EndOfDayPolicy.DisableVanillaEffective(Settings.Mode.Value, Settings.DisableVanillaRevive.Value);
        bool all = Settings.ReviveAllIfEveryoneDead.Value;
        // The local HostPolicy is set every tick. The network send below happens only on the first
        // tick, when either value changes, or every 5 s as a refresh.
        HostPolicy.SkipDead = skip;
        HostPolicy.ReviveAllIfEveryoneDead = all;
        policyTimer -= Time.deltaTime;
        if (!policySentOnce || skip != lastSkipSent || all != lastAllSent || policyTimer <= 0)
        {
            policySentOnce = true;
            lastSkipSent = skip;
            lastAllSent = all;
            policyTimer = 5.0f;
            ReviveNet.SendPolicy(skip, all);
        }
    }

    /// Re-send the current policy to one client.
    internal void SendPolicyTo(ulong clientId)
    {
        // Sends the values last stored in HostPolicy to a single client id.
        ReviveNet.SendPolicy(HostPolicy.SkipDead, HostPolicy.ReviveAllIfEveryoneDead, clientId);
    }

    // ---------------- reviving ----------------

    private sealed class Pending { public List<int> Ids; public double At; public string Reason; }

    /// returns true if accepted (possibly delayed)
    internal bool RequestRevive(List<int> ids, string reason)
    {
        StartOfRound sor = StartOfRound.Instance;
        // "vote-alive" is the only reason that may target a present player who is alive.
        bool allowAlive = reason == "vote-alive";
        // Keeps ids that are in range and not already pending, and whose player is dead, or
        // present when alive targets are allowed.
        ids = ids.Where(id => id >= 0 && id < sor.allPlayerScripts.Length && !pendingIds.Contains(id) && (sor.allPlayerScripts[id].isPlayerDead || (allowAlive && IsPresent(sor.allPlayerScripts[id])))).ToList();
        // A request with nothing left after filtering returns false with no log or chat.
        if (ids.Count == 0) return false;
        if (!CanReviveNow(out string why))
        {
            Plugin.Log.LogInfo($"Revive ({reason}) skipped: {why}.");
            return false;
        }
        // When RequireModOnAllPlayers is set, every client must have the mod. The chat notice is
        // limited to once every 20 s.
        if (Settings.RequireModOnAllPlayers.Value && !ReviveNet.AllClientsModded(out var missing))
        {
            Plugin.Log.LogWarning($"Revive ({reason}) blocked: clients without QuotaRevive: {string.Join(",", missing)} (RequireModOnAllPlayers=true).");
            if (Throttle("nomod", 20.0)) Chat(Fmt(Settings.MsgNoMod));
            return false;
        }
        // Allow returns how many of this request fit under the round, quota and total limits, with
        // the revives still waiting on their delay counted as taken. The list is cut to that many,
        // keeping the earliest deaths.
        int canRevive = limits.Allow(ids.Count + pendingIds.Count, Settings.MaxRevivesPerRound.Value, Settings.MaxRevivesPerQuota.Value, Settings.MaxRevivesTotal.Value) - pendingIds.Count;
        // Example: if Allow returns 2 while 1 revive is pending, canRevive is 1 and only the
        // earliest id is kept.
        if (canRevive <= 0)
        {
            Plugin.Log.LogInfo($"Revive ({reason}) blocked by limits (round {limits.Round}, quota {limits.Quota}, total {limits.Total}).");
            if (Throttle("limit", 20.0)) Chat(Fmt(Settings.MsgLimit));
            return false;
        }
        ids = ids.Take(canRevive).ToList();

        int delay = Settings.ReviveDelaySeconds.Value;
        // Limits are recorded only in Execute, so a queued revive that is dropped is not counted.
        if (delay > 0)
        {
            // Queued ids stay in pendingIds until ProcessPending handles them, which blocks repeat
            // requests for them and counts them against the limits.
            pending.Add(new Pending { Ids = ids, At = Now + delay, Reason = reason });
            foreach (int id in ids) pendingIds.Add(id);
            // The countdown message is sent whenever a delay is used, whatever AnnounceRevives is
            // set to.
            Chat(Fmt(Settings.MsgCountdown, "target", Names(ids), "seconds", delay.ToString()));
            return true;
        }
        return Execute(ids, reason);
    }

    private void ProcessPending()
    {
        if (pending.Count == 0) return;
        // A snapshot of the due entries is iterated, because entries are removed from pending
        // inside the loop.
        foreach (Pending p in pending.Where(x => Now >= x.At).ToList())
        {
            pending.Remove(p);
            // The ids are freed before the re-check, so a dropped target can be requested again.
            foreach (int id in p.Ids) pendingIds.Remove(id);
            // re-check: player still dead? (vote-alive revives target living players)
            List<int> ids = p.Ids.Where(id => StartOfRound.Instance.allPlayerScripts[id].isPlayerDead || p.Reason == "vote-alive").ToList();
            // The reason stays "no longer dead" only when no ids are left, since CanReviveNow is
            // then not called.
            string why = "no longer dead";
            if (ids.Count > 0 && CanReviveNow(out why)) Execute(ids, p.Reason);
            else Plugin.Log.LogInfo($"Delayed revive ({p.Reason}) dropped: {why}.");
        }
    }

    private bool Execute(List<int> ids, string reason)
    {
        // One ReviveInfo per id, taking health, stamina and insanity settings from the current
        // config.
        List<ReviveInfo> payload = ids.Select(BuildInfo).ToList();
        foreach (ReviveInfo r in payload) Plugin.Log.LogInfo($"Reviving {NameOf(r.PlayerId)} (id {r.PlayerId}) reason={reason} -> ship, empty hands");
        ReviveNet.SendRevive(payload);
        // Limits are recorded right after the send and by the number of ids; this path always
        // returns true.
        limits.Record(ids.Count);
        if (Settings.AnnounceRevives.Value) Chat(Fmt(Settings.MsgRevived, "target", Names(ids), "seconds", "0"));
        return true;
    }

    private static string Names(IEnumerable<int> ids) => string.Join(", ", ids.Select(NameOf));

    private ReviveInfo BuildInfo(int id)
    {
        return new ReviveInfo
        {
            PlayerId = id,
            Health = Settings.ReviveHealth.Value,
            Stamina = Settings.RestoreStamina.Value,
            Insanity = Settings.ClearInsanity.Value,
        };
    }

    /// <summary>
    /// The coroutine runs on this host component.
    /// </summary>
    internal void DespawnLater(RagdollGrabbableObject rag) => StartCoroutine(DespawnRoutine(rag));

    private IEnumerator DespawnRoutine(RagdollGrabbableObject rag)
    {
        // Waits 0.75 s, then stops if the ragdoll object is already gone.
        yield return new WaitForSeconds(0.75f);
        if (rag == null) yield break;
        try
        {
            // A holder drops everything first. A spawned network object is then despawned with
            // destroy, and anything else is destroyed locally; errors become a warning.
            if (rag.isHeld && rag.playerHeldBy != null)
                rag.playerHeldBy.DropAllHeldItems(true, false, false, false, default, default, default, default, default);
            if (rag.NetworkObject != null && rag.NetworkObject.IsSpawned)
                rag.NetworkObject.Despawn(true);
            else
                Destroy(rag.gameObject);
        }
        catch (Exception e) { Plugin.Log.LogWarning("Could not despawn ragdoll object: " + e.Message); }
    }
}
