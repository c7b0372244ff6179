/*
 * Carries the mod's traffic over Netcode named messages. Clients announce themselves to the host,
 * the host pushes its revive policy, revive results and vote popup state, and clients send votes
 * back. EnsureRegistered must run on each new CustomMessagingManager before messages arrive; it
 * also clears ModdedClients and HostPolicy so an earlier session's state does not leak. Every
 * message begins with the Protocol byte, and each handler reads fields in exactly the order its
 * sender wrote them, so both sides must change together. The policy, revive and vote-state
 * handlers drop anything not sent by the server id.
 */
using BepInEx.Logging;
using QuotaRevive.Logic;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace QuotaRevive
{
    internal static class ReviveNet
    {
        private const string ReviveMsg = "QuotaRevive.Revive";
        private const string HelloMsg = "QuotaRevive.Hello";
        private const string PolicyMsg = "QuotaRevive.Policy";
        private const string VoteMsg = "QuotaRevive.Vote";
        private const string VoteStateMsg = "QuotaRevive.VoteState";
        private const byte Protocol = 2;   // must match on host and clients

        // sender -> their mod version string
        internal static readonly Dictionary<ulong, string> ModdedClients = new Dictionary<ulong, string>();

        /// <summary>
        /// Records the messaging manager the handlers were last registered on. Comparing against it
        /// stops duplicate registration on repeated connects, and it also detects the new manager
        /// of a new session.
        /// </summary>
        private static CustomMessagingManager registeredOn;

        // ---- popup state (host -> client) ----
        internal const byte StateUpdate = 1;
        /// <summary>
        /// Type codes for the vote state message. An update carries the full popup data, while a
        /// result carries only the text and pass flag. Any other value closes the popup.
        /// </summary>
        internal const byte StateResult = 2;
        internal const byte StateClose = 3;

        internal static void EnsureRegistered()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening)
            {
                // session ended: drop cached state so a new session (and a new
                // NetworkManager instance with fresh message handlers) re-reads it
                if (registeredOn != null)
                {
                    registeredOn = null;
                    HostPolicy.Reset();
                }
                return;
            }
            var mm = nm.CustomMessagingManager;
            // Returns when this is the same manager as last time, because its handlers already
            // exist and registering them again is unnecessary.
            if (mm == null || mm == registeredOn) return;
            registeredOn = mm;
            // A new manager means a new session, so the mod forgets which clients announced the
            // mod and restores default policy before any message can update them.
            ModdedClients.Clear();
            HostPolicy.Reset();
            mm.RegisterNamedMessageHandler(ReviveMsg, OnReviveMessage);
            mm.RegisterNamedMessageHandler(HelloMsg, OnHelloMessage);
            mm.RegisterNamedMessageHandler(PolicyMsg, OnPolicyMessage);
            mm.RegisterNamedMessageHandler(VoteMsg, OnVoteMessage);
            mm.RegisterNamedMessageHandler(VoteStateMsg, OnVoteStateMessage);
            Plugin.DebugLog($"Network handlers registered (host={nm.IsHost}, localId={nm.LocalClientId})");
            // The host does not greet itself, which is why AllClientsModded skips the server id.
            if (!nm.IsServer) SendHello();
        }

        private static void SendHello()
        {
            try
            {
                var nm = NetworkManager.Singleton;
                // 128 bytes holds the protocol byte and a short version string. If a write does
                // not fit, the exception lands in the catch below and is logged as a warning.
                using (var writer = new FastBufferWriter(128, Allocator.Temp))
                {
                    writer.WriteValueSafe(Protocol);
                    writer.WriteValueSafe("1.0.0");
                    nm.CustomMessagingManager.SendNamedMessage(HelloMsg, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
                }
                Plugin.DebugLog("Sent hello to host.");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Hello failed: " + ex); }
        }

        private static void OnHelloMessage(ulong sender, FastBufferReader reader)
        {
            try
            {
                reader.ReadValueSafe(out byte proto);
                reader.ReadValueSafe(out string version);
                // The client is recorded before its protocol is compared, so a mismatched client
                // still counts as modded; the mismatch is only logged.
                ModdedClients[sender] = version;
                Plugin.Log.LogInfo($"Client {sender} has QuotaRevive {version} (protocol {proto}).");
                if (proto != Protocol)
                    Plugin.Log.LogWarning($"Client {sender} runs a different protocol ({proto} vs {Protocol}); update the mod everywhere.");
                // sync the current session on the host to a (re)joining client
                HostController.Instance?.SendPolicyTo(sender);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Bad hello: " + ex); }
        }

        /// <summary>True if every non-host client in the session announced the mod. List of missing ids if not.</summary>
        internal static bool AllClientsModded(out List<ulong> missing)
        {
            var nm = NetworkManager.Singleton;
            // For example, with connected ids {0,1,2,3} and hellos received from 1 and 3, missing
            // is [2] and the result is false; 0 is the server id and is skipped.
            missing = nm.ConnectedClientsIds
                .Where(id => id != NetworkManager.ServerClientId && !ModdedClients.ContainsKey(id))
                .ToList();
            return missing.Count == 0;
        }

        // =====================================================================
        // Policy sync (host -> everyone): the host's gameplay settings govern
        // every client, so clients can't desync by choosing their own settings.
        // =====================================================================
        internal static void SendPolicy(bool skipDead, bool reviveAllIfDead, ulong? only = null)
        {
            var nm = NetworkManager.Singleton;
            // Only the server sends policy. On clients, or without a network manager, the call
            // returns silently.
            if (nm == null || !nm.IsServer) return;
            using (var writer = new FastBufferWriter(32, Allocator.Temp))
            {
                writer.WriteValueSafe(Protocol);
                writer.WriteValueSafe(skipDead);
                writer.WriteValueSafe(reviveAllIfDead);
                // With a target id, only that client is updated, as when a client says hello;
                // otherwise the policy goes to all connected clients.
                if (only.HasValue)
                    nm.CustomMessagingManager.SendNamedMessage(PolicyMsg, only.Value, writer, NetworkDelivery.ReliableSequenced);
                else
                    nm.CustomMessagingManager.SendNamedMessageToAll(PolicyMsg, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        private static void OnPolicyMessage(ulong sender, FastBufferReader reader)
        {
            try
            {
                // Senders other than the server id are rejected, so one client's message can't
                // change another client's policy.
                if (sender != NetworkManager.ServerClientId)
                {
                    Plugin.Log.LogWarning($"Policy message from non-host client {sender}; ignored.");
                    return;
                }
                // The protocol byte is read only to move past it; unlike the revive handler, it is
                // not compared.
                reader.ReadValueSafe(out byte proto);
                reader.ReadValueSafe(out bool skipDead);
                reader.ReadValueSafe(out bool reviveAll);
                // Logs only when the policy actually changes, so a repeated identical policy stays
                // quiet.
                if (HostPolicy.SkipDead != skipDead || HostPolicy.ReviveAllIfEveryoneDead != reviveAll)
                    Plugin.Log.LogInfo($"Host policy: vanilla end-of-day revive of dead players {(skipDead ? "DISABLED" : "enabled")}; revive-all-if-everyone-dead={reviveAll}");
                HostPolicy.SkipDead = skipDead;
                HostPolicy.ReviveAllIfEveryoneDead = reviveAll;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Bad policy message: " + ex); }
        }

        // =====================================================================
        // Revival broadcast (host -> everyone)
        // =====================================================================
        internal static void SendRevive(IList<ReviveInfo> infos)
        {
            var nm = NetworkManager.Singleton;
            // The buffer grows with the entry count, reserving 32 bytes per player; e.g. 3 entries
            // reserve 64 + 96 = 160 bytes.
            using (var writer = new FastBufferWriter(64 + infos.Count * 32, Allocator.Temp))
            {
                writer.WriteValueSafe(Protocol);
                // The count goes ahead of the entries so the receiver's loop knows how many
                // records to read.
                writer.WriteValueSafe(infos.Count);
                foreach (var info in infos)
                {
                    writer.WriteValueSafe(info.PlayerId);
                    writer.WriteValueSafe(info.Health);
                    writer.WriteValueSafe(info.Stamina);
                    writer.WriteValueSafe(info.Insanity);
                }
                nm.CustomMessagingManager.SendNamedMessageToAll(ReviveMsg, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        private static void OnReviveMessage(ulong sender, FastBufferReader reader)
        {
            try
            {
                if (sender != NetworkManager.ServerClientId)
                {
                    Plugin.Log.LogWarning($"Revive message from non-host client {sender}; ignored.");
                    return;
                }
                reader.ReadValueSafe(out byte proto);
                // Unlike the other handlers, a protocol mismatch here discards the whole message
                // before any entry is read.
                if (proto != Protocol)
                {
                    Plugin.Log.LogWarning($"Revive message with unknown protocol {proto}; ignored.");
                    return;
                }
                reader.ReadValueSafe(out int count);
                for (int i = 0; i < count; i++)
                {
                    var info = new ReviveInfo();
                    reader.ReadValueSafe(out info.PlayerId);
                    reader.ReadValueSafe(out info.Health);
                    reader.ReadValueSafe(out info.Stamina);
                    reader.ReadValueSafe(out info.Insanity);
                    // Each entry is applied inside its own try, so one failed player doesn't stop
                    // the later ones. A read failure ends the loop through the outer catch.
                    try { LocalRevive.Apply(info); }
                    catch (Exception ex) { Plugin.Log.LogError($"Local revive of player {info.PlayerId} failed: {ex}"); }
                }
            }
            catch (Exception ex) { Plugin.Log.LogError("Bad revive message: " + ex); }
        }

        // =====================================================================
        // Popup vote (client -> host -> clients).
        // The host runs the session (popup choice, timer, ballots, result); all
        // clients render identical state.
        // =====================================================================
        internal static void SendVote(bool yes)
        {
            try
            {
                var nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsListening) return;   // not connected: nothing to answer / deliver
                using (var writer = new FastBufferWriter(16, Allocator.Temp))
                {
                    writer.WriteValueSafe(Protocol);
                    writer.WriteValueSafe(yes);
                    // The ballot goes to the server id only; the host tallies it and broadcasts
                    // the resulting state.
                    nm.CustomMessagingManager.SendNamedMessage(VoteMsg, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("SendVote failed: " + ex); }
        }

        private static void OnVoteMessage(ulong sender, FastBufferReader reader)
        {
            try
            {
                // Votes come from any client, so the sender is not filtered; its id is passed to
                // OnPopupVote to identify the voter. The protocol byte is skipped without
                // comparison.
                reader.ReadValueSafe(out byte proto);
                reader.ReadValueSafe(out bool yes);
                HostController.Instance?.OnPopupVote(sender, yes);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Bad vote message: " + ex); }
        }

        internal static void SendVoteState(ulong clientId, byte type, PopupStateData d, string resultText, bool passed)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) return;
            // 4096 bytes leaves room for the three label strings, the result text and the
            // counters.
            using (var writer = new FastBufferWriter(4096, Allocator.Temp))
            {
                writer.WriteValueSafe(Protocol);
                writer.WriteValueSafe(type);
                writer.WriteValueSafe(passed);
                // Null strings are written as empty, so the receiver always gets a string to read.
                writer.WriteValueSafe(resultText ?? "");
                // Popup fields follow only for updates; result and close messages end after the
                // text, matching the receiver's branch on the same type.
                if (type == StateUpdate)
                {
                    writer.WriteValueSafe(d.Header ?? "");
                    writer.WriteValueSafe(d.YesLabel ?? "");
                    writer.WriteValueSafe(d.NoLabel ?? "");
                    writer.WriteValueSafe(d.Duration);
                    writer.WriteValueSafe(d.SecondsLeft);
                    writer.WriteValueSafe(d.Yes);
                    writer.WriteValueSafe(d.No);
                    writer.WriteValueSafe(d.Needed);
                    writer.WriteValueSafe(d.Eligible);
                    writer.WriteValueSafe(d.MyVote);
                    writer.WriteValueSafe(d.CanVote);
                }
                // Sent per client id, so the host can give each recipient its own MyVote and
                // CanVote values.
                nm.CustomMessagingManager.SendNamedMessage(VoteStateMsg, clientId, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        private static void OnVoteStateMessage(ulong sender, FastBufferReader reader)
        {
            try
            {
                if (sender != NetworkManager.ServerClientId)
                {
                    Plugin.Log.LogWarning($"Vote state message from non-host client {sender}; ignored.");
                    return;
                }
                reader.ReadValueSafe(out byte proto);
                reader.ReadValueSafe(out byte type);
                reader.ReadValueSafe(out bool passed);
                reader.ReadValueSafe(out string resultText);
                // The popup may not exist yet; the null-conditional calls then drop the state
                // after it has been read.
                var ui = VotePopupUI.Instance;
                if (type == StateUpdate)
                {
                    var d = new PopupStateData();
                    // These fields must be read in the order SendVoteState wrote them, or every
                    // later value shifts.
                    reader.ReadValueSafe(out d.Header);
                    reader.ReadValueSafe(out d.YesLabel);
                    reader.ReadValueSafe(out d.NoLabel);
                    reader.ReadValueSafe(out d.Duration);
                    reader.ReadValueSafe(out d.SecondsLeft);
                    reader.ReadValueSafe(out d.Yes);
                    reader.ReadValueSafe(out d.No);
                    reader.ReadValueSafe(out d.Needed);
                    reader.ReadValueSafe(out d.Eligible);
                    reader.ReadValueSafe(out d.MyVote);
                    reader.ReadValueSafe(out d.CanVote);
                    ui?.OnState(d);
                }
                else if (type == StateResult)
                    ui?.OnResult(resultText, passed);
                else
                    ui?.OnClose();
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Bad vote state message: " + ex); }
        }

    }
}
