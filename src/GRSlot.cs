using System;
using HarmonyLib;
using UnityEngine;

namespace BetterStoves {
    /// <summary>
    /// A cooking place on the range, and the rule for what may be set down on it.
    /// </summary>
    public class GRSlot : MonoBehaviour {
        public enum Kind { Boiler, Eye, Spit, Grill, Smoke, EyeGrill, Oven }
        public Kind kind;

        private const float PanLift = 0.066f;       // how far a soup pot on the grill is lifted above the place
        public static Func<CookableFood, bool> OvenTakes;   // the oven's pan predicate, when one is set

        /// <summary>Does this slot take this item at all.</summary>
        internal static bool Allows(Kind kind, CookableFood f) {
            if (f == null) return false;
            bool boiler = f.GetComponent<GRBoiler>() != null;                    // one of our pots
            // Our boiler pots count apart from the game's soup pots and kettles.
            bool pot = !boiler && (f is CookableFoodSoup || f is CookableFoodKettle);
            switch (kind) {
                case Kind.Boiler:   return boiler;
                // Eyes take soup pots and kettles, but not prefab 157.
                case Kind.Eye:      { if (!pot) return false; var s = f.GetComponent<SaveablePrefab>(); return s == null || s.prefabIndex != 157; }
                case Kind.EyeGrill: return !boiler;
                case Kind.Spit:     return !boiler && !pot;
                case Kind.Grill: {
                    if (boiler) return false;
                    if (!pot) return true;
                    // Found by type name, so both work only where components by these names exist.
                    if (f.GetComponent("SkilletItem") != null || f.GetComponent("BakingSheetItem") != null) return true;
                    // A throwing predicate counts as a refusal, not as a failed placement.
                    try { return OvenTakes != null && OvenTakes(f); } catch (Exception) { return false; }
                }
                case Kind.Oven:     { try { return OvenTakes != null && OvenTakes(f); } catch (Exception) { return false; } }  // the oven's pans only, by the oven's predicate
                default:            return !boiler && !pot;                      // the smokehouse: fish and meat
            }
        }

        /// <summary>A soup pot seated on the grill is lifted by PanLift along the place's up direction.</summary>
        public static void AfterSoupSeat(CookableFoodSoup __instance) {
            try {
                StoveCookTrigger place = __instance != null ? __instance.GetCurrentCookTrigger() : null;
                if (place == null) return;
                GRSlot s = place.GetComponent<GRSlot>();
                if (s == null || s.kind != Kind.Grill) return;
                // Lifted once the pot is seated, so it rests on the grill rather than inside it.
                __instance.transform.position += place.transform.up * PanLift;
            } catch (Exception) { }
        }

        /// <summary>What may enter these places: a cooking item only where the slot allows it; the oven takes all, and anything not a cooking item is left alone.</summary>
        public static bool BeforeTriggerEnter(StoveCookTrigger __instance, Collider other) {
            try {
                GRSlot s = __instance != null ? __instance.GetComponent<GRSlot>() : null;
                if (s == null || other == null) return true;
                CookableFood f = other.GetComponent<CookableFood>();
                // This test comes before Allows so the oven's own behaviour is untouched.
                if (s.kind == Kind.Oven) return true;                            // the oven takes what it has always taken
                return f == null || Allows(s.kind, f);                           // anything else is not a cooking thing - not ours to refuse
            } catch (Exception) { return true; }
        }
    }

    /// <summary>
    /// A boiler pot: holding more water than its capacity, it is trimmed back to it, with
    /// everything in it scaled down so the soup stays as strong as before.
    /// </summary>
    public class GRBoiler : MonoBehaviour {
        private float _nextTrim;

        private void Update() {
            if (Time.time < _nextTrim) return;
            // Checked every two seconds, not every frame.
            _nextTrim = Time.time + 2f;
            try {
                ShipItemSoup pot = GetComponent<ShipItemSoup>();
                if (pot == null || !pot.sold) return;            // an unsold pot is left alone
                float cap = pot.GetCapacity();
                if (pot.currentWater <= cap + 0.01f) return;
                // Scaling every store by cap / water keeps each per-unit value: 30 units in a 20
                // pot keeps two thirds of each.
                float keep = cap / pot.currentWater;             // the same amount of everything, over fewer units of water
                BetterStovesPlugin.Log.LogInfo("Galley Range: a copper boiler held " + pot.currentWater.ToString("F1") + " units, more than the " + cap + " it holds now - trimmed, its soup as strong as before.");
                pot.currentEnergy *= keep; pot.currentUncookedEnergy *= keep; pot.currentSpoiled *= keep; pot.currentVitamins *= keep; pot.currentProtein *= keep;
                // Salt at 7700 or above is left as it is, so a too-salted pot stays too salted
                // after the trim.
                if (pot.currentSalted < 7700f) pot.currentSalted *= keep;
                pot.currentWater = cap;
                pot.UpdateLookText();
                if (pot.itemRigidbodyC != null) pot.itemRigidbodyC.UpdateMass();
            } catch (Exception) { }
        }
    }

    /// <summary>
    /// A log's place in the order it was laid.
    /// </summary>
    public class GRLog : StoveLogOrder { }

    // ------------------------------------------ the range's cooking places

    /// <summary>
    /// One clickable part of the range - the hook, the grill, the eyes, the smokehouse - with
    /// trigger boxes that are switched on only while a fitting item is in hand. Clicked with
    /// a fitting item, it puts it on the first free place it has.
    /// </summary>
    public class GRPart : GoPointerButton {
        public GRSlot.Kind kind;
        public StoveCookTrigger[] places;
        public string what;
        public BoxCollider[] boxes;
        private bool _live;

        internal static GRPart Make(Transform piece, GRSlot.Kind kind, StoveCookTrigger[] places, string what, Vector3[] centres, Vector3[] sizes) {
            if (piece == null || places == null || places.Length == 0) return null;
            GRPart g = piece.gameObject.AddComponent<GRPart>();
            g.kind = kind; g.places = places; g.what = what;
            g.description = what.Replace("the ", "");
            var bs = new System.Collections.Generic.List<BoxCollider>();
            for (int i = 0; i < centres.Length; i++) {
                BoxCollider b = piece.gameObject.AddComponent<BoxCollider>();
                // Boxes start off; SetLive switches them on only while a fitting item is in hand.
                b.isTrigger = true; b.center = centres[i]; b.size = sizes[i]; b.enabled = false;
                bs.Add(b);
            }
            g.boxes = bs.ToArray();
            // the trigger boxes belong to a kinematic body without gravity
            Rigidbody r = piece.gameObject.AddComponent<Rigidbody>();
            r.isKinematic = true; r.useGravity = false; r.interpolation = RigidbodyInterpolation.None;
            return g;
        }

        // the item in hand, asked of the game's pointers - found anew every five seconds,
        // and asked once per frame
        private static GoPointer[] _pointers;
        private static float _nextFind;
        private static PickupableItem _held;
        private static int _heldFrame = -1;
        internal static PickupableItem HeldNow() {
            // Several callers in one frame share a single search of the pointers.
            if (_heldFrame == Time.frameCount) return _held;
            _heldFrame = Time.frameCount;
            _held = null;
            // The pointer list is found again every five seconds, so pointers made later are
            // picked up.
            if (_pointers == null || Time.time >= _nextFind) { _pointers = UnityEngine.Object.FindObjectsOfType<GoPointer>(); _nextFind = Time.time + 5f; }
            foreach (GoPointer p in _pointers) {
                if (p == null) continue;
                PickupableItem it = p.GetHeldItem();
                if (it != null) { _held = it; break; }
            }
            return _held;
        }

        internal void SetLive(PickupableItem held) {       // the hand's; edge-triggered
            CookableFood f = held != null ? held.GetComponent<CookableFood>() : null;
            bool live = f != null && GRSlot.Allows(kind, f);
            // Only a change of state touches the boxes.
            if (live == _live) return;
            _live = live;
            if (boxes == null) return;
            foreach (BoxCollider b in boxes) if (b != null) b.enabled = live;
        }

        public override bool OnItemClick(PickupableItem heldItem) {
            try {
                CookableFood f = heldItem != null ? heldItem.GetComponent<CookableFood>() : null;
                if (f == null || !GRSlot.Allows(kind, f)) return false;
                foreach (StoveCookTrigger place in places)
                    if (place != null && place.currentFood == null) { f.InsertIntoCookTrigger(place); return true; }
                // More than one place is taken to mean the spit.
                string full = places.Length > 1 ? "The spit is full - it takes three." : what == "the hook" ? "That hook is taken." : "The gridiron is taken.";
                try { NotificationUi.instance.ShowNotification(full, 1.5f); } catch (Exception) { }
                return false;
            } catch (Exception e) { GalleyRangePlugin.Log.LogWarning("Galley Range (part click): " + e.Message); return false; }
        }
    }
}
