// Stand-in for the game's own types: the players, the round (landing, take-off and the end of
// the day), the HUD with its chat and the casualty penalty, the quota clock, the in-game menu
// and the dead bodies. Only what the plug-in reads and writes, with the game's rules kept plain.
// The methods the plug-in patches are not inlined so the patches reach them. The game's own
// network sync is not rebuilt: each process's state comes from its own commands.
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public string playerUsername;
        public bool isPlayerDead;
        public bool isPlayerControlled = true;
        public bool isHostPlayerObject;
        public int health = 100;
        public float sprintMeter = 1f;
        public float insanityLevel;
        public bool isInsideFactory;
        public bool isInHangarShipRoom = true;
        public bool isTypingChat, inTerminalMenu, inSpecialMenu, disableLookInput;
        public DeadBodyInfo deadBody;
        public PlayerControllerB spectatedPlayerScript;
        public GrabbableObject currentlyHeldObjectServer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConnectClientToPlayerObject()
        {
            GameNetworkManager.Instance.localPlayerController = this;
        }

        /// <summary>Dies where the player stands: items drop there, and the body stays on the moon.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true)
        {
            if (isPlayerDead || !isPlayerControlled) return;
            var sor = StartOfRound.Instance;
            DropAllHeldItems();
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            sprintMeter = 0f;
            isInHangarShipRoom = false;
            sor.livingPlayers--;
            sor.allPlayersDead = sor.livingPlayers <= 0;
            if (spawnBody) deadBody = DeadBodyInfo.Spawn(this);
            if (this == GameNetworkManager.Instance.localPlayerController)
                spectatedPlayerScript = sor.allPlayerScripts.FirstOrDefault(p => p.isPlayerControlled && !p.isPlayerDead);
            Console.WriteLine($"[game] {playerUsername} died.");
        }

        public void DropAllHeldItems(bool itemsFall = true, bool disconnecting = false, bool placeObject = false, bool matchRotation = false,
            NetworkObject parentTo = null, Vector3 placePosition = default, Vector3 placeRotation = default, int floorYRotation = 0, bool droppedInShip = false)
        {
            if (currentlyHeldObjectServer == null) return;
            currentlyHeldObjectServer.isHeld = false;
            currentlyHeldObjectServer.playerHeldBy = null;
            currentlyHeldObjectServer = null;
        }

        public void TeleportPlayer(Vector3 pos) => transform.position = pos;

        /// <summary>Fear: a living player on a moon grows more insane, one level a second.</summary>
        private void Update()
        {
            if (isPlayerControlled && !isPlayerDead && StartOfRound.Instance.shipHasLanded) insanityLevel += Time.deltaTime;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Emote1_performed(InputAction.CallbackContext context) => Emote(1);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Emote2_performed(InputAction.CallbackContext context) => Emote(2);

        private void Emote(int number) => Console.WriteLine($"[game] {playerUsername} performs emote {number}.");
    }
}

public class GrabbableObject : NetworkBehaviour
{
    public bool isHeld;
    public PlayerControllerB playerHeldBy;
}

public class RagdollGrabbableObject : GrabbableObject { }

public class DeadBodyInfo : MonoBehaviour
{
    public GrabbableObject grabBodyObject;

    public void DeactivateBody(bool setActive) => gameObject.SetActive(setActive);

    /// <summary>The body and the grabbable ragdoll item, a network object that the server spawns.</summary>
    internal static DeadBodyInfo Spawn(PlayerControllerB p)
    {
        var body = new GameObject("Body of " + p.playerUsername).AddComponent<DeadBodyInfo>();
        var rag = new GameObject("Ragdoll of " + p.playerUsername);
        body.grabBodyObject = rag.AddComponent<RagdollGrabbableObject>();
        var netObj = rag.AddComponent<NetworkObject>();
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer) netObj.Spawn();
        return body;
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    private void Awake() => Instance = this;
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
    public GameObject menuContainer;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public bool shipHasLanded;
    public bool inShipPhase = true;
    public bool shipIsLeaving;
    public bool allPlayersDead;
    public bool firingPlayersCutsceneRunning;
    public int livingPlayers;
    /// <summary>Value of the scrap in the ship (the game sums its items).</summary>
    public int scrapInShip;

    private void Awake() => Instance = this;

    public int GetValueOfAllScrap(bool onlyScrapCollected, bool onlyNewScrap) => scrapInShip;

    public Vector3 GetPlayerSpawnPosition(int playerNum) => new Vector3(playerNum, 0f, 0f);

    /// <summary>The game's own end-of-day revive: every dead player is back in the ship.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReviveDeadPlayers()
    {
        foreach (var p in allPlayerScripts.Where(p => p.isPlayerDead))
        {
            p.isPlayerDead = false;
            p.isPlayerControlled = true;
            p.health = 100;
            p.isInHangarShipRoom = true;
            p.spectatedPlayerScript = null;
            if (p.deadBody != null) Destroy(p.deadBody.gameObject);
            p.deadBody = null;
            Console.WriteLine($"[game] {p.playerUsername} is revived by the end of the day.");
        }
        livingPlayers = allPlayerScripts.Count(p => p.isPlayerControlled && !p.isPlayerDead);
        allPlayersDead = false;
    }

    /// <summary>The roster, in order; the index is the player id.</summary>
    public void SetPlayers(IList<string> names, string localName)
    {
        foreach (var p in allPlayerScripts) Destroy(p.gameObject);
        allPlayerScripts = names.Select((n, i) =>
        {
            var p = new GameObject("Player " + n).AddComponent<PlayerControllerB>();
            p.playerUsername = n;
            p.playerClientId = (ulong)i;
            return p;
        }).ToArray();
        livingPlayers = allPlayerScripts.Length;
        var local = allPlayerScripts.FirstOrDefault(p => p.playerUsername == localName) ?? allPlayerScripts[0];
        local.isHostPlayerObject = NetworkManager.Singleton.IsServer;
        GameNetworkManager.Instance.localPlayerController = local;
        AssignOwners();
    }

    /// <summary>
    /// The local player is owned by this process; on the host, a player whose process joined is
    /// owned by that client. Others get an id that no client has.
    /// </summary>
    public void AssignOwners()
    {
        var nm = NetworkManager.Singleton;
        for (int i = 0; i < allPlayerScripts.Length; i++)
        {
            var p = allPlayerScripts[i];
            ulong? client = p == GameNetworkManager.Instance.localPlayerController ? nm.LocalClientId
                : nm.IsServer ? nm.ConnectedClientsIds.Where(id => nm.ClientName(id) == p.playerUsername).Select(id => (ulong?)id).FirstOrDefault() : null;
            p.OwnerClientId = client ?? (ulong)(1000 + i);
        }
    }

    /// <summary>A player whose client disconnected leaves the round.</summary>
    public void OnClientDisconnect(ulong clientId)
    {
        foreach (var p in allPlayerScripts.Where(p => p.OwnerClientId == clientId && p.isPlayerControlled | p.isPlayerDead))
        {
            if (!p.isPlayerDead) livingPlayers--;
            p.isPlayerControlled = p.isPlayerDead = false;
            Console.WriteLine($"[game] {p.playerUsername} left the game.");
        }
        AssignOwners();
    }

    public void LandShip()
    {
        if (!inShipPhase) return;
        inShipPhase = false;
        shipHasLanded = true;
        TimeOfDay.Instance.currentDayTime = 0f;
        Console.WriteLine($"[game] The ship has landed ({TimeOfDay.Instance.DaysUntilDeadline} days to the deadline).");
    }

    /// <summary>Take-off and the end of the day: penalty, the game's revive, then the deadline.</summary>
    public void ShipLeave()
    {
        if (inShipPhase) return;
        shipHasLanded = false;
        shipIsLeaving = true;
        Console.WriteLine("[game] The ship takes off.");
        int dead = allPlayerScripts.Count(p => p.isPlayerDead);
        HUDManager.Instance.ApplyPenalty(dead, 0);
        ReviveDeadPlayers();
        shipIsLeaving = false;
        inShipPhase = true;
        TimeOfDay.Instance.EndOfDay();
    }

    /// <summary>Missing the quota on the deadline: everyone is revived and a new run starts.</summary>
    internal void FirePlayers()
    {
        firingPlayersCutsceneRunning = true;
        Console.WriteLine("[game] The crew has been fired.");
        ReviveDeadPlayers();
        scrapInShip = 0;
        firingPlayersCutsceneRunning = false;
    }
}

public class TimeOfDay : NetworkBehaviour
{
    public const int DeadlineDays = 3;
    public static TimeOfDay Instance;
    public int profitQuota = 130;
    public int quotaFulfilled;
    public int timesFulfilledQuota;
    /// <summary>Length of a day in time units; one hour is lengthOfHours.</summary>
    public float totalTime = 1000f;
    public float lengthOfHours = 100f;
    public float timeUntilDeadline = DeadlineDays * 1000f;
    public float currentDayTime;

    private void Awake() => Instance = this;

    /// <summary>Whole days left; 0 is the deadline day.</summary>
    public int DaysUntilDeadline => (int)Math.Floor(timeUntilDeadline / totalTime);

    /// <summary>While landed, one game hour passes every 10 real seconds.</summary>
    private void Update()
    {
        var sor = StartOfRound.Instance;
        if (sor != null && sor.shipHasLanded) currentDayTime += Time.deltaTime * lengthOfHours / 10f;
    }

    public void SetDaysUntilDeadline(int days) => timeUntilDeadline = days * totalTime;

    public void SellScrap(int value)
    {
        var sor = StartOfRound.Instance;
        sor.scrapInShip = Math.Max(0, sor.scrapInShip - value);
        quotaFulfilled += value;
        Console.WriteLine($"[game] Sold scrap worth {value}: {quotaFulfilled}/{profitQuota}.");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetNewProfitQuota()
    {
        timesFulfilledQuota++;
        quotaFulfilled = 0;
        profitQuota += 100;
        SetDaysUntilDeadline(DeadlineDays);
        Console.WriteLine($"[game] New quota: {profitQuota}, deadline in {DeadlineDays} days.");
    }

    internal void EndOfDay()
    {
        if (DaysUntilDeadline > 0) { timeUntilDeadline -= totalTime; return; }
        if (quotaFulfilled >= profitQuota) { SetNewProfitQuota(); return; }
        StartOfRound.Instance.FirePlayers();
        profitQuota = 130;
        quotaFulfilled = timesFulfilledQuota = 0;
        SetDaysUntilDeadline(DeadlineDays);
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;
    public TextMeshProUGUI chatText;
    public TMP_InputField chatTextField;
    public GameObject HUDContainer;

    private void Awake() => Instance = this;

    private static PlayerControllerB Local => GameNetworkManager.Instance.localPlayerController;

    /// <summary>A server line in everyone's chat.</summary>
    public void AddTextToChatOnServer(string chatMessage, int playerId = -1) =>
        Console.WriteLine("[chat] " + chatMessage);

    /// <summary>A player's chat line as it reaches the server.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddPlayerChatMessageServerRpc(string chatMessage, int playerId)
    {
        var sender = StartOfRound.Instance.allPlayerScripts[playerId];
        Console.WriteLine($"[chat] {sender.playerUsername}: {chatMessage}");
    }

    /// <summary>Opens the chat field; the game refuses while the local player is dead.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnableChat_performed(InputAction.CallbackContext context)
    {
        var lp = Local;
        if (lp == null || lp.isPlayerDead) { Console.WriteLine("[game] Chat is closed to the dead."); return; }
        lp.isTypingChat = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SubmitChat_performed(InputAction.CallbackContext context)
    {
        var lp = Local;
        if (lp == null || lp.isPlayerDead || !lp.isTypingChat) return;
        lp.isTypingChat = false;
        string text = chatTextField.text;
        chatTextField.text = "";
        AddPlayerChatMessageServerRpc(text, (int)lp.playerClientId);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyPenalty(int playersDead, int bodiesInsured) =>
        Console.WriteLine($"[game] Casualty penalty: {playersDead} dead, {bodiesInsured} bodies insured.");
}
