using System;
using HarmonyLib;
using UnityEngine;

namespace BetterStoves
{
    // The rail rule for the built-in stoves: the big pot is too big to sit on
    // a small stove's rail, so it is refused. Kept to the two small stoves of
    // the base game.
    internal static class SmallStoveRails
    {
        internal static void Arm(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(ShipItemStove), "OnItemClick"),
                prefix: new HarmonyMethod(typeof(SmallStoveRails), nameof(BeforeStoveClick)) { priority = 800 });
            h.Patch(AccessTools.Method(typeof(StoveCookTrigger), "OnTriggerEnter"),
                prefix: new HarmonyMethod(typeof(SmallStoveRails), nameof(BeforeTriggerEnter)) { priority = 800 });
        }

        // The big pot's SaveablePrefab index.
        const int BigPot = 157;

        /// <summary>
        /// Only these two base-game kinds count as small.
        /// </summary>
        static bool Small(ShipItemStove s)
        {
            return s != null && (s.GetComponent<TinyStoveItem>() != null || s.GetComponent<CabinStoveItem>() != null);
        }

        static bool IsBigPot(Component c)
        {
            var sa = c != null ? c.GetComponent<SaveablePrefab>() : null;
            return sa != null && sa.prefabIndex == BigPot;
        }

        public static bool BeforeStoveClick(ShipItemStove __instance, PickupableItem heldItem, ref bool __result)
        {
            try
            {
                // Anything that is not a big pot on a small stove runs the game's click as usual.
                if (!Small(__instance) || !IsBigPot(heldItem)) return true;
                try { NotificationUi.instance.ShowNotification("The big pot is too big for this stove's rail.", 2f); }
                catch (Exception) { }
                // Returning false skips the game's method and reports the click as not taken.
                __result = false;
                return false;
            }
            catch (Exception) { return true; }
        }

        // A big pot entering a small stove's slot trigger is ignored.
        public static bool BeforeTriggerEnter(StoveCookTrigger __instance, Collider other)
        {
            try
            {
                // Returning false skips the game's trigger, so the pot is never seated.
                return !(__instance != null && other != null && Small(__instance.stove) && IsBigPot(other));
            }
            catch (Exception) { return true; }
        }
    }
}
