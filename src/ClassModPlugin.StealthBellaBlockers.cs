/*
 * Stops EnemyTricycle from treating a stealth-target player as blocking its navmesh path, by
 * wiping the cached blocker fields before IsPlayerBlockingNavmeshPath runs.
 */
using HarmonyLib;

namespace RepoClassMod;

public sealed partial class ClassModPlugin
{
    [HarmonyPatch(typeof(EnemyTricycle), "IsPlayerBlockingNavmeshPath")]
    private static partial class StealthBellaBlockers
    {
        private static void Prefix(
            ref PlayerAvatar ___isBlockedByPlayerAvatar,
            ref bool ___isBlockedByPlayer,
            ref float ___isBlockedByPlayerCheckLast)
        {
            if (!IsStealthTarget(___isBlockedByPlayerAvatar))
                return;
            ClearBlocker(ref ___isBlockedByPlayerAvatar, ref ___isBlockedByPlayer,
                ref ___isBlockedByPlayerCheckLast);
        }

        /// <summary>
        /// Resets all three fields. Negative infinity places the last check as early in time as a
        /// float can.
        /// </summary>
        internal static void ClearBlocker(ref PlayerAvatar blocker, ref bool blocked,
            ref float lastCheck)
        {
            blocker = null;
            blocked = false;
            lastCheck = float.NegativeInfinity;
        }
    }
}
