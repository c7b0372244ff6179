/*
 * Holds the host's end-of-day revive policy as received on clients; defaults return whenever a
 * session starts or ends.
 */
namespace QuotaRevive
{
    internal static class HostPolicy
    {
        internal static bool SkipDead;
        internal static bool ReviveAllIfEveryoneDead = true;   // vanilla, host's setting
        internal static void Reset()
        {
            SkipDead = false;
            ReviveAllIfEveryoneDead = true;
        }
    }
}
