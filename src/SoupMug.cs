using System;
using HarmonyLib;
using UnityEngine;

namespace BetterStoves {
    /// <summary>
    /// Carries soup in a plain mug: a mug dipped into a soup pot comes out holding liquid 16,
    /// which the game's liquid questions answer as soup. Drunk, it feeds with the food,
    /// vitamins and protein taken from the pot; spoiled, it makes you sick. It cools and
    /// spoils over game time, steams while hot, and what is in it is kept in the save file.
    /// </summary>
    public class SoupMug : MonoBehaviour {
        public static bool VittlesHasIt;   // set by the Vittles mod when it fills mugs itself
        public float foodPerUnit;
        public float vitPerUnit;
        public float protPerUnit;
        public float heat = 1f;
        public float spoil;
        private ParticleSystem _steam;
        private float _nextSteam;
        private ShipItemBottle _mug;

        /// <summary>
        /// The game only knows this as an index; every check rounds the bottle's amount with
        /// LiquidOf before comparing, so a value near 16 counts as soup.
        /// </summary>
        public const int Liquid = 16;
        private const float Hydration = 8f;                      // what drinking it counts as
        private const float MaxVessel = 10f;                     // the largest vessel that may take soup
        private const float CoolMinutes = 10f;                   // from hot to cold, in game minutes
        private const float RotHours = 3f;

        private static int LiquidOf(float amount) { return Mathf.RoundToInt(amount); }

        /// <summary>A mug that may be dipped into a pot: sold, fits, and empty or holding soup.</summary>
        internal static bool TakesSoup(ShipItemBottle b) {
            // A mug already holding another liquid is refused; an empty one (health zero or less)
            // may take soup whatever its amount says.
            return b != null && b.sold && !GalleyRangePlugin.IsVittlesPan(b) && b.GetCapacity() <= MaxVessel
                && (b.health <= 0f || LiquidOf(b.amount) == Liquid);
        }

        /// <summary>A pot that has soup in it to give, and not too salted.</summary>
        internal static bool HasSoup(ShipItemSoup pot) {
            // A pot with water but no energy, cooked or uncooked, is plain water and gives
            // nothing.
            return pot != null && pot.currentWater > 0f && pot.currentEnergy + pot.currentUncookedEnergy > 0f
                && pot.currentSalted < 7700f;
        }

        /// <summary>Dip the mug into the pot: as much as it holds, and the pot goes down by the soup's own amount.</summary>
        internal static void Fill(ShipItemSoup pot, ShipItemBottle mug) {
            if (pot.GetSpoiledPercentage() > 0.9f) { Note("That soup is rotten."); return; }
            // Whole units only: a mug of capacity 10 holding 3.5 with 20 in the pot takes
            // floor(6.5) = 6.
            float willGo = Mathf.Floor(Mathf.Min(mug.GetCapacity() - mug.health, pot.currentWater));
            if (willGo < 1f) { Note(pot.currentWater < 1f ? "The pot is empty." : "That is full."); return; }
            // The share of the pot that leaves; with 6 taken from 20 it is 0.3, and every store in
            // the pot drops by that share.
            float part = willGo / pot.currentWater, total = pot.currentWater;
            CookableFood heatOf = pot.GetComponent<CookableFood>();
            // A fully cooked pot gives a quarter more; with the 1.5 below, food per unit is energy
            // / water * 1.5 to 1.875.
            float got = Mathf.Lerp(1f, 1.25f, pot.GetCurrentCookedPercentage());
            float perUnit = pot.currentEnergy / total * 1.5f * got;
            float vit = pot.currentVitamins / total, prot = pot.currentProtein / total;
            float hot = heatOf != null ? Mathf.Clamp01(heatOf.GetCurrentHeat()) : 0f;
            SoupMug keep = mug.GetComponent<SoupMug>();
            if (keep == null) keep = mug.gameObject.AddComponent<SoupMug>();
            // Soup already in the mug is mixed by amount: 4 units at heat 1 plus 6 at heat 0 gives
            // heat 0.4. Anything else in the mug counts as nothing.
            float had = mug.health > 0f && LiquidOf(mug.amount) == Liquid ? mug.health : 0f, after = had + willGo;
            keep.foodPerUnit = (keep.foodPerUnit * had + perUnit * willGo) / after;
            keep.vitPerUnit = (keep.vitPerUnit * had + vit * willGo) / after;
            keep.protPerUnit = (keep.protPerUnit * had + prot * willGo) / after;
            keep.heat = (keep.heat * had + hot * willGo) / after;
            keep.spoil = (keep.spoil * had + pot.GetSpoiledPercentage() * willGo) / after;
            // These use the share taken before currentWater is lowered; moving the water line
            // first would change part's meaning.
            pot.currentEnergy -= pot.currentEnergy * part;
            pot.currentUncookedEnergy -= pot.currentUncookedEnergy * part;
            pot.currentVitamins -= pot.currentVitamins * part;
            pot.currentProtein -= pot.currentProtein * part;
            pot.currentSpoiled -= pot.currentSpoiled * part;
            pot.currentSalted -= pot.currentSalted * part;
            pot.currentWater -= willGo;
            // Below a thousandth of a unit the pot is emptied outright, so no leftover crumbs of
            // food are kept in a pot with no water.
            if (pot.currentWater < 0.001f) { pot.currentWater = 0f; pot.currentEnergy = 0f; pot.currentUncookedEnergy = 0f; pot.currentVitamins = 0f; pot.currentProtein = 0f; pot.currentSpoiled = 0f; pot.currentSalted = 0f; }
            // The amount field carries the liquid index for a mug, while health carries how much
            // is in it.
            mug.amount = Liquid;
            mug.health += willGo;
            // the mug's weight, and the words for what is in it
            try { mug.UpdateLookText(); pot.UpdateLookText(); mug.itemRigidbodyC.UpdateMass(); pot.itemRigidbodyC.UpdateMass(); } catch (Exception) { }
            try { UISoundPlayer.instance.PlayLiquidPourSound(); } catch (Exception) { }
        }

        private static void Note(string s) {
            try { NotificationUi.instance.ShowNotification(s, 1.5f); } catch (Exception) { }
        }

        // ----------------------------------------- what liquid 16 is, as far as the game is asked

        /// <summary>Liquid 16 has no name; asked for one, it is soup.</summary>
        public static bool BeforeLiquidName(float liquidIndexAsAmount, ref string __result) {
            // Returning true lets the game answer for every other liquid; false replaces its
            // answer with soup's.
            if (LiquidOf(liquidIndexAsAmount) != Liquid) return true;
            __result = "soup";
            return false;
        }

        /// <summary>Soup is a drink.</summary>
        public static bool BeforeLiquidHydration(float liquidIndexAsAmount, ref int __result) {
            if (LiquidOf(liquidIndexAsAmount) != Liquid) return true;
            __result = (int)Hydration;
            return false;
        }

        /// <summary>Soup has no alcohol.</summary>
        public static bool BeforeLiquidAlcohol(float liquidIndexAsAmount, ref int __result) {
            if (LiquidOf(liquidIndexAsAmount) != Liquid) return true;
            __result = 0;
            return false;
        }

        // ------------------------------------------------------------------ what drinking it is

        /// <summary>What was in the mug before it is drunk from (amount, health).</summary>
        public static void BeforeDrink(ShipItemBottle __instance, out Vector2 __state) {
            // Read before the drink so AfterDrink can tell whether anything was taken and what
            // liquid it was.
            __state = __instance != null ? new Vector2(__instance.amount, __instance.health) : Vector2.zero;
        }

        /// <summary>Drunk: the soup's own food, vitamins and protein; spoiled, the food turns against you. Emptied, the mug forgets the soup.</summary>
        public static void AfterDrink(ShipItemBottle __instance, Vector2 __state) {
            try {
                // Health that did not fall by at least 0.01 means nothing was drunk, so nothing
                // feeds.
                if (__instance == null || LiquidOf(__state.x) != Liquid || __instance.health >= __state.y - 0.01f) return;
                SoupMug keep = __instance.GetComponent<SoupMug>();
                if (keep == null) return;
                float food = keep.foodPerUnit, vit = keep.vitPerUnit, prot = keep.protPerUnit;
                if (keep.spoil > 0.9f) {                                    // rotten: a sickness, not a meal
                    // Past 0.9 spoil the food slides from its full value at 0.9 to three times its
                    // value taken away at 1, and vitamins and protein to nothing.
                    float t = Mathf.InverseLerp(0.9f, 1f, keep.spoil);
                    food = Mathf.Lerp(food, -food * 3f, t);
                    vit = Mathf.Lerp(vit, 0f, t);
                    prot = Mathf.Lerp(prot, 0f, t);
                }
                PlayerNeeds.food += food;
                PlayerNeeds.vitamins += vit;
                PlayerNeeds.protein += prot;
                // Empty, the mug forgets the soup so its next liquid carries none of these values.
                if (__instance.health <= 0f) Destroy(keep);
            } catch (Exception) { }
        }

        // ------------------------------------------------------------- what the mug says it holds

        /// <summary>The look text names the liquid; for soup it also says whether it is hot, cold or rotten.</summary>
        public static void AfterLookText(ShipItemBottle __instance) {
            try {
                if (__instance == null || LiquidOf(__instance.amount) != Liquid || __instance.health <= 0f) return;
                SoupMug keep = __instance.GetComponent<SoupMug>();
                // Rotten wins over hot; 0.3 is the same line Update uses for steam and for when to
                // redo the text.
                string what = keep == null ? "soup" : keep.spoil > 0.9f ? "rotten soup" : keep.heat > 0.3f ? "hot soup" : "cold soup";
                __instance.description = __instance.description.Replace(" of soup", " of " + what);
            } catch (Exception) { }
        }

        // ------------------------------------------------------ pouring from bottle to bottle

        /// <summary>A bottle clicked with another bottle in hand: whichever of the two now holds soup without knowing it takes over what the other knew.</summary>
        public static void AfterBottleClick(ShipItemBottle __instance, PickupableItem heldItem) {
            try {
                ShipItemBottle held = heldItem != null ? heldItem.GetComponent<ShipItemBottle>() : null;
                if (held == null) return;
                // Both directions are tried because the game does not say which way the liquid
                // went; Copy acts only on the side that holds soup with no SoupMug yet.
                Copy(__instance, held);
                Copy(held, __instance);
            } catch (Exception) { }
        }

        /// <summary>A bottle holding soup with nothing known about it takes over the other's soup, or a plain cold soup if the other knows none.</summary>
        private static void Copy(ShipItemBottle from, ShipItemBottle to) {
            if (to == null || to.health <= 0f || LiquidOf(to.amount) != Liquid || to.GetComponent<SoupMug>() != null) return;
            SoupMug of = from != null ? from.GetComponent<SoupMug>() : null;
            SoupMug keep = to.gameObject.AddComponent<SoupMug>();
            if (of != null) { keep.foodPerUnit = of.foodPerUnit; keep.vitPerUnit = of.vitPerUnit; keep.protPerUnit = of.protPerUnit; keep.heat = of.heat; keep.spoil = of.spoil; }
            else { keep.foodPerUnit = 3f; keep.heat = 0f; }
            to.UpdateLookText();
        }

        // --------------------------------------------------- what is in it goes to the save file

        /// <summary>The soup's values, written into the mug's save data.</summary>
        public static void AfterPrepareSave(SaveablePrefab __instance, SavePrefabData __result) {
            try {
                if (__instance == null || __result == null) return;
                ShipItemBottle b = __instance.GetComponent<ShipItemBottle>();
                if (b == null || LiquidOf(b.amount) != Liquid || b.health <= 0f) return;
                SoupMug keep = b.GetComponent<SoupMug>();
                if (keep == null) return;
                // Five extra values in order: food, vitamins, protein, heat, spoil;
                // AfterPrefabLoad reads them back in the same order.
                __result.extraValue0 = keep.foodPerUnit;
                __result.extraValue1 = keep.vitPerUnit;
                __result.extraValue2 = keep.protPerUnit;
                __result.extraValue3 = keep.heat;
                __result.extraValue4 = keep.spoil;
            } catch (Exception) { }
        }

        /// <summary>The soup's values, read back from the mug's save data.</summary>
        public static void AfterPrefabLoad(SaveablePrefab __instance, SavePrefabData data) {
            try {
                if (__instance == null || data == null) return;
                ShipItemBottle b = __instance.GetComponent<ShipItemBottle>();
                if (b == null || LiquidOf(b.amount) != Liquid || b.health <= 0f) return;
                SoupMug keep = b.GetComponent<SoupMug>();
                if (keep == null) keep = b.gameObject.AddComponent<SoupMug>();
                keep.foodPerUnit = data.extraValue0;
                keep.vitPerUnit = data.extraValue1;
                keep.protPerUnit = data.extraValue2;
                // Heat and spoil are clamped to 0..1, as Update keeps them, in case the save holds
                // anything else.
                keep.heat = Mathf.Clamp01(data.extraValue3);
                keep.spoil = Mathf.Clamp01(data.extraValue4);
                b.UpdateLookText();
            } catch (Exception) { }
        }

        // ------------------------------------------------------------- steam, and going cold

        private void Update() {
            try {
                if (_mug == null) _mug = GetComponent<ShipItemBottle>();
                if (_mug == null || _mug.health <= 0f || LiquidOf(_mug.amount) != Liquid) {
                    // finished, thrown away, or drunk
                    Steam(0f); UnityEngine.Object.Destroy(this); return;
                }
                // Real seconds times the game's time scale, in game minutes.
                float mins = Time.deltaTime * Sun.sun.timescale / 60f;
                bool wasHot = heat > 0.3f, wasRotten = spoil > 0.9f;
                // A full heat of 1 falls to zero over CoolMinutes, so in ten game minutes.
                heat = Mathf.Max(0f, heat - mins / CoolMinutes);
                // Spoil grows at the rate of 1 - heat: at heat 0 a fresh soup is fully spoiled
                // after RotHours, three game hours.
                spoil = Mathf.Min(1f, spoil + (1f - heat) * mins / (RotHours * 60f));   // a hot soup keeps; a cold one turns
                // The look text is redone only when hot or rotten changes, not every frame.
                if (wasHot != heat > 0.3f || wasRotten != spoil > 0.9f) _mug.UpdateLookText();
                // Steam is set twice a second, and only above heat 0.3, its rate following the
                // heat.
                if (Time.time >= _nextSteam) { _nextSteam = Time.time + 0.5f; Steam(heat > 0.3f ? heat : 0f); }
            } catch (Exception) { }
        }

        private void OnDestroy() {
            try { if (_steam != null) UnityEngine.Object.Destroy(_steam.gameObject); } catch (Exception) { }
        }

        private void Steam(float strength) {
            // Off means emission at zero, so particles already out finish their life instead of
            // vanishing.
            if (strength <= 0f) { if (_steam != null) { var off = _steam.emission; off.rateOverTime = 0f; } return; }
            if (_steam == null) {
                GameObject o = new GameObject("soup steam");
                o.transform.SetParent(transform, false);
                float top = 0.12f;
                Renderer r = GetComponent<Renderer>();
                // Steam starts just above the top of the mug's renderer; 0.12 is used when it has
                // none.
                if (r != null) top = r.bounds.size.y + 0.01f;
                o.transform.localPosition = new Vector3(0f, top, 0f);
                _steam = o.AddComponent<ParticleSystem>();
                var main = _steam.main;
                main.startLifetime = 1.4f; main.startSpeed = 0.18f; main.startSize = 0.06f;
                main.startColor = new Color(1f, 1f, 1f, 0.22f);
                main.maxParticles = 30; main.simulationSpace = ParticleSystemSimulationSpace.World;
                var shape = _steam.shape;
                shape.shapeType = ParticleSystemShapeType.Cone; shape.radius = 0.02f; shape.angle = 8f;
                var size = _steam.sizeOverLifetime; size.enabled = true;
                size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.5f, 1f, 2.2f));
                var fade = _steam.colorOverLifetime; fade.enabled = true;
                Gradient g = new Gradient();
                g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0.25f, 0f), new GradientAlphaKey(0f, 1f) });
                fade.color = g;
                // the particle material of prefab 157, if it has one
                ParticleSystemRenderer pr = o.GetComponent<ParticleSystemRenderer>();
                Material smoke = null;
                try {
                    // The index is checked against the directory's length, so a shorter directory
                    // leaves the default material.
                    GameObject p = PrefabsDirectory.instance != null && PrefabsDirectory.instance.directory.Length > 157 ? PrefabsDirectory.instance.directory[157] : null;
                    ParticleSystemRenderer src = p != null ? p.GetComponent<ParticleSystemRenderer>() : null;
                    if (src != null) smoke = src.sharedMaterial;
                } catch (Exception) { }
                if (smoke != null) pr.sharedMaterial = smoke;
            }
            var em = _steam.emission;
            em.rateOverTime = 7f * strength;
        }
    }
}
