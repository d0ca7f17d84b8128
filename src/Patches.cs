/*
 * Hooks PlayerControllerB methods with Harmony prefixes that decide, for the local player only,
 * whether the game's own method runs. Apply looks up each target by name and logs and skips any
 * that is missing. Update is skipped entirely while flying and slows the fall while parachuting.
 * Look input and six action callbacks are skipped while flying or while the cheat menu is open,
 * and the look counters tally local calls.
 */
using System.Reflection;
using HarmonyLib;
using GameNetcodeStuff;
using UnityEngine;

namespace JetCheatMod
{
    internal static class Patches
    {
        /// <summary>
        /// These counters are only ever incremented here, never reset.
        /// </summary>
        internal static int LookCalls;
        internal static int LookBlocked;

        internal static void Apply(Harmony harmony)
        {
            // Prefixes are passed by name, so these strings must match the private methods of
            // Patches below.
            Prefix(harmony, "Update", "WhileFlying");
            Prefix(harmony, "PlayerLookInput", "WhileLooking");
            foreach (string method in new[] {
                "Interact_performed", "Jump_performed", "Crouch_performed",
                "ActivateItem_performed", "Emote1_performed", "Emote2_performed" })
            {
                Prefix(harmony, method, "WhileBusy");
            }
        }

        private static void Prefix(Harmony harmony, string target, string prefix)
        {
            MethodInfo original = AccessTools.Method(
                typeof(PlayerControllerB), target);
            if (original == null)
            {
                Plugin.Log.LogWarning(
                    "PlayerControllerB." + target + " was not found; skipped.");
                return;
            }
            harmony.Patch(original, prefix: new HarmonyMethod(
                typeof(Patches), prefix));
        }

        /// <summary>
        /// Returns false while no network manager exists, so every prefix then lets the original
        /// run.
        /// </summary>
        private static bool IsLocal(PlayerControllerB player)
        {
            GameNetworkManager network = GameNetworkManager.Instance;
            return network != null && player == network.localPlayerController;
        }

        /// <summary>
        /// A Harmony prefix that returns false skips the original method. While parachuting,
        /// SlowFall runs and then the game's Update still runs.
        /// </summary>
        private static bool WhileFlying(PlayerControllerB __instance)
        {
            if (!IsLocal(__instance))
            {
                return true;
            }
            if (JetFlight.Flying)
            {
                return false;
            }
            if (JetFlight.Parachuting)
            {
                JetFlight.Instance.SlowFall(__instance);
            }
            return true;
        }

        // Flying and the cheat menu both block the player's actions.
        private static bool WhileBusy(PlayerControllerB __instance)
        {
            // Other players' controllers are never blocked.
            bool blocked = (JetFlight.Flying || CheatMenu.IsOpen) && IsLocal(__instance);
            return !blocked;
        }

        private static bool WhileLooking(PlayerControllerB __instance)
        {
            bool blocked = (JetFlight.Flying || CheatMenu.IsOpen) && IsLocal(__instance);
            // Only local calls are counted, and LookBlocked counts the subset that was suppressed.
            if (IsLocal(__instance))
            {
                LookCalls++;
                if (blocked)
                {
                    LookBlocked++;
                }
            }
            return !blocked;
        }
    }
}
