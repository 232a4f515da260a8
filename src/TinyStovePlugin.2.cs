/*
 * Adds a small cast-iron stove item to the game by copying the stock stove prefab and dressing the
 * copy with meshes and materials from an asset bundle. Awake binds the settings, moves an older
 * single shop mark into the mark list, loads the bundle and installs Harmony patches. When the
 * game fills its prefab directory, AfterPopulate builds the template once and puts it at the fixed
 * save number; if building fails, a plain copy of the stock stove (StandIn) takes the number. Fuel
 * patches lay logs side by side, burn them in turn and give back part of each burn. Every three
 * seconds Update reapplies the pane and rail settings and adds a hidden shop spawner for the stove
 * at stock-stove shops and marked shops.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BetterStoves
{
    // The Tiny Stove: a copy of the game's Aestrin stove dressed with the meshes of our own
    // model, burning its logs one after another, and sold beside the stock stoves.
    public class TinyStovePlugin : MonoBehaviour
    {
        /// <summary>
        /// Id of the Harmony instance that Awake patches with.
        /// </summary>
        public const string Guid = "com.alsatra.sailwind.tinystove";
        public const string Version = "0.2.4";

        // Save number of the stove in the game's prefab list.
        internal const int StoveIndex = 32701;
        /// <summary>
        /// Donor tries this directory index first. If the entry is missing or has no ShipItemStove,
        /// Donor searches the directory by name instead.
        /// </summary>
        private const int AestrinStove = 105;           // the game's Aestrin stove, the donor
        /// <summary>
        /// Looked up in the folder that holds this assembly. Without it, BuildTemplate returns null
        /// and StandIn takes the save number.
        /// </summary>
        private const string BundleFile = "tinystove";  // the asset file beside BetterStoves.dll
        /// <summary>
        /// Given to the copy's ShipItemStove as its name in BuildTemplate.
        /// </summary>
        private const string ItemName = "cast iron stove";
        /// <summary>
        /// Handed to every built TinyStoveItem as pipeMeshLength.
        /// </summary>
        private const float ModelScale = 0.85f;
        /// <summary>
        /// Multiplied into the fallback collider box, the fuel mouth, the fire position and the
        /// door-glow position. For example, the fallback box centre (0, 0.27, -0.01) becomes about
        /// (0, 0.353, -0.013).
        /// </summary>
        const float K = 1.3076924f;

        // Height of the stove's top, in its own coordinates.
        const float TopY = 0.666145f;

        /// <summary>
        /// Set in Awake. The static patches and template builders log through it, so they rely on
        /// Awake having run before the game populates its prefabs.
        /// </summary>
        internal static TinyStovePlugin Instance;
        /// <summary>
        /// The shared plugin's logger, kept in a static field so the static patches can use it.
        /// </summary>
        internal static ManualLogSource Log;

        // ----- The chimney -------------------------------------------------------------------
        internal static ConfigEntry<float> ChimneyDefault;

        // ----- Selling, every port, a mark of your own ---------------------------------------
        internal static ConfigEntry<float> ShopAlong, ShopSide;
        /// <summary>
        /// Checked by Update on each three-second pass. Switching it off stops new shop spots from
        /// being made, but spots already placed stay.
        /// </summary>
        internal static ConfigEntry<bool> SellAtStoveShops;
        internal static ConfigEntry<bool> ReportShapes;
        // Mark the spot: stand in a port shop where the stove should stand for sale, facing the
        // way its door should face, switch this on - this port's spot moves there at once and
        // the switch goes off again. The other ports' spots are untouched.
        internal static ConfigEntry<bool> MarkSpot;
        // Switch on in a port where you marked one: that mark goes. The switch goes off again.
        internal static ConfigEntry<bool> RemoveSpot;
        // Every port that has been marked: "Shop name|x|y|z|yaw" joined by ";". The fields of
        // the old single mark are read once, to move an existing mark into this one.
        internal static ConfigEntry<string> Marks;
        /// <summary>
        /// These legacy entries are bound with Browsable(false) and are only passed to
        /// PortMarks.Adopt in Awake.
        /// </summary>
        internal static ConfigEntry<bool> UseMarked;
        internal static ConfigEntry<string> MarkedShop;
        internal static ConfigEntry<float> SpotX, SpotZ, SpotYaw;

        // ----- Fuel ---------------------------------------------------------------------------
        internal static ConfigEntry<float> LoadHours;
        /// <summary>
        /// Read by BeforeFuelUpdate for every inserted log on every update. If it is still null, 1
        /// is used.
        /// </summary>
        internal static ConfigEntry<int> LogsAtOnce;

        // The door's pane: none, clear or game.
        internal static ConfigEntry<string> GlassMode;

        /// <summary>
        /// Backs LookRail. ApplyRail shows or hides the template's stove_rail piece from the look's
        /// default.
        /// </summary>
        internal static ConfigEntry<bool> PotRail;

        /// <summary>
        /// Handles returned by StoveLooks.Add. The template and StandIn read their starting chimney
        /// length, pane and rail from these handles through StoveLooks.Default.
        /// </summary>
        internal static StoveLooks.Look LookChimney, LookGlass, LookRail;

        // The game's own glass, for 'game'.
        static Material _glassGame;

        /// <summary>
        /// Settings and log both belong to BetterStovesPlugin, so every entry bound here lands in
        /// that plugin's config file.
        /// </summary>
        private ConfigFile Config
        {
            get { return BetterStovesPlugin.Cfg; }
        }

        private ManualLogSource Logger
        {
            get { return BetterStovesPlugin.Log; }
        }

        /// <summary>
        /// Acts on the template only. Before AfterPopulate has built it, calls from Update or the
        /// setting's callback do nothing.
        /// </summary>
        private static void ApplyRail()
        {
            if (_template != null)
                BetterStovesPlugin.ShowPiece(_template.transform, "stove_rail", StoveLooks.Default<bool>(LookRail));
        }

        /// <summary>
        /// Same as ApplyRail, for the door pane. It reads the pane mode from the look's default,
        /// not from GlassMode directly.
        /// </summary>
        private static void ApplyGlass()
        {
            if (_template != null)
                DressPane(_template.transform, StoveLooks.Default<string>(LookGlass));
        }

        /// <summary>
        /// The game's glass is looked up only when 'game' is asked for and none is held yet, so a
        /// lookup that found nothing is tried again on the next call. The _glass passed along is
        /// the material MakeMaterials made, so it is null until the template has been built.
        /// </summary>
        internal static void DressPane(Transform root, string mode)
        {
            if (_glassGame == null && mode == "game")
                _glassGame = BetterStovesPlugin.FindGameGlass("Tiny Stove");
            BetterStovesPlugin.ApplyGlassTo(root, mode, "stove_glass", _glass, _glassGame);
        }

        public TinyStovePlugin()
        {
        }

        /// <summary>
        /// Order matters: settings are bound before PortMarks.Adopt reads the legacy values, and
        /// before LoadBundle and the patches. The patched methods read these entries, some without
        /// null checks.
        /// </summary>
        void Awake()
        {
            Instance = this;
            Log = Logger;

            // BepInEx holds the value inside 0.2–2.5 m. StoveLooks.Add then registers the entry
            // under 'tiny.chimney' for TinyStoveItem, with no change callback.
            ChimneyDefault = Config.Bind("Tiny Stove", "Chimney length (m)", 0.6f,
                new ConfigDescription(
                    "How tall the pipe stands above the stove's top. Changes at once: within 2 m of a stove you own, that stove only; " +
                    "anywhere else, every stove not set by hand and the ones for sale.",
                    new AcceptableValueRange<float>(0.2f, 2.5f)));
            LookChimney = StoveLooks.Add(Config, ChimneyDefault, "tiny.chimney", "tiny stove's chimney", typeof(TinyStoveItem), null, null);

            // When this is false, PlaceAtStoveShops is not called at all, so marked ports get no
            // stove either.
            SellAtStoveShops = Config.Bind("Tiny Stove", "Sell at the Fort", true,
                "Put a cast iron stove out beside the stock Aestrin stoves at the Fort (island 15), at the Aestrin " +
                "stove's price, and at every other port where a spot is marked for it.");
            // Starting distance for PlaceAtStoveShops. It tries this value, then steps 0.5 m
            // further each time, up to 3 m beyond it, first past the row's end and then before its
            // start.
            ShopAlong = Config.Bind("Tiny Stove", "Spot along the stove row (m)", 1f,
                "How far past the end stock stove our stove's spot is, along the same row. Move it if it lands " +
                "in something.");
            // Metres off the row, across it: only the point moves, the stove still faces in line with it.
            ShopSide = Config.Bind("Tiny Stove", "Spot sideways (m)", 0f,
                "Moves our stove's spot sideways off the row, in metres.");
            // Works as a button: Update sees it true, sets it back to false and calls Mark in the
            // same frame.
            MarkSpot = Config.Bind("Tiny Stove", "Mark the spot where I stand", false,
                "Switch on while standing in a port shop where the stove should stand for sale, facing the way its door should " +
                "face. This port's spot moves there at once and the switch goes off again; spots marked in other ports stay as they are. " +
                "Any port with a shop will do (a general goods table), so a stove can be sold in more ports than the Fort.");
            RemoveSpot = Config.Bind("Tiny Stove", "Remove the marked spot at this port", false,
                "Switch on in a port where you marked one: that mark and its stove for sale go. At the Fort the stove goes back " +
                "to its own place along the stock stove row; elsewhere it is no longer sold there. The switch goes off again.");
            // Marks hold positions in the shop's own coordinates and a yaw relative to the shop,
            // as Mark computes them. Placement therefore follows the shop transform wherever it
            // stands in the world.
            Marks = Config.Bind("Tiny Stove", "Marked spots",
                "island 15 M (Fort) scenery|-25.632|-999|68.053|57;island 9 E (dragon cliffs) scenery|-84.302|3.606|-542.734|38.7",
                "One for each port it was marked in, kept by the two switches above.");
            // A single Browsable(false) attribute shared by the legacy entries below, so settings
            // editors that honour it leave them out.
            System.ComponentModel.BrowsableAttribute H = new System.ComponentModel.BrowsableAttribute(false);
            // The one mark this mod had before is still read, once, to move it into this one - so a
            // port marked on an older version is still marked.
            UseMarked = Config.Bind("Tiny Stove", "Use the marked spot", false,
                new ConfigDescription("Old single mark, carried into Marked spots.", null, H));
            MarkedShop = Config.Bind("Tiny Stove", "Marked spot shop", "",
                new ConfigDescription("Old single mark.", null, H));
            SpotX = Config.Bind("Tiny Stove", "Marked spot x", 0f,
                new ConfigDescription("Old single mark.", null, H));
            SpotZ = Config.Bind("Tiny Stove", "Marked spot z", 0f,
                new ConfigDescription("Old single mark.", null, H));
            SpotYaw = Config.Bind("Tiny Stove", "Marked spot facing", 0f,
                new ConfigDescription("Old single mark.", null, H));
            // The old single mark stored no height.
            PortMarks.Adopt(Marks, UseMarked, MarkedShop, SpotX.Value, -999f, SpotZ.Value, SpotYaw.Value);

            // AfterFuelUpdate sets this against the game's hours for one log. A log with 200 fuel
            // counts 6 hours, so with 8 here a quarter of each burn is given back. At 6 or less,
            // nothing is given back.
            LoadHours = Config.Bind("Tiny Stove", "Hours a full load burns", 8f,
                new ConfigDescription(
                    "How long three logs last, in game hours, burnt one after another. The game's open stoves get 2 hours a log; " +
                    "a closed stove makes its wood go further. The heat on the pot is the same.",
                    new AcceptableValueRange<float>(3f, 48f)));
            // BepInEx holds it to 1–3. A log burns only while fewer than this many earlier logs in
            // its stove still have health.
            LogsAtOnce = Config.Bind("Tiny Stove", "Logs burning at once", 1,
                new ConfigDescription(
                    "How many logs burn at the same time; the rest wait their turn. The pot gets a full stock stove's heat either way, " +
                    "so this only sets how fast the wood goes: 1 = a load that lasts longest; 3 = wood burnt as fast as on the game's stoves.",
                    new AcceptableValueRange<int>(1, 3)));

            // AcceptableValueList limits the value to the three strings that DressPane passes on
            // to ApplyGlassTo.
            GlassMode = Config.Bind("Tiny Stove", "Glass pane", "clear",
                new ConfigDescription(
                    "What the door's pane is drawn with: none = no pane at all; clear = an all but invisible pane; " +
                    "game = the game's own glass as it is. Changes at once: within 2 m of a stove you own, that stove only; " +
                    "anywhere else, every stove not set by hand and the ones for sale.",
                    new AcceptableValueList<string>("none", "clear", "game")));
            // The callback re-dresses the template's pane as soon as the look changes. Any
            // exception is swallowed, so a failed re-dress does not throw out of the settings
            // event.
            LookGlass = StoveLooks.Add(Config, GlassMode, "tiny.glass", "tiny stove's glass pane", typeof(TinyStoveItem), null,
                () => { try { ApplyGlass(); } catch (Exception) { } });
            PotRail = Config.Bind("Tiny Stove", "Pot rail", true,
                "The safety rail round the top that keeps a pot from sliding off in a seaway. Switch it off for a stove ashore. " +
                "Changes at once: within 2 m of a stove you own, that stove only; anywhere else, every stove not set by hand and the ones for sale.");
            // Same pattern as the pane: a change reapplies the rail to the template at once, with
            // errors ignored.
            LookRail = StoveLooks.Add(Config, PotRail, "tiny.rail", "tiny stove's pot rail", typeof(TinyStoveItem), null,
                () => { try { ApplyRail(); } catch (Exception) { } });

            ReportShapes = Config.Bind("Tiny Stove", "Report each stove shape", true,
                "Three seconds after a stove appears, the first three write a line to the log saying where their picture, " +
                "pointing box and physics body are. For bug reports; switch off once all is well.");

            // The bundle is loaded before patching, and patches are installed even when it fails.
            // That way the save number is still filled by StandIn and saves holding the stove can
            // load.
            LoadBundle();
            try
            {
                // All patches come from one Harmony instance. If a target method cannot be found,
                // the exception stops the remaining patches and is logged once.
                var h = new Harmony(Guid);
                // The prefab list is built from the directory, so the array is enlarged first.
                h.Patch(AccessTools.Method(typeof(PrefabsDirectory), "PopulateShipItems"),
                    new HarmonyMethod(typeof(TinyStovePlugin), "BeforePopulate"),
                    new HarmonyMethod(typeof(TinyStovePlugin), "AfterPopulate"));
                // Postfix only: the log is repositioned after the game has put it in.
                h.Patch(AccessTools.Method(typeof(StoveFuelTrigger), "InsertFuel"), null,
                    new HarmonyMethod(typeof(TinyStovePlugin), "AfterInsertFuel"));
                // Prefix and postfix share __state. The prefix records the log's health before the
                // game's update, so the postfix can see how much was burnt.
                h.Patch(AccessTools.Method(typeof(StoveFuel), "Update"),
                    new HarmonyMethod(typeof(TinyStovePlugin), "BeforeFuelUpdate"),
                    new HarmonyMethod(typeof(TinyStovePlugin), "AfterFuelUpdate"));
                // Postfix on every ShipItem drop. AfterDrop passes the drop on only when the item
                // carries a TinyStoveItem.
                h.Patch(AccessTools.Method(typeof(ShipItem), "OnDrop"), null,
                    new HarmonyMethod(typeof(TinyStovePlugin), "AfterDrop"));
                Logger.LogInfo("Tiny Stove " + Version + ": armed (save number " + StoveIndex + ").");
            }
            catch (Exception e) { Logger.LogError("Tiny Stove: could not patch the game - " + e); }
        }

        void LoadBundle()
        {
            // Uses the folder of this assembly's file. If GetDirectoryName gives null, the file
            // name is looked up relative to the working directory.
            string file = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(TinyStovePlugin).Assembly.Location) ?? "", BundleFile);
            if (!System.IO.File.Exists(file))
            {
                Logger.LogError("Tiny Stove: NO BUNDLE - the file '" + BundleFile + "' must sit beside BetterStoves.dll, at " + file + ". " +
                    "Without it there is no stove, and a save that holds one will not load.");
                return;
            }
            // LoadFromFile can return null without throwing, so the null check below still runs
            // after the catch.
            try { _bundle = AssetBundle.LoadFromFile(file); }
            catch (Exception e) { Logger.LogError("Tiny Stove: bundle would not open - " + e.Message); }
            if (_bundle == null)
            {
                Logger.LogError("Tiny Stove: bundle loaded as nothing (built with the wrong Unity? Sailwind needs 2019.1.10).");
                return;
            }
            // Every .fbx asset is loaded in turn, so if the bundle holds several, the last one
            // listed is kept as _pieces.
            foreach (string name in _bundle.GetAllAssetNames())
                if (name.EndsWith(".fbx")) _pieces = _bundle.LoadAsset<GameObject>(name);
            if (_pieces == null)
            {
                Logger.LogError("Tiny Stove: the bundle holds no stove model.");
                return;
            }
            Logger.LogInfo("Tiny Stove: bundle opened, model '" + _pieces.name + "' with " + _pieces.transform.childCount + " piece(s).");
        }

        // ----- Its pieces, found inside the bundle by name ------------------------------------
        static Transform Piece(string name)
        {
            // Searches the whole model, inactive children included, and returns the first
            // transform with exactly that name. Returns null when no model was loaded.
            if (_pieces == null) return null;
            foreach (Transform t in _pieces.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        static Mesh MeshOf(string name)
        {
            // Null when the piece or its MeshFilter is missing. Callers treat null as "not in the
            // bundle".
            Transform t = Piece(name);
            MeshFilter mf = t != null ? t.GetComponent<MeshFilter>() : null;
            return mf != null ? mf.sharedMesh : null;
        }

        // ----- The patches --------------------------------------------------------------------
        static UnityEngine.GameObject _template;
        /// <summary>
        /// Created on first use by Holder. Kept inactive so the templates under it never run.
        /// </summary>
        static Transform _holder;                  // where the template is kept, switched off
        /// <summary>
        /// True only while AfterPopulate runs PopulateShipItems itself. The nested postfix sees it
        /// and returns at once.
        /// </summary>
        static bool _repopulating;
        /// <summary>
        /// Set once a build attempt has left no template. After that, BuildTemplate is never tried
        /// again and StandIn is used.
        /// </summary>
        static bool _gaveUp;
        static AssetBundle _bundle;
        static GameObject _pieces;
        /// <summary>
        /// Made once by MakeMaterials. _brass is set to the same material object as _iron.
        /// </summary>
        static Material _iron, _brass;

        /// <summary>
        /// Postfix on ShipItem.OnDrop. Errors are swallowed so a failure here cannot break the
        /// game's drop.
        /// </summary>
        public static void AfterDrop(ShipItem __instance)
        {
            try
            {
                TinyStoveItem st = __instance != null ? __instance.GetComponent<TinyStoveItem>() : null;
                if (st != null) st.ReportDrop();
            }
            catch (Exception) { }
        }

        // A log put into one of our stoves is laid lengthways beside the logs already in it.
        public static void AfterInsertFuel(StoveFuelTrigger __instance, ShipItem item)
        {
            // Lays a newly inserted log in the first free lane beside the logs already in the
            // stove.
            try
            {
                // The stove is the fuel trigger's parent. The log must already have been parented
                // under that same stove by the game's insert, or it is left alone.
                if (item == null || __instance.transform.parent == null) return;
                if (__instance.transform.parent.GetComponent<TinyStoveItem>() == null) return;   // another stove
                if (item.transform.parent != __instance.transform.parent) return;

                Transform spot = __instance.transform.parent;
                Vector3 p = __instance.transform.localPosition;
                // Three x positions are tried in order: the trigger's own, 0.085 to one side, then
                // 0.085 to the other. A position is taken when another inserted log sits within
                // 0.03 of it. If all three are taken, dx stays 0 and the log goes in the middle.
                float dx = 0f, step = 0.085f;       // either side of the trigger's own spot
                foreach (float k in new float[] { 0f, -step, step })
                {
                    bool taken = false;
                    foreach (StoveFuel o in spot.GetComponentsInChildren<StoveFuel>(true))
                        if (o.transform != item.transform && o.inserted
                            && Mathf.Abs(o.transform.localPosition.x - (p.x + k)) < 0.03f) taken = true;
                    if (!taken) { dx = k; break; }
                }
                // Turned 90 degrees about the stove's vertical axis, then scaled and moved to the
                // chosen lane.
                item.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);   // lengthways
                item.transform.localScale = Vector3.one * Mathf.Min(1f, 0.91538465f);
                item.transform.localPosition = p + new Vector3(dx, 0f, 0f);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Queues the logs in one of these stoves, so that only the oldest ones with health left
        /// are updated by the game.
        /// </summary>
        public static bool BeforeFuelUpdate(StoveFuel __instance, out float __state)
        {
            __state = -1f;
            try
            {
                // Logs that are not inserted, or that sit in other stoves, go through the game's
                // update untouched.
                if (__instance == null || !__instance.inserted || __instance.transform.parent == null) return true;
                if (__instance.transform.parent.GetComponent<TinyStoveItem>() == null) return true;
                ShipItem it = __instance.GetComponent<ShipItem>();
                TSLog me = __instance.GetComponent<TSLog>();
                // Each log gets a rising number from _logOrder the first time this prefix meets
                // it, either as itself or as a neighbour. That number is its place in the queue.
                if (me == null)
                {
                    me = __instance.gameObject.AddComponent<TSLog>();
                    me.order = ++_logOrder;
                }
                int earlier = 0;
                foreach (StoveFuel o in __instance.transform.parent.GetComponentsInChildren<StoveFuel>(true))
                {
                    if (o == null || o == __instance || !o.inserted) continue;
                    TSLog ol = o.GetComponent<TSLog>();
                    if (ol == null)
                    {
                        ol = o.gameObject.AddComponent<TSLog>();
                        ol.order = ++_logOrder;
                    }
                    ShipItem oi = o.GetComponent<ShipItem>();
                    // Only earlier logs with health left count, so a burnt-out log gives up its
                    // place. Example with 1 at once and logs numbered 4, 5 and 6: log 5 finds one
                    // earlier log and is skipped; once log 4 reaches 0, log 5 finds none and
                    // burns.
                    if (ol.order < me.order && oi != null && oi.health > 0f) earlier++;
                }
                // Returning false makes Harmony skip the game's StoveFuel.Update for this log this
                // frame. __state stays -1, so the postfix does nothing.
                if (earlier >= (LogsAtOnce != null ? LogsAtOnce.Value : 1)) return false;   // another log's turn
                // Health before the game's update. It is -1 when the log has no ShipItem, and the
                // postfix treats that as nothing to do.
                __state = it != null ? it.health : -1f;
                return true;
            }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// Gives back part of what the game's update just burnt, so a load lasts about LoadHours.
        /// </summary>
        public static void AfterFuelUpdate(StoveFuel __instance, float __state)
        {
            try
            {
                if (__state < 0f || __instance == null) return;
                ShipItem it = __instance.GetComponent<ShipItem>();
                // A log that burnt out this frame stays at zero. Nothing is given back once health
                // is gone.
                if (it == null || it.health <= 0f) return;
                float took = __state - it.health;
                if (took <= 0f) return;
                // 200 is used when the private initialFuel field cannot be read.
                float initial = 200f;
                try { initial = Traverse.Create(__instance).Field("initialFuel").GetValue<float>(); }
                catch (Exception) { }
                // Example: initialFuel 200 gives 3 × 2 = 6 hours.
                float realHours = 3f * (initial / 100f);                  // what the game charges a log of this size
                float target = LoadHours != null ? LoadHours.Value : 8f;
                // f is the share of each burn that is returned. With 6 real hours and a target of
                // 8, f = 1 − 6/8 = 0.25, so burning 1 health costs 0.75 net. A target at or below
                // the real hours clamps f to 0.
                float f = Mathf.Clamp01(1f - realHours / target);
                // Part of what was burnt is put back, so the same logs last longer.
                it.health += took * f;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Static counter behind TSLog.order. It only increases, and it is shared by every stove
        /// for the whole session.
        /// </summary>
        static int _logOrder;

        /// <summary>
        /// Prefix on PopulateShipItems. Errors are logged as a warning and never stop the game's
        /// population.
        /// </summary>
        public static void BeforePopulate(PrefabsDirectory __instance)
        {
            try
            {
                // Grows the array to StoveIndex + 1 entries (32702), and only when it is shorter.
                // This keeps the write to directory[StoveIndex] in range; a longer array is left
                // as it is.
                if (__instance != null && __instance.directory != null && __instance.directory.Length <= StoveIndex)
                    Array.Resize(ref __instance.directory, StoveIndex + 1);
            }
            catch (Exception e) { Instance.Logger.LogWarning("Tiny Stove (resize): " + e.Message); }
        }

        /// <summary>
        /// Postfix on PopulateShipItems. It ensures a template exists, claims the save number and
        /// then has the game populate again with our entry in place.
        /// </summary>
        public static void AfterPopulate(PrefabsDirectory __instance)
        {
            if (_repopulating) return;   // the run we ran ourselves, to take our number
            try
            {
                // The build is attempted once. After a failure, _gaveUp keeps later populations
                // from trying again.
                if (_template == null && !_gaveUp)
                {
                    try { _template = BuildTemplate(__instance); }
                    catch (Exception e)
                    {
                        Log.LogError("Tiny Stove: building the stove failed - " + e);
                        // Clears whatever the failed build left under the holder, so no
                        // half-dressed copy stays behind.
                        if (_holder != null)
                        {
                            List<Transform> left = new List<Transform>();
                            foreach (Transform t in _holder) left.Add(t);
                            foreach (Transform t in left) DestroyImmediate(t.gameObject);
                        }
                        _template = null;
                    }
                    _gaveUp = _template == null;
                }
                // StandIn runs whenever there is still no template. Once it succeeds, _template is
                // no longer null and the same copy is reused.
                if (_template == null) _template = StandIn(__instance);
                if (_template == null) return;                     // the missing one was logged
                GameObject there = __instance.directory[StoveIndex];
                // Another non-null prefab at our index is never overwritten. Our stove is then
                // left out of the game entirely.
                if (there != null && there != _template)
                {
                    Log.LogError("Tiny Stove: save number " + StoveIndex + " is already held by '" + there.name +
                        "' (another mod) - NOT taking it. The stove will not be in the game. Tell Merrow.");
                    return;
                }
                // The index is written, then the game's population runs again with _repopulating
                // set. The finally block clears the flag even if that run throws.
                __instance.directory[StoveIndex] = _template;
                _repopulating = true;
                try { AccessTools.Method(typeof(PrefabsDirectory), "PopulateShipItems").Invoke(__instance, null); }
                finally { _repopulating = false; }
                Log.LogInfo("Tiny Stove: the cast iron stove is in the game's prefab list at " + StoveIndex + ".");
            }
            catch (Exception e) { Log.LogError("Tiny Stove: " + e); }
        }

        // ----- Making the stove from the game's Aestrin stove ---------------------------------
        static Transform Holder()
        {
            // Returns the one holder, creating it on first use.
            if (_holder != null) return _holder;
            GameObject h = new GameObject("TinyStove templates (switched off)");
            DontDestroyOnLoad(h);
            // Inactive, so copies parented here stay inactive in the hierarchy even after
            // SetActive(true) on themselves. DontDestroyOnLoad keeps the holder and its templates
            // across scene loads.
            h.SetActive(false);
            _holder = h.transform;
            return _holder;
        }

        static GameObject Donor(PrefabsDirectory dir)
        {
            // Tries AestrinStove first and accepts it only if it carries a ShipItemStove.
            // Otherwise it takes the first stove in the directory whose name contains
            // stove_small_M, or gives null.
            GameObject g = dir.directory.Length > AestrinStove ? dir.directory[AestrinStove] : null;
            if (g != null && g.GetComponent<ShipItemStove>() != null) return g;
            foreach (GameObject o in dir.directory)
                if (o != null && o.name.Contains("stove_small_M") && o.GetComponent<ShipItemStove>() != null) return o;
            return null;
        }

        // A plain Aestrin stove under our number, so saves still load.
        static GameObject StandIn(PrefabsDirectory settlement)
        {
            // A plain copy of the stock stove under our save number, used when BuildTemplate gave
            // nothing. Saves that hold the stove can still load.
            GameObject donor = Donor(settlement);
            if (donor == null)
            {
                Instance.Logger.LogError("Tiny Stove: no Aestrin stove to stand in either - a save holding a cast iron stove will not load.");
                return null;
            }
            // Parented under the inactive holder, so the copy stays dormant as a template.
            GameObject w = Instantiate(donor, Holder(), false);
            w.name = "tiny cast iron stove (stand-in)";
            w.SetActive(true);
            // The copy keeps the donor's look and behaviour. Only its save number and the added
            // TinyStoveItem, with the default chimney length, mark it as ours.
            w.GetComponent<SaveablePrefab>().prefabIndex = StoveIndex;
            w.AddComponent<TinyStoveItem>().length = StoveLooks.Default<float>(LookChimney);
            Instance.Logger.LogError("Tiny Stove: our stove could not be built, so a plain Aestrin stove stands in under number " +
                StoveIndex + " - saves load, but the stoves look like Aestrin stoves. Put the 'tinystove' file back beside BetterStoves.dll.");
            return w;
        }

        // Removes the collider children the copy inherited, except those under the stove's triggers.
        static string StripInheritedColliders(Transform root)
        {
            // Gathers a readable name for every collider removed, for the build log line.
            System.Collections.Generic.List<string> taken = new System.Collections.Generic.List<string>();
            foreach (Collider x in root.GetComponentsInChildren<Collider>(true))
            {
                // The root's own collider, and any under the cook or fuel triggers, are kept.
                // Every other collider takes its whole GameObject with it.
                if (x == null || x.transform == root) continue;
                if (UnderTrigger(x.transform, root)) continue;
                taken.Add(x.gameObject.name + (x.gameObject.CompareTag("ItemSubcollider") ? " (sub-collider)" : ""));
                DestroyImmediate(x.gameObject);
            }
            // Gives "none" when nothing was removed, which the build log reports as it is.
            return taken.Count > 0 ? string.Join(", ", taken.ToArray()) : "none";
        }

        static bool UnderTrigger(Transform t, Transform root)
        {
            // Walks from t up to, but not including, root. A cook or fuel trigger anywhere on that
            // path counts.
            for (Transform up = t; up != null && up != root; up = up.parent)
                if (up.GetComponent<StoveCookTrigger>() != null || up.GetComponent<StoveFuelTrigger>() != null)
                    return true;
            return false;
        }

        static GameObject BuildTemplate(PrefabsDirectory dir)
        {
            // Without a bundle model there is nothing to dress the copy with. Returning null sends
            // AfterPopulate to StandIn.
            if (_pieces == null) return null;
            GameObject donor = Donor(dir);
            if (donor == null)
            {
                Instance.Logger.LogError("Tiny Stove: the game's Aestrin stove (" + AestrinStove + ", stove_small_M) was not found.");
                return null;
            }
            // Materials are made before any piece is added, because Add compares against _glass.
            MakeMaterials();
            // Copied under the inactive holder, so setting it active keeps it dormant there while
            // it is changed.
            GameObject go = Instantiate(donor, Holder(), false);
            go.name = "tiny cast iron stove";
            go.SetActive(true);
            Transform p = go.transform;
            // StripForeignBehaviours reports "none" when it took nothing off. Only otherwise is a
            // log line written.
            string foreign = BetterStovesPlugin.StripForeignBehaviours(go);
            if (foreign != "none") Instance.Logger.LogInfo("Tiny Stove: other mods' behaviours taken off the copy: " + foreign + ".");
            ShipItemStove item = go.GetComponent<ShipItemStove>();
            // The donor's value and mass are recorded for the log and left unchanged on the copy.
            string was = "donor '" + donor.name + "': value " + item.value + ", mass " + item.mass;
            item.name = ItemName;

            // The body mesh becomes the bundle's stove_iron piece, drawn with a single cast-iron
            // material.
            MeshFilter bmf = go.GetComponent<MeshFilter>();
            bmf.sharedMesh = MeshOf("stove_iron");
            ((MeshRenderer)go.GetComponent<MeshRenderer>()).sharedMaterials = new Material[] { _iron };
            // The donor's mesh collider is replaced by a single box.
            MeshCollider col = go.GetComponent<MeshCollider>();
            if (col != null) DestroyImmediate(col);
            BoxCollider box = go.GetComponent<BoxCollider>();
            if (box == null) box = go.AddComponent<BoxCollider>();
            // The collider is measured off the model's collision piece, if it has one.
            Mesh colMesh = MeshOf("stove_col");
            // The box takes the bounds of the stove_col mesh when the bundle has it, in the mesh's
            // own coordinates. Otherwise it uses the fixed size below, scaled by K.
            if (colMesh != null)
            {
                box.center = colMesh.bounds.center;
                box.size = colMesh.bounds.size;
            }
            else
            {
                box.center = new Vector3(0f, 0.27f, -0.01f) * K;
                box.size = new Vector3(0.32f, 0.54f, 0.42f) * K;
            }

            // The cook trigger kept is the one the fuel trigger points to through its private
            // cookTrigger field, or else the first one found. Every other cook trigger is
            // destroyed, leaving a single pot place.
            StoveFuelTrigger fuel = p.GetComponentInChildren<StoveFuelTrigger>(true);
            StoveCookTrigger cook = fuel != null ? Traverse.Create(fuel).Field("cookTrigger").GetValue<StoveCookTrigger>() : null;
            if (cook == null) cook = p.GetComponentInChildren<StoveCookTrigger>(true);
            foreach (StoveCookTrigger c in p.GetComponentsInChildren<StoveCookTrigger>(true))
                if (c != cook) DestroyImmediate(c.gameObject);                            // one pot place only
            // The donor's "extras" child is removed entirely, if it has one.
            Transform fx = p.Find("extras");
            if (fx != null) DestroyImmediate(fx.gameObject);
            // Runs after the triggers are settled, so only colliders outside the kept triggers are
            // stripped.
            string foreignCol = StripInheritedColliders(p);

            // The stove's slot list holds just the kept cook trigger. The trigger is then told
            // which stove it belongs to.
            item.slots = new StoveCookTrigger[] { cook };
            // The pot place's y, 0.746, sits 0.08 above TopY (0.666), the stove's top.
            cook.transform.localPosition = new Vector3(-0.013076924f, 0.746145f, -0.05884616f);
            cook.transform.localRotation = Quaternion.identity;
            cook.transform.localScale = new Vector3(0.39230773f, 0.05f, 0.39230773f);
            cook.stove = item;

            // Each Add places a bundle piece as a new child. A missing piece is logged and
            // skipped, so the stove still builds without it.
            Add(p, "stove_brass", _brass);
            Add(p, "stove_wood", _wood);
            Add(p, "stove_glass", _glass);
            Add(p, "stove_firebox", _soot);
            // The pot rail, shown or hidden by the Pot rail switch.
            Transform rail = Add(p, "stove_rail", _iron);
            // The rail is built either way and only hidden when the rail look defaults to off, so
            // ApplyRail can show it again later.
            if (rail != null && LookRail != null && !StoveLooks.Default<bool>(LookRail)) rail.gameObject.SetActive(false);
            Transform pipe = Add(p, "stove_pipe", _pipe);
            Transform cap = Add(p, "stove_cap", _pipe);
            Light door = null;
            ParticleSystem fire = null, puff = null;
            string fireWas = "";
            // The donor's light and particle systems are read from the fuel trigger's private
            // fields before the trigger's mouth is moved.
            if (fuel != null)
            {
                Traverse fuelState = Traverse.Create(fuel);
                door = fuelState.Field("light").GetValue<Light>();
                fire = fuelState.Field("fireParticles").GetValue<ParticleSystem>();
                puff = fuelState.Field("smokeParticles").GetValue<ParticleSystem>();
                Transform mouth = fuel.transform;
                mouth.localPosition = new Vector3(0f, 0.2f, -0.005f) * K;      // our own mouth
                mouth.localScale = new Vector3(0.24f, 0.32f, 0.4f) * K;
                BoxCollider mb = fuel.GetComponent<BoxCollider>();
                // A unit box centred at z 0.5 spans local z from 0 to 1. The trigger volume
                // therefore starts at the mouth and runs forward by its scale: 0.4 × K ≈ 0.523.
                if (mb != null) { mb.center = new Vector3(0f, 0f, 0.5f); mb.size = Vector3.one; }
            }
            if (fire != null)
            {
                fire.transform.localPosition = new Vector3(0f, 0.175f, -0.005f) * K;
                ParticleSystem.MainModule main = fire.main;
                ParticleSystem.ShapeModule shape = fire.shape;
                // The donor's fire settings are captured for the log before being scaled down
                // below.
                fireWas = "fire was: size " + main.startSizeMultiplier.ToString("0.###") + ", speed " + main.startSpeedMultiplier.ToString("0.###") +
                    ", life " + main.startLifetimeMultiplier.ToString("0.###") + ", radius " + shape.radius.ToString("0.###");
                main.startSizeMultiplier *= 0.5884616f;
                main.startSpeedMultiplier *= 0.6538462f;
                main.startLifetimeMultiplier *= 0.7f;
                shape.radius *= 0.45769233f;
            }
            Light glow = null;
            if (door != null)
            {
                // The light inside the firebox is made short-ranged and shadowless.
                door.range = 0.78461546f;
                door.intensity = 1.5f;
                door.shadows = LightShadows.None;

                // A second, shadow-casting point light is added in front of the door, in the same
                // colour as the inside light.
                GameObject gl = new GameObject("door glow");
                gl.transform.SetParent(p, false);
                gl.transform.localPosition = new Vector3(0f, 0.3f, -0.33f) * K;
                glow = gl.AddComponent<Light>();
                glow.type = LightType.Point;
                glow.color = door.color;
                glow.range = 5f;
                glow.intensity = 0.9f;
                glow.shadows = LightShadows.Hard;
            }

            // The dressed pieces and lights are handed to TinyStoveItem. Any that were not found
            // are passed as null.
            TinyStoveItem stoveItem = go.AddComponent<TinyStoveItem>();
            stoveItem.pipe = pipe;
            stoveItem.cap = cap;
            stoveItem.smoke = puff != null ? puff.transform : null;
            stoveItem.inside = door;
            stoveItem.glow = glow;
            // If the bundle has no stove_pipe piece, a fixed base height is used instead.
            stoveItem.pipeBaseY = pipe != null ? pipe.localPosition.y : 0.692155f;
            stoveItem.pipeMeshLength = ModelScale;
            stoveItem.length = StoveLooks.Default<float>(LookChimney);

            // The save index must stand, or no save with one of these stoves loads at all.
            go.GetComponent<SaveablePrefab>().prefabIndex = StoveIndex;

            Instance.Logger.LogInfo("Tiny Stove: built from the " + was + " (kept: the Aestrin stove's value, " +
                "mass, cooking 0.5, fuel 3); one pot place; inherited collider children stripped: " + foreignCol +
                "; " + fireWas +
                "; chimney " + stoveItem.length.ToString("0.0") + " m; collider = one box, centre " + box.center.ToString("F3") +
                " size " + box.size.ToString("F3") + "; body mesh readable " + (MeshOf("stove_iron") != null && MeshOf("stove_iron").isReadable) +
                "; Unity " + Application.unityVersion + ", game " + Application.version + ".");
            return go;
        }

        /// <summary>
        /// Builds a fresh child from the bundle piece's transform and mesh, rather than copying the
        /// bundle object.
        /// </summary>
        static Transform Add(Transform root, string piece, Material mat)
        {
            Transform src = Piece(piece);
            Mesh mesh = MeshOf(piece);
            if (src == null || mesh == null)
            {
                Instance.Logger.LogWarning("Tiny Stove: piece '" + piece + "' is not in the bundle.");
                return null;
            }
            // Takes the stove's layer, so the piece is drawn and tested like the body.
            GameObject o = new GameObject(piece) { layer = root.gameObject.layer };
            o.transform.SetParent(root, false);
            o.transform.localPosition = src.localPosition;
            o.transform.localRotation = src.localRotation;
            o.transform.localScale = src.localScale;
            o.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = o.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            // Only the glass material casts no shadow, so the pane does not darken the fire
            // inside.
            if (mat == _glass) mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return o.transform;
        }

        /// <summary>
        /// Builds every material the template uses, once per session.
        /// </summary>
        static void MakeMaterials()
        {
            // _iron is made first, so its presence shows that the whole set already exists.
            if (_iron != null) return;
            Shader std = Shader.Find("Standard");
            // Local helper: a Standard material with the given colour, metallic and smoothness.
            Material metal(Color c, float metallic, float gloss)
            {
                Material m = new Material(std) { color = c };
                m.SetFloat("_Metallic", metallic);
                m.SetFloat("_Glossiness", gloss);
                return m;
            }
            _iron = metal(Color.white, 0.42f, 0.20f);
            _iron.name = "tiny stove cast iron";
            // Albedo and normal textures are generated by CabinStovePlugin. The normal map only
            // shows with the _NORMALMAP keyword enabled.
            _iron.mainTexture = CabinStovePlugin.ScuffTexture(512, 0.050f, 0.50f);
            _iron.SetTexture("_BumpMap", CabinStovePlugin.PitNormals(256));
            _iron.SetFloat("_BumpScale", 0.12f);
            _iron.EnableKeyword("_NORMALMAP");
            _pipe = metal(new Color(0.09f, 0.088f, 0.086f), 0.4f, 0.3f); _pipe.name = "tiny stove pipe";   // a little darker than the barrel
            _brass = _iron;
            _soot = metal(new Color(0.045f, 0.035f, 0.03f), 0f, 0.02f); _soot.name = "tiny stove soot";
            _wood = metal(Color.white, 0f, 0.30f); _wood.name = "tiny stove handle wood";
            _wood.mainTexture = CabinStovePlugin.WoodTexture(256);

            // Made last, after the other materials, through the fallback chain in GlassMaterial.
            _glass = GlassMaterial();
        }

        // An all but invisible unlit pane, on the first transparent shader this build has.
        static Material UnlitPane(string owner)
        {
            // Alpha 0.015, so the pane is barely visible.
            Color tint = new Color(0.85f, 0.88f, 0.92f, 0.015f);
            // Shaders are tried in this order, and the first one that exists and is supported is
            // used. Null comes back only when none qualify.
            foreach (string shaderName in new string[] { "Unlit/Transparent", "Sprites/Default", "UI/Default",
                "Legacy Shaders/Transparent/Diffuse", "Mobile/Particles/Alpha Blended" })
            {
                Shader s = Shader.Find(shaderName);
                if (s == null || !s.isSupported) continue;
                Material m = new Material(s);
                // These two shaders get a 2×2 texture filled with the tint, so the pane's colour
                // also reaches them through the texture.
                if (shaderName == "Unlit/Transparent" || shaderName == "Mobile/Particles/Alpha Blended")
                {
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    tex.SetPixels(new Color[] { tint, tint, tint, tint });
                    tex.Apply();
                    m.mainTexture = tex;
                }
                if (m.HasProperty("_Color")) m.color = tint;
                if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", tint);
                // Queue 3000 is Unity's transparent queue, so the pane is drawn after opaque
                // geometry.
                m.renderQueue = 3000;
                m.name = owner + " glass";
                Instance.Logger.LogInfo(owner + ": glass is an unlit pane on '" + shaderName + "'.");
                return m;
            }
            return null;
        }

        // The Gallus skylight's glass, if the game has it loaded.
        static Material GallusGlass(string owner)
        {
            // Takes the first loaded material whose name begins with GAL_glass, and copies it so
            // the game's own material is not changed. Null when none is loaded.
            foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (m == null || m.shader == null || !m.name.StartsWith("GAL_glass")) continue;
                Material copy = new Material(m);
                copy.name = owner + " glass (Gallus)";
                Instance.Logger.LogInfo(owner + ": glass is the Gallus skylight's own '" + m.name + "' (" + m.shader.name +
                    ", queue " + m.renderQueue + ").");
                return copy;
            }
            return null;
        }

        /// <summary>
        /// Fallback order: the game's GAL_glass copy, then UnlitPane, then a transparent Standard
        /// material. The search through loaded materials below runs only when no Standard shader is
        /// found.
        /// </summary>
        static Material GlassMaterial()
        {
            Material found = GallusGlass("Tiny Stove");
            if (found == null) found = UnlitPane("Tiny Stove");
            if (found != null) return found;

            Shader std = Shader.Find("Standard");
            if (std != null)
            {
                Material clear = new Material(std);
                // Mode 3 with blend One / OneMinusSrcAlpha and premultiplied alpha is Standard's
                // transparent setup; ZWrite off keeps the pane from hiding what lies behind it.
                clear.SetFloat("_Mode", 3f);
                clear.SetInt("_SrcBlend", 1);
                clear.SetInt("_DstBlend", 10);
                clear.SetInt("_ZWrite", 0);
                clear.DisableKeyword("_ALPHATEST_ON");
                clear.DisableKeyword("_ALPHABLEND_ON");
                clear.EnableKeyword("_ALPHAPREMULTIPLY_ON");
                clear.renderQueue = 3000;
                clear.color = new Color(0.68f, 0.72f, 0.755f, 0.05f);
                clear.SetFloat("_Metallic", 0.03f);
                clear.SetFloat("_Glossiness", 0f);
                clear.name = "tiny stove glass";
                Instance.Logger.LogInfo("Tiny Stove: glass set like Tamsel's telescope glass (transparent, no gloss, alpha 0.05).");
                return clear;
            }

            Material source = null;
            Material glass;
            // Takes the first loaded material named with "glass" whose shader looks transparent or
            // glassy, or whose render queue is 2900 or higher.
            foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (m == null || m.shader == null) continue;
                string name = m.name.ToLowerInvariant();
                string shader = m.shader.name.ToLowerInvariant();
                if (name.Contains("glass") && (shader.Contains("transparent") || shader.Contains("glass") || m.renderQueue >= 2900))
                {
                    source = m;
                    break;
                }
            }
            if (source != null)
            {
                glass = new Material(source);
                if (glass.HasProperty("_Color")) glass.color = new Color(0.82f, 0.74f, 0.62f, 0.22f);
                Instance.Logger.LogInfo("Tiny Stove: glass copied from the game's '" + source.name + "' (" + source.shader.name + ").");
            }
            else
            {
                glass = new Material(Shader.Find("Standard"));
                glass.SetFloat("_Mode", 3f);
                glass.SetInt("_SrcBlend", 1);
                glass.SetInt("_DstBlend", 10);
                glass.SetInt("_ZWrite", 0);
                glass.DisableKeyword("_ALPHATEST_ON");
                glass.DisableKeyword("_ALPHABLEND_ON");
                glass.EnableKeyword("_ALPHAPREMULTIPLY_ON");
                glass.renderQueue = 3000;
                glass.color = new Color(0.82f, 0.74f, 0.62f, 0.22f);
                glass.SetFloat("_Glossiness", 0.92f);
                Instance.Logger.LogInfo("Tiny Stove: no glass material found in the game - Standard set to transparent.");
            }
            glass.name = "tiny stove glass";
            return glass;
        }

        static Material _wood, _soot, _glass, _pipe;

        /// <summary>
        /// Time of the next shop pass. Mark and RemoveHere set it to 0 to force a pass on the next
        /// frame.
        /// </summary>
        private float _nextShopCheck;

        /// <summary>
        /// Handles the two button settings first, each ending the frame early, then runs the
        /// three-second maintenance pass.
        /// </summary>
        void Update()
        {
            // MARK, before anything else that might fail.
            try
            {
                // Checked before the timer, so a mark takes effect in the very frame the switch is
                // turned on.
                if (MarkSpot.Value)
                {
                    MarkSpot.Value = false;       // a button
                    Mark();
                    // The old spot goes only at the end of this frame, so the shops wait for the
                    // next Update.
                    return;
                }
            }
            catch (Exception e) { Logger.LogWarning("Tiny Stove (mark): " + e.Message); }

            // Taken out, in this shop.
            try
            {
                if (RemoveSpot.Value)
                {
                    RemoveSpot.Value = false;
                    RemoveHere();
                    return;
                }
            }
            catch (Exception e) { Logger.LogWarning("Tiny Stove (remove mark): " + e.Message); }

            // Passes below run at most every three seconds.
            if (Time.time < _nextShopCheck) return;
            _nextShopCheck = Time.time + 3f;
            // Handed the save number and template on every pass, even when the template is null.
            BetterStovesPlugin.KeepInDirectory(StoveIndex, _template, "Tiny Stove");
            try { ApplyGlass(); } catch (Exception) { }
            try { ApplyRail(); } catch (Exception) { }
            try
            {
                if (SellAtStoveShops.Value && _template != null) PlaceAtStoveShops();
            }
            catch (Exception e)
            {
                Logger.LogWarning("Tiny Stove (shop): " + e.Message);
                // After a shop failure the next pass waits 30 seconds instead of 3.
                _nextShopCheck = Time.time + 30f;
            }
        }

        // ----- Marking and removing a port's spot ---------------------------------------------
        void Mark()
        {
            // Uses the main camera as the player's position and view. Without a camera, nothing
            // happens.
            Camera cam = Camera.main;
            if (cam == null) return;
            Vector3 at = cam.transform.position;
            Vector3 facing = cam.transform.forward;
            // Flattened so only the compass direction counts.
            facing.y = 0f;
            Transform shop = PortMarks.ShopNear(at, StockStoves);
            if (shop == null)
            {
                Note("Stand in a port shop to mark the spot.");
                return;
            }
            // Refused while the stove for sale at this shop is held, because the spot it stands on
            // is about to be destroyed.
            if (HeldHere(shop))
            {
                Note("Put the stove down first, then mark the spot.");
                return;
            }
            Vector3 floor = at;
            // The floor within 6 m below the camera, if found. Otherwise 1.6 m below the camera.
            float? below = BetterStovesPlugin.FloorBelow(at, 6f);
            floor.y = below.HasValue ? below.Value : at.y - 1.6f;
            // Stored in the shop's local coordinates. When looking straight up or down, the
            // flattened facing is near zero and Vector3.forward is used instead.
            Vector3 local = shop.InverseTransformPoint(floor);
            float yaw = Quaternion.LookRotation(shop.InverseTransformDirection(facing.sqrMagnitude > 0.001f ? facing.normalized : Vector3.forward),
                Vector3.up).eulerAngles.y;
            PortMark mark = new PortMark();
            mark.shop = shop.name;
            mark.x = local.x;
            mark.y = local.y;
            mark.z = local.z;
            mark.yaw = yaw;
            // Put stores the mark under this shop's name, and the config is saved at once so it
            // survives a crash.
            PortMarks.Put(Marks, mark);
            Config.Save();
            Logger.LogInfo("Tiny Stove: the spot marked at (" + local.x.ToString("0.00") + ", " + local.z.ToString("0.00") + ") in '" +
                shop.name + "', facing " + yaw.ToString("0") + " degrees (" + PortMarks.Read(Marks).Count + " port(s) marked).");
            // Destroying the spot and forgetting the shop makes PlaceAtStoveShops rebuild it on
            // the next frame's pass, since the timer is zeroed.
            foreach (Transform c in shop)
                if (c.name == SpotName) Destroy(c.gameObject);
            // Clearing this shop from _shopsDone and zeroing the timer lets PlaceAtStoveShops
            // rebuild the spot on the next pass.
            _shopsDone.Remove(shop);
            _nextShopCheck = 0f;
            Note("Cast iron stove spot marked here.");
        }

        void RemoveHere()
        {
            // Works only in a shop that PortMarks finds near the camera and that has a stored
            // mark.
            Camera cam = Camera.main;
            if (cam == null) return;
            Transform shop = PortMarks.ShopNear(cam.transform.position, StockStoves);
            PortMark mk;
            if (shop == null || !PortMarks.TryGet(Marks, shop.name, out mk))
            {
                Note("No cast iron stove spot is marked in this port.");
                return;
            }
            if (HeldHere(shop))
            {
                Note("Put the stove down first, then remove the spot.");
                return;
            }
            // After removal, a port with stock stoves gets its row spot back on the next pass, and
            // a port without them gets none.
            PortMarks.Remove(Marks, shop.name);
            Config.Save();
            Logger.LogInfo("Tiny Stove: the mark in '" + shop.name + "' removed (" + PortMarks.Read(Marks).Count + " port(s) still marked).");
            foreach (Transform c in shop)
                if (c.name == SpotName) Destroy(c.gameObject);
            _shopsDone.Remove(shop);
            _nextShopCheck = 0f;
            Note("Cast iron stove spot removed here.");
        }

        // Whether the stove for sale at this shop is in someone's hands.
        static bool HeldHere(Transform parent)
        {
            // Looks only at this shop's direct children named SpotName, and at every ShipItem
            // under them.
            foreach (Transform c in parent)
            {
                if (c.name != SpotName) continue;
                foreach (ShipItem it in c.GetComponentsInChildren<ShipItem>(true))
                    if (it != null && it.held != null) return true;
            }
            return false;
        }

        static void Note(string s)
        {
            // Errors are swallowed, for example when the notification UI does not exist yet.
            try { NotificationUi.instance.ShowNotification(s, 2f); }
            catch (Exception) { }
        }

        // ----- Selling at every stove shop ------------------------------------------------------
        // Stretches the nearest shop volume so that a marked spot lies inside it.
        private void GrowShopTo(Vector3 p)
        {
            // Nothing is changed when the point is already inside some shop area.
            if (InsideShop(p)) return;
            BoxCollider best = null;
            float bestD = float.MaxValue;
            foreach (ShopArea a in UnityEngine.Object.FindObjectsOfType<ShopArea>())
                foreach (BoxCollider t in a.GetComponents<BoxCollider>())
                {
                    if (t == null || !t.enabled) continue;
                    // The nearest enabled box of any ShopArea is chosen by the distance from the
                    // point to the box's closest point.
                    float d = (t.ClosestPoint(p) - p).magnitude;
                    if (d < bestD) { bestD = d; best = t; }
                }
            // Beyond 25 m, the point is taken as not belonging to any shop and nothing is
            // stretched.
            if (best == null || bestD > 25f)
            {
                Logger.LogWarning("Tiny Stove: the marked spot is not near a shop - the stove there would not be for sale.");
                return;
            }
            // The box is grown in its own coordinates to include the point plus 1 world metre in x
            // and z. For example, with a lossy scale of 2, pad is 0.5 local units. In y it is
            // grown only as far as the point itself.
            Vector3 lp = best.transform.InverseTransformPoint(p);
            Vector3 lo = best.center - best.size * 0.5f, hi = best.center + best.size * 0.5f;
            Vector3 pad = new Vector3(1f / Mathf.Max(0.01f, best.transform.lossyScale.x), 0f,
                                      1f / Mathf.Max(0.01f, best.transform.lossyScale.z));
            lo = Vector3.Min(lo, lp - pad);
            hi = Vector3.Max(hi, lp + pad);
            best.center = (lo + hi) * 0.5f;
            best.size = hi - lo;
            Logger.LogInfo("Tiny Stove: the shop volume stretched " + bestD.ToString("0.0") + " m to take in the marked spot.");
        }

        private const string SpotName = "tiny cast iron stove (shop spot)";

        // Whether a stove standing at 'at' would hit anything above the floor.
        private static bool OpenGround(Vector3 at, Quaternion rot)
        {
            // A box about 0.44 × 0.66 × 0.58 m, lifted so its bottom sits 0.08 above the floor
            // point. Triggers are ignored and all layers are tested.
            Vector3 half = new Vector3(0.22f, 0.33f, 0.29f);
            Collider[] inside = Physics.OverlapBox(at + Vector3.up * (half.y + 0.08f), half, rot,
                -1, QueryTriggerInteraction.Ignore);
            foreach (Collider c in inside)
            {
                if (c == null) continue;
                // Colliders whose top lies less than 0.12 above the point are taken as floor and
                // do not block.
                if (c.bounds.max.y < at.y + 0.12f) continue;   // the floor itself
                return false;
            }
            return true;
        }

        private static string ShopName(Transform parent)
        {
            // Returns the first ancestor named like an island or containing "Shipyard", else the
            // shop's own name. It is used only in log lines.
            for (Transform up = parent; up != null; up = up.parent)
                if (up.name.StartsWith("island") || up.name.Contains("Shipyard")) return up.name;
            return parent.name;
        }

        /// <summary>
        /// Shops already handled this session, so each gets at most one spot attempt. Destroyed
        /// shops are pruned at the start of every pass.
        /// </summary>
        private readonly List<Transform> _shopsDone = new List<Transform>();

        private static bool InsideShop(Vector3 p)
        {
            // True when the point lies in any enabled collider on any ShopArea.
            foreach (ShopArea a in UnityEngine.Object.FindObjectsOfType<ShopArea>())
                foreach (Collider c in a.GetComponents<Collider>())
                {
                    if (c == null || !c.enabled) continue;
                    // For a non-convex mesh collider only its bounding box is tested, since
                    // ClosestPoint does not work on non-convex mesh colliders.
                    if (c is MeshCollider mc && !mc.convex) { if (c.bounds.Contains(p)) return true; continue; }
                    // ClosestPoint returns the point itself when it lies inside, so a near-zero
                    // distance means inside.
                    if ((c.ClosestPoint(p) - p).sqrMagnitude < 1e-6f) return true;
                }
            return false;
        }

        private void PlaceAtStoveShops()
        {
            // Drops entries whose shops were destroyed, for example by a scene change.
            _shopsDone.RemoveAll(t => t == null);
            Dictionary<Transform, List<Transform>> shops = new Dictionary<Transform, List<Transform>>();
            // Groups every shop spawner that sells a stock stove by its parent, the shop.
            foreach (ShopItemSpawner sp in UnityEngine.Object.FindObjectsOfType<ShopItemSpawner>())
            {
                if (sp == null || sp.itemPrefab == null || sp.transform.parent == null) continue;
                SaveablePrefab sv = sp.itemPrefab.GetComponent<SaveablePrefab>();
                if (sv == null || Array.IndexOf(StockStoves, sv.prefabIndex) < 0) continue;
                List<Transform> spots;
                if (!shops.TryGetValue(sp.transform.parent, out spots))
                    shops[sp.transform.parent] = spots = new List<Transform>();
                spots.Add(sp.transform);
            }
            // Ports where the player marked a spot, even where no stock stove is for sale.
            foreach (var kv in PortMarks.MarkedShopsWithout(Marks, shops.Keys))
                shops[kv.Key] = kv.Value;
            foreach (var kv in shops)
            {
                Transform shop = kv.Key;
                // A shop is marked done before the attempt, so a failure is not retried until Mark
                // or RemoveHere clears it.
                if (_shopsDone.Contains(shop)) continue;      // already handled this island
                _shopsDone.Add(shop);
                bool present = false;
                foreach (Transform c in shop)
                    if (c.name == SpotName) { present = true; break; }   // already there (e.g. the stove was bought)
                if (present) continue;
                PortMark mk;
                bool marked = PortMarks.TryGet(Marks, shop.name, out mk);
                // Sorting by name fixes which spawners are first and second, so the spot lands in
                // the same place on every start.
                kv.Value.Sort((a, b) => string.CompareOrdinal(a.name, b.name));   // same spot every start, whatever order the game returns them in
                Transform first = kv.Value[0], second = kv.Value.Count > 1 ? kv.Value[1] : null;
                // The row runs from the second spawner toward the first, so "past the end" means
                // beyond the first. With a single spawner, its own right axis is used.
                Vector3 along = second != null ? first.position - second.position : first.right;
                along.y = 0;
                if (along.sqrMagnitude < 1e-4f) along = Vector3.right;
                along.Normalize();
                // Horizontal direction at right angles to the row, used for the sideways offset.
                Vector3 across = Vector3.Cross(Vector3.up, along);
                List<Vector3> others = new List<Vector3>();
                // Every spawner except the first two counts as a neighbour to keep clear of.
                foreach (ShopItemSpawner o in shop.GetComponentsInChildren<ShopItemSpawner>(true))
                    if (o != null && o.transform != first && o.transform != second)
                        others.Add(o.transform.position);
                // A place is free if no other shop item stands near it and nothing but floor is there.
                System.Func<Vector3, bool> taken = (Vector3 c) =>
                {
                    // The lambda returns true when the place is free: no neighbour within 0.9 m
                    // horizontally, and open ground there.
                    foreach (Vector3 o in others)
                    {
                        Vector3 d = o - c;
                        d.y = 0;
                        if (d.sqrMagnitude < 0.9f * 0.9f) return false;
                    }
                    return OpenGround(c, first.rotation);
                };

                Vector3 spot = Vector3.zero;
                bool ok = false;
                float offset = 0f;
                Quaternion rot = first.rotation;

                // A marked spot is used without the row search or free-space check, and the shop
                // area is stretched to include it.
                if (marked)
                {
                    spot = shop.TransformPoint(new Vector3(mk.x, mk.KnownY ? mk.y : 0f, mk.z));
                    // Without a known height, the first spawner's height is used, and the floor is
                    // searched from 1 m above instead of 0.3 m.
                    if (!mk.KnownY) spot.y = first.position.y;
                    float? floor = BetterStovesPlugin.FloorBelow(spot + Vector3.up * (mk.KnownY ? 0.3f : 1f), 4f);
                    if (floor.HasValue) spot.y = floor.Value;
                    // The stored yaw is relative to the shop, so it turns with the shop.
                    rot = shop.rotation * Quaternion.Euler(0f, mk.yaw, 0f);
                    GrowShopTo(spot);
                    ok = true;
                }

                // Example with 'Spot along' at 1: it tries 1, 1.5, 2, 2.5, 3, 3.5 and 4 m past the
                // first spawner, and stops at the first place that is inside a shop and free.
                for (float o = ShopAlong.Value; o <= ShopAlong.Value + 3f && !ok; o += 0.5f)   // past the end of the row
                {
                    Vector3 c = first.position + along * o + across * ShopSide.Value;
                    if (InsideShop(c) && taken(c)) { spot = c; ok = true; offset = o; }
                }

                if (!ok)
                    for (float o = ShopAlong.Value; o <= ShopAlong.Value + 3f && !ok; o += 0.5f)   // before its start
                    {
                        // Searches the same distances backwards from the second spawner, and
                        // records the offset as negative for the log.
                        Vector3 c = (second != null ? second.position : first.position) - along * o + across * ShopSide.Value;
                        if (InsideShop(c) && taken(c)) { spot = c; ok = true; offset = -o; }
                    }

                string nameNow = ShopName(shop);
                if (ok)
                {
                    // Lowers the spot onto the floor, 5 mm above the hit point, only when the hit
                    // lies below 0.30 m above the spot. A hit on a higher surface is ignored.
                    RaycastHit hit;
                    if (Physics.Raycast(spot + Vector3.up * 1.5f, Vector3.down, out hit, 6f, -1,
                        QueryTriggerInteraction.Ignore) && hit.point.y < spot.y + 0.30f)
                        spot.y = hit.point.y + 0.005f;     // on the floor
                }

                if (!ok)
                {
                    Logger.LogWarning("Tiny Stove: no place along the stove row at " + nameNow + " lies inside the shop - not selling there. " +
                        "Change 'Spot along the stove row' or 'Spot sideways' in F1.");
                    continue;
                }

                // The spot is a child of the shop named SpotName. That name is how later passes,
                // HeldHere, Mark and RemoveHere find it.
                GameObject spotGo = new GameObject(SpotName);
                spotGo.transform.SetParent(shop, false);
                spotGo.transform.localScale = first.localScale;
                spotGo.transform.position = spot;
                spotGo.transform.rotation = rot;

                spotGo.AddComponent<MeshFilter>();
                // It gets a mesh filter and a disabled renderer, so nothing is drawn at the spot
                // itself.
                spotGo.AddComponent<MeshRenderer>().enabled = false;
                ShopItemSpawner ours = spotGo.AddComponent<ShopItemSpawner>();
                // It sells the template at price multiplier 1, and takes the first spawner's night
                // availability.
                ours.itemPrefab = _template;
                ours.priceMult = 1f;
                ours.availableAtNight = first.GetComponent<ShopItemSpawner>().availableAtNight;
                Logger.LogInfo("Tiny Stove: a cast iron stove spot set inside the shop at " + nameNow + ", " +
                    (marked ? "at the marked spot" : Mathf.Abs(offset).ToString("0.0") + " m " +
                        (offset >= 0 ? "past" : "before") + " the stock stoves") + " (" + kv.Value.Count + " stove spot(s) there).");
            }
        }

        /// <summary>
        /// Save numbers of the stock stoves whose shop spawners mark a shop's stove row.
        /// </summary>
        private static readonly int[] StockStoves = new int[] { 105 };
    }
}
