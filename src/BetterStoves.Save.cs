/*
 * Patches the MoveNext of SaveLoadManager.DoSaveGame's enumerator with a prefix and a finalizer,
 * and ShipItem.DestroyItem with a postfix. On the enumerator's first step the prefix removes null
 * and destroyed entries from the current prefab list. When a step throws, the finalizer logs which
 * save container fields were filled and passes the exception on. The destroy postfix unregisters
 * saveable items inside a destroyed item.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BetterStoves {
    internal static class SaveWatch {
        /// <summary>
        /// The enumerator's "&lt;&gt;1__state" field, looked up again whenever the enumerator type
        /// differs from the cached one.
        /// </summary>
        private static FieldInfo _state;

        public static void Arm(Harmony h) {
            // The save is a coroutine, so its body runs in the enumerator's MoveNext; patching
            // DoSaveGame itself would only cover creating the enumerator.
            MethodBase step = AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(SaveLoadManager), "DoSaveGame"));
            if (step == null) {
                BetterStovesPlugin.Log.LogWarning("Save watch: the game's save coroutine was not found.");
                return;
            }
            // A finalizer runs after every step, whether or not the step throws.
            h.Patch(step, prefix: new HarmonyMethod(typeof(SaveWatch), "BeforeStep"), finalizer: new HarmonyMethod(typeof(SaveWatch), "AfterStep"));
            MethodBase destroy = AccessTools.Method(typeof(ShipItem), "DestroyItem");
            if (destroy != null)
                h.Patch(destroy, postfix: new HarmonyMethod(typeof(SaveWatch), "AfterDestroyItem"));
            BetterStovesPlugin.Log.LogInfo("Save watch: armed on the game's save coroutine (dead entries cleared before each save, and the stage named if a save dies); child items are unregistered with a destroyed item.");
        }

        /// <summary>
        /// __runOriginal is false when another prefix skipped DestroyItem; then nothing was
        /// destroyed and nothing is unregistered.
        /// </summary>
        public static void AfterDestroyItem(ShipItem __instance, bool __runOriginal) {
            try {
                if (!__runOriginal || object.ReferenceEquals(__instance, null)) return;
                int count = 0;
                foreach (SaveablePrefab p in __instance.GetComponentsInChildren<SaveablePrefab>(true)) {
                    // The destroyed item's own SaveablePrefab is skipped; only items inside it are
                    // unregistered.
                    if (p == null || p.gameObject == __instance.gameObject) continue;
                    try {
                        // Each unregister has its own try, so one failing child does not stop the
                        // rest.
                        p.Unregister();
                        count++;
                    } catch (Exception) { }
                }
                if (count > 0)
                    BetterStovesPlugin.Log.LogInfo("Save watch: '" + __instance.name + "' is being destroyed with " + count + " item(s) inside it - they leave the save list with it.");
            } catch (Exception e) { BetterStovesPlugin.Log.LogWarning("Save watch (destroy): " + e.Message); }
        }

        /// <summary>
        /// True only for a real null reference; Unity's == is also true for destroyed objects,
        /// which lets the loop below tell the two apart.
        /// </summary>
        private static bool IsNull(UnityEngine.Object o) => object.ReferenceEquals(o, null);

        public static void BeforeStep(object __instance) {
            try {
                if (__instance == null) return;
                if (_state == null || _state.DeclaringType != __instance.GetType())
                    _state = AccessTools.Field(__instance.GetType(), "<>1__state");
                // A state of 0 means the save has not yet run its first step, so the list is
                // cleaned once per save, at its start.
                if (_state == null || (int)_state.GetValue(__instance) != 0) return;
                SaveLoadManager manager = SaveLoadManager.instance;
                if (manager == null) return;
                List<SaveablePrefab> prefabs = manager.GetCurrentPrefabs();
                if (prefabs == null) return;
                int plain = 0, destroyed = 0;
                // Walks backwards so RemoveAt does not shift entries not yet visited.
                for (int i = prefabs.Count - 1; i >= 0; i--) {
                    SaveablePrefab p = prefabs[i];
                    if (IsNull(p)) { plain++; prefabs.RemoveAt(i); }
                    else if (p == null) { destroyed++; prefabs.RemoveAt(i); }
                }
                if (plain + destroyed > 0)
                    BetterStovesPlugin.Log.LogWarning("Save watch: " + plain + " plain null and " + destroyed + " destroyed entr" + (plain + destroyed == 1 ? "y" : "ies") + " taken out of the game's prefab list before the save (either would have stopped it).");
            } catch (Exception e) { BetterStovesPlugin.Log.LogWarning("Save watch (before): " + (e == null ? null : e.ToString())); }
        }

        /// <summary>
        /// Returns null when the step did not throw. Otherwise it reads the first SaveContainer
        /// field of the enumerator and logs which parts it holds, then returns the same exception
        /// so the save still fails as before.
        /// </summary>
        public static Exception AfterStep(Exception __exception, object __instance) {
            if (__exception == null) return null;
            try {
                SaveContainer container = null;
                foreach (FieldInfo f in __instance.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) {
                    if (f.FieldType == typeof(SaveContainer)) {
                        container = f.GetValue(__instance) as SaveContainer;
                        break;
                    }
                }
                string stage;
                if (object.ReferenceEquals(container, null)) {
                    stage = "no save container yet (died at the very start: the crate inventory UI or the first frame)";
                } else {
                    stage = "container: marketsSupply " + (container.marketsSupply == null ? "NOT SET" : "set")
                        + ", traderBoatData " + (container.traderBoatData != null ? container.traderBoatData.Length.ToString() : "NOT SET")
                        + ", npcBoatData " + (container.npcBoatData != null ? container.npcBoatData.Length.ToString() : "NOT SET")
                        + ", savedObjects " + (container.savedObjects != null ? container.savedObjects.Count.ToString() : "null")
                        + ", savedPrefabs " + (container.savedPrefabs != null ? container.savedPrefabs.Count.ToString() : "null")
                        + ", savedMissions " + (container.savedMissions == null ? "NOT SET" : "set")
                        + ", portDemands " + (container.portDemands == null ? "NOT SET" : "set")
                        + ", loggedMissions " + (container.loggedMissions == null ? "NOT SET" : "set")
                        + ", currencyDayLogs[0] " + (container.currencyDayLogs == null || container.currencyDayLogs.Length == 0 || container.currencyDayLogs[0] == null ? "NOT SET" : "set")
                        + ", modData " + (container.modData == null ? "NOT SET" : "set")
                        + " - the save died right after the last SET item";
                }
                BetterStovesPlugin.Log.LogError("Save watch: THE SAVE DIED - " + __exception.GetType().Name + ": " + __exception.Message + " | " + stage + " | " + __exception.StackTrace);
            } catch (Exception e) { BetterStovesPlugin.Log.LogWarning("Save watch (after): " + e.Message); }
            return __exception;
        }
    }
}
