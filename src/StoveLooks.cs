using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BetterStoves
{
    // Every look has a visible F1 line and a hidden default line. A sold stove
    // may also carry a value of its own, kept by its save instance ID.
    //
    // Changing the F1 line near a stove you own sets that stove's own value;
    // anywhere else it sets the default, used by every stove without a value of
    // its own and by the ones for sale.
    internal static class StoveLooks
    {
        // How a change to a look line takes effect.
        internal const string Rule =
            " Changes at once: within 2 m of a stove you own, that stove only; anywhere else, every stove not set by hand and the ones for sale.";

        const float Near = 2f;
        const string DataKey = "BetterStoves.looks";

        internal sealed class Look
        {
            public string key;
            public string what;
            public ConfigEntryBase entry;  // the visible F1 line
            public ConfigEntryBase deflt;  // hidden, holds the default value
            public Type item;              // component type searched for stoves
            public Func<Component, bool> match;
            public Action onDefault;       // called when the default changes
            public float logged;
        }
        static readonly List<Look> _looks = new List<Look>();
        static bool _syncing;
        internal static int Version;
        // Time.time of the last load of a save's mod data; below zero until one happens.
        internal static float LoadedAt = -1f;

        internal static Look Add<T>(ConfigFile cfg, ConfigEntry<T> entry, string key,
                                    string what, Type item,
                                    Func<Component, bool> match = null,
                                    Action onDefault = null)
        {
            var l = new Look();
            l.key = key;
            l.what = what;
            l.entry = entry;
            // Seeded from the F1 line's value at bind time; on later runs it keeps whatever the
            // config file holds.
            l.deflt = cfg.Bind(entry.Definition.Section, "Default " + entry.Definition.Key,
                               entry.Value,
                               new ConfigDescription(
                                   "Set by the F1 line above when it is changed away from any stove: " +
                                   "the value for stoves for sale and for every stove never set by hand.",
                                   null, new System.ComponentModel.BrowsableAttribute(false)));
            l.item = item;
            l.match = match;
            l.onDefault = onDefault;
            _looks.Add(l);
            entry.SettingChanged += (s, e) => Changed(l);
            return l;
        }

        // The pane's default was "clear" before it became "crinkled", and an older
        // config file still holds "clear". Each of the two lines, the F1 line
        // and the default, that holds "clear" is moved to "crinkled" once, and a
        // line holding anything else is left; a hidden line records that this
        // was done, so a player who picks "clear" afterwards keeps it.
        internal static void CrinkleOnce(ConfigFile cfg, string section, ConfigEntry<string> glass, Look l)
        {
            var done = cfg.Bind(section, "Glass pane crinkled once", false,
                new ConfigDescription("Set once the pane of an older config was moved from clear to crinkled.",
                    null, new System.ComponentModel.BrowsableAttribute(false)));
            if (done.Value) return;
            done.Value = true;
            _syncing = true;
            try
            {
                if (glass.Value == "clear") glass.Value = "crinkled";
                if (l.deflt.GetSerializedValue() == "clear") l.deflt.SetSerializedValue("crinkled");
            }
            finally { _syncing = false; }
        }

        // What a stove uses for a look: the line it was told of its own, or
        // the default if none. Its own line is only the serialised value, read
        // here the same way the entry would read it.
        internal static T Get<T>(Component stove, Look l)
        {
            string v;
            // make is false: reading a look never creates an entry, so stoves nobody set by hand
            // keep following the default.
            var own = OwnOf(stove, false);
            if (own != null && own.TryGetValue(l.key, out v))
            {
                // A stored value that no longer parses as T falls back to the default instead of
                // failing the caller.
                try { return (T)TomlTypeConverter.ConvertToValue(v, typeof(T)); }
                catch (Exception) { }
            }
            return Default<T>(l);
        }

        // The default value: what stoves use unless told otherwise, and what
        // a stove shows when it has none of its own.
        internal static T Default<T>(Look l)
        {
            return ((ConfigEntry<T>)l.deflt).Value;
        }

        // A stove's own state - a dictionary of look keys and type-formatted
        // values, found by its save instance ID. Only sold stoves with an ID
        // have one.
        static Dictionary<int, Dictionary<string, string>> _own =
            new Dictionary<int, Dictionary<string, string>>();

        static Dictionary<string, string> OwnOf(Component stove, bool make)
        {
            if (stove == null) return null;
            var si = stove.GetComponent<ShipItem>();
            var sp = stove.GetComponent<SaveablePrefab>();
            if (si == null || !si.sold || sp == null || sp.instanceId == 0) return null;
            Dictionary<string, string> own;
            if (!_own.TryGetValue(sp.instanceId, out own) && make)
            {
                own = new Dictionary<string, string>();
                _own[sp.instanceId] = own;
            }
            return own;
        }

        // The stove of ours nearest the camera, within reach, among one look's
        // stoves. (The camera is where the player looks from.)
        static Component Nearest(Look l)
        {
            var cam = Camera.main;
            if (cam == null) return null;
            Vector3 at = cam.transform.position;
            Component best = null;
            // Distances are compared squared, so 2 m of reach becomes 4; a stove at exactly 2 m
            // still counts.
            var bestGap = Near * Near;
            foreach (var o in UnityEngine.Object.FindObjectsOfType(l.item))
            {
                var c = o as Component;
                if (c == null) continue;
                if (l.match != null && !l.match(c)) continue;
                var si = c.GetComponent<ShipItem>();
                var sp = c.GetComponent<SaveablePrefab>();
                if (si == null || !si.sold || sp == null || sp.instanceId == 0) continue;
                var col = c.GetComponent<Collider>();
                // With an enabled collider the gap runs to the nearest point of its bounds, so a
                // large stove is in reach from its edge, not only from its centre.
                float gap = col != null && col.enabled
                    ? col.bounds.SqrDistance(at)
                    : (c.transform.position - at).sqrMagnitude;
                // Equal gaps do not skip, so among stoves at the same distance the last one found
                // wins.
                if (gap > bestGap) continue;
                bestGap = gap;
                best = c;
            }
            return best;
        }

        // One look's F1 line changed: the nearby stove's own value, or the default.
        static void Changed(Look l)
        {
            // Set while this class writes an entry itself, so writing the hidden default or the F1
            // line on window open does not count as a player's change and land on a stove.
            if (_syncing) return;
            try
            {
                string now = l.entry.GetSerializedValue();
                var near = Nearest(l);
                // At most one log line per look every 2 seconds, since a dragged slider can fire
                // many changes in a row.
                bool log = Time.unscaledTime - l.logged > 2f;
                if (near != null)
                {
                    // make is true here, so a sold stove with an ID always gets a dictionary and
                    // the index never meets null.
                    OwnOf(near, true)[l.key] = now;
                    if (log)
                        BetterStovesPlugin.Log.LogInfo(
                            "Better Stoves: the " + l.what + " of the stove beside you set to " +
                            now + " - that stove only.");
                }
                else
                {
                    // The default changed: stoves of their own keep theirs and
                    // every stove no one set by hand steps into line.
                    _syncing = true;
                    // Writing the hidden default raises its own change event; the flag stays
                    // raised only for that write and is cleared even if it throws.
                    try { l.deflt.SetSerializedValue(now); }
                    finally { _syncing = false; }
                    if (l.onDefault != null) l.onDefault();
                    if (log)
                        BetterStovesPlugin.Log.LogInfo(
                            "Better Stoves: no stove of yours within 2 m - the " + l.what + " set to " +
                            now + " for every stove not set by hand and the ones for sale.");
                }
                if (log) l.logged = Time.unscaledTime;
                // Bumped on every accepted change so other code can see the looks are out of date;
                // a failed change does not bump it.
                Version++;
            }
            catch (Exception e)
            {
                BetterStovesPlugin.Log.LogWarning("Better Stoves (look " + l.key + "): " + e.Message);
            }
        }

        // ----- showing the look at hand in Configuration Manager ---------------

        static object _cm;
        static PropertyInfo _cmShown;
        static float _cmNextLook;
        static int _cmTries;

        internal static void Tick()
        {
            try
            {
                if (_cmShown == null)
                {
                    // Configuration Manager is looked for at most 20 times, 5 seconds apart, then
                    // given up on.
                    if (_cmTries >= 20 || Time.unscaledTime < _cmNextLook) return;
                    _cmTries++;
                    _cmNextLook = Time.unscaledTime + 5f;
                    PluginInfo cmInfo;
                    if (!Chainloader.PluginInfos.TryGetValue(
                            "com.bepis.bepinex.configurationmanager", out cmInfo) || cmInfo.Instance == null)
                        return;
                    _cm = cmInfo.Instance;
                    _cmShown = _cm.GetType().GetProperty("DisplayingWindow");
                    if (_cmShown == null) return;
                }
                bool shown = (bool)_cmShown.GetValue(_cm, null);
                // Only on the frame the window goes from closed to open, so lines the player edits
                // while it is open are not reset each frame.
                if (shown && !_wasShown) ShowNear();
                _wasShown = shown;
            }
            catch (Exception) { _cmShown = null; _cmTries = 99; }
        }
        static bool _wasShown;

        // When the F1 window opens, set each line to what the stove nearest
        // the player uses, or to the default if no stove of theirs is near.
        static void ShowNear()
        {
            foreach (var l in _looks)
            {
                var own = OwnOf(Nearest(l), false);
                string want;
                if (own == null || !own.TryGetValue(l.key, out want)) want = l.deflt.GetSerializedValue();
                // Skips lines that already match, so no needless write.
                if (l.entry.GetSerializedValue() == want) continue;
                _syncing = true;
                try { l.entry.SetSerializedValue(want); }
                catch (Exception) { }
                finally { _syncing = false; }
            }
        }

        // ----- saving and loading a stove's own look ---------------------------
        //
        // The stoves' own values (BetterStoves.looks) are written to the game's
        // mod data before it is saved, and read back from it after it is loaded.
        // A stove with no own look adds nothing. Entries whose stove is no
        // longer among the game's current prefabs are left out.

        // Patches the game's mod-data save and load.
        internal static void Arm(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(SaveLoadManager), "SaveModData"),
                prefix: new HarmonyMethod(typeof(StoveLooks), "BeforeSaveModData"));
            h.Patch(AccessTools.Method(typeof(SaveLoadManager), "LoadModData"),
                postfix: new HarmonyMethod(typeof(StoveLooks), "AfterLoadModData"));
        }

        public static void BeforeSaveModData()
        {
            try
            {
                var at = new HashSet<int>();
                try
                {
                    // Only stoves still among the current prefabs are saved, so values for
                    // sold-off or destroyed stoves are dropped.
                    foreach (var sp in SaveLoadManager.instance.GetCurrentPrefabs())
                        if (sp != null) at.Add(sp.instanceId);
                }
                catch (Exception) { at = null; }  // if unsure, drop none

                var all = new StringBuilder();
                foreach (var e in _own)
                {
                    if (e.Value.Count == 0) continue;
                    if (at != null && !at.Contains(e.Key)) continue;
                    // One stove per line as "id|key=value;key=value", e.g. "12|color=Red;size=2".
                    // A value holding ';' or a newline would split wrongly when read back.
                    if (all.Length > 0) all.Append('\n');
                    all.Append(e.Key).Append('|');
                    bool first = true;
                    foreach (var kv in e.Value)
                    {
                        if (!first) all.Append(';');
                        first = false;
                        all.Append(kv.Key).Append('=').Append(kv.Value);
                    }
                }
                if (GameState.modData == null) GameState.modData = new Dictionary<string, string>();
                // With nothing to save the key is removed, so no stale data from an earlier save
                // stays in the mod data.
                if (all.Length > 0) GameState.modData[DataKey] = all.ToString();
                else GameState.modData.Remove(DataKey);
            }
            catch (Exception e)
            {
                BetterStovesPlugin.Log.LogWarning("Better Stoves (looks, save): " + e.Message);
            }
        }

        public static void AfterLoadModData()
        {
            var made = new Dictionary<int, Dictionary<string, string>>();
            try
            {
                string data;
                if (GameState.modData != null && GameState.modData.TryGetValue(DataKey, out data) &&
                    !string.IsNullOrEmpty(data))
                {
                    foreach (var part in data.Split('\n'))
                    {
                        int bar = part.IndexOf('|');
                        int id;
                        // A line with no '|', an empty ID or a non-number ID is skipped.
                        if (bar <= 0 || !int.TryParse(part.Substring(0, bar), out id)) continue;
                        var values = new Dictionary<string, string>();
                        foreach (var kv in part.Substring(bar + 1).Split(';'))
                        {
                            int eq = kv.IndexOf('=');
                            // A pair without '=', or starting with '=', is skipped; a repeated key
                            // keeps its last value.
                            if (eq > 0) values[kv.Substring(0, eq)] = kv.Substring(eq + 1);
                        }
                        // A stove with no readable pairs is left out, just as saving leaves out
                        // empty ones.
                        if (values.Count > 0) made[id] = values;
                    }
                }
                BetterStovesPlugin.Log.LogInfo(
                    "Better Stoves: " + made.Count + " stove(s) in this save have looks of their own.");
            }
            catch (Exception e)
            {
                BetterStovesPlugin.Log.LogWarning("Better Stoves (looks, load): " + e.Message);
            }
            // The new map replaces the old one even when reading failed, so no stove keeps a value
            // from an earlier save; a bad line loses only what was read up to it.
            _own = made;
            LoadedAt = Time.time;
            Version++;
        }
    }
}
