/*
 * Awake stores the config and logger in static fields and starts the texture look. It then adds
 * the four stove plugin components to its own GameObject and arms several Harmony patch sets, each
 * in its own try so that one failing still lets the others arm. The static helpers are shared by
 * the stove plugins: they refill the game's prefab directory, strip behaviours from other
 * assemblies off templates, pick and apply window glass, and find the floor below a point.
 * ScaleHeat runs as a prefix on ShipItemStove.AddHeat. StoveLogs caches each stove's fuel slots
 * once per frame, with their items and insertion-order tags.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace BetterStoves {
    [BepInPlugin(Guid, "Better Stoves", Version)]
    [BepInDependency("com.raddude.hookshangmore", BepInDependency.DependencyFlags.SoftDependency)]
    public class BetterStovesPlugin : BaseUnityPlugin {
        public const string Guid = "com.alsatra.sailwind.betterstoves";
        public const string Version = "1.0.20";

        internal static ConfigFile Cfg;
        internal static ManualLogSource Log;
        private const string WindowGlassName = "glass window transparent cleaner";
        /// <summary>
        /// Mesh units per texture repeat for crinkled panes: a vertex 0.4 units along a pane's
        /// plane gets a u or v of 1, so the pattern tiles every 0.4 units.
        /// </summary>
        private const float CrinkleRepeat = 0.4f;
        /// <summary>
        /// Unscaled time before which FindWindowGlass will not search the loaded materials again.
        /// </summary>
        private static float _windowGlassNext;
        /// <summary>
        /// The game's crinkled glass once found; it is kept and copied for each caller rather than
        /// handed out itself.
        /// </summary>
        private static Material _windowGlassSrc;
        private const int WindowGlassLooks = 20;
        /// <summary>
        /// Failed searches so far; once it reaches WindowGlassLooks, searching stops for good.
        /// </summary>
        private static int _windowGlassTries;
        /// <summary>
        /// Crinkled copies keyed by the instance id of the source mesh, so every pane sharing one
        /// mesh shares one copy.
        /// </summary>
        private static readonly Dictionary<int, Mesh> _crinkleMeshes = new Dictionary<int, Mesh>();
        /// <summary>
        /// Ids never to process again: unreadable source meshes and the crinkled copies themselves,
        /// so a pane already showing its copy is left alone.
        /// </summary>
        private static readonly HashSet<int> _crinkleMade = new HashSet<int>();

        /// <summary>
        /// Destroys every MonoBehaviour under go, inactive children included, whose assembly is not
        /// the game's, this plugin's, or named Assembly-CSharp*, UnityEngine* or Unity.*. It
        /// returns their type names comma-joined, or "none".
        /// </summary>
        internal static string StripForeignBehaviours(GameObject go) {
            List<string> names = new List<string>();
            Assembly game = typeof(ShipItem).Assembly, mine = typeof(BetterStovesPlugin).Assembly;
            foreach (MonoBehaviour behaviour in go.GetComponentsInChildren<MonoBehaviour>(true)) {
                if (behaviour == null) continue;
                Assembly a = behaviour.GetType().Assembly;
                if (a == game || a == mine) continue;
                string asm = a.GetName().Name;
                if (asm.StartsWith("Assembly-CSharp") || asm.StartsWith("UnityEngine") || asm.StartsWith("Unity.")) continue;
                // A child's name is appended only when the behaviour is not on go itself, for
                // example "Foo on lid".
                names.Add(behaviour.GetType().Name + (behaviour.gameObject != go ? " on " + behaviour.gameObject.name : ""));
                // DestroyImmediate removes the component at once rather than at the end of the
                // frame.
                UnityEngine.Object.DestroyImmediate(behaviour);
            }
            return names.Count == 0 ? "none" : string.Join(", ", names.ToArray());
        }

        /// <summary>
        /// Puts template into slot index of the game's prefab directory, only when that slot is
        /// empty; a slot already holding template or any other object is left as is.
        /// </summary>
        internal static void KeepInDirectory(int index, GameObject template, string who) {
            try {
                PrefabsDirectory dir = PrefabsDirectory.instance;
                if (dir == null || dir.directory == null || template == null) return;
                // Example: a directory of length 5 and index 7 grow it to 8; the new slots are
                // null, so slot 7 gets filled below.
                if (dir.directory.Length <= index) Array.Resize(ref dir.directory, index + 1);
                if (dir.directory[index] == template) return;
                if (dir.directory[index] != null) return; // another mod holds this slot; not ours to take
                dir.directory[index] = template;
                // shipItems is not grown; it is synced only when it already reaches index.
                if (dir.shipItems != null && dir.shipItems.Length > index) dir.shipItems[index] = template.GetComponent<ShipItem>();
                Log.LogWarning(who + ": save number " + index + " had gone empty in the game's prefab list (another mod replaced the list) - put back.");
            } catch (Exception e) { Log.LogWarning(who + " (keep): " + e.Message); }
        }

        /// <summary>
        /// Returns a copy of the first loaded material named with "glass" that looks transparent,
        /// so edits never touch the game's own material; null when none matches.
        /// </summary>
        internal static Material FindGameGlass(string owner) {
            foreach (Material m in Resources.FindObjectsOfTypeAll<Material>()) {
                if (m == null || m.shader == null) continue;
                string mn = m.name.ToLowerInvariant();
                string sn = m.shader.name.ToLowerInvariant();
                if (!mn.Contains("glass")) continue;
                // A material passes when any one holds: its shader name has "transparent" or
                // "glass", or its render queue is 2900 or more.
                if (!sn.Contains("transparent") && !sn.Contains("glass") && m.renderQueue < 2900) continue;
                Material copy = new Material(m);
                copy.name = owner + " glass (the game's " + m.name + ")";
                Log.LogInfo(owner + ": the game's glass for the pane setting is '" + m.name + "' (" + m.shader.name + ").");
                return copy;
            }
            return null;
        }

        /// <summary>
        /// Sets the material and visibility of the child pieceName under root; a missing root,
        /// child or renderer makes it do nothing.
        /// </summary>
        internal static void ApplyGlassTo(Transform root, string mode, string pieceName, Material clear, Material game, Material crinkled = null) {
            if (root == null) return;
            Transform window = root.Find(pieceName);
            if (window == null) return;
            MeshRenderer mr = window.GetComponent<MeshRenderer>();
            if (mr == null) return;
            // "game" and "crinkled" fall back to clear when their material is null, so a crinkled
            // pane drawn before FindWindowGlass succeeds shows clear glass.
            Material wanted = mode == "game" && game != null ? game
                : mode == "crinkled" && crinkled != null ? crinkled
                : clear;
            // Mode "none" hides the pane but still gives it the clear material.
            mr.enabled = mode != "none";
            if (wanted != null && mr.sharedMaterial != wanted) mr.sharedMaterial = wanted;
            // Only a pane actually given the crinkled material has its mesh swapped for the
            // reprojected copy.
            if (wanted != null && wanted == crinkled) CrinklePane(window.GetComponent<MeshFilter>());
        }

        /// <summary>The game's crinkled window glass, found by name; looked for at most every few seconds, and only a limited number of times.</summary>
        internal static Material FindWindowGlass(string owner) {
            if (_windowGlassSrc == null) {
                // After twenty failed searches this returns null on every call without looking.
                if (_windowGlassTries >= WindowGlassLooks) return null;
                if (Time.unscaledTime < _windowGlassNext) return null;
                // The next time is set before searching, so a failed search waits three seconds
                // before the next one.
                _windowGlassNext = Time.unscaledTime + 3f;
                foreach (Material m in Resources.FindObjectsOfTypeAll<Material>()) {
                    if (m == null || m.shader == null) continue;
                    if (m.name != WindowGlassName) continue;
                    _windowGlassSrc = m;
                    break;
                }
                if (_windowGlassSrc == null) {
                    // The warning is written once, on the search that reaches the limit.
                    if (++_windowGlassTries >= WindowGlassLooks)
                        Log.LogWarning("Better Stoves: the game's crinkled window glass '" + WindowGlassName + "' was not found in " + WindowGlassLooks + " looks - no more looking; a 'crinkled' pane is drawn as the clear one.");
                    return null;
                }
            }
            // Every call after the material is found makes and logs a fresh copy, so each caller
            // owns its material.
            Material copy = new Material(_windowGlassSrc);
            copy.name = owner + " glass (the game's crinkled window glass)";
            Log.LogInfo(owner + ": the crinkled pane is the game's '" + WindowGlassName + "' (" + _windowGlassSrc.shader.name + ").");
            return copy;
        }

        /// <summary>A pane carries its glass mesh once; tiling the glass texture across the glass planes instead of its own u,v layout makes each window a piece of the repeating crinkle pattern.</summary>
        private static void CrinklePane(MeshFilter mf) {
            try {
                Mesh src = mf == null ? null : mf.sharedMesh;
                if (src == null) return;
                int id = src.GetInstanceID();
                // Catches both unreadable sources and a filter that already holds its crinkled
                // copy.
                if (_crinkleMade.Contains(id)) return;
                Mesh made;
                // A cached copy that has been destroyed compares equal to null and is made again.
                if (!_crinkleMeshes.TryGetValue(id, out made) || made == null) {
                    // An unreadable mesh's vertices cannot be read, so it is marked and keeps its
                    // own layout.
                    if (!src.isReadable) { _crinkleMade.Add(id); return; }
                    made = UnityEngine.Object.Instantiate(src);
                    made.name = src.name + " (crinkled)";
                    Vector3[] vs = made.vertices, ns = made.normals;
                    Vector2[] uv = new Vector2[vs.Length];
                    for (int i = 0; i < vs.Length; i++) {
                        // Without one normal per vertex, every vertex is treated as facing z and
                        // projected onto x,y.
                        Vector3 n = ns == null || ns.Length != vs.Length ? Vector3.forward : ns[i];
                        float ax = Mathf.Abs(n.x), ay = Mathf.Abs(n.y), az = Mathf.Abs(n.z);
                        // The axis the normal points most along is dropped; ties favour y, then x.
                        // Example: normal (0,0,1) and vertex (0.2,0.8,0) give (0.2,0.8), so uv
                        // (0.5,2).
                        Vector2 project = ay >= ax && ay >= az ? new Vector2(vs[i].x, vs[i].z)
                            : ax >= az ? new Vector2(vs[i].z, vs[i].y) : new Vector2(vs[i].x, vs[i].y);
                        uv[i] = project / CrinkleRepeat;
                    }
                    made.uv = uv;
                    // Tangents depend on uv, so they are rebuilt after the new layout.
                    made.RecalculateTangents();
                    _crinkleMeshes[id] = made;
                    _crinkleMade.Add(made.GetInstanceID());
                }
                mf.sharedMesh = made;
            } catch (Exception e) { Log.LogWarning("the crinkled pane's mesh - " + e.Message); }
        }

        /// <summary>Switch one of a piece's pieces on or off.</summary>
        internal static void ShowPiece(Transform root, string pieceName, bool on) {
            if (root == null) return;
            Transform t = root.Find(pieceName);
            if (t == null) return;
            // SetActive is called only when the state really changes.
            if (t.gameObject.activeSelf != on)
                t.gameObject.SetActive(on);
        }

        private void Update() {
            StoveLooks.Tick();
        }

        /// <summary>The highest floor hit straight below a point, skipping the player, items and triggers; null if nothing is in reach.</summary>
        internal static float? FloorBelow(Vector3 p, float reach = 6f) {
            Camera cam = Camera.main;
            // The player is the CharacterController on or above the main camera; without a camera
            // none is skipped.
            CharacterController player = cam != null ? cam.GetComponentInParent<CharacterController>() : null;
            float? floor = null;
            // Layer mask -1 takes all layers. RaycastAll's hits come in no set order, so the
            // highest y is kept by comparison: hits at 1.2 and 2.5 give 2.5.
            foreach (RaycastHit hit in Physics.RaycastAll(p, Vector3.down, reach, -1, QueryTriggerInteraction.Ignore)) {
                Collider c = hit.collider;
                if (c == null || c is CharacterController) continue;
                if (player != null && (c.transform == player.transform || c.transform.IsChildOf(player.transform))) continue;
                // Colliders belonging to items are not floors.
                if (c.GetComponentInParent<ShipItem>() != null || c.GetComponentInParent<ItemRigidbody>() != null) continue;
                if (!floor.HasValue || hit.point.y > floor.Value) floor = hit.point.y;
            }
            return floor;
        }

        /// <summary>Prefix on the stove's AddHeat: a stove that burns fewer logs at once than the game's stock has its heat scaled up to match.</summary>
        public static void ScaleHeat(ShipItemStove __instance, ref float heat) {
            try {
                if (__instance == null) return;
                int stock, logs;
                // The stove kind decides the stock log count and the configured logs; an unbound
                // config entry counts as 1.
                if (__instance.GetComponent<TinyStoveItem>() != null) {
                    stock = 3;
                    logs = TinyStovePlugin.LogsAtOnce != null ? TinyStovePlugin.LogsAtOnce.Value : 1;
                } else if (__instance.GetComponent<CabinStoveItem>() != null) {
                    stock = CabinStovePlugin.StockFuel;
                    logs = CabinStovePlugin.LogsAtOnce != null ? CabinStovePlugin.LogsAtOnce.Value : 1;
                } else if (__instance.GetComponent<GRRange>() != null) {
                    stock = 3;
                    logs = GalleyRangePlugin.LogsAtOnce != null ? GalleyRangePlugin.LogsAtOnce.Value : 1;
                } else {
                    HearthItem hearth = __instance.GetComponent<HearthItem>();
                    if (hearth != null && hearth.kind != null) {
                        stock = 3;
                        logs = hearth.kind.LogsAtOnce.Value;
                    } else return;
                }
                // Keeps the division below away from zero and negatives.
                if (logs < 1) logs = 1;
                // Example: stock 3 and 1 log multiply heat by 3, 2 logs by 1.5; at or above stock
                // heat is unchanged. Any exception leaves heat untouched.
                if (stock > logs) heat *= (float)stock / logs;
            } catch (Exception) { }
        }

        private void Awake() {
            // Set first so that the helpers, which log through Log, work during the rest of Awake.
            Cfg = Config;
            Log = Logger;
            Logger.LogInfo("Better Stoves 1.0.20: the Tiny Stove, the Galley Range and the Cabin Stove, in one.");
            AlveLia.TextureLook.Start(AlveLia.TextureLook.Bind(Config), gameObject, s => Logger.LogInfo("Better Stoves: " + s), "Better Stoves", false);
            gameObject.AddComponent<TinyStovePlugin>();
            gameObject.AddComponent<GalleyRangePlugin>();
            gameObject.AddComponent<CabinStovePlugin>();
            gameObject.AddComponent<HearthStovesPlugin>();
            // Each patch set uses its own Harmony id and try, so one failure is logged and the
            // others still arm.
            try {
                SaveWatch.Arm(new Harmony("com.alsatra.sailwind.betterstoves.savewatch"));
            } catch (Exception e) { Logger.LogWarning("Save watch: could not arm - " + e.Message); }
            try {
                StoveLooks.Arm(new Harmony("com.alsatra.sailwind.betterstoves.looks"));
            } catch (Exception e) { Logger.LogWarning("Stove looks: could not arm - " + e.Message); }
            try {
                new Harmony("com.alsatra.sailwind.betterstoves.heat").Patch(
                    AccessTools.Method(typeof(ShipItemStove), "AddHeat"),
                    new HarmonyMethod(typeof(BetterStovesPlugin), "ScaleHeat") { priority = 800 });
            } catch (Exception e) { Logger.LogWarning("Full heat: could not arm - " + e.Message); }
            try {
                SmallStoveRails.Arm(new Harmony("com.alsatra.sailwind.betterstoves.rails"));
            } catch (Exception e) { Logger.LogWarning("Small stove rails: could not arm - " + e.Message); }
            try {
                SoupSpoilFix.Arm(new Harmony("com.alsatra.sailwind.betterstoves.soupspoil"));
            } catch (Exception e) { Logger.LogWarning("Soup spoil fix: could not arm - " + e.Message); }
            try {
                QuietStart.Arm(new Harmony("com.alsatra.sailwind.betterstoves.quietstart"));
            } catch (Exception e) { Logger.LogWarning("Quiet start: could not arm - " + e.Message); }
        }
    }

    /// <summary>
    /// Sequence number a log was given when first seen inserted; smaller means inserted earlier.
    /// </summary>
    public class StoveLogOrder : MonoBehaviour { public int order; }

    internal static class StoveLogs {
        /// <summary>
        /// One cached set per stove transform.
        /// </summary>
        private static readonly Dictionary<Transform, Set> _sets = new Dictionary<Transform, Set>();
        /// <summary>
        /// Accessor for StoveFuel's private initialFuel field.
        /// </summary>
        internal static readonly AccessTools.FieldRef<StoveFuel, float> InitialFuel = AccessTools.FieldRefAccess<StoveFuel, float>("initialFuel");

        /// <summary>
        /// Parallel arrays: index i holds a fuel slot, its ShipItem and its order tag. frame is
        /// when they were last filled.
        /// </summary>
        internal sealed class Set {
            public StoveFuel[] fuel;
            public ShipItem[] item;
            public StoveLogOrder[] order;
            public int frame = -1;
        }

        /// <summary>
        /// Rebuilds the stove's arrays at most once per frame. Each inserted fuel lacking a T tag
        /// gets one numbered ++counter, so the caller's counter orders logs across all its stoves.
        /// </summary>
        internal static Set Of<T>(Transform stove, ref int counter) where T : StoveLogOrder {
            Set s;
            if (!_sets.TryGetValue(stove, out s)) {
                // Dead stoves are pruned only once the cache holds more than 128 entries.
                if (_sets.Count > 128) Prune();
                s = new Set();
                _sets[stove] = s;
            }
            if (s.frame == Time.frameCount) return s;
            s.frame = Time.frameCount;
            s.fuel = stove.GetComponentsInChildren<StoveFuel>(true);
            s.item = new ShipItem[s.fuel.Length];
            s.order = new StoveLogOrder[s.fuel.Length];
            for (int i = 0; i < s.fuel.Length; i++) {
                StoveFuel f = s.fuel[i];
                if (f == null) continue;
                s.item[i] = f.GetComponent<ShipItem>();
                T o = f.GetComponent<T>();
                // A fuel not inserted and never tagged keeps a null order entry; a tag, once
                // added, stays.
                if (o == null && f.inserted) { o = f.gameObject.AddComponent<T>(); o.order = ++counter; }
                s.order[i] = o;
            }
            return s;
        }

        /// <summary>The burning logs inserted ahead of one in stove order.</summary>
        internal static int Ahead(Set s, StoveFuel me, int myOrder) {
            int n = 0;
            for (int i = 0; i < s.fuel.Length; i++) {
                StoveFuel f = s.fuel[i];
                if (f == null || f == me || !f.inserted) continue;
                StoveLogOrder o = s.order[i];
                if (o == null) continue;
                ShipItem item = s.item[i];
                if (o.order < myOrder && item != null && item.health > 0) n++;
            }
            return n;
        }

        /// <summary>
        /// Drops entries for destroyed stoves; if more than 128 remain, it clears all, and sets are
        /// rebuilt on the next Of.
        /// </summary>
        private static void Prune() {
            List<Transform> dead = new List<Transform>();
            foreach (Transform t in _sets.Keys) if (t == null) dead.Add(t);
            foreach (Transform t in dead) _sets.Remove(t);
            if (_sets.Count > 128) _sets.Clear();
        }
    }
}
