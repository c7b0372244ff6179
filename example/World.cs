/*
 * Runs one process's game from typed command lines. Start reads the launch arguments, clears the
 * shared registries and optionally loads the plug-in. It then starts the network as host or
 * client, builds the game's manager and UI objects, and wires connect and disconnect events into
 * StartOfRound before binding the local player. Each later Run call maps one line's first word
 * onto the game objects, the input devices, the HUD chat or the settings, and returns how long the
 * caller should wait. Start must come first, because Run reads every property it fills.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using LethalConfig;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace QuotaRevive.Example
{
    /// <summary>
    /// One process's game: the loader's object with the plug-in, the network, the game's objects,
    /// and the typed commands that stand in for what players do.
    /// </summary>
    public sealed class World
    {
        private const string LethalConfigGuid = "ainavt.lc.lethalconfig";

        public NetworkManager Net { get; private set; }
        public StartOfRound Round { get; private set; }
        public TimeOfDay Clock { get; private set; }
        public HUDManager Hud { get; private set; }
        public QuickMenuManager Menu { get; private set; }
        public Plugin Plugin { get; private set; }
        /// <summary>The port the host listens on.</summary>
        public int Port { get; private set; }

        /// <summary>host PORT [--lethalconfig] or join PORT NAME [--no-mod] [--lethalconfig].</summary>
        public static World Start(string[] args)
        {
            // Any first word other than "host" means join. A missing PORT, or a join without NAME
            // at args[2], throws IndexOutOfRangeException here.
            bool host = args[0] == "host";
            int port = int.Parse(args[1], CultureInfo.InvariantCulture);
            string name = host ? "Host" : args[2];
            var w = new World();
            // Chainloader.PluginInfos and LethalConfigManager.Items are static and shared by every
            // World. They are emptied before anything registers, so entries from an earlier Start
            // are not listed or found again.
            EngineLoop.Reset();
            Chainloader.PluginInfos.Clear();
            LethalConfigManager.Items.Clear();
            // The menu plug-in loads before this one, as its soft dependency asks.
            if (args.Contains("--lethalconfig")) Chainloader.PluginInfos[LethalConfigGuid] = new PluginInfo();
            if (!args.Contains("--no-mod"))
            {
                var loader = new GameObject("BepInEx_Manager");
                w.Plugin = loader.AddComponent<Plugin>();
                Chainloader.PluginInfos["Renravio.QuotaRevive"] = new PluginInfo();
                // Prints each menu item the plug-in added while AddComponent ran, with the control
                // kind the item reports, such as a slider's range or a drop-down's members.
                foreach (var item in LethalConfigManager.Items)
                    Console.WriteLine($"[LethalConfig] [{item.Entry.Definition.Section}] {item.Entry.Definition.Key}: {item.Kind}");
            }

            // The network starts before the game objects exist. A client blocks in StartClient
            // until the host sends its id, so LocalClientId is already set when it is printed
            // below.
            w.Net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            if (host) w.Port = w.Net.StartHost(port);
            else w.Net.StartClient(port, name);
            Console.WriteLine(host ? $"[Info:Example] Hosting on port {w.Port}." : $"[Info:Example] Joined as client {w.Net.LocalClientId}.");

            new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            w.Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            w.Clock = new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
            // The HUD canvas draws at sorting order 5 and the quick menu at 10, so the menu covers
            // the HUD where they overlap.
            w.Hud = NewCanvas("HUD", 5).AddComponent<HUDManager>();
            w.Hud.HUDContainer = new GameObject("HUDContainer");
            w.Hud.HUDContainer.transform.SetParent(w.Hud.transform, false);
            w.Hud.chatText = w.Hud.gameObject.AddComponent<TextMeshProUGUI>();
            w.Hud.chatText.font = new TMP_FontAsset { name = "HUD font" };
            w.Hud.chatTextField = w.Hud.gameObject.AddComponent<TMP_InputField>();
            w.Menu = NewCanvas("QuickMenu", 10).AddComponent<QuickMenuManager>();
            w.Menu.menuContainer = w.Menu.gameObject;

            w.Net.OnClientConnectedCallback += _ => w.Round.AssignOwners();
            w.Net.OnClientDisconnectCallback += w.Round.OnClientDisconnect;
            // The first roster holds only this process's own name, which is also passed as the
            // local player's name. The players command can replace it later.
            w.Round.SetPlayers(new[] { name }, name);
            w.Local.ConnectClientToPlayerObject();
            return w;
        }

        private static GameObject NewCanvas(string name, int order)
        {
            var go = new GameObject(name);
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = order;
            return go;
        }

        public PlayerControllerB Local => GameNetworkManager.Instance.localPlayerController;

        /// <summary>
        /// Usernames match regardless of case, and the first match wins. An unknown name throws
        /// ArgumentException, which Run catches and prints instead of stopping.
        /// </summary>
        public PlayerControllerB Player(string name) =>
            Round.allPlayerScripts.FirstOrDefault(p => string.Equals(p.playerUsername, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("No player named " + name);

        /// <summary>Runs one command line. Returns the seconds to wait, or -1 to quit.</summary>
        public double Run(string line)
        {
            // Everything from the first # on is ignored, so "sell 120 # pay off" runs as sell 120.
            // A blank or comment-only line returns 0 without running anything.
            int hash = line.IndexOf('#');
            var words = (hash >= 0 ? line.Substring(0, hash) : line).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return 0;
            // Rejoins the words from index "from" on with single spaces, so several spaces in a
            // chat text collapse into one.
            string Rest(int from) => string.Join(" ", words.Skip(from));
            try
            {
                switch (words[0].ToLowerInvariant())
                {
                    case "players":
                        // On the host the first listed name becomes the local player, while a
                        // client keeps its current name. On the host, "players" with no names
                        // throws at words[1], and the catch below handles it.
                        Round.SetPlayers(words.Skip(1).ToList(), Net.IsServer ? words[1] : Local.playerUsername);
                        break;
                    case "land": Round.LandShip(); break;
                    case "leave": Round.ShipLeave(); break;
                    case "kill": Player(words[1]).KillPlayer(default); break;
                    case "chat": Chat(Player(words[1]), Rest(2)); break;
                    case "sell": Clock.SellScrap(int.Parse(words[1])); break;
                    case "scrap": Round.scrapInShip += int.Parse(words[1]); break;
                    case "days": Clock.SetDaysUntilDeadline(int.Parse(words[1])); break;
                    case "press": Key(words[1]).Press(); break;
                    case "hold": Key(words[1]).Hold(); break;
                    case "release": Key(words[1]).Release(); break;
                    case "pad": (words[1] == "left" ? Gamepad.current.dpad.left : Gamepad.current.dpad.right).Press(); break;
                    case "click":
                        if (!ScreenText.Click(words[1])) Console.WriteLine($"[screen] The click on {words[1]} did not reach a button.");
                        break;
                    case "emote":
                        // The key word becomes a keyboard control, so the emote handler gets a
                        // context whose control is that key. Any first word other than "1" runs
                        // the second emote.
                        var context = new InputAction.CallbackContext(Key(words[2]));
                        if (words[1] == "1") Local.Emote1_performed(context);
                        else Local.Emote2_performed(context);
                        break;
                    case "menu": Menu.isMenuOpen = words[1] == "open"; break;
                    case "set": Set(words[1], words[2], Rest(3)); break;
                    // Only wait and quit return non-zero. "wait 2.5" gives 2.5 seconds whatever
                    // the machine's culture.
                    case "wait": return double.Parse(words[1], CultureInfo.InvariantCulture);
                    case "status": Status(); break;
                    case "screen":
                        var lines = ScreenText.Lines();
                        Console.WriteLine(lines.Count == 0 ? "[screen] (nothing shown)" : string.Join(Environment.NewLine, lines.Select(l => "[screen] " + l)));
                        break;
                    case "quit": return -1;
                    default: Console.WriteLine("[Example] Unknown command: " + words[0]); break;
                }
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is IndexOutOfRangeException)
            {
                // Only argument, format and index errors are caught and printed with the line.
                // These cover a missing word (words[1] on a one-word command), a bad number, and
                // an unknown key, player or setting. Any other exception leaves Run.
                Console.WriteLine($"[Example] {line}: {ex.Message}");
            }
            return 0;
        }

        private static KeyControl Key(string name) => Keyboard.current[Enum.Parse<Key>(name, true)];

        /// <summary>The local player's line goes through the chat input handlers; others' lines reach the server.</summary>
        private void Chat(PlayerControllerB sender, string text)
        {
            // Another player's line cannot go through this process's input field. It goes to the
            // server as an RPC carrying that player's client id instead.
            if (sender != Local)
            {
                Hud.AddPlayerChatMessageServerRpc(text, (int)sender.playerClientId);
                return;
            }
            // Opens the chat, fills the input field, then submits: the same three steps a player's
            // keys produce. default passes an empty callback context.
            Hud.EnableChat_performed(default);
            Hud.chatTextField.text = text;
            Hud.SubmitChat_performed(default);
        }

        /// <summary>Changes a setting as the settings menu does: through LethalConfig's item when it is loaded.</summary>
        private void Set(string section, string key, string value)
        {
            if (Plugin == null) { Console.WriteLine("[Example] The plug-in is not loaded."); return; }
            // The section matches loosely (see SectionMatches), while the key must match exactly
            // apart from case. The first matching entry wins.
            ConfigEntryBase entry = Plugin.Config.Values.FirstOrDefault(e =>
                SectionMatches(e.Definition.Section, section) && string.Equals(e.Definition.Key, key, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException($"No setting {section} {key}");
            // When the plug-in registered a menu item for this entry, the edit goes through the
            // item, so a slider's limits apply. Otherwise the text is parsed and set directly, and
            // only the entry's own acceptable range can clamp it.
            var item = LethalConfigManager.Items.FirstOrDefault(i => i.Entry == entry);
            if (item != null) item.Edit(value);
            else entry.BoxedValue = entry.Parse(value);
            // Prints BoxedValue after the set, so a clamped value shows as stored. A slider 0..10
            // given 50 prints 10.
            Console.WriteLine($"[Example] [{entry.Definition.Section}] {entry.Definition.Key} = {entry.BoxedValue}");
        }

        /// <summary>"1", "General" and "1. General" all name the section "1. General".</summary>
        private static bool SectionMatches(string section, string typed)
        {
            // Splits at the first ". " only, so "1. General" gives "1" and "General". A name
            // without ". " stays whole, and all three candidates are then the full name.
            var parts = section.Split(new[] { ". " }, 2, StringSplitOptions.None);
            return new[] { section, parts[0], parts.Last() }.Any(s => string.Equals(s, typed, StringComparison.OrdinalIgnoreCase));
        }

        private void Status()
        {
            var tod = Clock;
            Console.WriteLine($"[status] ship: {(Round.shipHasLanded ? "landed" : "in orbit")}; quota {tod.quotaFulfilled}/{tod.profitQuota} sold, "
                + $"scrap in ship {Round.scrapInShip}, {tod.DaysUntilDeadline} days to the deadline, day time {tod.currentDayTime:0}");
            foreach (var p in Round.allPlayerScripts)
            {
                string state = p.isPlayerDead ? "dead" : p.isPlayerControlled ? "alive" : "gone";
                // A dead player shows only whether a body exists. Health, stamina, insanity, place
                // and held item are shown only for the living.
                string where = p.isPlayerDead ? (p.deadBody != null ? "body on the moon" : "no body")
                    : $"health {p.health}, stamina {p.sprintMeter:0.00}, insanity {p.insanityLevel:0.00}, {(p.isInHangarShipRoom ? "in the ship" : "outside")}, "
                      + (p.currentlyHeldObjectServer == null ? "empty hands" : "holding an item");
                string you = p == Local ? ", you" : "";
                string spectating = p.spectatedPlayerScript != null ? ", spectating " + p.spectatedPlayerScript.playerUsername : "";
                Console.WriteLine($"[status] {p.playerUsername} (id {p.playerClientId}{you}): {state}, {where}{spectating}");
            }
        }
    }
}
