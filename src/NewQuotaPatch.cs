using HarmonyLib;
using Unity.Netcode;

namespace QuotaRevive
{
    /// <summary>Tells the host controller that the game started a new quota. Host only.</summary>
    [HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.SetNewProfitQuota))]
    internal static class NewQuotaPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            var nm = NetworkManager.Singleton;
            if (nm != null && nm.IsServer) HostController.Instance?.OnNewQuota();
        }
    }
}
