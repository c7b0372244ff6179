/*
 * Drives the host-only revive logic from Unity's frame loop. Update ensures networking is
 * registered and checks that this instance is the active server. It resets all session state once
 * when hosting stops, and otherwise runs Tick with errors caught. Tick detects round start, round
 * end and landing by comparing phase flags with the previous frame. It then, in order, accumulates
 * landed time, updates the policy, scans deaths, checks the quota and scrap triggers, processes
 * delayed revives and runs the tick for the current mode. The fields here form the shared state
 * used by the action and chat parts of the class.
 */
using QuotaRevive.Logic;
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace QuotaRevive;

/// Host-only state machine: time triggers, quota triggers, voting, limits, deferred actions.
/// Runs on the host instance.
internal sealed partial class HostController : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so it refers to the most recently awakened instance.
    /// </summary>
    internal static HostController Instance;
    /// <summary>
    /// Unscaled realtime; all throttle, pending, retry and vote deadlines are measured on this
    /// clock.
    /// </summary>
    private static double Now => Time.realtimeSinceStartup;

    private void Awake()
    {
        Instance = this;
    }

    private static bool HostActive
    {
        get
        {
            NetworkManager nm = NetworkManager.Singleton;
            // Host logic runs only on a listening server whose game singletons already exist.
            return nm != null && nm.IsListening && nm.IsServer && StartOfRound.Instance != null && StartOfRound.Instance.allPlayerScripts != null && GameNetworkManager.Instance != null;
        }
    }

    // ---- lifecycle ----

    private readonly VoteCoordinator votes = new VoteCoordinator();
    private readonly ReviveLimits limits = new ReviveLimits();
    private readonly QuotaWatcher quotaWatcher = new QuotaWatcher();
    private readonly QuotaPlanner quotaPlanner = new QuotaPlanner();
    /// <summary>
    /// Starts true, so the first tick outside the ship phase counts as a round start.
    /// </summary>
    private bool lastInShipPhase = true;
    private TimeTrigger timeTrigger;
    private bool lastLanded;
    private bool wasActive;
    private float landedReal;
    private float landedDayTime;
    /// <summary>
    /// Holds the quota index for which the deadline trigger last fired; -1 lets the next deadline
    /// check fire.
    /// </summary>
    private int deadlineFiredForQuotaIndex = -1;
    private float scrapTimer;
    private bool deferredQuota;
    private readonly ScrapQuotaWatcher scrapWatcher = new ScrapQuotaWatcher();
    private readonly List<Pending> pending = new List<Pending>();
    private readonly HashSet<int> pendingIds = new HashSet<int>();
    private readonly Dictionary<int, double> retryAt = new Dictionary<int, double>();
    private float prevDayTime;
    private bool lastSkipSent, lastAllSent, policySentOnce;
    private float policyTimer;
    private readonly Dictionary<string, double> throttle = new Dictionary<string, double>();

    private void Update()
    {
        // Called every frame, even when not hosting.
        ReviveNet.EnsureRegistered();
        if (!HostActive)
        {
            // The reset happens only on the transition from active to inactive, not on every
            // inactive frame.
            if (wasActive) ResetSession();
            wasActive = false;
            return;
        }
        wasActive = true;
        try
        {
            Tick();
        }
        catch (Exception ex)
        {
            // Errors are caught so later frames still run, and they are logged at most once every
            // 10 s.
            if (Throttle("tickerr", 10.0)) Plugin.Log.LogError($"QuotaRevive tick error: {ex}");
        }
    }

    private void ResetSession()
    {
        votes.ResetAll();
        limits.ResetAll();
        quotaPlanner.Reset();
        pending.Clear();
        pendingIds.Clear();
        retryAt.Clear();
        DeathTracker.Clear();
        timeTrigger = null;
        lastInShipPhase = true;
        lastLanded = false;
        deadlineFiredForQuotaIndex = -1;
        deferredQuota = false;
        policySentOnce = false;
        DeathTracker.LandedSeconds = 0;
        DeathTracker.LandedHours = 0;
        Plugin.DebugLog("Session state reset (not hosting).");
    }

    private void Tick()
    {
        StartOfRound sor = StartOfRound.Instance;
        bool landed = sor.shipHasLanded && !sor.inShipPhase;

        // Transitions compare against the previous frame's flags, which are stored only after all
        // three checks; round start is handled before landing.
        if (lastInShipPhase && !sor.inShipPhase) OnRoundStart();
        if (!lastInShipPhase && sor.inShipPhase) OnRoundEnd();
        if (landed && !lastLanded) OnLanded();
        lastInShipPhase = sor.inShipPhase;
        lastLanded = landed;

        AccumulateLandedTime(landed);
        UpdatePolicy();
        // Deaths are scanned before the triggers below read DeathTracker.
        DeathTracker.Scan(sor);

        TimeOfDay tod = TimeOfDay.Instance;
        // The watcher is updated every tick in every mode, so its state stays current, but only
        // AfterQuota acts on it.
        if (tod != null && quotaWatcher.Update(tod.profitQuota, tod.quotaFulfilled))
        {
            if (Settings.Mode.Value == ReviveMode.AfterQuota)
            {
                Plugin.DebugLog("Quota fulfilled.");
                TriggerQuota(QuotaTrigger.QuotaFulfilled);
            }
        }
        TickScrapTrigger(landed);

        // Due delayed revives run before the mode-specific tick queues new ones.
        ProcessPending();

        switch (Settings.Mode.Value)
        {
            case ReviveMode.AfterTimeOnPlanet:
                TickTime(landed);
                break;
            case ReviveMode.Vote:
                TickVote();
                break;
        }
    }

    private void OnRoundStart()
    {
        Plugin.DebugLog("Round started.");
        limits.ResetRound();
        votes.NewRound();
        retryAt.Clear();
    }

    private void OnRoundEnd()
    {
        Plugin.DebugLog("Round ended (ship in orbit).");
        // Queued revives are dropped here without being recorded against the limits.
        pending.Clear();
        pendingIds.Clear();
        timeTrigger = null;
        if (votes.Active && Settings.VoteCancelOnRoundEnd.Value) CancelVote(announce: true);
    }

    private void OnLanded()
    {
        // These are the start points for the since-landing elapsed time and for the landed-hours
        // delta.
        landedReal = Time.realtimeSinceStartup;
        landedDayTime = TimeOfDay.Instance != null ? TimeOfDay.Instance.currentDayTime : 0;
        prevDayTime = landedDayTime;
        RebuildTimeTrigger();
        Plugin.DebugLog($"Ship landed. dayTime={landedDayTime}");

        // deferred quota revive (revives were not possible when the trigger fired)
        if (deferredQuota)
        {
            deferredQuota = false;
            Plugin.DebugLog("Applying deferred quota revive.");
            DoQuotaRevive("deferred");
        }

        // On the deadline day, fire the deadline trigger once per quota.
        TimeOfDay tod = TimeOfDay.Instance;
        // Fires when Floor(timeUntilDeadline / totalTime) is at most 0, once per quota index.
        // Example: 500/900 floors to 0 and fires; 1000/900 floors to 1 and does not.
        if (Settings.Mode.Value == ReviveMode.AfterQuota && tod != null && tod.totalTime > 0
            && Mathf.Floor(tod.timeUntilDeadline / tod.totalTime) <= 0
            && deadlineFiredForQuotaIndex != tod.timesFulfilledQuota)
        {
            deadlineFiredForQuotaIndex = tod.timesFulfilledQuota;
            TriggerQuota(QuotaTrigger.DeadlineDay);
        }
    }

    /// called when a new quota starts
    internal void OnNewQuota()
    {
        // A new quota resets the quota limits and the deadline marker before the optional quota
        // trigger.
        limits.ResetQuota();
        deadlineFiredForQuotaIndex = -1;
        Plugin.DebugLog("New quota started.");
        if (Settings.Mode.Value == ReviveMode.AfterQuota) TriggerQuota(QuotaTrigger.NewQuotaStarted);
    }

    internal void OnSettingChanged(BepInEx.Configuration.ConfigEntryBase e)
    {
        // A mode change cancels a running vote when leaving Vote mode and rebuilds the time
        // trigger; any setting in a section starting with "2." also rebuilds it.
        if (ReferenceEquals(e, Settings.Mode))
        {
            // leaving Vote mode mid-vote: tear it down
            if (votes.Active && Settings.Mode.Value != ReviveMode.Vote) CancelVote(announce: true);
            RebuildTimeTrigger();
        }
        else if (e.Definition.Section.StartsWith("2."))
        {
            RebuildTimeTrigger();
        }
    }
}
