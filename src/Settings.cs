/*
 * Declares every QuotaRevive configuration entry as a static BepInEx ConfigEntry field and binds
 * them all against one ConfigFile. The entries are grouped into sections: general revive rules,
 * the time-on-planet and quota triggers, voting, message templates, client-local popup controls
 * and debug logging. Bind must run before any field is read, because every field stays null until
 * it has run. Two helpers read the bound values afterwards: CommandName cleans the chat command
 * text, and ToVoteSettings copies the tally options into a new VoteSettings from the Logic
 * namespace.
 */
using System;
using BepInEx.Configuration;
using QuotaRevive.Logic;
using UnityEngine.InputSystem;

namespace QuotaRevive
{
    /// <summary>
    /// Static holder, so each entry is shared by all code in the process. Bind only assigns fields,
    /// so calling it again with another ConfigFile would repoint every field at that file's
    /// entries.
    /// </summary>
    internal static class Settings
    {
        /// <summary>
        /// Prepended to the description of each host-side entry so the config file shows which
        /// values the host's copy decides. The 6. Client and 7. Debug entries leave it off. It is
        /// concatenated directly, so the trailing space is what separates it from the text that
        /// follows.
        /// </summary>
        internal const string Host = "Host only. ";

        // 1 General
        internal static ConfigEntry<ReviveMode>   Mode;
        /// <summary>
        /// Bound with an AcceptableValueRange of 1-100, so BepInEx clamps a hand-edited value such
        /// as 0 or 150 back into range. A revived player therefore never gets zero health from this
        /// setting.
        /// </summary>
        internal static ConfigEntry<int>          ReviveHealth;
        internal static ConfigEntry<bool>         DisableVanillaRevive;
        /// <summary>
        /// Counterpart to DisableVanillaRevive. When that flag keeps dead players dead, this one
        /// lets the vanilla revive run anyway if nobody is left alive at the end of the day.
        /// </summary>
        internal static ConfigEntry<bool>         ReviveAllIfEveryoneDead;
        internal static ConfigEntry<bool>         RestoreStamina;
        internal static ConfigEntry<bool>         ClearInsanity;
        /// <summary>
        /// The three limits use 0 as unlimited, which is why their ranges start at 0 while
        /// ReviveHealth starts at 1. They differ in scope (round, quota period, session) and in
        /// upper bound: 100, 1000 and 10000.
        /// </summary>
        internal static ConfigEntry<int>          MaxRevivesPerRound;
        internal static ConfigEntry<int>          MaxRevivesPerQuota;
        internal static ConfigEntry<int>          MaxRevivesTotal;
        /// <summary>
        /// With false, revives are also allowed in orbit and during takeoff. This only matters when
        /// DisableVanillaRevive has kept players dead past the landing.
        /// </summary>
        internal static ConfigEntry<bool>         OnlyWhileLanded;
        internal static ConfigEntry<bool>         AnnounceRevives;
        /// <summary>
        /// Whole seconds from 0 to 60. With 0 there is no countdown and no MsgCountdown message;
        /// with 10, the countdown message reports 10 seconds before the revive happens.
        /// </summary>
        internal static ConfigEntry<int>          ReviveDelaySeconds;
        /// <summary>
        /// Host-side guard that ties into MsgNoMod. When it is on and a connected player has not
        /// announced the mod, the revive is refused instead of leaving that client desynced.
        /// </summary>
        internal static ConfigEntry<bool>         RequireModOnAllPlayers;

        // 2 TimeOnPlanet
        internal static ConfigEntry<TimeBasis>    TimeBasisEntry;
        /// <summary>
        /// TimeDelay and TimeRepeatEvery are both read in this unit. A Delay of 2 means two real
        /// seconds under RealSeconds, or two in-game hours under GameHours.
        /// </summary>
        internal static ConfigEntry<TimeUnit>     TimeUnitEntry;
        /// <summary>
        /// Its lower bound is 0.1, not 0, so a time-based revive can never be set to fire at the
        /// very moment of landing or death.
        /// </summary>
        internal static ConfigEntry<float>        TimeDelay;
        /// <summary>
        /// 0 means one revive per round. It only applies under the SinceLanding basis;
        /// SincePlayerDeath ignores it.
        /// </summary>
        internal static ConfigEntry<float>        TimeRepeatEvery;
        internal static ConfigEntry<ReviveSelection> TimeSelection;
        internal static ConfigEntry<bool>         TimeOnlyIfAtLeastOneAlive;

        // 3 Quota
        internal static ConfigEntry<QuotaTrigger> QuotaTriggerEntry;
        /// <summary>
        /// Its minimum is 1, so it can never be 0. With 3, revives follow the 3rd, 6th and 9th
        /// occurrences of the chosen trigger.
        /// </summary>
        internal static ConfigEntry<int>          QuotaEveryN;
        /// <summary>
        /// 0 means every dead player, revived in order of death. Its upper bound of 32 matches
        /// VoteMinimumYes's cap.
        /// </summary>
        internal static ConfigEntry<int>          QuotaReviveCount;

        // 4 Vote
        internal static ConfigEntry<string>       VoteCommand;
        /// <summary>
        /// How long a vote stays open, from 5 to 300 seconds. The value also feeds DurationSeconds
        /// in ToVoteSettings.
        /// </summary>
        internal static ConfigEntry<int>          VoteDuration;
        /// <summary>
        /// The global cooldown here and the per-player cooldown below are separate checks. Either
        /// can be 0 to switch it off.
        /// </summary>
        internal static ConfigEntry<int>          VoteCooldown;
        internal static ConfigEntry<int>          VotePerPlayerCooldown;
        /// <summary>
        /// Going by its description, the yes share must exceed this percentage. With 4 eligible
        /// voters at 50, 2 yes votes is exactly 50 percent and fails, while 3 passes.
        /// </summary>
        internal static ConfigEntry<int>          VoteRequiredYesPercent;
        /// <summary>
        /// Applied alongside the percentage, so with 3 voters, 80 percent and a minimum of 1, both
        /// conditions must hold. Its minimum of 1 keeps a vote from passing with no yes votes at
        /// all.
        /// </summary>
        internal static ConfigEntry<int>          VoteMinimumYes;
        internal static ConfigEntry<WhoCanVote>   VoteWho;
        internal static ConfigEntry<bool>         VoteRequesterAutoYes;
        internal static ConfigEntry<bool>         VoteTargetCanVote;
        /// <summary>
        /// Stored as an enum in the file, but ToVoteSettings collapses it to a bool that is true
        /// only for CountsAsNo.
        /// </summary>
        internal static ConfigEntry<AbstainRule>  VoteAbstain;
        internal static ConfigEntry<int>          VoteMaxPerRound;
        internal static ConfigEntry<bool>         VoteHostForce;
        internal static ConfigEntry<bool>         VoteRequireTargetDead;
        internal static ConfigEntry<bool>         VoteEndEarly;
        internal static ConfigEntry<bool>         VoteAllowChange;
        /// <summary>
        /// When false, the vote keeps running in orbit, but its description says a passed vote is
        /// dropped if no round is active.
        /// </summary>
        internal static ConfigEntry<bool>         VoteCancelOnRoundEnd;
        internal static ConfigEntry<bool>         VoteAnnounceProgress;
        internal static ConfigEntry<bool>         VoteAllowChat;
        internal static ConfigEntry<bool>         VoteAnnounceInChat;
        /// <summary>
        /// The vote message templates below use brace placeholders such as {target} and {yes}. Each
        /// carries the same placeholder list in its description, whether or not that message fills
        /// every one.
        /// </summary>
        internal static ConfigEntry<string>       MsgVoteStarted;
        internal static ConfigEntry<string>       MsgVoteProgress;
        internal static ConfigEntry<string>       MsgVotePassed;
        internal static ConfigEntry<string>       MsgVoteFailed;
        internal static ConfigEntry<string>       MsgVoteCancelled;

        // 5 Messages
        internal static ConfigEntry<string>       MsgRevived;
        /// <summary>
        /// Holds plain strings; an empty value here is stored as-is, since nothing in Bind checks
        /// message text.
        /// </summary>
        internal static ConfigEntry<string>       MsgCountdown;
        internal static ConfigEntry<string>       MsgDisabled;
        internal static ConfigEntry<string>       MsgAlreadyRunning;
        internal static ConfigEntry<string>       MsgCooldown;
        internal static ConfigEntry<string>       MsgNotFound;
        internal static ConfigEntry<string>       MsgAmbiguous;
        internal static ConfigEntry<string>       MsgNotDead;
        internal static ConfigEntry<string>       MsgNotLanded;
        internal static ConfigEntry<string>       MsgLimit;
        internal static ConfigEntry<string>       MsgUsage;
        internal static ConfigEntry<string>       MsgRequesterDead;
        internal static ConfigEntry<string>       MsgNoVoters;
        internal static ConfigEntry<string>       MsgNoMod;

        // Vote popup texts (inside the 5. Messages section)
        internal static ConfigEntry<string>       MsgPopupHeader;
        /// <summary>
        /// These two are fixed button labels, so unlike the neighbouring popup texts their
        /// descriptions list no placeholders.
        /// </summary>
        internal static ConfigEntry<string>       MsgPopupAccept;
        internal static ConfigEntry<string>       MsgPopupDeny;
        internal static ConfigEntry<string>       MsgPopupPassed;
        internal static ConfigEntry<string>       MsgPopupFailed;
        internal static ConfigEntry<string>       MsgPopupCancelled;

        // 6 Client (local settings)
        internal static ConfigEntry<bool>         ShowVotePopup;
        /// <summary>
        /// Key comes from UnityEngine.InputSystem, so the config file stores the enum name, such as
        /// Digit1. Keypad 1 and 2 are described as working in addition to these keys.
        /// </summary>
        internal static ConfigEntry<Key>          VoteKeyYes;
        internal static ConfigEntry<Key>          VoteKeyNo;
        internal static ConfigEntry<Key>          PopupMouseKey;
        internal static ConfigEntry<bool>         PopupGamepad;
        /// <summary>
        /// Pixel offsets at 1080p, clamped to 0-1500 horizontally and 0-900 vertically by the
        /// ranges given in Bind.
        /// </summary>
        internal static ConfigEntry<int>          PopupOffsetX;
        internal static ConfigEntry<int>          PopupOffsetY;
        /// <summary>
        /// Local only, with no Host prefix, because it changes what this player's own client lets
        /// them type.
        /// </summary>
        internal static ConfigEntry<bool>         AllowDeadChat;

        // 7 Debug
        internal static ConfigEntry<bool>         LogDebug;

        /// <summary>
        /// Each call pairs a section with a key and a default; BepInEx reads any stored value for
        /// that pair from the file. Renaming a section or key string therefore abandons the
        /// player's saved value and starts from the default again.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            // The default Normal leaves revives to the game, which is why most other host settings
            // only matter once Mode is changed.
            Mode = c.Bind("1. General", "Mode", ReviveMode.Normal,
                new ConfigDescription(Host + "How dead players are revived. Normal = vanilla (mod does nothing; the game revives "
                    + "everyone at the end of each day). In every other mode the vanilla between-moons revive is disabled while "
                    + "DisableVanillaRevive is on. AfterTimeOnPlanet = revive after a time on the moon. AfterQuota = revive when "
                    + "the quota event in [3. Quota] happens. Vote = players type /revive <name> in chat and vote with 1 / 2. "
                    + "Every player needs this mod installed."));
            // Entries with a range use the ConfigDescription overload; entries built from a plain
            // description string get no value constraint at all.
            ReviveHealth = c.Bind("1. General", "ReviveHealth", 100,
                new ConfigDescription(Host + "Health a revived player gets (1-100).", new AcceptableValueRange<int>(1, 100)));
            DisableVanillaRevive = c.Bind("1. General", "DisableVanillaRevive", true,
                Host + "Only applies when Mode is not Normal. true = the game's own revive of dead players when the ship leaves a moon / at the end of the day is DISABLED: " +
                "dead players stay dead (and spectate) through takeoff, orbit and later days until the selected mode revives them. Alive players are unaffected. " +
                "false = vanilla still revives everyone between moons. " +
                "Players who stay dead are not charged the casualty penalty again on later days.");
            ReviveAllIfEveryoneDead = c.Bind("1. General", "ReviveAllIfEveryoneDead", true,
                Host + "Safety valve for DisableVanillaRevive: if every player is dead at the end of the day (game over), the vanilla revive runs for everyone so the run cannot softlock. Being fired after a missed deadline always revives everyone (a new run starts).");
            RestoreStamina = c.Bind("1. General", "RestoreStamina", true, Host + "Refill the sprint meter of revived players.");
            ClearInsanity = c.Bind("1. General", "ClearInsanity", true, Host + "Reset the insanity level of revived players.");
            MaxRevivesPerRound = c.Bind("1. General", "MaxRevivesPerRound", 0,
                new ConfigDescription(Host + "Maximum number of players this mod may revive per round (landing to takeoff). 0 = unlimited.", new AcceptableValueRange<int>(0, 100)));
            MaxRevivesPerQuota = c.Bind("1. General", "MaxRevivesPerQuota", 0,
                new ConfigDescription(Host + "Maximum revives per quota period (resets when a new quota starts). 0 = unlimited.", new AcceptableValueRange<int>(0, 1000)));
            MaxRevivesTotal = c.Bind("1. General", "MaxRevivesTotal", 0,
                new ConfigDescription(Host + "Maximum revives for the whole play session (resets when the game is restarted). 0 = unlimited.", new AcceptableValueRange<int>(0, 10000)));
            OnlyWhileLanded = c.Bind("1. General", "OnlyWhileLanded", true,
                Host + "true = revive only while the ship is landed on a moon. false = also while the ship is taking off or in orbit (relevant when DisableVanillaRevive keeps players dead in orbit, e.g. for votes). Revived players always appear in the ship with empty hands; their items stay where they died.");
            AnnounceRevives = c.Bind("1. General", "AnnounceRevives", true, Host + "Post a chat message when someone is revived.");
            ReviveDelaySeconds = c.Bind("1. General", "ReviveDelaySeconds", 0,
                new ConfigDescription(Host + "Countdown (seconds) between the decision to revive and the actual revive. A chat countdown message is shown when above 0.", new AcceptableValueRange<int>(0, 60)));
            RequireModOnAllPlayers = c.Bind("1. General", "RequireModOnAllPlayers", true,
                Host + "Only revive when every connected player has announced that they run this mod. Players without it would not see the revive and would end up desynced. Turn off only if you accept that risk.");

            // SinceLanding runs one shared timer per round, while SincePlayerDeath times each dead
            // player separately from their own death.
            TimeBasisEntry = c.Bind("2. TimeOnPlanet", "Basis", TimeBasis.SinceLanding,
                Host + "SinceLanding = one timer starts when the ship lands; every time it fires, dead players are revived. " +
                       "SincePlayerDeath = every dead player is revived Delay after their own death (RepeatEvery is ignored).");
            TimeUnitEntry = c.Bind("2. TimeOnPlanet", "Unit", TimeUnit.RealSeconds,
                Host + "RealSeconds or GameHours (in-game hours; one in-game hour is 100 time units; does not advance on the company moon).");
            // 120 is the default, meaning two minutes under RealSeconds.
            TimeDelay = c.Bind("2. TimeOnPlanet", "Delay", 120f, new ConfigDescription(Host + "How long until the revive, in the unit chosen above.", new AcceptableValueRange<float>(0.1f, 3600f)));
            TimeRepeatEvery = c.Bind("2. TimeOnPlanet", "RepeatEvery", 0f,
                new ConfigDescription(Host + "SinceLanding only: repeat the revive every this many units after the first one. 0 = only once per round.", new AcceptableValueRange<float>(0f, 3600f)));
            TimeSelection = c.Bind("2. TimeOnPlanet", "ReviveSelection", ReviveSelection.All, Host + "All = revive every dead player when the timer fires. OneAtATime = only the player who died first.");
            TimeOnlyIfAtLeastOneAlive = c.Bind("2. TimeOnPlanet", "OnlyIfAtLeastOneAlive", true, Host + "Do not revive when everyone is dead (that is a game over).");

            // Per its description, a trigger that fires while revives are impossible is held and
            // applied at the next landing. ScrapCollectedReachesQuota is checked every 2 s and
            // fires once per quota.
            QuotaTriggerEntry = c.Bind("3. Quota", "Trigger", QuotaTrigger.QuotaFulfilled,
                Host + "QuotaFulfilled = when the quota is met by selling scrap at the company (the game only updates the quota there). " +
                       "ScrapCollectedReachesQuota = as soon as (scrap already sold + value of scrap currently in the ship) reaches the quota, on any moon; checked every 2 s, once per quota. " +
                       "NewQuotaStarted = when a new quota begins. DeadlineDay = when the ship lands on the last day before the deadline. " +
                       "If a trigger happens while revives are not possible (e.g. in orbit), it is applied at the next landing.");
            QuotaEveryN = c.Bind("3. Quota", "EveryNQuotas", 1, new ConfigDescription(Host + "Revive only on every N-th occurrence of the trigger (1 = every time).", new AcceptableValueRange<int>(1, 50)));
            QuotaReviveCount = c.Bind("3. Quota", "ReviveCount", 0, new ConfigDescription(Host + "How many dead players to revive at the trigger (in order of death). 0 = all.", new AcceptableValueRange<int>(0, 32)));

            // Read through CommandName rather than VoteCommand.Value so that stray slashes and
            // spaces never reach command matching.
            VoteCommand = c.Bind("4. Vote", "Command", "revive", Host + "Chat command name without the slash: /revive <player>. Letters/digits only.");
            VoteDuration = c.Bind("4. Vote", "DurationSeconds", 30, new ConfigDescription(Host + "How long a vote runs.", new AcceptableValueRange<int>(5, 300)));
            VoteCooldown = c.Bind("4. Vote", "CooldownSeconds", 120, new ConfigDescription(Host + "Global cooldown after a vote ends before the next one can start. 0 = none.", new AcceptableValueRange<int>(0, 3600)));
            VotePerPlayerCooldown = c.Bind("4. Vote", "PerPlayerCooldownSeconds", 0, new ConfigDescription(Host + "Extra cooldown for each player between their own vote requests. 0 = none.", new AcceptableValueRange<int>(0, 3600)));
            // Range 0-100 with default 50, which gives the simple-majority rule described for the
            // percentage.
            VoteRequiredYesPercent = c.Bind("4. Vote", "RequiredYesPercent", 50,
                new ConfigDescription(Host + "Yes votes must be STRICTLY MORE than this percent of eligible voters (50 = majority). 100 = everyone must vote yes.", new AcceptableValueRange<int>(0, 100)));
            VoteMinimumYes = c.Bind("4. Vote", "MinimumYesVotes", 1, new ConfigDescription(Host + "Minimum number of yes votes needed regardless of the percentage.", new AcceptableValueRange<int>(1, 32)));
            VoteWho = c.Bind("4. Vote", "WhoCanVote", WhoCanVote.AliveOnly, Host + "AliveOnly or EveryoneIncludingDead. Dead players vote through the popup (their votes are sent as network messages, no chat needed).");
            VoteRequesterAutoYes = c.Bind("4. Vote", "RequesterVotesYesAutomatically", true, Host + "The player who starts the vote counts as a yes vote.");
            VoteTargetCanVote = c.Bind("4. Vote", "TargetCanVote", false, Host + "Whether the player to be revived may vote.");
            // Under CountsAsNo the denominator is all eligible voters; under Ignore only cast
            // votes count.
            VoteAbstain = c.Bind("4. Vote", "AbstainCountsAs", AbstainRule.CountsAsNo,
                Host + "CountsAsNo = players who do not vote count as no (denominator is all eligible voters). Ignore = only cast votes count.");
            VoteMaxPerRound = c.Bind("4. Vote", "MaxVotesPerRound", 0, new ConfigDescription(Host + "Maximum votes that can be started per round. 0 = unlimited.", new AcceptableValueRange<int>(0, 100)));
            VoteHostForce = c.Bind("4. Vote", "AllowHostForceRevive", false, Host + "When the host types the command, revive immediately without a vote (limits still apply).");
            VoteRequireTargetDead = c.Bind("4. Vote", "RequireTargetDead", true, Host + "Only dead players can be targeted. If false, an alive target is healed and teleported to the ship instead.");
            VoteEndEarly = c.Bind("4. Vote", "EndVoteEarlyWhenDecided", true, Host + "End the vote as soon as the outcome cannot change.");
            VoteAllowChange = c.Bind("4. Vote", "AllowChangingVote", true, Host + "true = a later 1/2 replaces the player's earlier vote; false = first vote is final.");
            VoteCancelOnRoundEnd = c.Bind("4. Vote", "CancelVoteWhenRoundEnds", true, Host + "Cancel a running vote when the round ends (ship in orbit). If false the vote keeps running, but a passed vote only revives while a round is active (otherwise it is dropped).");
            VoteAllowChat = c.Bind("4. Vote", "AllowChatVoting", true, Host + "Also count typed 1 / 2 chat messages as votes (fallback next to the popup).");
            VoteAnnounceInChat = c.Bind("4. Vote", "AnnounceInChat", true, Host + "Also announce votes (start, result, cancel) in chat, in addition to the popup.");
            VoteAnnounceProgress = c.Bind("4. Vote", "AnnounceVoteProgress", false, Host + "Post the running tally in chat after every vote.");

            // The default texts here and below are the built-in wording. An edited file keeps its
            // own text instead, since BepInEx applies a default only when the key is missing.
            MsgVoteStarted = c.Bind("5. Messages", "VoteStarted", "{requester} requested a vote to revive {target}! Type 1 for yes, 2 for no. ({seconds}s)", Host + "Placeholders: {requester} {target} {seconds} {yes} {no} {needed} {list} {command}. Sent to everyone when a vote starts.");
            MsgVoteProgress = c.Bind("5. Messages", "VoteProgress", "Revive vote for {target}: {yes} yes / {no} no (need {needed} yes).", Host + "Placeholders: {requester} {target} {seconds} {yes} {no} {needed} {list} {command}. ");
            MsgVotePassed = c.Bind("5. Messages", "VotePassed", "Vote passed ({yes} yes / {no} no)! Reviving {target}.", Host + "Placeholders: {requester} {target} {seconds} {yes} {no} {needed} {list} {command}. ");
            MsgVoteFailed = c.Bind("5. Messages", "VoteFailed", "Vote failed ({yes} yes / {no} no, needed {needed}). {target} stays dead.", Host + "Placeholders: {requester} {target} {seconds} {yes} {no} {needed} {list} {command}. ");
            MsgVoteCancelled = c.Bind("5. Messages", "VoteCancelled", "The revive vote for {target} was cancelled.", Host + "Placeholders: {requester} {target} {seconds} {yes} {no} {needed} {list} {command}. ");
            MsgRevived = c.Bind("5. Messages", "Revived", "{target} has been revived!", Host + "Placeholders: {requester} {target} {seconds} {yes} {no} {needed} {list} {command}. {target} is the list of revived names.");
            MsgCountdown = c.Bind("5. Messages", "ReviveCountdown", "Reviving {target} in {seconds}s...", Host + "Placeholders: {requester} {target} {seconds} {yes} {no} {needed} {list} {command}. ");
            MsgDisabled = c.Bind("5. Messages", "ErrorVotesDisabled", "Revive votes are not enabled on this host.", Host + "Placeholders: {requester} {target} {seconds} {yes} {no} {needed} {list} {command}. ");
            MsgAlreadyRunning = c.Bind("5. Messages", "ErrorVoteAlreadyRunning", "A revive vote is already running.", Host + "Placeholders: {requester} {target} {seconds} {yes} {no} {needed} {list} {command}. ");
            MsgCooldown = c.Bind("5. Messages", "ErrorCooldown", "Revive votes are on cooldown for {seconds} more seconds.", Host + "Placeholders: {requester} {target} {seconds} {yes} {no} {needed} {list} {command}. ");
            MsgNotFound = c.Bind("5. Messages", "ErrorPlayerNotFound", "No player matches '{target}'.", Host + "Placeholders: {requester} {target} {seconds} {yes} {no} {needed} {list} {command}. {target} is the typed text.");
            MsgAmbiguous = c.Bind("5. Messages", "ErrorAmbiguousName", "'{target}' matches several players: {list}.", Host + "Placeholders: {requester} {target} {seconds} {yes} {no} {needed} {list} {command}. ");
            MsgNotDead = c.Bind("5. Messages", "ErrorTargetNotDead", "{target} is not dead.", Host + "Placeholders: {requester} {target} {seconds} {yes} {no} {needed} {list} {command}. ");
            MsgNotLanded = c.Bind("5. Messages", "ErrorNotLanded", "Revives are only possible while the ship is on a moon.", Host + "Placeholders: {requester} {target} {seconds} {yes} {no} {needed} {list} {command}. ");
            MsgLimit = c.Bind("5. Messages", "ErrorLimitReached", "The revive limit has been reached.", Host + "Placeholders: {requester} {target} {seconds} {yes} {no} {needed} {list} {command}. ");
            MsgUsage = c.Bind("5. Messages", "ErrorUsage", "Usage: /{command} <player>. Dead players: {list}", Host + "Placeholders: {requester} {target} {seconds} {yes} {no} {needed} {list} {command}. ");
            MsgRequesterDead = c.Bind("5. Messages", "ErrorRequesterDead", "Dead players cannot start a revive vote.", Host + "Placeholders: {requester} {target} {seconds} {yes} {no} {needed} {list} {command}. ");
            MsgNoVoters = c.Bind("5. Messages", "ErrorNoVoters", "Nobody can vote right now.", Host + "Placeholders: {requester} {target} {seconds} {yes} {no} {needed} {list} {command}. ");
            // Pairs with RequireModOnAllPlayers; it is the reply given when that check refuses a
            // revive.
            MsgNoMod = c.Bind("5. Messages", "ErrorModMissing", "Cannot revive: not every player has the QuotaRevive mod installed.", Host + "Placeholders: {requester} {target} {seconds} {yes} {no} {needed} {list} {command}. ");

            // The popup header uses the same placeholder set as the chat VoteStarted message, so a
            // shared wording can be used in both.
            MsgPopupHeader = c.Bind("5. Messages", "PopupHeader", "{requester} requested a vote to revive {target}",
                Host + "Placeholders: {requester} {target} {seconds} {yes} {no} {needed} {list} {command}. Header line of the vote popup.");
            MsgPopupAccept = c.Bind("5. Messages", "PopupAcceptLabel", "ACCEPT", Host + "Label of the yes button in the popup.");
            MsgPopupDeny = c.Bind("5. Messages", "PopupDenyLabel", "DENY", Host + "Label of the no button in the popup.");
            // The three result lines are described as showing for 4 s once a vote ends.
            MsgPopupPassed = c.Bind("5. Messages", "PopupResultPassed", "Vote passed: {target} is being revived!",
                Host + "Placeholders: {requester} {target} {seconds} {yes} {no} {needed} {list} {command}. Result line, shown 4 s.");
            MsgPopupFailed = c.Bind("5. Messages", "PopupResultFailed", "Vote failed: not enough yes votes ({yes}/{needed})",
                Host + "Placeholders: {requester} {target} {seconds} {yes} {no} {needed} {list} {command}. Result line, shown 4 s.");
            MsgPopupCancelled = c.Bind("5. Messages", "PopupResultCancelled", "Vote cancelled",
                Host + "Placeholders: {requester} {target} {seconds} {yes} {no} {needed} {list} {command}. Result line, shown 4 s.");

            // From here on the entries carry no Host prefix, because each player's own config
            // decides them.
            ShowVotePopup = c.Bind("6. Client", "ShowVotePopup", true, "Local setting. Show the vote popup (bottom-left). If off you can still vote by typing 1 / 2 in chat.");
            VoteKeyYes = c.Bind("6. Client", "VoteKeyYes", Key.Digit1, "Local setting. Key that votes yes while the popup is open (keypad 1 always works too).");
            VoteKeyNo = c.Bind("6. Client", "VoteKeyNo", Key.Digit2, "Local setting. Key that votes no while the popup is open (keypad 2 always works too).");
            // Holding this key frees the cursor so the popup buttons can be clicked; releasing it
            // restores the cursor.
            PopupMouseKey = c.Bind("6. Client", "PopupMouseKey", Key.LeftAlt, "Local setting. Hold this key to free the mouse cursor and click the popup buttons. The cursor is restored when released.");
            PopupGamepad = c.Bind("6. Client", "PopupGamepad", true, "Local setting. Gamepad: D-pad left = accept, D-pad right = deny while the popup is open.");
            PopupOffsetX = c.Bind("6. Client", "PopupOffsetX", 30, new ConfigDescription("Local setting. Popup distance from the left screen edge (pixels at 1080p).", new AcceptableValueRange<int>(0, 1500)));
            PopupOffsetY = c.Bind("6. Client", "PopupOffsetY", 180, new ConfigDescription("Local setting. Popup distance from the bottom screen edge (pixels at 1080p).", new AcceptableValueRange<int>(0, 900)));
            AllowDeadChat = c.Bind("6. Client", "AllowDeadPlayersToChat", false,
                "Local setting (not host controlled). Lets YOU type in chat while dead (e.g. to start a vote with the command). Voting itself works through the popup without chat. Vanilla only delivers dead players' text to other dead players.");

            // Client-side switch that controls whether verbose diagnostics are written to
            // BepInEx/LogOutput.log.
            LogDebug = c.Bind("7. Debug", "LogDebug", false, "Local setting. Write verbose QuotaRevive diagnostics to BepInEx/LogOutput.log.");
        }

        /// <summary>
        /// Always yields a non-empty name without spaces, falling back to revive when the stored
        /// text is unusable.
        /// </summary>
        internal static string CommandName
        {
            get
            {
                // A null value becomes empty. Trim strips outer whitespace, and TrimStart removes
                // every leading slash, so " //Rev " becomes "Rev".
                var s = (VoteCommand.Value ?? "").Trim().TrimStart('/');
                // The space check runs after trimming, so only inner spaces are caught. For
                // example, "re vive" falls back to revive, and so does an empty string.
                return string.IsNullOrEmpty(s) || s.Contains(" ") ? "revive" : s;
            }
        }

        /// <summary>
        /// Builds a fresh object on each call from the current values, so later config edits reach
        /// the vote logic only on the next call. It copies six settings; cooldowns, voter
        /// eligibility and the messages are not part of it.
        /// </summary>
        internal static VoteSettings ToVoteSettings() => new VoteSettings
        {
            DurationSeconds = VoteDuration.Value,
            RequiredYesPercent = VoteRequiredYesPercent.Value,
            MinimumYesVotes = VoteMinimumYes.Value,
            AbstainCountsAsNo = VoteAbstain.Value == AbstainRule.CountsAsNo,
            EndEarlyWhenDecided = VoteEndEarly.Value,
            AllowChangingVote = VoteAllowChange.Value,
        };
    }
}
