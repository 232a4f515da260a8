using System;
using HarmonyLib;
using UnityEngine;

namespace BetterStoves
{
    internal static class SoupSpoilFix
    {
        public struct State { public bool ok; public float water, spoiled; }
        internal static void Arm(Harmony h)
        {
            // The prefix runs last, after other patches change the soup; the postfix then sets the
            // final spoil from the saved state.
            h.Patch(AccessTools.Method(typeof(ShipItemSoup), "DrinkOrSpill"),
                prefix:  new HarmonyMethod(typeof(SoupSpoilFix), nameof(Before)) { priority = Priority.Last },
                postfix: new HarmonyMethod(typeof(SoupSpoilFix), nameof(After)) { priority = 800 });
        }

        // Before the drink: water and spoil are kept, and the spoil is
        // pre-scaled for the mouthful the game is about to take (two litres
        // a second).
        public static void Before(ShipItemSoup __instance, out State __state)
        {
            __state = default(State);
            try
            {
                if (__instance == null) return;
                float w = __instance.currentWater, e = __instance.currentEnergy + __instance.currentUncookedEnergy,
                    sp = __instance.currentSpoiled;
                // With no water or no spoil there is nothing to keep, and After is left off.
                if (w <= 0f || sp <= 0f) return;
                __state.ok = true; __state.water = w; __state.spoiled = sp;
                // This is the share of the water drunk this frame: 4 litres at 0.02 s drinks
                // 0.04/4 = 1%.
                float drink = Mathf.Min(w, 2f * Time.deltaTime) / w;
                float eat = e * drink;
                // This counters the game's own scaling inside DrinkOrSpill. Skipped near eat=1 so
                // the division cannot blow up.
                if (eat < 0.95f) __instance.currentSpoiled = sp * (1f - drink) / (1f - eat);
            }
            catch (Exception) { }
        }

        // After the drink the spoil is the kept spoil in the same ratio as
        // the water left, so it no longer drifts with every cup drained.
        public static void After(ShipItemSoup __instance, State __state)
        {
            try
            {
                if (!__state.ok || __instance == null) return;
                // With 3 litres left of 4, the spoil becomes 0.75 of the saved value.
                float fraction = Mathf.Clamp01(__instance.currentWater / __state.water);
                __instance.currentSpoiled = __state.spoiled * fraction;
                __instance.UpdateLookText();
            }
            catch (Exception) { }
        }
    }
}
