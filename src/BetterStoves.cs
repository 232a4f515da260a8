/*
 * Helpers for a BepInEx mod, patched into the game with Harmony. PortMarks keeps named shop
 * positions in one config string and finds shop transforms by scanning ShopItemSpawner objects.
 * ShopWatch limits how often a caller may act after each scene load. QuietStart, SmallStoveRails
 * and SoupSpoilFix each install their Harmony prefixes or postfixes through an Arm(Harmony) call,
 * and do nothing until it is made. StoveGuard runs on its own in LateUpdate, watching one loose
 * item it is attached to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;

namespace BetterStoves
{
    /// <summary>
    /// Port marks: saved shop spots. Marks accumulate in a config entry as name|x|y|z|yaw,
    /// separated by ';'.
    /// </summary>
    internal static class PortMarks
    {
        /// <summary>
        /// Numbers are written and parsed with the invariant culture, so a saved string reads back
        /// the same under any system locale.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Re-parses the whole entry on every call. A null or empty entry gives an empty list. A
        /// part with fewer than five fields, an empty name or any unparsable number is dropped
        /// silently, and fields past the fifth are ignored. For example, "dock|1.5|2|-3|90" gives
        /// shop "dock", x 1.5, y 2, z -3, yaw 90.
        /// </summary>
        internal static System.Collections.Generic.List<PortMark> Read(ConfigEntry<string> e)
        {
            var list = new System.Collections.Generic.List<PortMark>();
            if (e == null || string.IsNullOrEmpty(e.Value)) return list;
            foreach (var part in e.Value.Split(';'))
            {
                var f = part.Split('|');
                // TryParse writes m's fields even when it fails, but m is only added when all four
                // numbers parse.
                var m = new PortMark();
                if (f.Length >= 5 && f[0].Length > 0)
                {
                    m.shop = f[0];
                    if (float.TryParse(f[1], NumberStyles.Float, Inv, out m.x)
                        && float.TryParse(f[2], NumberStyles.Float, Inv, out m.y)
                        && float.TryParse(f[3], NumberStyles.Float, Inv, out m.z)
                        && float.TryParse(f[4], NumberStyles.Float, Inv, out m.yaw))
                        list.Add(m);
                }
            }
            return list;
        }

        /// <summary>
        /// Replaces the entry's whole value. Positions are rounded to three decimals and yaw to
        /// one, so x 12.34567 is saved as "12.346" and yaw 90.04 as "90".
        /// </summary>
        private static void Write(ConfigEntry<string> e, System.Collections.Generic.List<PortMark> list)
        {
            var parts = new System.Collections.Generic.List<string>();
            foreach (var m in list)
                parts.Add(m.shop + "|" + m.x.ToString("0.###", Inv) + "|" + m.y.ToString("0.###", Inv)
                          + "|" + m.z.ToString("0.###", Inv) + "|" + m.yaw.ToString("0.#", Inv));
            e.Value = string.Join(";", parts.ToArray());
        }

        /// <summary>
        /// Returns the first mark whose name matches exactly (case-sensitive), reading the entry
        /// afresh each time.
        /// </summary>
        internal static bool TryGet(ConfigEntry<string> e, string shop, out PortMark mark)
        {
            foreach (var m in Read(e)) if (m.shop == shop) { mark = m; return true; }
            mark = default(PortMark);
            return false;
        }

        /// <summary>
        /// Drops every mark with the same shop name before appending, so a name is left with a
        /// single mark, placed last.
        /// </summary>
        internal static void Put(ConfigEntry<string> e, PortMark mark)
        {
            var list = Read(e);
            list.RemoveAll(delegate (PortMark m) { return m.shop == mark.shop; });
            list.Add(mark);
            Write(e, list);
        }

        /// <summary>
        /// Removes all marks with that name. It writes back and returns true only when at least one
        /// was removed.
        /// </summary>
        internal static bool Remove(ConfigEntry<string> e, string shop)
        {
            var list = Read(e);
            int before = list.Count;
            list.RemoveAll(delegate (PortMark m) { return m.shop == shop; });
            if (list.Count != before) Write(e, list);
            return list.Count != before;
        }

        internal static System.Collections.Generic.HashSet<string> Shops(ConfigEntry<string> e)
        {
            var s = new System.Collections.Generic.HashSet<string>();
            foreach (var m in Read(e)) s.Add(m.shop);
            return s;
        }

        /// <summary>
        /// Acts only while the useMarked flag is on and a shop name is set. It stores the given
        /// position only when that shop has no mark yet, so an existing mark is never overwritten.
        /// It then turns the flag off whether or not anything was stored.
        /// </summary>
        internal static void Adopt(ConfigEntry<string> list, ConfigEntry<bool> useMarked,
                                   ConfigEntry<string> shop, float x, float y, float z, float yaw)
        {
            if (list == null || useMarked == null || !useMarked.Value) return;
            if (shop == null || string.IsNullOrEmpty(shop.Value)) return;
            PortMark keep;
            if (!TryGet(list, shop.Value, out keep))
                Put(list, new PortMark { shop = shop.Value, x = x, y = y, z = z, yaw = yaw });
            useMarked.Value = false;
        }

        /// <summary>
        /// Returns the parent of the nearest spawner, treating it as the shop. Spawners stocking a
        /// prefab index from stockStoves count within 60 m, others only within 15 m. Any stove
        /// match beats any other match, so a stove spawner 40 m away wins over another spawner 5 m
        /// away. Returns null when nothing is strictly inside its range.
        /// </summary>
        internal static Transform ShopNear(Vector3 p, int[] stockStoves)
        {
            Transform bestStove = null;
            Transform bestOther = null;
            float dStove = 60f;
            float dOther = 15f;
            foreach (var s in UnityEngine.Object.FindObjectsOfType<ShopItemSpawner>())
            {
                // Spawners without a prefab or a parent are skipped, since the parent is what gets
                // returned.
                if (s == null || s.itemPrefab == null || s.transform.parent == null) continue;
                float d = Vector3.Distance(s.transform.position, p);
                var sp = s.itemPrefab.GetComponent<SaveablePrefab>();
                // A prefab with no SaveablePrefab is never a stove match and falls to the 15 m
                // branch.
                if (sp != null && Array.IndexOf(stockStoves, sp.prefabIndex) >= 0)
                {
                    if (d < dStove) { dStove = d; bestStove = s.transform.parent; }
                }
                else if (d < dOther)
                {
                    dOther = d;
                    bestOther = s.transform.parent;
                }
            }
            return bestStove != null ? bestStove : bestOther;
        }

        /// <summary>
        /// Groups spawner transforms under their shop parent. A shop is included only if its name
        /// is among the marks and it is not in stoveShops. Spawners stocking a tiny stove, hearth
        /// or boiler are left out. Shops are matched by name, so shops that share a name all
        /// qualify.
        /// </summary>
        internal static System.Collections.Generic.Dictionary<Transform, System.Collections.Generic.List<Transform>>
            MarkedShopsWithout(ConfigEntry<string> e, System.Collections.Generic.ICollection<Transform> stoveShops)
        {
            var map = new System.Collections.Generic.Dictionary<Transform, System.Collections.Generic.List<Transform>>();
            var mine = Shops(e);
            // With no marks there is nothing to match, so the scene scan is skipped.
            if (mine.Count == 0) return map;
            foreach (var sp in UnityEngine.Object.FindObjectsOfType<ShopItemSpawner>())
            {
                if (sp == null || sp.itemPrefab == null || sp.transform.parent == null) continue;
                var shop = sp.transform.parent;
                if (!mine.Contains(shop.name) || stoveShops.Contains(shop)) continue;
                if (sp.itemPrefab.GetComponent<TinyStoveItem>() != null || sp.itemPrefab.GetComponent<HearthItem>() != null
                    || sp.itemPrefab.GetComponent<GRBoiler>() != null) continue;
                System.Collections.Generic.List<Transform> spots;
                // A shop's list is created when its first qualifying spawner is found.
                if (!map.TryGetValue(shop, out spots)) { spots = new System.Collections.Generic.List<Transform>(); map[shop] = spots; }
                spots.Add(sp.transform);
            }
            return map;
        }
    }

    /// <summary>
    /// Small settling poll for the shops. After each scene load it allows two checks, the first
    /// 2 s in and the next 8 s after that.
    /// </summary>
    internal sealed class ShopWatch
    {
        /// <summary>
        /// The load count last acted on. It starts at -1 so the first Due call always starts a
        /// fresh schedule, because _loads starts at 0.
        /// </summary>
        private int _seen = -1;
        /// <summary>
        /// How many more times Due may return true.
        /// </summary>
        private int _left;
        /// <summary>
        /// Earliest Time.time at which Due may return true.
        /// </summary>
        private float _next;
        /// <summary>
        /// Frame gate set by Now. Due stays false before this frame.
        /// </summary>
        private int _notBefore;

        /// <summary>
        /// Shared by all instances. Every ShopWatch resets its schedule after any scene load.
        /// </summary>
        private static int _loads;
        private static bool _armed;

        /// <summary>
        /// Subscribes to sceneLoaded only once, on the first Due call. Loads that happen before
        /// that call are not counted.
        /// </summary>
        private static void Arm()
        {
            if (_armed) return;
            _armed = true;
            SceneManager.sceneLoaded += delegate (Scene s, LoadSceneMode m) { _loads++; };
        }

        /// <summary>Re-run a settling pass from the next frame on.</summary>
        internal void Now()
        {
            // Allows at least one more check and clears the time gate, but holds it until the next
            // frame. A scene load seen by the next Due replaces this with the 2 s schedule.
            if (_left < 1) _left = 1;
            _next = 0f;
            _notBefore = Time.frameCount + 1;
        }

        /// <summary>Re-run a settling pass once the given number of seconds has passed.</summary>
        internal void Later(float seconds)
        {
            // Only brings the next check earlier. With _left 1 and _next at now+8, Later(3) moves
            // it to now+3, while Later(10) leaves it at now+8. When no checks are left, the time
            // is simply set.
            var at = Time.time + seconds;
            if (_left < 1 || _next > at) _next = at;
            if (_left < 1) _left = 1;
        }

        /// <summary>
        /// Meant to be polled repeatedly. After a load it returns true about 2 s in, again 8 s
        /// later, then false until Now or Later adds a check.
        /// </summary>
        internal bool Due()
        {
            Arm();
            if (_seen != _loads) { _seen = _loads; _left = 2; _next = Time.time + 2f; }
            if (_left <= 0 || Time.time < _next || Time.frameCount < _notBefore) return false;
            _left--;
            // Each check granted spaces the next one 8 s later. Now and Later can pull that
            // earlier.
            _next = Time.time + 8f;
            return true;
        }
    }

    /// <summary>
    /// Quiet start. A new stove starts with its sizzle muted, its fire and smoke emitters off and
    /// its light dark. Once its fuel trigger starts, the emitters are handed back at a zero rate and
    /// the light is switched on at zero intensity.
    /// </summary>
    internal static class QuietStart
    {
        /// <summary>
        /// These refs read private fields of the game's stove types by field name.
        /// </summary>
        private static readonly AccessTools.FieldRef<ShipItemStove, AudioSource> Sizzle =
            AccessTools.FieldRefAccess<ShipItemStove, AudioSource>("audio");
        private static readonly AccessTools.FieldRef<ShipItemStove, StoveFuelTrigger> Fuel =
            AccessTools.FieldRefAccess<ShipItemStove, StoveFuelTrigger>("fuelTrigger");
        private static readonly AccessTools.FieldRef<StoveFuelTrigger, ParticleSystem> Fire =
            AccessTools.FieldRefAccess<StoveFuelTrigger, ParticleSystem>("fireParticles");
        private static readonly AccessTools.FieldRef<StoveFuelTrigger, ParticleSystem> Smoke =
            AccessTools.FieldRefAccess<StoveFuelTrigger, ParticleSystem>("smokeParticles");
        private static readonly AccessTools.FieldRef<StoveFuelTrigger, Light> FireLight =
            AccessTools.FieldRefAccess<StoveFuelTrigger, Light>("light");

        /// <summary>
        /// Stove names already logged, so each name is reported once per session even when several
        /// stoves share it.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> _told =
            new System.Collections.Generic.HashSet<string>();

        /// <summary>
        /// ShipItem.Awake is patched for every item, and the postfix filters down to stoves.
        /// StoveFuelTrigger.Start is patched so the stove can be lit again.
        /// </summary>
        public static void Arm(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(ShipItem), "Awake"),
                postfix: new HarmonyMethod(typeof(QuietStart), nameof(AfterItemAwake)));
            h.Patch(AccessTools.Method(typeof(StoveFuelTrigger), "Start"),
                postfix: new HarmonyMethod(typeof(QuietStart), nameof(AfterFuelStart)));
            BetterStovesPlugin.Log.LogInfo("Quiet start: armed (a new stove makes no flame, smoke or sizzle until it is lit).");
        }

        /// <summary>
        /// Runs after each ShipItem wakes. The sizzle is muted even when the stove has no fuel
        /// trigger. In that case the return after the fuel lookup leaves emitters and light as they
        /// were.
        /// </summary>
        public static void AfterItemAwake(ShipItem __instance)
        {
            var stove = __instance as ShipItemStove;
            if (stove == null) return;
            try
            {
                // Mute the sizzle first.
                AudioSource src = Sizzle(stove);
                // -1 stands for "no audio source" and is logged as -1.00.
                float was = src != null ? src.volume : -1f;
                if (src != null) src.volume = 0f;

                StoveFuelTrigger f = Fuel(stove);
                if (f == null) return;
                ParticleSystem fire = Fire(f), smoke = Smoke(f);
                Light light = FireLight(f);
                SetEmitting(fire, false);
                SetEmitting(smoke, false);
                if (light != null) light.enabled = false;

                if (_told.Add(stove.gameObject.name))
                    BetterStovesPlugin.Log.LogInfo("Quiet start: '" + stove.gameObject.name + "' made silent "
                        + "(sizzle was " + was.ToString("0.00")
                        + ", fire rate " + (fire != null ? fire.emission.rateOverTime.constant.ToString("0.#") : "none")
                        + ", smoke rate " + (smoke != null ? smoke.emission.rateOverTime.constant.ToString("0.#") : "none")
                        + ", frame " + Time.deltaTime.ToString("0.000") + " s).");
            }
            catch (Exception e) { BetterStovesPlugin.Log.LogWarning("Quiet start: " + e.Message); }
        }

        /// <summary>
        /// Unity runs Start after Awake, so this follows the silencing. It runs for every fuel
        /// trigger, re-enabling emission at a zero rate and lighting the light at zero intensity,
        /// so nothing shows until something raises those values.
        /// </summary>
        public static void AfterFuelStart(StoveFuelTrigger __instance)
        {
            try
            {
                HandBack(Fire(__instance));
                HandBack(Smoke(__instance));
                Light light = FireLight(__instance);
                if (light != null) { light.intensity = 0f; light.enabled = true; }
            }
            catch (Exception e) { BetterStovesPlugin.Log.LogWarning("Quiet start: " + e.Message); }
        }

        private static void SetEmitting(ParticleSystem p, bool on)
        {
            if (p == null) return;
            // The emission module is a struct, but its setters write through to the particle
            // system, so changing the local copy takes effect.
            var em = p.emission;
            em.enabled = on;
        }

        /// <summary>Give a cooking trigger its emitter back, at a zero rate.</summary>
        private static void HandBack(ParticleSystem p)
        {
            if (p == null) return;
            var em = p.emission;
            // The float converts to a constant-rate curve, replacing whatever curve the emitter
            // had.
            em.rateOverTime = 0f;
            em.enabled = true;
        }
    }

    /// <summary>
    /// Small stoves (tiny and cabin) refuse the big pot, both when it is put on by click and when it
    /// enters the cook trigger.
    /// </summary>
    internal static class SmallStoveRails
    {
        /// <summary>
        /// The prefab index that IsBigPot compares SaveablePrefab.prefabIndex against.
        /// </summary>
        private const int BigPot = 157;

        /// <summary>
        /// Priority 800 is above Harmony's default of 400, so these prefixes run before
        /// default-priority prefixes on the same methods.
        /// </summary>
        internal static void Arm(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(ShipItemStove), "OnItemClick"),
                prefix: new HarmonyMethod(typeof(SmallStoveRails), "BeforeStoveClick") { priority = 800 });
            h.Patch(AccessTools.Method(typeof(StoveCookTrigger), "OnTriggerEnter"),
                prefix: new HarmonyMethod(typeof(SmallStoveRails), "BeforeTriggerEnter") { priority = 800 });
        }

        /// <summary>
        /// A stove counts as small if its GameObject carries either the tiny or the cabin stove
        /// component.
        /// </summary>
        private static bool Small(ShipItemStove s)
        {
            return s != null && (s.GetComponent<TinyStoveItem>() != null
                                 || s.GetComponent<CabinStoveItem>() != null);
        }

        /// <summary>
        /// Only the component's own GameObject is checked for SaveablePrefab, not its parents or
        /// children.
        /// </summary>
        private static bool IsBigPot(Component c)
        {
            var sp = c != null ? c.GetComponent<SaveablePrefab>() : null;
            return sp != null && sp.prefabIndex == BigPot;
        }

        /// <summary>Refuse the drop, with a notification.</summary>
        public static bool BeforeStoveClick(ShipItemStove __instance, PickupableItem heldItem, ref bool __result)
        {
            try
            {
                // Any other stove or held item returns true, and the original click runs
                // unchanged.
                if (!Small(__instance) || !IsBigPot(heldItem)) return true;
                try
                {
                    // A failed notification is swallowed so the refusal still goes through.
                    NotificationUi.instance.ShowNotification("The big pot is too big for this stove's rail.", 2f);
                }
                catch { }
                // Returning false skips the original OnItemClick, and __result makes its reported
                // result false.
                __result = false;
                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// Skips the original trigger enter only for a big pot entering a small stove's cook
        /// trigger. A null argument or an exception lets the original run.
        /// </summary>
        public static bool BeforeTriggerEnter(StoveCookTrigger __instance, Collider other)
        {
            try
            {
                return !(__instance != null && other != null
                         && Small(__instance.stove) && IsBigPot(other));
            }
            catch { return true; }
        }
    }

    /// <summary>
    /// Soup spoilage follows the water. Before a drink or spill the spoilage is adjusted for the
    /// share taken; afterwards it is set to the old spoilage scaled by the water that is left.
    /// </summary>
    internal static class SoupSpoilFix
    {
        /// <summary>
        /// The prefix at priority 0 runs after higher-priority prefixes. The postfix at 800 runs
        /// before default-priority postfixes.
        /// </summary>
        internal static void Arm(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(ShipItemSoup), "DrinkOrSpill"),
                prefix: new HarmonyMethod(typeof(SoupSpoilFix), nameof(Before)) { priority = 0 },
                postfix: new HarmonyMethod(typeof(SoupSpoilFix), nameof(After)) { priority = 800 });
        }

        /// <summary>
        /// Carried from Before to After through Harmony's __state. ok left false tells After to do
        /// nothing.
        /// </summary>
        public struct State { public bool ok; public float water, spoiled; }

        /// <summary>
        /// Skips soup with no water or no spoilage. It estimates one frame's draw as at most 2
        /// water per second of deltaTime. For example, water 10 and dt 0.5 give taken 1 and eaten
        /// 0.1. With cooked 2, rem is 0.2, and spoil 0.4 becomes 0.4*0.9/0.8 = 0.45.
        /// </summary>
        public static void Before(ShipItemSoup __instance, out State __state)
        {
            __state = default(State);
            try
            {
                if (__instance == null) return;
                float water = __instance.currentWater;
                float cooked = __instance.currentEnergy + __instance.currentUncookedEnergy;
                float spoil = __instance.currentSpoiled;
                if (water <= 0f || spoil <= 0f) return;
                __state.ok = true;
                __state.water = water;
                __state.spoiled = spoil;

                float taken = Mathf.Min(water, 2f * Time.deltaTime);
                float eaten = taken / water;
                float rem = cooked * eaten;
                // When rem is 0.95 or more the value is left as is, which keeps the divisor away
                // from zero.
                if (rem < 0.95f)
                    __instance.currentSpoiled = spoil * (1f - eaten) / (1f - rem);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Overwrites whatever Before and the original left, using the spoilage saved before the
        /// call. Water going from 10 to 9 turns spoilage 0.4 into 0.36. The clamp means added water
        /// never raises spoilage above the saved value.
        /// </summary>
        public static void After(ShipItemSoup __instance, State __state)
        {
            try
            {
                if (!__state.ok || __instance == null) return;
                float mark = Mathf.Clamp01(__instance.currentWater / __state.water);
                __instance.currentSpoiled = __state.spoiled * mark;
                __instance.UpdateLookText();
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Guard for a loose item ashore. It caps the depenetration velocity, puts the item back when
    /// it jumps more than 1 m in one frame relative to its parent, and holds it kinematic once it
    /// has rested for 1.5 s, until it is picked up.
    /// </summary>
    public class StoveGuard : MonoBehaviour
    {
        /// <summary>
        /// Upper bound on the body's maxDepenetrationVelocity, so overlap pushes stay slow.
        /// </summary>
        private const float MaxPush = 0.5f;
        /// <summary>
        /// Compared squared against the frame-to-frame move in the parent's local space.
        /// </summary>
        private const float Jump = 1f;
        private const float StillFor = 1.5f;
        /// <summary>
        /// The lookups below are cached and fetched again while they are still null.
        /// </summary>
        private ShipItem _item;
        private ItemRigidbody _irb;
        private Rigidbody _rb;
        private Transform _par;
        /// <summary>
        /// Last accepted position, in the parent's local space.
        /// </summary>
        private Vector3 _lastLocal;
        /// <summary>
        /// Last accepted rotation, relative to the parent's rotation.
        /// </summary>
        private Quaternion _lastRot;
        /// <summary>
        /// True when _lastLocal and _lastRot are valid for _par.
        /// </summary>
        private bool _seen;
        /// <summary>
        /// True only while this guard forced the body kinematic, so it releases only a hold it set
        /// itself.
        /// </summary>
        private bool _holding;
        /// <summary>
        /// Time of the last jump warning, which limits warnings to one per 2 s.
        /// </summary>
        private float _logged;

        private void LateUpdate()
        {
            // Exceptions are dropped so a broken guard cannot throw every frame.
            try { Guard(); } catch (Exception) { }
        }

        private void Guard()
        {
            if (_item == null) _item = GetComponent<ShipItem>();
            ShipItem item = _item;
            if (item == null) return;
            if (_irb == null) _irb = item.GetItemRigidbody();
            ItemRigidbody irb = _irb;
            if (irb == null) return;
            if (_rb == null) _rb = irb.GetBody();
            Rigidbody body = _rb;
            if (body == null) return;

            // Only a sold, loose item: not held, nailed, on a boat, in an inventory slot or in a stove.
            if (!GameState.playing || GameState.recovering) { _seen = false; return; }
            // Leaving the loose state releases this guard's hold and resets tracking. A paused or
            // recovering game returns without releasing.
            if (!item.sold || item.held != null || item.nailed || item.currentActualBoat != null
                || irb.GetCurrentInventorySlot() != null || irb.inStove)
            {
                if (_holding) { irb.debugForceKinematic = false; _holding = false; }
                _seen = false;
                _stillSince = -1f;
                return;
            }

            // Only lowers the cap, never raises it.
            if (body.maxDepenetrationVelocity > MaxPush) body.maxDepenetrationVelocity = MaxPush;

            Transform tr = irb.transform;
            Transform par = tr.parent;
            if (par != null)
            {
                // Working in the parent's space means the parent moving with its child is not
                // counted as a jump.
                Vector3 local = par.InverseTransformPoint(tr.position);
                if (_seen && par == _par)
                {
                    // A move of 1.2 m gives 1.44, which is over 1, so the item is restored.
                    if ((local - _lastLocal).sqrMagnitude > Jump * Jump)
                    {
                        Vector3 bad = tr.position;
                        Vector3 good = par.TransformPoint(_lastLocal);
                        Quaternion rot = par.rotation * _lastRot;
                        // The item transform, the body and this guard's own transform are all
                        // reset, since the guard may sit on a different object.
                        tr.position = good;
                        tr.rotation = rot;
                        body.position = good;
                        body.rotation = rot;
                        // Velocities are cleared only for a dynamic body.
                        if (!body.isKinematic) { body.velocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
                        transform.position = good;
                        transform.rotation = rot;
                        _stillSince = -1f;

                        if (Time.time - _logged > 2f)
                        {
                            _logged = Time.time;
                            BetterStovesPlugin.Log.LogWarning("Better Stoves (guard): '" + name + "' was thrown "
                                + (bad - good).magnitude.ToString("0.00") + " m in one frame, loose ashore, from "
                                + good.ToString("F1") + " to " + bad.ToString("F1") + " - put back and stilled.");
                        }
                        // Returns before updating the reference, so the pre-jump spot stays the
                        // one to restore to.
                        return;
                    }
                }
                // A new parent just becomes the reference, with no jump check against the old one.
                _par = par;
                _lastLocal = local;
                _lastRot = Quaternion.Inverse(par.rotation) * tr.rotation;
                _seen = true;
            }
            else _seen = false;

            // While held, the rest timer is not needed.
            if (_holding) return;

            // Still means under 0.05 m/s and 0.1 rad/s (the square roots of the thresholds), or
            // already kinematic.
            bool still = body.isKinematic
                         || (body.velocity.sqrMagnitude < 0.0025f && body.angularVelocity.sqrMagnitude < 0.01f);
            if (!still) { _stillSince = -1f; return; }
            // The first still frame only starts the timer, so holding needs 1.5 s of continuous
            // rest, and any motion restarts it.
            if (_stillSince < 0f) { _stillSince = Time.time; return; }
            if (Time.time - _stillSince < StillFor) return;

            // The forced kinematic state lasts until one of the exit conditions above is met, such
            // as being picked up.
            irb.debugForceKinematic = true;
            _holding = true;
            BetterStovesPlugin.Log.LogInfo("Better Stoves (guard): '" + name + "' at rest ashore at "
                + transform.position.ToString("F1") + " - held where it stands until picked up.");
        }

        /// <summary>
        /// -1 means no rest is being timed.
        /// </summary>
        private float _stillSince = -1f;
    }
}
