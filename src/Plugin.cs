/*
 * Serves as the BepInEx entry point. Awake stores the logger and instance for the rest of the mod,
 * then binds settings and forwards each setting change to the host controller. It then applies
 * every Harmony patch in the assembly, adds the host controller component and creates the vote
 * popup. Last, it hooks up the optional config-menu integration when that plugin is loaded.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace QuotaRevive
{
    [BepInPlugin("Renravio.QuotaRevive", "QuotaRevive", "1.0.0")]
    [BepInDependency(LethalConfigGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        internal const string LethalConfigGuid = "ainavt.lc.lethalconfig";
        internal static ManualLogSource Log = null!;
        internal static Plugin Instance = null!;
        private readonly Harmony harmony = new Harmony("Renravio.QuotaRevive");

        private void Awake()
        {
            Log = Logger;
            Instance = this;

            Settings.Bind(Config);
            // Fires for each later config change; when no HostController instance exists yet, the
            // change is only logged.
            Config.SettingChanged += (s, e) =>
            {
                DebugLog($"Setting changed: [{e.ChangedSetting.Definition.Section}] {e.ChangedSetting.Definition.Key} = {e.ChangedSetting.BoxedValue}");
                HostController.Instance?.OnSettingChanged(e.ChangedSetting);
            };

            // Patches are applied after settings are bound, because patch code reads Settings
            // values.
            harmony.PatchAll(typeof(Plugin).Assembly);

            gameObject.AddComponent<HostController>();
            VotePopupUI.Create();

            // The LethalConfig bridge references LethalConfig types; it is only
            // reached through a not-inlined method, otherwise the JIT resolves the
            // type references while compiling this method and a missing optional
            // dependency throws inside the plugin's Awake.
            if (Chainloader.PluginInfos.ContainsKey(LethalConfigGuid))
            {
                // A failure here only loses the in-game menu, and the plugin keeps running with
                // file-based settings.
                try { RegisterLethalConfig(); }
                catch (Exception ex) { Log.LogWarning("LethalConfig integration failed (settings are still editable in the config file): " + ex); }
            }
            else Log.LogInfo("LethalConfig not found: in-game settings menu unavailable, use the config file / mod manager editor.");

            Log.LogInfo($"QuotaRevive 1.0.0 loaded (mode: {Settings.Mode.Value})");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterLethalConfig() => LethalConfigBridge.Register();

        internal static void DebugLog(string msg)
        {
            // The null check means a call made before Settings.Bind has created the entry logs
            // nothing instead of throwing.
            if (Settings.LogDebug != null && Settings.LogDebug.Value)
                Log.LogInfo("[debug] " + msg);
        }
    }
}
