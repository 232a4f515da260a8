/*
 * Holds the stove plugin's entry point, shared static helpers, a save diagnostic and a
 * hook-hanging adjustment. Awake stores the config and logger in static fields, adds the per-stove
 * plugin components to its own GameObject, and arms each Harmony patch set inside its own try, so
 * one failure leaves the rest working. The static helpers and every patch log through Log, so they
 * need Awake to have run first. SaveWatch patches each step of the game's save coroutine and item
 * destruction. BoilerHook registers with the hook mod only when that mod is loaded, then
 * repositions hanging boilers every frame after HangableItem.LateUpdate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BetterStoves
{
    /// <summary>
    /// The dependency is soft: the plugin loads with or without the hook mod, and BoilerHook checks
    /// for it at runtime.
    /// </summary>
    [BepInPlugin(Guid, "Better Stoves", Version)]
    [BepInDependency("com.pridalio.hookshangmore", BepInDependency.DependencyFlags.SoftDependency)]
    public class BetterStovesPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.alsatra.sailwind.betterstoves";
        public const string Version = "1.0.0";

        /// <summary>
        /// Both are assigned in Awake and are null before it; every helper and patch below logs
        /// through Log.
        /// </summary>
        internal static ConfigFile Cfg;
        internal static ManualLogSource Log;

        /// <summary>
        /// Removes every MonoBehaviour under go, inactive children included, unless its assembly is
        /// the game's, this plugin's, or has a name starting with Assembly-CSharp, UnityEngine or
        /// Unity. It returns the removed type names, such as "Foo, Bar on Lid", or "none" when
        /// nothing was removed.
        /// </summary>
        internal static string StripForeignBehaviours(GameObject go)
        {
            var typesOnIt = new System.Collections.Generic.List<string>();
            Assembly gameAssembly = typeof(ShipItem).Assembly;
            Assembly ownAssembly = typeof(BetterStovesPlugin).Assembly;
            // GetComponentsInChildren returns an array, so destroying entries inside the loop does
            // not disturb the iteration.
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null) continue;
                Assembly a = mb.GetType().Assembly;
                if (a == gameAssembly || a == ownAssembly) continue;
                string an = a.GetName().Name;
                // The name-prefix test also passes engine and game assemblies other than the two
                // compared directly above.
                if (an.StartsWith("Assembly-CSharp") || an.StartsWith("UnityEngine") || an.StartsWith("Unity.")) continue;
                // A component on a child records that child's name, so the log says where it sat.
                typesOnIt.Add(mb.GetType().Name + (mb.gameObject == go ? "" : " on " + mb.gameObject.name));
                // DestroyImmediate removes the component at once rather than at the end of the
                // frame, so the caller gets the object without it when this returns.
                UnityEngine.Object.DestroyImmediate(mb);
            }
            return typesOnIt.Count == 0 ? "none" : string.Join(", ", typesOnIt.ToArray());
        }

        /// <summary>
        /// Puts template back at index in the game's prefab directory, but only when that slot is
        /// empty; a slot already holding this template or any other object is left alone. Example:
        /// with a directory of length 10 and index 12, the array grows to 13, slots 10 and 11 stay
        /// null, and slot 12 gets the template.
        /// </summary>
        internal static void KeepInDirectory(int index, GameObject template, string who)
        {
            try
            {
                PrefabsDirectory dir = PrefabsDirectory.instance;
                if (dir == null || dir.directory == null || template == null) return;
                // Array.Resize creates a new array; passing the field by ref stores that new array
                // back into dir.directory.
                if (dir.directory.Length <= index) Array.Resize(ref dir.directory, index + 1);
                if (dir.directory[index] == template) return;
                if (dir.directory[index] != null) return;
                dir.directory[index] = template;
                // shipItems is only written when it is already long enough; it is never resized
                // here.
                if (dir.shipItems != null && dir.shipItems.Length > index) dir.shipItems[index] = template.GetComponent<ShipItem>();
                Log.LogWarning(who + ": save number " + index + " had gone empty in the game's prefab list (another mod replaced the list) - put back.");
            }
            catch (Exception e) { Log.LogWarning(who + " (keep): " + e.Message); }
        }

        /// <summary>
        /// Returns a copy of the first loaded material found whose name contains "glass" and whose
        /// shader looks transparent (its name contains "transparent" or "glass", or its render
        /// queue is at least 2900), or null if none matches. Copying keeps later changes off the
        /// game's own material; owner only names the copy and the log line.
        /// </summary>
        internal static Material FindGameGlass(string owner)
        {
            foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (m == null || m.shader == null) continue;
                string mn = m.name.ToLowerInvariant();
                string sn = m.shader.name.ToLowerInvariant();
                if (!mn.Contains("glass")) continue;
                if (!(sn.Contains("transparent") || sn.Contains("glass") || m.renderQueue >= 2900)) continue;
                Material copy = new Material(m);
                copy.name = owner + " glass (the game's " + m.name + ")";
                Log.LogInfo(owner + ": the game's glass for the pane setting is '" + m.name + "' (" + m.shader.name + ").");
                return copy;
            }
            return null;
        }

        /// <summary>
        /// Applies a pane setting to the named child's renderer. Mode "none" hides it, "game" uses
        /// the game glass when one was found and clear otherwise, and any other mode uses clear. A
        /// missing piece or renderer does nothing.
        /// </summary>
        internal static void ApplyGlassTo(Transform root, string mode, string pieceName, Material clear, Material game)
        {
            if (root == null) return;
            Transform piece = root.Find(pieceName);
            if (piece == null) return;
            MeshRenderer r = piece.GetComponent<MeshRenderer>();
            if (r == null) return;
            Material want = (mode == "game" && game != null) ? game : clear;
            // The material below is still assigned when the pane is hidden.
            r.enabled = mode != "none";
            // Comparing first avoids reassigning the same material every call.
            if (want != null && r.sharedMaterial != want) r.sharedMaterial = want;
        }

        /// <summary>
        /// Looks up the child by name or path under root and activates or deactivates it; SetActive
        /// is only called when the state actually changes.
        /// </summary>
        internal static void ShowPiece(Transform root, string pieceName, bool on)
        {
            if (root == null) return;
            Transform t = root.Find(pieceName);
            if (t == null) return;
            if (t.gameObject.activeSelf != on) t.gameObject.SetActive(on);
        }

        /// <summary>
        /// Drives StoveLooks once per frame from the plugin's own object.
        /// </summary>
        void Update()
        {
            StoveLooks.Tick();
        }

        /// <summary>
        /// Returns the world y of the highest surface below p within reach. Trigger colliders, the
        /// player's controller and its children, and anything under a ShipItem or ItemRigidbody are
        /// ignored; null means nothing was left. Example: hits at y 1.2 on the deck and 1.5 on a
        /// crate item skip the crate and return 1.2.
        /// </summary>
        internal static float? FloorBelow(Vector3 p, float reach = 6f)
        {
            Camera cam = Camera.main;
            // The player is found as a CharacterController above the main camera; with no main
            // camera, only the CharacterController type check excludes it.
            CharacterController pc = cam != null ? cam.GetComponentInParent<CharacterController>() : null;
            float? floor = null;
            // The ~0 mask includes every layer.
            foreach (RaycastHit h in Physics.RaycastAll(p, Vector3.down, reach, ~0, QueryTriggerInteraction.Ignore))
            {
                Collider col = h.collider;
                if (col == null || col is CharacterController) continue;
                if (pc != null && (col.transform == pc.transform || col.transform.IsChildOf(pc.transform))) continue;
                if (col.GetComponentInParent<ShipItem>() != null || col.GetComponentInParent<ItemRigidbody>() != null) continue;
                // RaycastAll results come in no set order, so the highest point is tracked
                // explicitly.
                if (!floor.HasValue || h.point.y > floor.Value) floor = h.point.y;
            }
            return floor;
        }

        /// <summary>
        /// Harmony prefix on AddHeat that scales the heat argument by stockDenominator / logsAtOnce
        /// when the stock figure is larger. Example: a tiny stove with 1 log at once gives heat ×
        /// 3, with 2 logs × 1.5, and with 3 or more the heat is unchanged. It returns void, so
        /// AddHeat always runs with the new value. A stove carrying none of the four components is
        /// left as it is.
        /// </summary>
        public static void ScaleHeat(ShipItemStove __instance, ref float heat)
        {
            try
            {
                if (__instance == null) return;
                int stockDenominator;
                int logsAtOnce;
                if (__instance.GetComponent<TinyStoveItem>() != null) { stockDenominator = 3; logsAtOnce = TinyStovePlugin.LogsAtOnce != null ? TinyStovePlugin.LogsAtOnce.Value : 1; }
                else if (__instance.GetComponent<CabinStoveItem>() != null) { stockDenominator = CabinStovePlugin.StockFuel; logsAtOnce = CabinStovePlugin.LogsAtOnce != null ? CabinStovePlugin.LogsAtOnce.Value : 1; }
                else if (__instance.GetComponent<GRRange>() != null) { stockDenominator = 3; logsAtOnce = GalleyRangePlugin.LogsAtOnce != null ? GalleyRangePlugin.LogsAtOnce.Value : 1; }
                else { HearthItem hearth = __instance.GetComponent<HearthItem>(); if (hearth != null && hearth.kind != null) { stockDenominator = 3; logsAtOnce = hearth.kind.LogsAtOnce.Value; } else return; }
                // Clamping to 1 guards the division against zero or negative config values.
                if (logsAtOnce < 1) logsAtOnce = 1;
                if (stockDenominator > logsAtOnce) heat = heat * ((float)stockDenominator / logsAtOnce);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Cfg and Log are set first because everything armed below logs through Log.
        /// </summary>
        void Awake()
        {
            Cfg = Config;
            Log = Logger;
            Logger.LogInfo("Better Stoves " + Version + ": the Tiny Stove, the Galley Range and the Cabin Stove, in one.");
            // The components are added to the plugin's own GameObject and share its lifetime.
            gameObject.AddComponent<TinyStovePlugin>();
            gameObject.AddComponent<GalleyRangePlugin>();
            gameObject.AddComponent<CabinStovePlugin>();
            gameObject.AddComponent<HearthStovesPlugin>();
            // Each patch set gets its own Harmony id and its own try, so a failing Arm leaves the
            // other sets in place.
            try { SaveWatch.Arm(new Harmony("com.alsatra.sailwind.betterstoves.savewatch")); }
            catch (Exception e) { Logger.LogWarning("Save watch: could not arm - " + e.Message); }
            try { StoveLooks.Arm(new Harmony("com.alsatra.sailwind.betterstoves.looks")); }
            catch (Exception e) { Logger.LogWarning("Stove looks: could not arm - " + e.Message); }
            try
            {
                // Priority 800 makes this prefix run before prefixes at Harmony's default
                // priority, so those see the scaled heat.
                new Harmony("com.alsatra.sailwind.betterstoves.heat").Patch(
                    AccessTools.Method(typeof(ShipItemStove), "AddHeat"),
                    prefix: new HarmonyMethod(typeof(BetterStovesPlugin), "ScaleHeat") { priority = 800 });
            }
            catch (Exception e) { Logger.LogWarning("Full heat: could not arm - " + e.Message); }
            try { SmallStoveRails.Arm(new Harmony("com.alsatra.sailwind.betterstoves.rails")); }
            catch (Exception e) { Logger.LogWarning("Small stove rails: could not arm - " + e.Message); }
            try { SoupSpoilFix.Arm(new Harmony("com.alsatra.sailwind.betterstoves.soupspoil")); }
            catch (Exception e) { Logger.LogWarning("Soup spoil fix: could not arm - " + e.Message); }
        }
    }

    // Watches the game's save coroutine: before each save it reports what is registered
    // (and sets aside what cannot be saved), and when the save dies it logs the exception
    // together with what the save container was holding.
    internal static class SaveWatch
    {
        /// <summary>
        /// Counts first steps of the save coroutine, which numbers each report in the log.
        /// </summary>
        private static int _calls;

        /// <summary>
        /// Patches the MoveNext of DoSaveGame's coroutine, with a prefix before each step and a
        /// finalizer after it to catch exceptions, and postfixes ShipItem.DestroyItem.
        /// </summary>
        public static void Arm(Harmony h)
        {
            MethodBase target = AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(SaveLoadManager), "DoSaveGame"));
            // Returning here also leaves DestroyItem unpatched.
            if (target == null) { BetterStovesPlugin.Log.LogWarning("Save watch: the game's save coroutine was not found."); return; }
            h.Patch(target,
                prefix: new HarmonyMethod(typeof(SaveWatch), "BeforeStep"),
                finalizer: new HarmonyMethod(typeof(SaveWatch), "AfterStep"));
            MethodBase destroy = AccessTools.Method(typeof(ShipItem), "DestroyItem");
            if (destroy != null)
            {
                h.Patch(destroy, postfix: new HarmonyMethod(typeof(SaveWatch), "AfterDestroyItem"));
            }
            BetterStovesPlugin.Log.LogInfo("Save watch: armed on the game's save coroutine (reports before each save, and the stage if a save dies); child items are unregistered with a destroyed item.");
        }

        /// <summary>
        /// When a ShipItem runs DestroyItem, the saveable items inside it are unregistered
        /// as well, so they leave the save list together with it.
        /// </summary>
        public static void AfterDestroyItem(ShipItem __instance, bool __runOriginal)
        {
            try
            {
                // __runOriginal is false when an earlier prefix skipped DestroyItem, and then
                // nothing is unregistered. The cast tests the plain reference.
                if (!__runOriginal || (object)__instance == null) return;
                int removed = 0;
                foreach (SaveablePrefab sp in __instance.GetComponentsInChildren<SaveablePrefab>(true))
                {
                    // The item's own SaveablePrefab is skipped; only nested ones are unregistered
                    // here.
                    if (sp == null || sp.gameObject == __instance.gameObject) continue;
                    // Each Unregister has its own try, so one failure does not stop the rest;
                    // failed ones are not counted.
                    try
                    {
                        sp.Unregister();
                        removed++;
                    }
                    catch (Exception) { }
                }
                if (removed > 0)
                {
                    BetterStovesPlugin.Log.LogInfo("Save watch: '" + __instance.name + "' is being destroyed with " + removed + " item(s) inside it - they leave the save list with it.");
                }
            }
            catch (Exception e) { BetterStovesPlugin.Log.LogWarning("Save watch (destroy): " + e.Message); }
        }

        /// <summary>
        /// Tests only the plain reference. Unity's overloaded == also reports destroyed objects as
        /// null, so using both checks tells never-set entries apart from destroyed ones.
        /// </summary>
        private static bool IsNull(UnityEngine.Object o)
        {
            return (object)o == null;
        }

        /// <summary>
        /// Prefix on every coroutine step that does its work only on the first step, so it runs
        /// once per save. It prunes the prefab list, calls PrepareSaveData on each prefab and
        /// removes any that throw, then logs one line of counts over everything the save walks. Any
        /// failure of its own is logged as a warning and the save goes on.
        /// </summary>
        public static void BeforeStep(object __instance)
        {
            try
            {
                // The iterator's state field reads 0 only before the first step.
                if (Traverse.Create(__instance).Field("<>1__state").GetValue<int>() != 0) return;
                _calls++;
                SaveLoadManager slm = SaveLoadManager.instance;
                if (slm == null) { BetterStovesPlugin.Log.LogWarning("Save watch: no SaveLoadManager at save time."); return; }

                System.Text.StringBuilder changed = new System.Text.StringBuilder();

                // --- what the game has registered right now --------------------------
                // Plain nulls and destroyed prefabs are dropped from the list; ours and
                // those without a ShipItem are counted.
                List<SaveablePrefab> current = slm.GetCurrentPrefabs();
                int gone = 0, destroyed = 0, ours = 0, noShipItem = 0;
                if (current != null)
                {
                    // Walking backward keeps RemoveAt from shifting items that have not been
                    // visited yet.
                    for (int i = current.Count - 1; i >= 0; i--)
                    {
                        SaveablePrefab p = current[i];
                        if (IsNull(p)) { gone++; current.RemoveAt(i); continue; }
                        // This is reached only with a non-null reference, so a true Unity null
                        // here means a destroyed object.
                        if (p == null) { destroyed++; current.RemoveAt(i); continue; }
                        // Save numbers 32701 to 32706 feed only the "ours" tally.
                        if (p.prefabIndex >= 32701 && p.prefabIndex <= 32706) ours++;
                        if (p.GetComponent<ShipItem>() == null)
                        {
                            noShipItem++;
                            changed.Append(" [no ShipItem: ").Append(p.name).Append(" #").Append(p.prefabIndex).Append("]");
                        }
                    }
                }

                // 1. Its save data: a prefab whose PrepareSaveData throws is set aside, so the
                // rest of the save goes on, and the loss is logged.
                int setAside = 0;
                // Starting at -1 when the list is null skips the loop; walking backward keeps the
                // removals safe.
                for (int i = current != null ? current.Count - 1 : -1; i >= 0; i--)
                {
                    SaveablePrefab prep = current[i];
                    try { prep.PrepareSaveData(); }
                    catch (Exception ex)
                    {
                        setAside++;
                        current.RemoveAt(i);
                        BetterStovesPlugin.Log.LogError("Save watch: '" + prep.name + "' (save number " + prep.prefabIndex + ", parent object " + prep.GetParentObject() + ", at " + prep.transform.position.ToString("F1") + ") cannot be saved - " + ex.GetType().Name + ": " + ex.Message + " - SET ASIDE so the save goes on; it will be missing on the next load. " + ex.StackTrace);
                    }
                }
                changed.Append(setAside > 0 ? " [" + setAside + " SET ASIDE]" : "");

                // 2. Its scene objects.
                SaveableObject[] objs = slm.GetCurrentObjects();
                // objEmpty holds the array length, or -1 when the array is missing, while objN
                // counts null entries; -1 marks a missing collection throughout the report.
                int objN = 0, objEmpty = objs != null ? objs.Length : -1;
                if (objs != null) foreach (SaveableObject o in objs) if (o == null) objN++;

                // 3. The trader boats.
                Traverse slmFields = Traverse.Create(slm);
                TraderBoat[] traderBoats = slmFields.Field("traderBoats").GetValue<TraderBoat[]>();
                int traderNull = 0;
                // Either test catches both never-set and destroyed boats.
                if (traderBoats != null) foreach (TraderBoat tb in traderBoats) if (IsNull(tb) || tb == null) traderNull++;
                // 4. The npc boats.
                NPCBoatController[] npcBoats = slmFields.Field("npcBoats").GetValue<NPCBoatController[]>();
                int npcNull = 0;
                if (npcBoats != null) foreach (NPCBoatController nb in npcBoats) if (IsNull(nb) || nb == null) npcNull++;
                // 5. Ports and the broadcast lists a port save walks.
                int portN = 0, islandN = 0, marketN = 0;
                // A null port is counted; otherwise, ports lacking an island and ports lacking an
                // IslandMarket component are tallied separately.
                if (Port.ports != null) foreach (Port p in Port.ports) { if (p == null) portN++; else { if (p.island == null) islandN++; if (p.GetComponent<IslandMarket>() == null) marketN++; } }
                // 6. The missions and their empty slots.
                int missionsBad = 0;
                if (PlayerMissions.missions != null) foreach (Mission m in PlayerMissions.missions) if (m == null) missionsBad++;
                // 7. Singletons the saving code uses.
                string singles = (MissionLog.instance == null ? " MissionLog" : "") + (DayLogs.instance == null ? " DayLogs" : "") + (CurrencyMarket.instance == null ? " CurrencyMarket" : "") + (Quests.instance == null ? " Quests" : "") + (ItemSpawners.instance == null ? " ItemSpawners" : "") + (TradeReceiptsUI.instance == null ? " TradeReceiptsUI" : "") + (PlayerTobacco.instance == null ? " PlayerTobacco" : "") + (Moon.instance == null ? " Moon" : "") + (Sun.sun == null ? " Sun" : "") + (FloatingOriginManager.instance == null ? " FloatingOrigin" : "") + (CrateInventoryUI.instance == null ? " CrateInventoryUI" : "");
                // 8. The day logs a port save walks.
                int dayLogsLen = DayLogs.instance != null && DayLogs.instance.dayLogs != null ? DayLogs.instance.dayLogs.Length : -1;
                int dayLogsNull = 0;
                if (dayLogsLen > 0) foreach (DayLog d in DayLogs.instance.dayLogs) if (d == null) dayLogsNull++;
                // 9. The currencies.
                int currLen = PlayerGold.currency != null ? PlayerGold.currency.Length : -1;
                // Writes one summary line; each -1 in it means that array or list was null.
                BetterStovesPlugin.Log.LogInfo("Save watch #" + _calls + ": prefabs " + (current != null ? current.Count : -1) + " (ours " + ours + "; removed " + gone + " plain null, " + destroyed + " destroyed; " + noShipItem + " without a ShipItem" + (changed == null ? null : changed.ToString()) + "); scene objects " + objEmpty + " (" + objN + " empty); trader boats " + (traderBoats != null ? traderBoats.Length : -1) + " (" + traderNull + " null); npc boats " + (npcBoats != null ? npcBoats.Length : -1) + " (" + npcNull + " null); ports " + (Port.ports != null ? Port.ports.Length : -1) + " (" + portN + " null, " + islandN + " without island, " + marketN + " without market); missions " + (PlayerMissions.missions != null ? PlayerMissions.missions.Length : -1) + " (" + missionsBad + " empty); day logs " + dayLogsLen + " (" + dayLogsNull + " null) for " + currLen + " currencies; mod data " + (GameState.modData != null ? GameState.modData.Count.ToString() : "NULL") + "; missing singletons:" + (singles.Length == 0 ? " none" : singles) + ".");
            }
            catch (Exception e) { BetterStovesPlugin.Log.LogWarning("Save watch (before): " + e); }
        }

        /// <summary>
        /// Finalizer on every coroutine step. It returns null when the step finished cleanly, which
        /// changes nothing. Otherwise it logs which parts of the save container were filled and
        /// returns the same exception, so the save still fails.
        /// </summary>
        public static Exception AfterStep(Exception __exception, object __instance)
        {
            if (__exception == null) return null;
            try
            {
                SaveContainer c = null;
                // A coroutine's enumerator object holds its locals as fields, so the first
                // SaveContainer-typed field is the container this save is filling.
                foreach (FieldInfo f in __instance.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f.FieldType == typeof(SaveContainer)) { c = f.GetValue(__instance) as SaveContainer; break; }
                }
                string what;
                // A null container means the exception came before the container was assigned.
                if (c == null) { what = "no save container yet (died at the very start: the crate inventory UI or the first frame)"; }
                else
                {
                    // Each part reads "set" or "NOT SET", or a count; the message points at the
                    // last set item as the place the save stopped.
                    what = "container: marketsSupply " + (c.marketsSupply == null ? "NOT SET" : "set")
                        + ", traderBoatData " + (c.traderBoatData != null ? c.traderBoatData.Length.ToString() : "NOT SET")
                        + ", npcBoatData " + (c.npcBoatData != null ? c.npcBoatData.Length.ToString() : "NOT SET")
                        + ", savedObjects " + (c.savedObjects != null ? c.savedObjects.Count.ToString() : "null")
                        + ", savedPrefabs " + (c.savedPrefabs != null ? c.savedPrefabs.Count.ToString() : "null")
                        + ", savedMissions " + (c.savedMissions == null ? "NOT SET" : "set")
                        + ", portDemands " + (c.portDemands == null ? "NOT SET" : "set")
                        + ", loggedMissions " + (c.loggedMissions == null ? "NOT SET" : "set")
                        + ", currencyDayLogs[0] " + (c.currencyDayLogs == null || c.currencyDayLogs.Length == 0 || c.currencyDayLogs[0] == null ? "NOT SET" : "set")
                        + ", modData " + (c.modData == null ? "NOT SET" : "set") + " - the save died right after the last SET item";
                }
                BetterStovesPlugin.Log.LogError("Save watch: THE SAVE DIED - " + __exception.GetType().Name + ": " + __exception.Message + " | " + what + " | " + __exception.StackTrace);
            }
            catch (Exception e) { BetterStovesPlugin.Log.LogWarning("Save watch (after): " + e.Message); }
            return __exception; // let the save fail exactly as it did; we only read
        }
    }

    // Hangs the galley range's copper boiler on HooksHangMore hooks, by its lid's handle.
    internal static class BoilerHook
    {
        /// <summary>
        /// The same id as the soft dependency on the plugin class.
        /// </summary>
        internal const string HhmGuid = "com.pridalio.hookshangmore";
        /// <summary>
        /// The distance back from the hook's tip at which the lid point is placed.
        /// </summary>
        private const float HookOut = 0.128f;

        /// <summary>
        /// Finds the hook mod's plugin type and its AddHangingOffset by name through reflection, so
        /// there is no compile-time reference. When either is absent it logs and patches nothing.
        /// Otherwise it registers offsets and postfixes HangableItem.LateUpdate.
        /// </summary>
        internal static void Arm(Harmony h, string name)
        {
            Type hhm = AccessTools.TypeByName("HooksHangMore.HHM_Plugin");
            MethodInfo addOffset = hhm != null ? AccessTools.Method(hhm, "AddHangingOffset") : null;
            if (addOffset == null)
            {
                BetterStovesPlugin.Log.LogInfo("Galley Range: HooksHangMore is not loaded - the copper boiler hangs on no hook.");
                return;
            }
            // Unity names instantiated copies with a "(Clone)" suffix, so both names are
            // registered.
            object[] names = new object[] { name, name + "(Clone)" };
            // Registers a hanging offset for the boiler and its clones.
            foreach (string nm in names)
            {
                // Reflection passes the arguments by position; if they don't match the method's
                // parameters, Invoke throws and the exception leaves Arm.
                addOffset.Invoke(null, new object[] { nm, new Vector3(0f, -0.48f, -0.12f), Vector3.zero, true, true });
            }
            // Priority 0 is the lowest, so this postfix runs after other LateUpdate postfixes and
            // its placement is the one that stays.
            h.Patch(AccessTools.Method(typeof(HangableItem), "LateUpdate"),
                postfix: new HarmonyMethod(typeof(BoilerHook), "AfterHangLateUpdate") { priority = 0 });
            BetterStovesPlugin.Log.LogInfo("Galley Range: the copper boiler hangs on hooks (HooksHangMore), by its lid's handle.");
        }

        // Places a hanging boiler so that its lid sits on the hook, tilted toward the wall.
        public static void AfterHangLateUpdate(HangableItem __instance, Collider ___currentHook)
        {
            // ___currentHook is injected from HangableItem's private field; it is null while the
            // item is not hanging.
            if (___currentHook == null) return;
            try
            {
                // Only items carrying GRBoiler are moved; every other hangable keeps the hook
                // mod's placement.
                if (__instance.GetComponent<GRBoiler>() == null)
                {
                    return;
                }
                MeshFilter mfm = __instance.GetComponent<MeshFilter>();
                if (mfm == null || mfm.sharedMesh == null)
                {
                    return;
                }
                // Mesh bounds are in the boiler's local mesh space.
                Bounds b = mfm.sharedMesh.bounds;
                Transform hookT = ___currentHook.transform;

                // Its direction in toward the hanging surface (the wall), flattened level.
                Vector3 inTowardWall = Vector3.ProjectOnPlane(-hookT.forward, Vector3.up);
                // A hook facing almost straight up or down leaves no level direction, so the item
                // is left alone.
                if (inTowardWall.sqrMagnitude < 1e-4f) return;
                inTowardWall.Normalize();

                // A point of the lid itself, on the axis the boiler hangs on.
                Vector3 lidOrigin = new Vector3(b.center.x, b.max.y - 0.01f, b.center.z);
                // The lid radius is the larger of the two horizontal half-extents.
                float lidRadius = Mathf.Max(b.extents.x, b.extents.z);

                // The tilt off plumb, clamped to 0..60 degrees.
                float dist = Mathf.Max(0.01f, lidOrigin.y - GalleyRangePlugin.BoilerTopY);
                // Example: with dist 0.3 and lidRadius 0.15, d = √(0.09 + 0.0225) ≈ 0.335.
                float d = Mathf.Sqrt(dist * dist + lidRadius * lidRadius);
                float targetY = Mathf.Clamp((HookOut - 0.01f) / d, -1f, 1f);
                // Continuing the example: targetY = 0.118 / 0.335 ≈ 0.352, whose asin is about
                // 0.360 rad; atan2(0.15, 0.3) is about 0.464 rad, so the tilt is about 0.104 rad,
                // or 6 degrees.
                float angle = Mathf.Clamp((Mathf.Atan2(lidRadius, dist) - Mathf.Asin(targetY)) * Mathf.Rad2Deg, 0f, 60f);
                // The rotation faces the wall and pitches by the tilt. The position then subtracts
                // the rotated lid point from the spot HookOut behind the hook, so the lid point
                // lands exactly on that spot.
                Quaternion rot = Quaternion.LookRotation(inTowardWall, Vector3.up) * Quaternion.Euler(-angle, 0f, 0f);

                // The point the boiler hangs from, just back from the hook's tip.
                __instance.transform.SetPositionAndRotation(hookT.position - hookT.forward * HookOut - rot * lidOrigin, rot);
            }
            catch (Exception) { }
        }
    }

}
