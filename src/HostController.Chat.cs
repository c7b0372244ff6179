/*
 * Handles revive commands and votes sent through chat and popups. OnChat sends a command to
 * HandleCommand, and a yes/no token to HandleVote when a chat vote may count. HandleCommand checks
 * the mode and phase, resolves the target among dead players first and then among all present
 * ones, and lets the host force a revive. Otherwise it checks cooldowns and limits, builds the
 * voter list and opens a VoteSession. TickVote runs every tick in Vote mode: it prunes voters,
 * cancels when the target is gone, and on a pass hands the target to RequestRevive. Vote state and
 * results go to clients through ReviveNet.
 */
using GameNetcodeStuff;
using QuotaRevive.Logic;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;

namespace QuotaRevive;

/// Revive command parsing and vote handling (host only).
internal sealed partial class HostController
{
    // ---------------- chat ----------------

    internal void OnChat(int playerId, string message)
    {
        // Messages are ignored unless this instance is the active host.
        if (!HostActive) return;
        StartOfRound sor = StartOfRound.Instance;
        // The sender index must be a valid player slot.
        if (playerId < 0 || playerId >= sor.allPlayerScripts.Length) return;
        PlayerControllerB sender = sor.allPlayerScripts[playerId];

        // Commands take precedence, so a command message is never also counted as a vote.
        if (ChatParser.TryParseCommand(message, Settings.CommandName, out var args))
        {
            Plugin.DebugLog("Command from " + sender.playerUsername + ": '" + message + "'");
            HandleCommand(sender, args);
            return;
        }
        // 0 means the message is not a vote, 1 is yes, and any other non-zero value is no.
        int vote = ChatParser.ParseVote(message);
        if (vote != 0 && votes.Active && Settings.Mode.Value == ReviveMode.Vote && Settings.VoteAllowChat.Value)
            HandleVote(sender, vote == 1);
    }

    private void HandleCommand(PlayerControllerB sender, string args)
    {
        StartOfRound sor = StartOfRound.Instance;
        // The client id is cast and used as the player slot index for the vote and the cooldowns.
        int senderId = (int)sender.playerClientId;
        string senderName = sender.playerUsername;

        // In any other mode the command only answers with the disabled message.
        if (Settings.Mode.Value != ReviveMode.Vote)
        {
            Chat(Fmt(Settings.MsgDisabled, "requester", senderName));
            return;
        }
        if (!CanReviveNow(out string why))
        {
            Plugin.DebugLog("Command rejected: " + why);
            Chat(Fmt(Settings.MsgNotLanded, "requester", senderName));
            return;
        }

        // Present players include the dead ones, so the fallback match below also covers them.
        List<PlayerControllerB> present = sor.allPlayerScripts.Where(IsPresent).ToList();
        List<PlayerControllerB> dead = present.Where(p => p.isPlayerDead).ToList();

        if (string.IsNullOrWhiteSpace(args))
        {
            // With no argument, a usage message lists the dead players, or "none".
            Chat(Fmt(Settings.MsgUsage, "requester", senderName, "list", dead.Count == 0 ? "none" : string.Join(", ", dead.Select(p => p.playerUsername))));
            return;
        }

        // Dead players are matched first, so a name that fits one dead player wins over any living
        // matches.
        NameMatchResult deadMatch = NameMatcher.Match(args, dead.Select(p => new NameEntry((int)p.playerClientId, p.playerUsername)));
        if (deadMatch.Kind == MatchKind.Ambiguous) { ReportAmbiguous(senderName, args, deadMatch); return; }

        int targetId;
        if (deadMatch.Kind == MatchKind.Single)
        {
            targetId = deadMatch.Id; // dead target -> vote, or force with host
        }
        else
        {
            // Reached only when no dead player matched, so a hit here is effectively a living
            // player.
            NameMatchResult presentMatch = NameMatcher.Match(args, present.Select(p => new NameEntry((int)p.playerClientId, p.playerUsername)));
            if (presentMatch.Kind == MatchKind.Ambiguous) { ReportAmbiguous(senderName, args, presentMatch); return; }
            if (presentMatch.Kind == MatchKind.None)
            {
                Chat(Fmt(Settings.MsgNotFound, "requester", senderName, "target", args));
                return;
            }
            // alive target: only allowed when the target need not be dead
            targetId = presentMatch.Id;
            if (Settings.VoteRequireTargetDead.Value) { Chat(Fmt(Settings.MsgNotDead, "requester", senderName, "target", NameOf(targetId))); return; }
        }
        string targetName = NameOf(targetId);
        // The reason follows the target's state now; RequestRevive accepts a living target only
        // for "vote-alive".
        string reason = sor.allPlayerScripts[targetId].isPlayerDead ? "vote" : "vote-alive";

        // A host force skips the cooldowns, the vote and the voter checks; RequestRevive still
        // applies its phase, mod and limit checks.
        bool hostForce = Settings.VoteHostForce.Value && IsHostPlayer(sender);
        if (hostForce)
        {
            Plugin.DebugLog("Host force revive of " + targetName);
            RequestRevive(new List<int> { targetId }, reason);
            return;
        }
        // Under AliveOnly, a dead requester cannot start a vote.
        if (sender.isPlayerDead && Settings.VoteWho.Value == WhoCanVote.AliveOnly)
        {
            Chat(Fmt(Settings.MsgRequesterDead, "requester", senderName));
            return;
        }

        // Any result not listed lets the vote proceed. Both cooldown kinds share one message, with
        // the wait rounded up: 4.2 becomes 5.
        switch (votes.CanStart(senderId, Now, Settings.VoteCooldown.Value, Settings.VotePerPlayerCooldown.Value, Settings.VoteMaxPerRound.Value, out double cd))
        {
            case StartCheck.AlreadyRunning: Chat(Fmt(Settings.MsgAlreadyRunning, "requester", senderName)); return;
            case StartCheck.GlobalCooldown:
            case StartCheck.PlayerCooldown: Chat(Fmt(Settings.MsgCooldown, "requester", senderName, "seconds", ((int)System.Math.Ceiling(cd)).ToString())); return;
            case StartCheck.RoundLimit: Chat(Fmt(Settings.MsgLimit, "requester", senderName)); return;
        }
        // One revive, beside those waiting on their delay, is checked against the limits before a
        // vote opens, so a vote is not held for a revive that limits would block.
        if (limits.Allow(1 + pendingIds.Count, Settings.MaxRevivesPerRound.Value, Settings.MaxRevivesPerQuota.Value, Settings.MaxRevivesTotal.Value) <= pendingIds.Count)
        { Chat(Fmt(Settings.MsgLimit, "requester", senderName)); return; }

        // eligible voters
        var voters = new List<int>();
        // Dead players may vote only under EveryoneIncludingDead, and living ones must be
        // controlled. The target is excluded unless VoteTargetCanVote is set.
        foreach (PlayerControllerB p in present)
        {
            int pid = (int)p.playerClientId;
            bool allowed = p.isPlayerDead ? Settings.VoteWho.Value == WhoCanVote.EveryoneIncludingDead : p.isPlayerControlled;
            if (pid == targetId && !Settings.VoteTargetCanVote.Value) allowed = false;
            if (allowed) voters.Add(pid);
        }
        if (voters.Count == 0) { Chat(Fmt(Settings.MsgNoVoters, "requester", senderName)); return; }

        // The session takes its settings snapshot, requester, target, voter list and start time.
        VoteSession session = new VoteSession(Settings.ToVoteSettings(), senderId, targetId, voters, Now);
        votes.Begin(session, Now);
        Plugin.Log.LogInfo($"Vote started: {senderName} -> revive {targetName}; eligible={voters.Count} needed={session.Needed}");
        VoteChat(Fmt(Settings.MsgVoteStarted, "requester", senderName, "target", targetName, "seconds", Settings.VoteDuration.Value.ToString(), "needed", session.Needed.ToString()));

        // The auto-yes vote is cast only when the requester is an eligible voter; the opening
        // state is broadcast afterwards either way.
        if (Settings.VoteRequesterAutoYes.Value && session.IsEligible(senderId)) session.Cast(senderId, true);
        BroadcastVoteState();
    }

    private void ReportAmbiguous(string requester, string typed, NameMatchResult m)
    {
        Chat(Fmt(Settings.MsgAmbiguous, "requester", requester, "target", typed, "list", string.Join(", ", m.Candidates.Select(c => c.Name))));
    }

    private void HandleVote(PlayerControllerB sender, bool yes)
    {
        VoteSession session = votes.Current;
        // Only Counted or Changed results trigger a broadcast and the optional progress message.
        CastResult r = session.Cast((int)sender.playerClientId, yes);
        Plugin.DebugLog($"Vote from {sender.playerUsername}: {(yes ? "yes" : "no")} -> {r} (yes {session.Yes}, no {session.No}, eligible {session.Eligible}, needed {session.Needed})");
        if (r == CastResult.Counted || r == CastResult.Changed)
        {
            BroadcastVoteState();
            if (Settings.VoteAnnounceProgress.Value)
                VoteChat(Fmt(Settings.MsgVoteProgress, "target", NameOf(session.TargetId), "yes", session.Yes.ToString(), "no", session.No.ToString(), "needed", session.Needed.ToString()));
        }
    }

    /// called when a popup vote answer arrives from a client
    internal void OnPopupVote(ulong senderClientId, bool yes)
    {
        // Popup votes need hosting, an active vote and Vote mode, but unlike chat votes they do
        // not depend on VoteAllowChat.
        if (!HostActive || !votes.Active || Settings.Mode.Value != ReviveMode.Vote) return;
        // The sender is found by owner client id among present players only.
        PlayerControllerB sender = StartOfRound.Instance.allPlayerScripts.FirstOrDefault(x => IsPresent(x) && x.OwnerClientId == senderClientId);
        if (sender == null) { Plugin.DebugLog($"Popup vote from unknown client {senderClientId}."); return; }
        HandleVote(sender, yes);
    }

    private void VoteChat(string text)
    {
        if (Settings.VoteAnnounceInChat.Value) Chat(text);
    }

    private string[] VoteFmtArgs(VoteSession s)
    {
        // Key/value pairs for Fmt; seconds left are rounded up.
        return new[]
        {
            "requester", NameOf(s.RequesterId), "target", NameOf(s.TargetId),
            "yes", s.Yes.ToString(), "no", s.No.ToString(), "needed", s.Needed.ToString(),
            "seconds", ((int)System.Math.Ceiling(s.SecondsLeft(Now))).ToString(),
        };
    }

    private void BroadcastVoteState()
    {
        VoteSession s = votes.Current;
        if (s == null) return;
        NetworkManager nm = NetworkManager.Singleton;
        StartOfRound sor = StartOfRound.Instance;
        // The header is the same for everyone, while MyVote and CanVote are filled per player
        // slot.
        string header = Fmt(Settings.MsgPopupHeader, VoteFmtArgs(s));
        for (int id = 0; id < sor.allPlayerScripts.Length; id++)
        {
            PlayerControllerB p = sor.allPlayerScripts[id];
            // Players who are absent, or whose owner is not a connected client, get no update.
            if (!IsPresent(p) || !nm.ConnectedClientsIds.Contains(p.OwnerClientId)) continue;
            PopupStateData d = new PopupStateData
            {
                Header = header,
                YesLabel = Settings.MsgPopupAccept.Value, NoLabel = Settings.MsgPopupDeny.Value,
                Duration = Settings.VoteDuration.Value, SecondsLeft = (float)s.SecondsLeft(Now),
                Yes = s.Yes, No = s.No, Needed = s.Needed, Eligible = s.Eligible,
                MyVote = s.VoteOf(id), CanVote = s.IsEligible(id),
            };
            ReviveNet.SendVoteState(p.OwnerClientId, ReviveNet.StateUpdate, d, null, false);
        }
    }

    private void BroadcastVoteResult(string text, bool passed)
    {
        // Every connected client gets the result text and the pass flag, iterated over a snapshot
        // of the id list.
        foreach (ulong c in NetworkManager.Singleton.ConnectedClientsIds.ToList())
            ReviveNet.SendVoteState(c, ReviveNet.StateResult, null, text, passed);
    }

    private void TickVote()
    {
        VoteSession s = votes.Current;
        if (s == null) return;
        StartOfRound sor = StartOfRound.Instance;

        // prune voters who left/disconnected mid-vote
        bool removed = false;
        // Eligible voters who are no longer present are removed. If the vote is still open
        // afterwards, the new state is rebroadcast.
        for (int id = 0; id < sor.allPlayerScripts.Length; id++)
            if (s.IsEligible(id) && !IsPresent(sor.allPlayerScripts[id])) { s.RemoveVoter(id); removed = true; Plugin.DebugLog($"Voter {id} left; removed from vote."); }

        PlayerControllerB target = sor.allPlayerScripts[s.TargetId];
        // The vote is cancelled with an announcement when the target leaves, or when the target
        // must be dead and is no longer dead.
        if (!IsPresent(target)) { CancelVote(announce: true); return; }
        if (Settings.VoteRequireTargetDead.Value && !target.isPlayerDead) { Plugin.DebugLog("Vote target is no longer dead."); CancelVote(announce: true); return; }

        VoteOutcome o = s.Evaluate(Now);
        if (o == VoteOutcome.StillOpen) { if (removed) BroadcastVoteState(); return; }

        // The session is ended before any announcement or revive request.
        votes.End(Now);
        string targetName = NameOf(s.TargetId);
        Plugin.Log.LogInfo($"Vote for {targetName} ended: {o} (yes {s.Yes}, no {s.No}, eligible {s.Eligible}, needed {s.Needed})");
        if (o == VoteOutcome.Passed)
        {
            VoteChat(Fmt(Settings.MsgVotePassed, VoteFmtArgs(s)));
            BroadcastVoteResult(Fmt(Settings.MsgPopupPassed, VoteFmtArgs(s)), true);
            // The reason follows the target's state when the vote ends, and the revive still goes
            // through every RequestRevive check.
            RequestRevive(new List<int> { s.TargetId }, target.isPlayerDead ? "vote" : "vote-alive");
        }
        else
        {
            VoteChat(Fmt(Settings.MsgVoteFailed, VoteFmtArgs(s)));
            BroadcastVoteResult(Fmt(Settings.MsgPopupFailed, VoteFmtArgs(s)), false);
        }
    }

    private void CancelVote(bool announce)
    {
        VoteSession s = votes.Current;
        if (s == null) return;
        // The message arguments are built from the session before the coordinator cancels it.
        string[] a = VoteFmtArgs(s);
        votes.Cancel();
        Plugin.Log.LogInfo("Vote cancelled.");
        if (announce) { VoteChat(Fmt(Settings.MsgVoteCancelled, a)); BroadcastVoteResult(Fmt(Settings.MsgPopupCancelled, a), false); }
        else BroadcastVoteResult("", false);
    }
}
