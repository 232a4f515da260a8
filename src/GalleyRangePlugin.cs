/*
 * Adds two ship items to the game, a cooking range copied from the Aestrin stove prefab and a
 * copper boiler copied from the big pot, dresses them with meshes from an asset bundle, and puts
 * them on sale at the Fort. Awake binds the settings, loads the bundle and installs Harmony
 * patches. The patched PopulateShipItems builds both templates once and writes them into the
 * prefab directory under two fixed save numbers; if the build fails, plain donor copies are used
 * instead. The stove patches change heat, clicks and fuel only on a stove that carries GRRange.
 * Update handles the marking switches, places shop spawners when ShopWatch says placement is due,
 * and checks the directory slots every two seconds.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using AlveLia;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using UnityEngine;

namespace BetterStoves
{
    /// <summary>
    /// A cooking range for the galley, built from the game's own Aestrin stove
    /// (prefab 105), so the cooking, the firewood, the fire and the smoke work as
    /// they do there. Around it: two copper boilers (from the big pot, prefab 157),
    /// two eyes on top of the box, a spit for three over the fire, a gridiron and
    /// five hooks in the smoke. Range and boilers are sold at the Fort.
    /// </summary>
    public class GalleyRangePlugin : MonoBehaviour
    {
        /// <summary>
        /// Also serves as the Harmony instance id in Awake.
        /// </summary>
        public const string Guid = "com.alsatra.sailwind.galleyrange";
        /// <summary>
        /// Appears only in the log line written after patching.
        /// </summary>
        public const string Version = "1.0.20";

        // Free slots in the game's prefab directory; these are the save numbers.
        internal const int RangeIndex = 32702;
        /// <summary>
        /// The higher of the two save numbers: BeforePopulate grows the directory to BoilerIndex +
        /// 1 entries so that both indices fit.
        /// </summary>
        internal const int BoilerIndex = 32703;

        private const int AestrinStove = 105;
        private const int BigPot = 157;
        /// <summary>
        /// Looked for in the folder that holds this assembly.
        /// </summary>
        private const string BundleFile = "galleyrange";

        /// <summary>
        /// Static handles set in Awake so the static patch methods can log.
        /// </summary>
        internal static GalleyRangePlugin Instance;
        internal static ManualLogSource Log;
        /// <summary>
        /// Bound in Awake and also filed with StoveLooks under their own keys.
        /// </summary>
        internal static ConfigEntry<float> ChimneyLength;
        internal static ConfigEntry<float> CowlFacing;

        /// <summary>
        /// Feed the search along the stock stove row in PlaceAtFort when UseMarked is off.
        /// </summary>
        internal static ConfigEntry<float> ShopAlong, ShopSide;
        /// <summary>
        /// X and Z are in the Fort scenery's local frame, and the yaw is in degrees relative to
        /// that frame's rotation; Mark writes them and PlaceAtFort reads them.
        /// </summary>
        internal static ConfigEntry<float> SpotX, SpotZ, SpotYaw;
        /// <summary>
        /// The same three values for the boilers, used only while BoilersMarked is on.
        /// </summary>
        internal static ConfigEntry<float> BoilerSpotX, BoilerSpotZ, BoilerSpotYaw;
        /// <summary>
        /// MarkRange and MarkBoilers act as one-shot switches: Update turns each off again in the
        /// same frame it finds it on.
        /// </summary>
        internal static ConfigEntry<bool> CowlFromWind, SpitTurns, SellAtFort, UseMarked, MarkRange, MarkBoilers, BoilersMarked;
        // The chimney settings, filed with the settings that change how a stove looks.
        internal static StoveLooks.Look LookChimney, LookCowlWind, LookCowlFacing;
        /// <summary>
        /// Firewood is copied into the fuel trigger's maxFuel when the range is built; LogsAtOnce
        /// is read on every fuel update.
        /// </summary>
        internal static ConfigEntry<int> Firewood, LogsAtOnce;
        /// <summary>
        /// BoilerCapacity is written into the boiler template's capacity at build time;
        /// BoilersForSale sets how many boiler spawners PlaceAtFort tries to add.
        /// </summary>
        internal static ConfigEntry<int> BoilerCapacity, BoilersForSale;
        /// <summary>
        /// Copied into the templates' value only when they are built, so a change takes effect on
        /// the next game start.
        /// </summary>
        internal static ConfigEntry<int> Price, BoilerPrice;

        // ---- the range: a live Aestrin stove, done up --------------------
        private static GameObject _range;     // the range template
        /// <summary>
        /// Both templates are clones held under _holder. BoilerSpotsIn counts spawners by comparing
        /// their prefab with _boiler by reference.
        /// </summary>
        private static GameObject _boiler;    // the boiler template
        /// <summary>
        /// Inactive, so the clones under it neither run nor render.
        /// </summary>
        private static Transform _holder;     // switched-off parent of the build

        // ---- the built model (the 'galleyrange' bundle) -------------------
        // The range's and the boiler's meshes, shipped as a Unity asset bundle.
        // Only the meshes come out of the bundle; the materials are made here.
        private static AssetBundle _bundle;
        /// <summary>
        /// The root of the first .fbx model found in the bundle; Piece searches its children by
        /// name.
        /// </summary>
        private static GameObject _pieces;    // the pieces, in one bundle's drawing space
        /// <summary>
        /// Created together by MakeMaterials, which treats a null _iron as "not made yet".
        /// </summary>
        private static Material _iron, _dark, _copper, _pipeMat;
        /// <summary>
        /// Made by MakeCoalMaterials when the range is built.
        /// </summary>
        internal static Material _coalMat, _ashMat;
        /// <summary>
        /// Set in MakeCoalMaterials to an orange scaled by 1.6, and used as the coal material's
        /// emission colour.
        /// </summary>
        internal static Color CoalGlow;  // the grains' glow
        /// <summary>
        /// A counter that only grows. Each log gets the next value when it first needs an order,
        /// and it is passed by ref to StoveLogs.Of.
        /// </summary>
        private static int _logOrder;        // logs stack in the order they went in

        // ---- the shop --------------------------------------------------
        internal const int MaxBoilersPerPort = 2;

        /// <summary>
        /// Time.time after which Update runs its next two-second directory check.
        /// </summary>
        private float _nextShopCheck;
        /// <summary>
        /// The range spawner at the Fort. While it exists, PlaceAtFort does nothing. A destroyed
        /// Unity object compares equal to null, so a reloaded scene makes placement run again.
        /// </summary>
        private Transform _spot;
        /// <summary>
        /// Together with _refusedScen, this records that placement failed for one particular
        /// scenery object, so the attempt is not repeated until that object is replaced.
        /// </summary>
        private bool _spotRefused;
        private GameObject _refusedScen;
        /// <summary>
        /// Looked up with GameObject.Find by both Mark and PlaceAtFort.
        /// </summary>
        private const string FortScenery = "island 15 M (Fort) scenery";
        /// <summary>
        /// Mark and PlaceAtFort find the existing range spawner by this name.
        /// </summary>
        private const string SpotName = "galley range (shop spot)";
        /// <summary>
        /// Decides when Update should try placement: Due is polled, Now asks for an early try and
        /// Later puts the next try off by the given seconds.
        /// </summary>
        private readonly ShopWatch _shops = new ShopWatch();

        /// <summary>
        /// 0.345 until BuildBoiler replaces it with the height of the bundle's rim above the pot
        /// mesh.
        /// </summary>
        internal static float BoilerTopY = 0.345f;

        ConfigFile Config
        {
            // Settings go into the file shared with BetterStovesPlugin.
            get { return BetterStovesPlugin.Cfg; }
        }

        ManualLogSource Logger
        {
            // Logging goes through the main plugin's log source.
            get { return BetterStovesPlugin.Log; }
        }

        internal static GameObject BoilerTemplate
        {
            get { return _boiler; }
        }

        /// <summary>
        /// All settings are bound before any patch is installed, because the patch methods read
        /// Price, Firewood, LogsAtOnce and the other settings as soon as the game calls them.
        /// </summary>
        void Awake()
        {
            Instance = this;
            Log = Logger;
            // Limited to 0.3–8 m by the acceptable range.
            ChimneyLength = Config.Bind("Galley Range", "Chimney length (m)", 1.2f,
                new ConfigDescription("How tall the flue stands above the hood. Up to 8 m, so it reaches the deck from the hold or the roof from a ground floor. Changes at once: within 2 m of a stove you own, that stove only; anywhere else, every stove not set by hand and the ones for sale.", new AcceptableValueRange<float>(0.3f, 8f)));
            CowlFromWind = Config.Bind("Galley Range", "Cowl turns from the wind", false,
                "The bend at the top of the flue turns its mouth away from the wind, as the real one was turned by hand. Off: it points where Cowl facing says. Changes at once: within 2 m of a stove you own, that stove only; anywhere else, every stove not set by hand and the ones for sale.");
            CowlFacing = Config.Bind("Galley Range", "Cowl facing (degrees)", 0f,
                new ConfigDescription("Which way the bend at the top of the flue points, so you can aim it at the stern however the range stands: 0 = toward the front of the range (the grill), 90 = to its right, 180 = behind it, 270 = to its left. Changes at once: within 2 m of a stove you own, that stove only; anywhere else, every stove not set by hand and the ones for sale.", new AcceptableValueRange<float>(0f, 360f)));
            // Files the setting with StoveLooks under its key and against the GRRange type.
            LookChimney = StoveLooks.Add(Config, ChimneyLength, "range.chimney", "galley range's chimney", typeof(GRRange), null, null);
            LookCowlWind = StoveLooks.Add(Config, CowlFromWind, "range.cowlwind", "galley range's cowl turning from the wind", typeof(GRRange), null, null);
            LookCowlFacing = StoveLooks.Add(Config, CowlFacing, "range.cowlfacing", "galley range's cowl facing", typeof(GRRange), null, null);
            SpitTurns = Config.Bind("Galley Range", "Spit turns", true,
                "The spit turns while the fire is lit, and whatever is on it turns with it.");
            // Limited to 3–24. It reaches the game only as maxFuel on the built range.
            Firewood = Config.Bind("Galley Range", "Firewood it holds", 12,
                new ConfigDescription("Pieces of firewood the firebox takes (read when the game starts). A log burns 2 game-hours; 12 is a day and a night.",
                    new AcceptableValueRange<int>(3, 24)));
            // Limited to 1–3. BeforeFuelUpdate lets a log's Update run only while fewer logs than
            // this are ahead of it.
            LogsAtOnce = Config.Bind("Galley Range", "Logs burning at once", 1,
                new ConfigDescription("How many logs burn at the same time; the rest wait their turn. The pots get a full stock stove's heat either way, so this only sets how fast the wood goes: 1 = a load that lasts longest; 3 = wood burnt as fast as on the game's stoves.",
                    new AcceptableValueRange<int>(1, 3)));
            // Read once, when the range template is built.
            Price = Config.Bind("Galley Range", "Range price", 7500,
                "The range's price before the local rate (read when the game starts). The Aestrin stove is 2600.");
            // Limited to 20–120 and copied into the boiler template when it is built.
            BoilerCapacity = Config.Bind("Galley Range", "Boiler capacity (units of water)", 30,
                new ConfigDescription("The game's pot holds 10, its big pot 20 and a barrel 60 (read when the game starts). A boiler holding more than this is trimmed to it when loaded, its soup as strong as before.",
                    new AcceptableValueRange<int>(20, 120)));
            BoilerPrice = Config.Bind("Galley Range", "Boiler price", 600,
                "A copper boiler's price before the local rate (read when the game starts). The big pot is 250.");
            SellAtFort = Config.Bind("Galley Range", "Sell at the Fort", true,
                "Put a galley range and its boilers out beside the stock Aestrin stoves at the Fort (island 15).");
            BoilersForSale = Config.Bind("Galley Range", "Boilers for sale", 2,
                new ConfigDescription("How many copper boilers stand for sale beside the range.",
                    new AcceptableValueRange<int>(0, 4)));
            // The row search starts at this distance and tries up to 4 m further in 0.5 m steps.
            ShopAlong = Config.Bind("Galley Range", "Spot along the stove row (m)", 2.6f,
                "How far past the end stock stove the range's spot is, along the row. If that lands outside the shop the mod looks further along by itself.");
            ShopSide = Config.Bind("Galley Range", "Spot sideways (m)", 0f,
                "Moves the range's spot sideways off the row.");
            // Turned back off in Update as soon as it is seen switched on; Mark then records the
            // spot.
            MarkRange = Config.Bind("Galley Range", "Mark the range spot where I stand", false,
                "Switch on while standing at the Fort where the range should stand for sale, facing the way its front should face. The spot moves there at once and the switch goes off again.");
            MarkBoilers = Config.Bind("Galley Range", "Mark the boiler spot where I stand", false,
                "Switch on while standing where the copper boilers should stand (they line up to your right). Until marked, they stand to the range's right.");
            // Passed as a tag on the internal entries so that settings screens which honour it can
            // hide them; the values stay in the file.
            BrowsableAttribute hidden = new BrowsableAttribute(false);
            // Defaults to true, so the default coordinates below are used from the start.
            UseMarked = Config.Bind("Galley Range", "Use the marked spots", true,
                new ConfigDescription("Set by the marks above. Off = the spots are found along the stock stove row.", null, hidden));
            BoilersMarked = Config.Bind("Galley Range", "Boiler spot marked", true,
                new ConfigDescription("Set by the boiler mark.", null, hidden));
            // The defaults are a ready spot in the Fort's frame; a mark replaces them.
            SpotX = Config.Bind("Galley Range", "Marked range spot x", -25.92519f,
                new ConfigDescription("In the Fort's own frame, set by the mark.", null, hidden));
            SpotZ = Config.Bind("Galley Range", "Marked range spot z", 69.82944f,
                new ConfigDescription("In the Fort's own frame, set by the mark.", null, hidden));
            SpotYaw = Config.Bind("Galley Range", "Marked range spot facing", 44.53194f,
                new ConfigDescription("Set by the mark.", null, hidden));
            BoilerSpotX = Config.Bind("Galley Range", "Marked boiler spot x", -27.25f,
                new ConfigDescription("In the Fort's own frame, set by the boiler mark.", null, hidden));
            BoilerSpotZ = Config.Bind("Galley Range", "Marked boiler spot z", 68.58f,
                new ConfigDescription("In the Fort's own frame, set by the boiler mark.", null, hidden));
            BoilerSpotYaw = Config.Bind("Galley Range", "Marked boiler spot facing", 50f,
                new ConfigDescription("Set by the boiler mark.", null, hidden));

            LoadBundle();

            try
            {
                // A single Harmony instance, keyed by Guid, carries every patch.
                Harmony h = new Harmony(Guid);
                // The prefix grows the directory array and the postfix fills the two new slots.
                h.Patch(AccessTools.Method(typeof(PrefabsDirectory), "PopulateShipItems"),
                    prefix: new HarmonyMethod(typeof(GalleyRangePlugin), "BeforePopulate"),
                    postfix: new HarmonyMethod(typeof(GalleyRangePlugin), "AfterPopulate"));
                // Cooking on a range is done entirely by the prefix; other stoves keep the stock
                // method.
                h.Patch(AccessTools.Method(typeof(ShipItemStove), "AddHeat"),
                    prefix: new HarmonyMethod(typeof(GalleyRangePlugin), "BeforeAddHeat"));
                h.Patch(AccessTools.Method(typeof(ShipItemStove), "OnItemClick"),
                    prefix: new HarmonyMethod(typeof(GalleyRangePlugin), "BeforeStoveClick"));
                // Cook-trigger entry and soup seating are handled by GRSlot.
                h.Patch(AccessTools.Method(typeof(StoveCookTrigger), "OnTriggerEnter"),
                    prefix: new HarmonyMethod(typeof(GRSlot), "BeforeTriggerEnter"));
                h.Patch(AccessTools.Method(typeof(CookableFoodSoup), "UpdatePosition"),
                    postfix: new HarmonyMethod(typeof(GRSlot), "AfterSoupSeat"));
                // Holds back the Update of logs waiting their turn in a range.
                h.Patch(AccessTools.Method(typeof(StoveFuel), "Update"),
                    prefix: new HarmonyMethod(typeof(GalleyRangePlugin), "BeforeFuelUpdate"));
                h.Patch(AccessTools.Method(typeof(ShipItemSoup), "OnItemClick"),
                    prefix: new HarmonyMethod(typeof(GalleyRangePlugin), "BeforeSoupClick"));
                h.Patch(AccessTools.Method(typeof(ShipItemSoup), "AllowOnItemClick"),
                    postfix: new HarmonyMethod(typeof(GalleyRangePlugin), "AfterSoupAllowClick"));
                h.Patch(AccessTools.Method(typeof(ShipItemSoup), "OnAltHeld"),
                    prefix: new HarmonyMethod(typeof(GalleyRangePlugin), "BeforeSoupAltHeld"));
                // Places each new log on a free spot in the firebox pile.
                h.Patch(AccessTools.Method(typeof(StoveFuelTrigger), "InsertFuel"),
                    postfix: new HarmonyMethod(typeof(GalleyRangePlugin), "AfterInsertFuel"));

                // The remaining patches, on liquids, bottles and saving, go to SoupMug.
                h.Patch(AccessTools.Method(typeof(Liquids), "GetLiquidName"),
                    prefix: new HarmonyMethod(typeof(SoupMug), "BeforeLiquidName"));
                h.Patch(AccessTools.Method(typeof(Liquids), "GetLiquidHydration"),
                    prefix: new HarmonyMethod(typeof(SoupMug), "BeforeLiquidHydration"));
                h.Patch(AccessTools.Method(typeof(Liquids), "GetLiquidAlcohol"),
                    prefix: new HarmonyMethod(typeof(SoupMug), "BeforeLiquidAlcohol"));
                h.Patch(AccessTools.Method(typeof(ShipItemBottle), "Drink"),
                    prefix: new HarmonyMethod(typeof(SoupMug), "BeforeDrink"),
                    postfix: new HarmonyMethod(typeof(SoupMug), "AfterDrink"));
                h.Patch(AccessTools.Method(typeof(ShipItemBottle), "UpdateLookText"),
                    postfix: new HarmonyMethod(typeof(SoupMug), "AfterLookText"));
                h.Patch(AccessTools.Method(typeof(ShipItemBottle), "OnItemClick"),
                    postfix: new HarmonyMethod(typeof(SoupMug), "AfterBottleClick"));
                h.Patch(AccessTools.Method(typeof(SaveablePrefab), "PrepareSaveData"),
                    postfix: new HarmonyMethod(typeof(SoupMug), "AfterPrepareSave"));
                h.Patch(AccessTools.Method(typeof(SaveablePrefab), "Load"),
                    postfix: new HarmonyMethod(typeof(SoupMug), "AfterPrefabLoad"));
                // Reached only if every patch above succeeded. Any exception jumps to the catch
                // below and skips the remaining patches.
                Logger.LogInfo("Galley Range " + Version + ": armed (save numbers " + RangeIndex + " range, " + BoilerIndex + " boiler).");
                // Wrapped in its own try, so a failure here produces only a warning and leaves the
                // other patches in place.
                try { BoilerHook.Arm(h, "copper boiler"); }
                catch (Exception e) { Logger.LogWarning("Galley Range (hooks): " + e.Message); }
            }
            catch (Exception e)
            {
                // Patches installed before the exception remain applied.
                Logger.LogError("Galley Range: could not patch the game - " + e);
            }
        }

        /// <summary>
        /// The bundle next to the dll; the fallback is the plain stove and big pot.
        /// </summary>
        void LoadBundle()
        {
            // If the assembly location has no directory, the empty string makes the path relative
            // to the working directory.
            string file = Path.Combine(Path.GetDirectoryName(typeof(GalleyRangePlugin).Assembly.Location) ?? "", BundleFile);
            // With no file, _bundle and _pieces both stay null.
            if (!File.Exists(file))
            {
                Logger.LogError("Galley Range: NO BUNDLE - the file 'galleyrange' must sit beside BetterStoves.dll, at " + file +
                    ". Without it the range and the boilers stand in as a plain Aestrin stove and big pot.");
                return;
            }
            // LoadFromFile can either throw or return null, so both outcomes are checked.
            try { _bundle = AssetBundle.LoadFromFile(file); }
            catch (Exception e) { Logger.LogError("Galley Range: bundle would not open - " + e.Message); }
            if (_bundle == null)
            {
                Logger.LogError("Galley Range: bundle loaded as nothing (built with the wrong Unity? Sailwind needs 2019.1.10).");
                return;
            }
            // Every .fbx asset is loaded, and the last one listed becomes _pieces.
            foreach (string name in _bundle.GetAllAssetNames())
                if (name.EndsWith(".fbx")) _pieces = _bundle.LoadAsset<GameObject>(name);
            if (_pieces == null) { Logger.LogError("Galley Range: the bundle holds no model."); return; }
            Logger.LogInfo("Galley Range: bundle opened, model '" + _pieces.name + "' with " + _pieces.transform.childCount + " piece(s).");
        }

        /// <summary>A named piece out of the bundle, or null.</summary>
        static Transform Piece(string name)
        {
            // GetComponentsInChildren includes the root and inactive children; the first match in
            // hierarchy order wins.
            if (_pieces == null) return null;
            foreach (Transform t in _pieces.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        /// <summary>A named piece's mesh, or null.</summary>
        static Mesh MeshOf(string name)
        {
            // Null if the piece is absent or has no MeshFilter.
            Transform t = Piece(name);
            MeshFilter f = t != null ? t.GetComponent<MeshFilter>() : null;
            return f != null ? f.sharedMesh : null;
        }

        /// <summary>
        /// A named piece's local position in the bundle's drawing, or the
        /// fallback when the bundle lacks it.
        /// </summary>
        static Vector3 Mark(string name, Vector3 fallback)
        {
            // Returns the piece's position relative to its parent in the model. Callers use it as
            // a position in the range's own frame; for example, cp_eye_a falls back to (0, 1.393,
            // 0).
            Transform t = Piece(name);
            return t != null ? t.localPosition : fallback;
        }

        /// <summary>
        /// The range's materials: scuffed iron, dark iron, the flue and copper.
        /// </summary>
        static void MakeMaterials()
        {
            // Runs its body once, because all four materials are made together and _iron is the
            // guard.
            if (_iron != null) return;
            Shader std = Shader.Find("Standard");
            // Each material gets its colour, metallic value and smoothness (the Standard shader's
            // _Glossiness).
            Func<Color, float, float, string, Material> make = delegate(Color c, float metal, float gloss, string n)
            {
                Material m = new Material(std) { color = c };
                m.SetFloat("_Metallic", metal);
                m.SetFloat("_Glossiness", gloss);
                m.name = n;
                return m;
            };
            // The scuff and pits textures are shared with the cabin stove.
            Texture2D scuff = CabinStovePlugin.SharedScuff();
            Texture2D pits = CabinStovePlugin.SharedPits();
            _iron = make(Color.white, 0.42f, 0.20f, "galley range iron");
            _dark = make(new Color(0.72f, 0.72f, 0.72f), 0.40f, 0.14f, "galley range dark iron");
            // Both irons tile the scuff texture 3×3 and use the pits texture as a normal map at
            // strength 0.12. The _NORMALMAP keyword is what makes Standard use that map.
            foreach (Material m in new[] { _iron, _dark })
            {
                m.mainTexture = scuff;
                m.mainTextureScale = new Vector2(3f, 3f);
                m.SetTexture("_BumpMap", pits);
                m.SetFloat("_BumpScale", 0.12f);
                m.EnableKeyword("_NORMALMAP");
            }
            _pipeMat = make(new Color(0.09f, 0.088f, 0.085f), 0.45f, 0.16f, "galley range flue");
            // TextureLook tags the flue and copper materials under their own keys.
            TextureLook.TagMat(_pipeMat, "bs_pipe");
            _copper = make(new Color(0.55f, 0.30f, 0.17f), 0.9f, 0.45f, "galley range copper");
            TextureLook.TagMat(_copper, "bs_copper");
        }

        /// <summary>
        /// The directory is grown first so the two save numbers fit in it.
        /// </summary>
        public static void BeforePopulate(PrefabsDirectory __instance)
        {
            try
            {
                // The array only ever grows. For example, a length of 500 becomes 32704;
                // Array.Resize keeps the existing entries and pads the rest with null.
                if (__instance != null && __instance.directory != null && __instance.directory.Length <= BoilerIndex)
                    Array.Resize(ref __instance.directory, BoilerIndex + 1);
            }
            catch (Exception e) { Log.LogWarning("Galley Range (resize): " + e.Message); }
        }

        /// <summary>
        /// True while AfterPopulate re-runs PopulateShipItems itself, so the nested postfix returns
        /// at once instead of recursing.
        /// </summary>
        static bool _repopulating;
        /// <summary>
        /// Set after a failed build. From then on no build is tried again this session, and Update
        /// stops placing the items at the Fort.
        /// </summary>
        static bool _gaveUp;

        public static void AfterPopulate(PrefabsDirectory __instance)
        {
            // The nested call made below must not build or repopulate again.
            if (_repopulating) return;
            try
            {
                // Only the template that is still missing is built.
                if (_range == null || _boiler == null)
                {
                    // Tried once. Tried every frame, a failure floods the log and
                    // the item list is rebuilt twice over every time the game
                    // repopulates it.
                    if (!_gaveUp)
                    {
                        try
                        {
                            if (_range == null) _range = BuildRange(__instance);
                            if (_boiler == null) _boiler = BuildBoiler(__instance);
                        }
                        catch (Exception e) { Log.LogError("Galley Range: building failed - " + e); }
                        // Either template missing counts as a failure of the pair.
                        if (_range == null || _boiler == null)
                        {
                            _gaveUp = true;
                            // The pair is taken whole, or not at all, on every
                            // later pass too.
                            if (_holder != null)
                            {
                                List<Transform> leftovers = new List<Transform>();
                                // The children are copied to a list first, because destroying them
                                // while enumerating the holder would change the enumeration.
                                foreach (Transform t in _holder) leftovers.Add(t);
                                foreach (Transform t in leftovers) DestroyImmediate(t.gameObject);
                            }
                            _range = null; _boiler = null;
                        }
                    }
                }
                // Whatever a half-built range and a stand-in can still do:
                // a save holding either of the two numbers must load.
                if (_range == null) _range = StandIn(__instance, AestrinStove, RangeIndex, "stove_small_M", "galley range (stand-in)");
                if (_boiler == null) _boiler = StandIn(__instance, BigPot, BoilerIndex, "pot big", "copper boiler (stand-in)");
                // Counts only the slots filled on this pass.
                int done = 0;
                if (Slot(__instance, RangeIndex, _range)) done++;
                if (Slot(__instance, BoilerIndex, _boiler)) done++;
                if (done > 0)
                {
                    // The game's population is run again now that the new entries are in the
                    // array. The finally block clears the flag even if that call throws.
                    _repopulating = true;
                    try { AccessTools.Method(typeof(PrefabsDirectory), "PopulateShipItems").Invoke(__instance, null); }
                    finally { _repopulating = false; }
                    Log.LogInfo("Galley Range: " + done + " item(s) in the game's prefab list (" + RangeIndex + " range, " + BoilerIndex + " boiler).");
                }
            }
            catch (Exception e) { Log.LogError("Galley Range: " + e); }
        }

        /// <summary>
        /// One slot in the directory: taken if it is free, left alone if another
        /// mod holds it - and said so.
        /// </summary>
        static bool Slot(PrefabsDirectory dir, int idx, GameObject tpl)
        {
            // A missing template takes nothing.
            if (tpl == null) return false;
            GameObject held = dir.directory[idx];
            // A slot holding a different object is reported and left untouched.
            if (held != null && held != tpl)
            {
                Log.LogError("Galley Range: save number " + idx + " is already held by '" + held.name +
                    "' (another mod) - NOT taking it. Tell Jordan.");
                return false;
            }
            // Already ours: this returns false so that done stays 0 and a later pass does not
            // repopulate again.
            if (held == tpl) return false;
            dir.directory[idx] = tpl;
            return true;
        }

        /// <summary>
        /// The switched-off parent the built templates wait in, kept across
        /// scene loads.
        /// </summary>
        static Transform Holder()
        {
            // Created once and then reused.
            if (_holder != null) return _holder;
            GameObject g = new GameObject("GalleyRange templates (switched off)");
            // DontDestroyOnLoad keeps the templates across scene loads. With the holder inactive,
            // the clones under it are inactive in the hierarchy even though each clone is set
            // active itself.
            DontDestroyOnLoad(g);
            g.SetActive(false);
            _holder = g.transform;
            return _holder;
        }

        /// <summary>
        /// A live prefab to copy: the donor's own slot if it still holds it, else
        /// any entry whose name carries <paramref name="nameBit"/> and which has
        /// the script the mod needs.
        /// </summary>
        static GameObject Donor(PrefabsDirectory dir, int idx, string nameBit, System.Type must)
        {
            // Guards against a directory shorter than the donor index.
            GameObject d = idx < dir.directory.Length ? dir.directory[idx] : null;
            if (d != null && d.GetComponent(must) != null) return d;
            // Falls back to the first entry in directory order whose name contains nameBit and
            // which carries the required script.
            foreach (GameObject g in dir.directory)
                if (g != null && g.name.Contains(nameBit) && g.GetComponent(must) != null) return g;
            return null;
        }

        /// <summary>
        /// A complete stock prefab under our own number, for when the mod's own
        /// build (the bundle and all) has failed or is missing: a save that owns
        /// a range or a boiler must still load.
        /// </summary>
        static GameObject StandIn(PrefabsDirectory dir, int donorIdx, int ourIdx, string nameBit, string name)
        {
            // The stove index requires ShipItemStove; any other index requires ShipItemSoup.
            GameObject donor = Donor(dir, donorIdx, nameBit,
                donorIdx == AestrinStove ? (System.Type)typeof(ShipItemStove) : typeof(ShipItemSoup));
            if (donor == null)
            {
                Log.LogError("Galley Range: no '" + nameBit + "' to stand in for " + ourIdx +
                    " - a save holding it will not load.");
                return null;
            }
            GameObject g = Instantiate(donor, Holder(), false);
            g.name = name;
            // Active itself, but still inactive in the hierarchy under the holder; copies that the
            // game makes from it elsewhere start active.
            g.SetActive(true);
            // Without this, the copy would save under the donor's number instead of ours.
            g.GetComponent<SaveablePrefab>().prefabIndex = ourIdx;
            Log.LogError("Galley Range: '" + name + "' stands in under number " + ourIdx +
                    " - saves load, but it looks like the game's own. Put the 'galleyrange' file back beside BetterStoves.dll.");
            return g;
        }

        /// <summary>
        /// The range: a copy of the Aestrin stove with the bundle's model on it,
        /// two boiler places, two eyes, a spit for three over the fire, a
        /// gridiron, five smoking hooks, a hearth glow and a bed of coals.
        /// </summary>
        static GameObject BuildRange(PrefabsDirectory dir)
        {
            // No piece, no build: the range is the model, not stock geometry
            // with a new price.
            if (_pieces == null) return null;
            // Prefers slot 105, then any entry named like the small stove that carries
            // ShipItemStove.
            GameObject donor = Donor(dir, AestrinStove, "stove_small_M", typeof(ShipItemStove));
            if (donor == null) { Log.LogError("Galley Range: the game's Aestrin stove (105) was not found."); return null; }
            MakeMaterials();

            // The clone sits under the inactive holder, so none of its scripts run while it is
            // being rebuilt.
            GameObject g = Instantiate(donor, Holder(), false);
            g.name = "galley range";
            g.SetActive(true);
            Transform root = g.transform;

            // Whatever was stripped off the copy, named.
            string taken = BetterStovesPlugin.StripForeignBehaviours(g);
            if (taken != "none")
                Log.LogInfo("Galley Range: other mods' behaviours taken off the copy: " + taken + ".");

            ShipItemStove stove = g.GetComponent<ShipItemStove>();
            ShipItem it = stove;
            it.name = "galley range";
            // Price is copied in at build time.
            it.value = Price.Value;
            it.mass = 400f;
            it.holdDistance = 1.9f;
            it.furniturePlaceHeight = 0.05f;
            Mesh box = MeshOf("range_iron");
            Mesh collide = MeshOf("range_col");
            // Destroy is deferred, but the template is dropped at once because null is returned.
            if (box == null || collide == null) { Log.LogError("Galley Range: the bundle has no range_iron / range_col."); Destroy(g); return null; }
            g.GetComponent<MeshFilter>().sharedMesh = box;
            g.GetComponent<MeshRenderer>().sharedMaterials = new[] { _iron };
            // Removed immediately so that the BoxCollider set up below is the only collider on the
            // body.
            MeshCollider cap = g.GetComponent<MeshCollider>();
            if (cap != null) DestroyImmediate(cap);
            // Every collider child the stock stove carried goes, except those
            // under a cook trigger or the fuel trigger.
            List<string> taken2 = new List<string>();
            // Includes inactive children and skips the root's own colliders.
            foreach (Collider c in root.GetComponentsInChildren<Collider>(true))
            {
                if (c == null || c.transform == root) continue;
                bool keep = false;
                // Walks from the collider up to, but not including, the root. The collider is kept
                // if it or any parent on that path carries a cook or fuel trigger.
                for (Transform up = c.transform; up != null && up != root; up = up.parent)
                    if (up.GetComponent<StoveCookTrigger>() != null || up.GetComponent<StoveFuelTrigger>() != null) { keep = true; break; }
                if (!keep)
                {
                    taken2.Add(c.gameObject.name);
                    // The whole child object goes, not just its collider.
                    DestroyImmediate(c.gameObject);
                }
            }
            if (taken2.Count > 0)
                Log.LogInfo("Galley Range: dropped " + taken2.Count + " collider child(ren) the stock stove carried: " +
                    string.Join(", ", taken2.ToArray()) + ".");

            // A plain box over the body, down to the ground, answers the game's
            // rays for picking up, dropping and placing.
            BoxCollider body = g.GetComponent<BoxCollider>();
            // An existing BoxCollider on the donor is reused.
            if (body == null) body = g.AddComponent<BoxCollider>();
            // The bounds of the collision mesh, in its own space, give the body's width and back
            // edge.
            Bounds bx = collide.bounds;
            // For example, with the fallback eye mark at 1.393 the top becomes 1.317.
            float top = Mark("cp_eye_a", new Vector3(0f, 1.393f, 0f)).y - 0.076f;
            // With the fallback fire mark at z −0.36, the front edge is at −0.21.
            float front = Mark("fire", new Vector3(0f, 0.19f, -0.36f)).z + 0.15f;
            // Fixed values that are used as they stand: footLeft as a z, footRight as a height and
            // cheek as an x.
            float footLeft = -0.65f;
            float footRight = 0.52f;
            float cheek = 0.67f;
            // The hood slab reaches up to this height; the fallback is 1.73.
            float pipeTip = Mark("range_pipe", new Vector3(0f, 1.73f, 0f)).y;
            // The box runs from the ground (y 0) up to top, and from front back to the rear of the
            // collision mesh. With the fallbacks its centre is at y 0.6585 and its height is
            // 1.317.
            body.center = new Vector3(bx.center.x, top / 2f, (bx.max.z + front) / 2f);
            body.size = new Vector3(bx.size.x, top, bx.max.z - front);
            // Trigger sub-blocks tagged as item subcolliders: the front, the hood
            // and both cheeks.
            Action<string, Vector3, Vector3> slab = delegate(string n, Vector3 c, Vector3 s2)
            {
                GameObject sub = new GameObject(n);
                sub.transform.SetParent(root, false);
                sub.tag = "ItemSubcollider";
                sub.layer = root.gameObject.layer;
                BoxCollider bcx = sub.AddComponent<BoxCollider>();
                bcx.center = c;
                bcx.size = s2;
                bcx.isTrigger = true;
            };
            // The front slab spans the full width, from the floor up to footRight (0.52) and from
            // the mesh's front edge to front.
            slab("front sub", new Vector3(0f, footRight / 2f, (front + bx.min.z) / 2f),
                new Vector3(bx.size.x, footRight, front - bx.min.z));
            // With the fallbacks, the hood runs from 1.167 (top − 0.15) up to 1.73, so it is 0.563
            // tall and 1.5 wide.
            slab("hood sub", new Vector3(0f, (top - 0.15f + pipeTip) / 2f, (front + footLeft) / 2f),
                new Vector3(1.5f, pipeTip - (top - 0.15f), front - footLeft));
            // One cheek on each side, mirrored, spanning x from cheek out to the mesh's side,
            // between footRight and top.
            foreach (float side in new[] { -1f, 1f })
                slab("cheek sub", new Vector3(side * (cheek + bx.max.x) / 2f, (footRight + top) / 2f, (front + footLeft) / 2f),
                    new Vector3(bx.max.x - cheek, top - footRight, front - footLeft));

            // The fuel trigger the donor built stays; of the cook triggers, only
            // the one it feeds is kept as the pattern for the others.
            StoveFuelTrigger fuelTrigger = root.GetComponentInChildren<StoveFuelTrigger>(true);
            // The private cookTrigger field is read through Traverse. If it is empty, the first
            // cook trigger found is used instead.
            StoveCookTrigger first = fuelTrigger != null ? Traverse.Create(fuelTrigger).Field("cookTrigger").GetValue<StoveCookTrigger>() : null;
            if (first == null) first = root.GetComponentInChildren<StoveCookTrigger>(true);
            // Only one trigger survives; every other cook place is cloned from it below.
            foreach (StoveCookTrigger t in root.GetComponentsInChildren<StoveCookTrigger>(true))
                if (t != first) DestroyImmediate(t.gameObject);

            // The donor's child named "extras" is removed.
            Transform spit = root.Find("extras");
            if (spit != null) DestroyImmediate(spit.gameObject);

            // The iron pieces; any piece the bundle lacks is simply missing.
            // The bundle may ship the well frame under either name.
            Add(root, Piece("range_wellframe") != null ? "range_wellframe" : "range_copper", _iron);
            Transform grill = Add(root, "range_grill", _dark);
            Add(root, "range_shelf", _dark);
            Add(root, "range_well", _dark);
            Transform pipe = Add(root, "range_pipe", _pipeMat);
            Transform cowl = Add(root, "range_cowl", _pipeMat);
            Transform spitFrame = Add(root, "range_spit", _dark);
            // The five hooks, only if the bundle ships them.
            Transform[] hookHolders = new Transform[5];
            for (int i = 0; i < 5; i++)
                if (Piece("range_hook_" + (i + 1)) != null)
                    hookHolders[i] = Add(root, "range_hook_" + (i + 1), _dark);

            // Cook places: two boilers, two eyes, three sockets for the spit over
            // the fire, the grill and five hooks under the shelf.
            List<StoveCookTrigger> slots = new List<StoveCookTrigger>();
            // The first call, "boiler a", turns the kept trigger itself into that place; every
            // later call clones it. The clones therefore carry boiler a's GRSlot already, which is
            // why an existing GRSlot is reused.
            Func<string, string, GRSlot.Kind, Vector3, Transform, StoveCookTrigger> place = delegate(string name, string mark, GRSlot.Kind kind, Vector3 size, Transform parent)
            {
                StoveCookTrigger t = name == "boiler a" ? first : Instantiate(first.gameObject, root).GetComponent<StoveCookTrigger>();
                t.gameObject.name = "cook place " + name;
                // The trigger is parented to the root without keeping its world pose and posed
                // locally, then optionally moved under another part with its world pose kept.
                t.transform.SetParent(root, false);
                t.transform.localPosition = Mark(mark, Vector3.zero);
                t.transform.localRotation = Quaternion.identity;
                // The scale carries the place's size; the box collider is reset in the loop
                // further down.
                t.transform.localScale = size;
                if (parent != null) t.transform.SetParent(parent, true);
                // Each place reports to this stove and starts empty and not smoking.
                t.stove = stove;
                t.currentFood = null;
                t.smoking = false;
                GRSlot gs = t.gameObject.GetComponent<GRSlot>();
                if (gs == null) gs = t.gameObject.AddComponent<GRSlot>();
                gs.kind = kind;
                slots.Add(t);
                return t;
            };
            // Read before the loop below rewrites the first trigger's box as a boiler block, so
            // the other places copy the donor's original box.
            BoxCollider donorBox = first.GetComponent<BoxCollider>();
            Vector3 blockCentre = donorBox != null ? donorBox.center : Vector3.zero;
            Vector3 blockSize = donorBox != null ? donorBox.size : Vector3.one;
            place("boiler a", "cp_boiler_a", GRSlot.Kind.Boiler, new Vector3(0.44f, 0.06f, 0.44f), null);
            place("boiler b", "cp_boiler_b", GRSlot.Kind.Boiler, new Vector3(0.44f, 0.06f, 0.44f), null);
            place("eye a", "cp_eye_a", GRSlot.Kind.Eye, new Vector3(0.36f, 0.06f, 0.36f), null);
            place("eye b", "cp_eye_b", GRSlot.Kind.Eye, new Vector3(0.36f, 0.06f, 0.36f), null);
            List<StoveCookTrigger> spitPosts = new List<StoveCookTrigger>();
            // Three sockets 0.30 m apart across the spit mark.
            foreach (float across in new[] { -0.30f, 0f, 0.30f })
            {
                StoveCookTrigger t = place("spit " + (spitPosts.Count + 1), "cp_spit", GRSlot.Kind.Spit, new Vector3(0.26f, 0.20f, 0.20f), null);
                // The position is set after place, then the socket is reparented with its world
                // pose kept, so it moves with the spit frame.
                t.transform.localPosition = Mark("cp_spit", Vector3.zero) + new Vector3(across, 0f, 0f);
                if (spitFrame != null) t.transform.SetParent(spitFrame, true);
                spitPosts.Add(t);
            }
            StoveCookTrigger grillPost = place("grill", "cp_grill", GRSlot.Kind.Grill, new Vector3(1f, 0.08f, 0.26f), null);
            Vector3 shelfPlace = Mark("cp_shelf", new Vector3(0f, 0.92f, -0.60f));
            StoveCookTrigger[] storePosts = new StoveCookTrigger[5];
            for (int i = 0; i < storePosts.Length; i++)
            {
                StoveCookTrigger t = place("hook " + (i + 1), "cp_shelf", GRSlot.Kind.Smoke, new Vector3(0.17f, 0.22f, 0.17f), null);
                // The hooks sit at x −0.38, −0.19, 0, 0.19 and 0.38, 0.20 m below the shelf mark,
                // each turned 90° about z.
                t.transform.localPosition = shelfPlace + new Vector3((i - 2) * 0.19f, -0.20f, 0f);
                t.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
                storePosts[i] = t;
            }

            // The aimed parts: the spit, the gridiron and each hook.
            List<GRPart> partsMade = new List<GRPart>();
            // Parts that GRPart.Make returns as null, for example when a piece is missing, are
            // left out.
            Action<GRPart> keepPart = delegate(GRPart p)
            {
                if (p != null) partsMade.Add(p);
            };
            // Each part gets its piece, its kind, the sockets it carries, a name, and box centres
            // and sizes.
            keepPart(GRPart.Make(spitFrame, GRSlot.Kind.Spit, spitPosts.ToArray(), "the spit",
                new[] { new Vector3(0f, 0f, 0f), new Vector3(-0.845f, 0f, 0f) },
                new[] { new Vector3(1.74f, 0.08f, 0.08f), new Vector3(0.05f, 0.21f, 0.21f) }));
            keepPart(GRPart.Make(grill, GRSlot.Kind.Grill, new[] { grillPost }, "the gridiron",
                new[] { new Vector3(0f, 0.7f, -0.364f) },
                new[] { new Vector3(1.19f, 0.05f, 0.3f) }));
            for (int i = 0; i < 5; i++)
                keepPart(GRPart.Make(hookHolders[i], GRSlot.Kind.Smoke, new[] { storePosts[i] }, "the hook",
                    new[] { new Vector3(0.015f, -0.06f, 0f) },
                    new[] { new Vector3(0.07f, 0.14f, 0.05f) }));

            // Boiler places get a tall block; every other place copies the donor's box.
            foreach (StoveCookTrigger slot in slots)
            {
                BoxCollider bc = slot.GetComponent<BoxCollider>();
                if (bc == null) continue;
                GRSlot gs = slot.GetComponent<GRSlot>();
                if (gs != null && gs.kind == GRSlot.Kind.Boiler)
                {
                    // A boiler's block reaches up over the whole pot.
                    bc.center = new Vector3(0f, 3.5f, 0f);
                    bc.size = new Vector3(1f, 8f, 1f);
                }
                else { bc.center = blockCentre; bc.size = blockSize; }
            }
            // Replaces the stove's slots with the 13 places made above: 2 boilers, 2 eyes, 3 spit
            // sockets, the grill and 5 hooks.
            stove.slots = slots.ToArray();

            // The fire: the firebox mouth, the flame's light and particles.
            Light hearth = null;
            ParticleSystem flame = null, smoke = null;
            Vector3 mouth = Mark("fire", new Vector3(0f, 0.19f, -0.36f));
            if (fuelTrigger != null)
            {
                // The fuel trigger's light, particles and maxFuel are private fields, reached
                // through Traverse.
                Traverse ft = Traverse.Create(fuelTrigger);
                hearth = ft.Field("light").GetValue<Light>();
                flame = ft.Field("fireParticles").GetValue<ParticleSystem>();
                smoke = ft.Field("smokeParticles").GetValue<ParticleSystem>();
                // Firewood is read here, at build time only.
                ft.Field("maxFuel").SetValue(Firewood.Value);
                // The fuel trigger sits at the firebox mouth.
                fuelTrigger.transform.localPosition = mouth + new Vector3(0f, 0.02f, 0f);
                fuelTrigger.transform.localScale = new Vector3(0.6f, 0.8f, 0.5f);
                BoxCollider mc = fuelTrigger.GetComponent<BoxCollider>();
                // The box is centred half a unit forward of the trigger, toward the inside of the
                // firebox.
                if (mc != null) { mc.center = new Vector3(0f, 0f, 0.5f); mc.size = Vector3.one; }
            }
            if (flame != null)
            {
                flame.transform.localPosition = mouth + new Vector3(0f, 0.03f, 0f);
                ParticleSystem.MainModule fm = flame.main;
                ParticleSystem.ShapeModule sm = flame.shape;
                // Multiplies the donor's own start size and speed rather than setting fixed
                // values.
                fm.startSizeMultiplier *= 1.4f;
                fm.startSpeedMultiplier *= 1.2f;
                sm.radius = 0.42f;
            }
            // The fire's own light kept small, and a wider glow from the hearth.
            Light fillLight = null;
            if (hearth != null)
            {
                // The fire's own light is kept small and casts no shadow; the hard shadows come
                // from the glow light added below.
                hearth.range = 1.6f;
                hearth.intensity = 1.6f;
                hearth.shadows = LightShadows.None;
                GameObject glowObject = new GameObject("hearth glow");
                glowObject.transform.SetParent(root, false);
                glowObject.transform.localPosition = Mark("glow", new Vector3(0f, 0.67f, -0.88f));
                fillLight = glowObject.AddComponent<Light>();
                fillLight.type = LightType.Point;
                fillLight.color = hearth.color;
                fillLight.range = 6f;
                fillLight.intensity = 1.1f;
                fillLight.shadows = LightShadows.Hard;
            }
            // The grains on the firebox floor: three in four of them glow.
            List<MeshRenderer> coalMeshes = new List<MeshRenderer>();
            MakeCoalMaterials();
            GameObject coals = new GameObject("coals");
            coals.layer = root.gameObject.layer;
            coals.transform.SetParent(root, false);
            coals.transform.localPosition = Mark("cp_coals", new Vector3(0f, 0.053f, -0.8f));
            // A fixed seed, so every build scatters the grains the same way.
            System.Random scatter = new System.Random(1782);
            // 110 grains in all.
            for (int i = 0; i < 110; i++)
            {
                GameObject grain = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                Collider grainCollider = grain.GetComponent<Collider>();
                // The grains carry no collider.
                if (grainCollider != null) DestroyImmediate(grainCollider);
                grain.name = "coal";
                grain.layer = root.gameObject.layer;
                grain.transform.SetParent(coals.transform, false);
                // A base size from 0.03 to 0.058, then flattened to 0.55 in height and varied
                // 0.7–1.3 across.
                float size = 0.03f + 0.028f * (float)scatter.NextDouble();
                grain.transform.localScale = new Vector3(size * (0.7f + 0.6f * (float)scatter.NextDouble()), size * 0.55f, size * (0.7f + 0.6f * (float)scatter.NextDouble()));
                // x within ±0.58 m, y from 0.006 to 0.022 m, z within ±0.1 m of the coals mark.
                grain.transform.localPosition = new Vector3(-0.58f + 1.16f * (float)scatter.NextDouble(), 0.006f + 0.016f * (float)scatter.NextDouble(), -0.1f + 0.2f * (float)scatter.NextDouble());
                grain.transform.localRotation = Quaternion.Euler((float)scatter.NextDouble() * 40f - 20f, (float)scatter.NextDouble() * 180f, 0f);
                MeshRenderer grainView = grain.GetComponent<MeshRenderer>();
                grainView.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // Every grain starts as ash; the listed ones are handed to GRRange.
                grainView.sharedMaterial = _ashMat;
                // Grains where i % 4 == 3 stay ash only: 27 of the 110, which leaves 83 in the
                // list.
                if (i % 4 != 3) coalMeshes.Add(grainView);
            }
            // GRRange is the component that every stove patch in this class checks for.
            g.AddComponent<StoveGuard>();
            GRRange grBehaviour = g.AddComponent<GRRange>();
            grBehaviour.parts = partsMade.ToArray();
            grBehaviour.coals = coalMeshes.ToArray();
            grBehaviour.pipe = pipe;
            grBehaviour.cowl = cowl;
            grBehaviour.spit = spitFrame;
            grBehaviour.smoke = smoke != null ? smoke.transform : null;
            grBehaviour.inside = hearth;
            grBehaviour.glow = fillLight;
            grBehaviour.fuel = fuelTrigger;
            // Falls back to (0, 1.73, −0.29) when the bundle has no pipe.
            grBehaviour.pipeFoot = pipe != null ? pipe.localPosition : new Vector3(0f, 1.73f, -0.29f);
            grBehaviour.pipeMeshLength = 0.44f;
            grBehaviour.cowlHeight = 0.74f;
            // The smoke is moved onto the cowl, or the root if there is none, and its position is
            // set in that parent's frame.
            if (smoke != null) { smoke.transform.SetParent(cowl != null ? cowl : root, false); smoke.transform.localPosition = new Vector3(0f, 0.62f, -0.3f); }
            g.GetComponent<SaveablePrefab>().prefabIndex = RangeIndex;
            Log.LogInfo("Galley Range: the range is built from the Aestrin stove (cooking 0.5, firewood " + Firewood.Value + ", price " + Price.Value +
                ", mass 400), " + slots.Count + " cook places (2 boilers, 2 eyes, spit for 3, gridiron, 5 smoking hooks), " +
                partsMade.Count + " aimed part(s), " + coalMeshes.Count + " glowing coals, body " + collide.bounds.size.ToString("F2") + " m.");
            return g;
        }

        /// <summary>
        /// The coals' two materials: the glowing grains and the ash under them.
        /// </summary>
        static void MakeCoalMaterials()
        {
            // Runs once, guarded by _coalMat.
            if (_coalMat != null) return;
            _coalMat = new Material(Shader.Find("Standard")) { name = "galley range coals" };
            _coalMat.color = new Color(0.07f, 0.02f, 0.01f);
            _coalMat.SetFloat("_Metallic", 0f);
            _coalMat.SetFloat("_Glossiness", 0.1f);
            _coalMat.EnableKeyword("_EMISSION");
            // Emission is (1, 0.42, 0.14) × 1.6 = (1.6, 0.672, 0.224).
            CoalGlow = new Color(1.0f, 0.42f, 0.14f) * 1.6f;
            _coalMat.SetColor("_EmissionColor", CoalGlow);
            _ashMat = new Material(Shader.Find("Standard")) { name = "galley range ash" };
            _ashMat.color = new Color(0.46f, 0.44f, 0.41f);
            _ashMat.SetFloat("_Metallic", 0f);
            _ashMat.SetFloat("_Glossiness", 0.02f);
        }

        /// <summary>Copies a named bundle piece under the root, where the bundle places it.</summary>
        static Transform Add(Transform root, string piece, Material mat)
        {
            Transform src = Piece(piece);
            Mesh m = MeshOf(piece);
            // Returns null and warns when the piece or its mesh is absent.
            if (src == null || m == null) { Log.LogWarning("Galley Range: piece '" + piece + "' is not in the bundle."); return null; }
            // The copy keeps the piece's local pose from the model and the root's layer.
            GameObject go = new GameObject(piece) { layer = root.gameObject.layer };
            go.transform.SetParent(root, false);
            go.transform.localPosition = src.localPosition;
            go.transform.localRotation = src.localRotation;
            go.transform.localScale = src.localScale;
            go.AddComponent<MeshFilter>().sharedMesh = m;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go.transform;
        }

        /// <summary>
        /// The copper boiler: a copy of the game's big pot with the model on it,
        /// named and priced, its capacity set, and marked as a boiler (GRBoiler).
        /// </summary>
        static GameObject BuildBoiler(PrefabsDirectory dir)
        {
            if (_pieces == null) return null;
            GameObject donor = Donor(dir, BigPot, "pot big", typeof(ShipItemSoup));
            if (donor == null) { Log.LogError("Galley Range: the game's big pot (157) was not found."); return null; }
            MakeMaterials();
            // Both meshes must be present before anything is cloned.
            Mesh barrel = MeshOf("pot_copper");
            Mesh collide = MeshOf("pot_col");
            if (barrel == null || collide == null) { Log.LogError("Galley Range: the bundle has no pot_copper / pot_col."); return null; }

            GameObject g = Instantiate(donor, Holder(), false);
            g.name = "copper boiler";
            g.SetActive(true);
            ShipItemSoup soup = g.GetComponent<ShipItemSoup>();
            ShipItem it = soup;
            it.name = "copper boiler";
            it.value = BoilerPrice.Value;
            it.mass = 8f;
            // Sets the item's flag named big.
            it.big = true;
            it.holdDistance = 1.3f;
            g.GetComponent<MeshFilter>().sharedMesh = barrel;
            g.GetComponent<MeshRenderer>().sharedMaterials = new[] { _copper };
            MeshCollider cap = g.GetComponent<MeshCollider>();
            // The collider gets the collision mesh, marked convex; with no MeshCollider nothing
            // changes.
            if (cap != null) { cap.sharedMesh = collide; cap.convex = true; }
            // The private capacity field is set as a float.
            Traverse.Create(soup).Field("capacity").SetValue((float)BoilerCapacity.Value);
            // The liquid's level and where it spills are taken from the bundle's rim.
            SoupSpill spill = g.GetComponent<SoupSpill>();
            // The liquid mesh comes from SoupSpill, or else from a child found by name.
            Transform liq = spill != null ? spill.liquidMesh : g.transform.Find("liquid mesh");
            // The rim height is pot_top's position minus pot_copper's; without those pieces it is
            // 0.345.
            Vector3 topOffset = Piece("pot_top") != null && Piece("pot_copper") != null
                ? Piece("pot_top").localPosition - Piece("pot_copper").localPosition
                : new Vector3(0f, 0.345f, 0f);
            // Stored for other code to read.
            BoilerTopY = topOffset.y;
            if (liq != null) liq.localScale = Vector3.one * 1.33f;
            if (spill != null)
            {
                // With the fallback rim of 0.345, the liquid height becomes about 0.3888.
                spill.liquidHeight = topOffset.y - 0.04f + 0.0837900042533875f;
                if (spill.spillParticles != null)
                    spill.spillParticles.transform.localPosition = new Vector3(0f, topOffset.y + 0.02f, 0f);
            }
            // GRBoiler is the marker the click, alt and ladle patches look for.
            g.AddComponent<GRBoiler>();
            g.GetComponent<SaveablePrefab>().prefabIndex = BoilerIndex;
            Log.LogInfo("Galley Range: the copper boiler is built from the big pot (capacity " + BoilerCapacity.Value + ", price " + BoilerPrice.Value + ", mass 8).");
            return g;
        }

        // ---- cooking on the range ----------------------------------------
        #region the cooking: Aestrin heat, no smoke, any slot

        /// <summary>
        /// On a range, the fire's heat cooks whatever stands in each of its
        /// slots: half the heat, and a smoking hook a smaller share with smoke.
        /// On any other stove the method runs untouched.
        /// </summary>
        public static bool BeforeAddHeat(ShipItemStove __instance, float heat, bool __runOriginal)
        {
            try
            {
                // Another prefix has already skipped the original; returning false keeps it
                // skipped.
                if (!__runOriginal) return false;
                // A plain stove, or a range with no slots, runs the stock method.
                if (__instance == null || __instance.GetComponent<GRRange>() == null || __instance.slots == null)
                    return true;
                foreach (StoveCookTrigger t in __instance.slots)
                {
                    if (t == null || t.currentFood == null) continue;
                    GRSlot s = t.GetComponent<GRSlot>();
                    bool smoked = s != null && s.kind == GRSlot.Kind.Smoke;
                    // For example, a heat of 1 gives 0.5 to every occupied place, but 0.16 with
                    // smoking to a hook.
                    t.currentFood.Cook(heat * (smoked ? 0.16f : 0.5f), smoked);
                }
                // On a range, the stock heating is skipped.
                return false;
            }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// The stove's own click with a held item: fuel goes in the firebox as
        /// usual, a boiler goes on a free boiler place and a pot or kettle on a
        /// free eye nearest the aim, anything else is refused. On any other
        /// stove the method runs untouched.
        /// </summary>
        public static bool BeforeStoveClick(ShipItemStove __instance, PickupableItem heldItem, ref bool __result, bool __runOriginal)
        {
            try
            {
                if (!__runOriginal) return false;
                if (__instance == null || heldItem == null || __instance.GetComponent<GRRange>() == null) return true;
                // Fuel is left to the stock click.
                if (heldItem.GetComponent<StoveFuel>() != null) return true;
                CookableFood food = heldItem.GetComponent<CookableFood>();
                // A held item that is not food is refused without running the stock click.
                if (food == null) { __result = false; return false; }
                // A boiler goes in a well; otherwise only a soup pot or a kettle goes on an eye.
                bool inWell = heldItem.GetComponent<GRBoiler>() != null;
                bool inEye = !inWell && (heldItem.GetComponent<CookableFoodSoup>() != null ||
                             heldItem.GetComponent<CookableFoodKettle>() != null);
                if (!inWell && !inEye)
                {
                    try { NotificationUi.instance.ShowNotification("Where on the Brodie? Aim at the spit, the gridiron or a hook.", 1.8f); }
                    catch (Exception) { }
                    __result = false; return false;
                }
                // GRSlot.Allows decides which foods fit an eye.
                if (inEye && !GRSlot.Allows(GRSlot.Kind.Eye, food))
                {
                    try { NotificationUi.instance.ShowNotification("The big pot is too big for the Brodie's eyes - its boilers do that work.", 2f); }
                    catch (Exception) { }
                    __result = false; return false;
                }
                // Each array holds one kind, so the rank is 0 and the 0.35 per-rank penalty adds
                // nothing.
                GRSlot.Kind[] kinds = inWell ? new[] { GRSlot.Kind.Boiler } : new[] { GRSlot.Kind.Eye };
                StoveCookTrigger best = null;
                float bestScore = float.MaxValue;
                Camera cam = Camera.main;
                foreach (StoveCookTrigger t in __instance.slots)
                {
                    if (t == null || t.currentFood != null) continue;
                    GRSlot s = t.GetComponent<GRSlot>();
                    if (s == null) continue;
                    int rank = Array.IndexOf(kinds, s.kind);
                    if (rank < 0) continue;
                    // With the camera's unit forward vector, the length of this cross product is
                    // the slot's distance from the line of sight, so the free slot nearest the aim
                    // wins. Without a camera, every score is 0 and the first free slot wins.
                    float sideways = cam != null ? Vector3.Cross(cam.transform.forward, t.transform.position - cam.transform.position).magnitude : 0f;
                    float score = sideways + rank * 0.35f;
                    if (score < bestScore) { bestScore = score; best = t; }
                }
                if (best == null)
                {
                    try { NotificationUi.instance.ShowNotification(inWell ? "Both wells are taken." : "Both eyes are taken - pots and kettles go on the eyes.", 1.5f); }
                    catch (Exception) { }
                    __result = false; return false;
                }
                // Returning true with the original skipped tells the game the click was handled.
                food.InsertIntoCookTrigger(best);
                __result = true;
                return false;
            }
            catch (Exception e)
            {
                Log.LogWarning("Galley Range (click): " + e.Message);
                return true;
            }
        }
        #endregion

        #region the fuel: any log, any tube, one log burning

        /// <summary>
        /// In a range's firebox only the first logs in line burn (as many as
        /// the setting allows); the rest wait their turn. Stock elsewhere.
        /// </summary>
        public static bool BeforeFuelUpdate(StoveFuel __instance)
        {
            try
            {
                // Only a log that is inserted and has a parent can belong to a range.
                if (__instance == null || !__instance.inserted || __instance.transform.parent == null) return true;
                GRRange r = __instance.transform.parent.GetComponent<GRRange>();
                if (r == null) return true;
                // StoveLogs collects the range's logs, advancing _logOrder as needed.
                StoveLogs.Set set = StoveLogs.Of<GRLog>(r.transform, ref _logOrder);
                GRLog g = __instance.GetComponent<GRLog>();
                // A log without a GRLog, such as one from a save, gets the next order number now.
                if (g == null) { g = __instance.gameObject.AddComponent<GRLog>(); g.order = _logOrder = _logOrder + 1; }
                int ahead = StoveLogs.Ahead(set, __instance, g.order);
                int burning = LogsAtOnce != null ? LogsAtOnce.Value : 1;
                // With LogsAtOnce at 1, only a log with none ahead runs its Update; the rest are
                // skipped and wait.
                return ahead < burning;
            }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// A log put in a range's firebox gets its place in line and the first
        /// free spot in the pile.
        /// </summary>
        public static void AfterInsertFuel(StoveFuelTrigger __instance, ShipItem item)
        {
            try
            {
                if (item == null || __instance.transform.parent == null ||
                    __instance.transform.parent.GetComponent<GRRange>() == null) return;
                // Acts only when InsertFuel has parented the log to the range's root.
                if (item.transform.parent != __instance.transform.parent) return;
                Transform root = __instance.transform.parent;
                Vector3 mouth = __instance.transform.localPosition;
                List<Vector3> taken = new List<Vector3>();
                // The positions of the other inserted logs mark spots that are taken.
                foreach (StoveFuel f in root.GetComponentsInChildren<StoveFuel>(true))
                    if (f.transform != item.transform && f.inserted) taken.Add(f.transform.localPosition);
                GRLog g = item.GetComponent<GRLog>();
                if (g == null) g = item.gameObject.AddComponent<GRLog>();
                // Every insertion moves the log to the back of the line.
                g.order = _logOrder = _logOrder + 1;
                // 24 spots: 3 across at x −0.42, 0 and 0.42; 4 high in 0.09 m steps from 0.02; 2
                // deep at z 0 and 0.10. For example, i = 13 gives x 0, y 0.02, z 0.10.
                for (int i = 0; i < 24; i++)
                {
                    Vector3 p = mouth + new Vector3((i % 3 - 1) * 0.42f, 0.02f + ((i / 3) % 4) * 0.09f, (i / 12) * 0.10f);
                    bool free = true;
                    // Any log already within 4 cm of the spot (squared distance 0.0016), below the
                    // spots' spacing, counts as being in it.
                    foreach (Vector3 q in taken) if ((q - p).sqrMagnitude < 0.0016f) { free = false; break; }
                    if (!free) continue;
                    // The outer logs are turned ±8° in yaw.
                    item.transform.localRotation = Quaternion.Euler(0f, (i % 3 - 1) * 8f, 0f);
                    item.transform.localPosition = p;
                    // If all 24 spots are taken, the log stays where InsertFuel put it.
                    return;
                }
            }
            catch (Exception) { }
        }
        #endregion

        #region pulling whole soup pans into the copper boiler

        /// <summary>
        /// Alt on a copper boiler does nothing; its soup is taken with a pot
        /// (see <see cref="BeforeSoupClick"/>).
        /// </summary>
        public static bool BeforeSoupAltHeld(ShipItemSoup __instance, bool __runOriginal)
        {
            if (!__runOriginal) return false;
            // Returns false for a boiler, so alt does nothing there.
            try { return __instance == null || __instance.GetComponent<GRBoiler>() == null; }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// How many boiler shop spots the island holding
        /// <paramref name="anywhereInPort"/> has. 0 when there is no boiler at all.
        /// </summary>
        internal static int BoilerSpotsIn(Transform anywhereInPort)
        {
            if (anywhereInPort == null || _boiler == null) return 0;
            Transform island = anywhereInPort;
            while (island.parent != null && !island.name.StartsWith("island")) island = island.parent;
            ShopItemSpawner[] ours = island.GetComponentsInChildren<ShopItemSpawner>(true);
            int n = 0;
            // Counts the spawners, inactive ones included, that sell our boiler template.
            foreach (ShopItemSpawner s in ours) if (s != null && s.itemPrefab == _boiler) n++;
            return n;
        }

        /// <summary>True for a Vittles pan (save numbers 32707 to 32712).</summary>
        internal static bool IsVittlesPan(UnityEngine.Component c)
        {
            SaveablePrefab sp = c != null ? c.GetComponent<SaveablePrefab>() : null;
            // Any object whose save number lies in that inclusive range.
            return sp != null && sp.prefabIndex >= 32707 && sp.prefabIndex <= 32712;
        }

        /// <summary>
        /// A click on a sold soup pot: a held bottle or mug is filled from its
        /// soup, and a held sold pot clicked on a copper boiler takes soup out of
        /// the boiler (<see cref="Ladle"/>). Vittles pans are left alone.
        /// </summary>
        public static bool BeforeSoupClick(ShipItemSoup __instance, PickupableItem heldItem, ref bool __result, bool __runOriginal)
        {
            try
            {
                if (!__runOriginal) return false;
                // Only a sold pot is handled here.
                if (__instance == null || heldItem == null || !__instance.sold) return true;
                if (IsVittlesPan(__instance) || IsVittlesPan(heldItem)) return true;
                ShipItemBottle bottle = heldItem.GetComponent<ShipItemBottle>();
                // A held bottle or mug that takes soup is filled, unless VittlesHasIt is set.
                if (bottle != null && !SoupMug.VittlesHasIt && SoupMug.TakesSoup(bottle) && SoupMug.HasSoup(__instance))
                {
                    __result = false;
                    SoupMug.Fill(__instance, bottle);
                    return false;
                }
                if (__instance.GetComponent<GRBoiler>() == null) return true;
                ShipItemSoup soup = heldItem.GetComponent<ShipItemSoup>();
                // The held item must be a sold soup pot that is not itself a boiler.
                if (soup == null || soup.GetComponent<GRBoiler>() != null || !soup.sold) return true;
                __result = false;
                Ladle(__instance, soup);
                return false;
            }
            catch (Exception e) { Log.LogWarning("Galley Range (ladle): " + e.Message); return true; }
        }

        /// <summary>
        /// Pours <paramref name="boiler"/>'s soup into <paramref name="pot"/> until
        /// one runs out, whole units only; what the soup carries moves with it in
        /// the same share.
        /// </summary>
        static void Ladle(ShipItemSoup boiler, ShipItemSoup pot)
        {
            float room = pot.GetCapacity() - pot.currentWater;
            // Whole units only. For example, with 7.5 units of room in the pot and 20 in the
            // boiler, 7 units move.
            float amount = Mathf.Floor(Mathf.Min(room, boiler.currentWater));
            if (amount < 1f)
            {
                try { NotificationUi.instance.ShowNotification(
                          boiler.currentWater < 1f ? "The boiler is empty." : "That pot is full.", 1f); }
                catch (Exception) { }
                return;
            }
            // The share of the boiler's contents that moves; in the example, 7/20 = 0.35.
            float f = amount / boiler.currentWater;
            pot.currentEnergy += boiler.currentEnergy * f;                   boiler.currentEnergy -= boiler.currentEnergy * f;
            pot.currentUncookedEnergy += boiler.currentUncookedEnergy * f;   boiler.currentUncookedEnergy -= boiler.currentUncookedEnergy * f;
            pot.currentSpoiled += boiler.currentSpoiled * f;                 boiler.currentSpoiled -= boiler.currentSpoiled * f;
            pot.currentVitamins += boiler.currentVitamins * f;               boiler.currentVitamins -= boiler.currentVitamins * f;
            pot.currentProtein += boiler.currentProtein * f;                 boiler.currentProtein -= boiler.currentProtein * f;
            // Salt at 7700 or more is copied over whole; less is shared out.
            if (boiler.currentSalted >= 7700f) pot.currentSalted = boiler.currentSalted;
            else { pot.currentSalted += boiler.currentSalted * f;            boiler.currentSalted -= boiler.currentSalted * f; }
            // Water moves last, after the shares have been worked out from the boiler's old
            // amount.
            pot.currentWater += amount;
            boiler.currentWater -= amount;
            // Leftovers below 0.001 are cleared, so an emptied boiler holds nothing at all.
            if (boiler.currentWater < 0.001f)
            {
                boiler.currentWater = 0f;
                boiler.currentEnergy = 0f;
                boiler.currentUncookedEnergy = 0f;
                boiler.currentSpoiled = 0f;
                boiler.currentVitamins = 0f;
                boiler.currentProtein = 0f;
                boiler.currentSalted = 0f;
            }
            try
            {
                pot.UpdateLookText();
                boiler.UpdateLookText();
                // The masses change with the water moved.
                pot.itemRigidbodyC.UpdateMass();
                boiler.itemRigidbodyC.UpdateMass();
            }
            catch (Exception) { }
            try { UISoundPlayer.instance.PlayLiquidPourSound(); }
            catch (Exception) { }
        }

        /// <summary>
        /// A sold pot may be clicked on a copper boiler, so the click reaches
        /// <see cref="BeforeSoupClick"/>.
        /// </summary>
        public static void AfterSoupAllowClick(ShipItemSoup __instance, GoPointerButton lookedAtButton, ref bool __result)
        {
            try
            {
                // Only ever turns a refusal into an allowance.
                if (__result || __instance == null || lookedAtButton == null || !__instance.sold) return;
                if (__instance.GetComponent<GRBoiler>() != null || IsVittlesPan(__instance)) return;
                if (lookedAtButton.GetComponent<GRBoiler>() != null) __result = true;
            }
            catch (Exception) { }
        }
        #endregion

        #region shop, place

        /// <summary>The settings that change what's on offer, applied as soon as they change.</summary>
        void Start()
        {
            try
            {
                // Only switching the setting on triggers placement; switching it off removes
                // nothing here.
                SellAtFort.SettingChanged += delegate { if (SellAtFort.Value) _shops.Now(); };
            }
            catch (Exception) { }
        }

        void Update()
        {
            try
            {
                // Each switch is cleared before Mark runs, so it fires once.
                if (MarkRange.Value) { MarkRange.Value = false; Mark(false); }
                if (MarkBoilers.Value) { MarkBoilers.Value = false; Mark(true); }
            }
            catch (Exception e) { Logger.LogWarning("Galley Range (mark): " + e.Message); }

            if (_shops.Due())
            {
                try
                {
                    // With the range built, placement runs; while it is still missing, the next
                    // try comes 5 s later.
                    if (SellAtFort.Value && _range != null && !_gaveUp) PlaceAtFort();
                    else if (SellAtFort.Value && _range == null && !_gaveUp) _shops.Later(5f);
                }
                catch (Exception e)
                {
                    Logger.LogWarning("Galley Range (shop): " + e.Message);
                    // After an error, placement waits 30 s.
                    _shops.Later(30f);
                }
            }

            // Every 2 s, KeepInDirectory is called for both save numbers.
            if (Time.time < _nextShopCheck) return;
            _nextShopCheck = Time.time + 2f;
            BetterStovesPlugin.KeepInDirectory(RangeIndex, _range, "Galley Range");
            BetterStovesPlugin.KeepInDirectory(BoilerIndex, _boiler, "Galley Range");
        }

        /// <summary>
        /// The mark: where the player stands, in the Fort's own frame, and the
        /// way the player faces. The spots there are rebuilt at once.
        /// </summary>
        void Mark(bool boilers)
        {
            GameObject scen = GameObject.Find(FortScenery);
            Camera cam = Camera.main;
            if (scen == null || cam == null) { Note("Stand at the Fort to mark a spot there."); return; }
            Vector3 p = cam.transform.position;
            // The facing is flattened to the horizontal.
            Vector3 f = cam.transform.forward; f.y = 0f;
            // The player must be within 400 m of the scenery's origin.
            if (Vector3.Distance(p, scen.transform.position) > 400f) { Note("Stand at the Fort to mark a spot there."); return; }
            // An item held from a spot must be put down before the spot moves.
            foreach (Transform t in scen.GetComponentsInChildren<Transform>(true))
            {
                // Checks the range spawner and every boiler spawner for a held item.
                if (t == null || (t.name != SpotName && !t.name.StartsWith("copper boiler (shop spot"))) continue;
                foreach (ShipItem item in t.GetComponentsInChildren<ShipItem>(true))
                    if (item != null && item.held != null) { Note("Put the " + item.name + " down first, then mark the spot."); return; }
            }
            // On the ground under the player.
            Vector3 foot = p;
            RaycastHit rh;
            // Casts a ray from 0.5 m above the camera, down 6 m, ignoring triggers. On a miss, the
            // spot is taken 1.6 m below the eye.
            if (Physics.Raycast(p + Vector3.up * 0.5f, Vector3.down, out rh, 6f, ~0, QueryTriggerInteraction.Ignore)) foot = rh.point;
            else foot.y -= 1.6f;
            // Stored in the Fort's frame, so the spot follows the scenery wherever it sits.
            Vector3 placeLocal = scen.transform.InverseTransformPoint(foot);
            // The yaw is relative to the Fort's rotation. A zero facing, as when looking straight
            // down, becomes the Fort's forward.
            float yaw = Quaternion.LookRotation(scen.transform.InverseTransformDirection(f.sqrMagnitude > 0.001f ? f.normalized : Vector3.forward), Vector3.up).eulerAngles.y;
            if (boilers)
            {
                BoilerSpotX.Value = placeLocal.x; BoilerSpotZ.Value = placeLocal.z; BoilerSpotYaw.Value = yaw;
                BoilersMarked.Value = true;
            }
            else
            {
                SpotX.Value = placeLocal.x; SpotZ.Value = placeLocal.z; SpotYaw.Value = yaw;
            }
            UseMarked.Value = true;
            // Saves the file at once, so the mark survives a restart.
            Config.Save();
            Logger.LogInfo("Galley Range: the " + (boilers ? "boiler" : "range") + " spot marked at (" + placeLocal.x.ToString("0.00") + ", " + placeLocal.y.ToString("0.00") + ", " + placeLocal.z.ToString("0.00") + ") in the Fort's frame, facing " + yaw.ToString("0") + " degrees.");
            // Rebuild what's there from the new mark.
            foreach (Transform t in scen.GetComponentsInChildren<Transform>(true))
                if (t != null && (t.name == SpotName || t.name.StartsWith("copper boiler (shop spot")))
                    Destroy(t.gameObject);
            // Cleared so that PlaceAtFort starts over from the new mark.
            _spot = null; _spotRefused = false; _refusedScen = null;
            _shops.Now();
            Note("Galley range " + (boilers ? "boiler " : "") + "spot marked here.");
        }

        /// <summary>Said at the corner of the screen.</summary>
        static void Note(string s)
        {
            try { NotificationUi.instance.ShowNotification(s, 2f); } catch (Exception) { }
        }

        /// <summary>
        /// Out with the range and its boilers beside the stock Aestrin stoves at
        /// the Fort: at the marked spots, or else along the stove row at the
        /// first place inside the shop with open ground.
        /// </summary>
        void PlaceAtFort()
        {
            if (_spot != null) return;
            GameObject scen = GameObject.Find(FortScenery);
            // Away from the Fort, any refusal is forgotten.
            if (scen == null) { _spotRefused = false; _refusedScen = null; return; }
            // A refusal is retried once the scene has been made again.
            if (_spotRefused && _refusedScen == scen) return;
            _spotRefused = false;
            // The two stock stove spots give the row.
            Transform left = null, right = null;
            // Picks out the two named stock stove spawners and adopts a range spot that already
            // exists.
            foreach (Transform t in scen.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "shop item (98)" && t.GetComponent<ShopItemSpawner>() != null) left = t;
                else if (t.name == "shop item (99)" && t.GetComponent<ShopItemSpawner>() != null) right = t;
                else if (t.name == SpotName) { _spot = t; return; }
            }
            if (left == null)
            {
                // Fallback: the first two spawners that sell save number 105.
                foreach (ShopItemSpawner s in scen.GetComponentsInChildren<ShopItemSpawner>(true))
                {
                    SaveablePrefab sav = s.itemPrefab != null ? s.itemPrefab.GetComponent<SaveablePrefab>() : null;
                    if (sav == null || sav.prefabIndex != AestrinStove) continue;
                    if (left == null) left = s.transform;
                    else if (right == null) right = s.transform;
                }
            }
            if (left == null) { Logger.LogWarning("Galley Range: no Aestrin stove spot found at the Fort - not selling there."); _spotRefused = true; _refusedScen = scen; return; }
            // The row runs from right toward left; with a single stove, its own right axis is
            // used.
            Vector3 along = right != null ? left.position - right.position : left.right;
            along.y = 0f;
            // Two spawners at the same place give Vector3.right instead.
            if (along.sqrMagnitude < 0.0001f) along = Vector3.right;
            along.Normalize();
            // The horizontal direction square to the row.
            Vector3 across = Vector3.Cross(Vector3.up, along);
            Quaternion face = left.rotation;

            Vector3 rangePlace;
            Vector3 boilersPlace;
            Quaternion boilersFace;
            string where;
            if (UseMarked.Value)
            {
                Transform fort = scen.transform;
                // The Fort-frame height is ignored; the ground below gives y, or the stove's
                // height if the ray misses.
                rangePlace = fort.TransformPoint(new Vector3(SpotX.Value, 0f, SpotZ.Value));
                rangePlace.y = GroundAt(rangePlace, left.position.y);
                face = fort.rotation * Quaternion.Euler(0f, SpotYaw.Value, 0f);
                if (BoilersMarked.Value)
                {
                    boilersPlace = fort.TransformPoint(new Vector3(BoilerSpotX.Value, 0f, BoilerSpotZ.Value));
                    boilersPlace.y = GroundAt(boilersPlace, rangePlace.y);
                    boilersFace = fort.rotation * Quaternion.Euler(0f, BoilerSpotYaw.Value, 0f);
                }
                else
                {
                    // Unmarked: to the range's right.
                    boilersFace = face;
                    // With no boiler mark, the boilers start 1.6 m to the range's right.
                    boilersPlace = rangePlace + face * Vector3.right * 1.6f;
                }
                // Stretches the shop box to take the range and each boiler position that will be
                // tried.
                GrowShopTo(rangePlace);
                for (int i = 0; i < BoilersForSale.Value; i++)
                    GrowShopTo(boilersPlace + boilersFace * Vector3.right * (0.7f * i));
                where = "at the marked spot";
            }
            else
            {
                // Along the row past the end stove, in half metre steps, to the
                // first place inside the shop with open ground.
                bool found = false;
                float steps = 0f;
                rangePlace = Vector3.zero;
                // With the default 2.6, the spots tried are 2.6, 3.1, … 6.6, nine in all; the
                // first that is inside the shop with open ground wins.
                for (float s = ShopAlong.Value; s <= ShopAlong.Value + 4f && !found; s += 0.5f)
                {
                    Vector3 at = left.position + along * s + across * ShopSide.Value;
                    if (InsideShop(at) && OpenGround(at, left.rotation)) { rangePlace = at; found = true; steps = s; }
                }
                if (!found)
                {
                    _spotRefused = true; _refusedScen = scen;
                    Logger.LogWarning("Galley Range: no place along the Fort's stove row from " + ShopAlong.Value.ToString("0.0") + " to " + (ShopAlong.Value + 4f).ToString("0.0") + " m lies inside the shop - not selling there. Mark a spot in F1 instead.");
                    return;
                }
                // Boilers start 1.5 m further along the row.
                boilersPlace = rangePlace + along * 1.5f;
                boilersFace = face;
                where = steps.ToString("0.0") + " m past the end Aestrin stove";
            }

            // No more boiler spots than the port allows.
            int nr = 0, nb = Mathf.Max(0, MaxBoilersPerPort - BoilerSpotsIn(scen.transform));
            // Boiler spawners already on the island reduce nb. For example, with one already there
            // and a maximum of 2, only one more is added.
            _spot = Spot(SpotName, left, rangePlace, face, _range);
            if (_spot != null) nr++;
            // Boilers stand 0.7 m apart to the right of their facing; any that fall outside the
            // shop are skipped.
            for (int k = 0; k < Mathf.Min(BoilersForSale.Value, nb); k++)
            {
                Vector3 at = boilersPlace + boilersFace * Vector3.right * (0.7f * k);
                if (!InsideShop(at)) { Logger.LogInfo("Galley Range: boiler spot " + (k + 1) + " would be outside the shop - left out."); continue; }
                if (Spot("copper boiler (shop spot " + (k + 1) + ")", left, at, boilersFace, _boiler) != null) nr++;
            }
            // nr counts the range spawner and the boiler spawners made.
            Logger.LogInfo("Galley Range: " + nr + " spot(s) set at the Fort, the range " + where + ".");
        }

        /// <summary>
        /// The ground under <paramref name="p"/>, or the fallback height.
        /// </summary>
        static float GroundAt(Vector3 p, float fallback)
        {
            RaycastHit hit;
            // A ray from 3 m above down 8 m, so ground between 3 m above and 5 m below the point
            // is found.
            if (Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out hit, 8f, ~0, QueryTriggerInteraction.Ignore))
                return hit.point.y;
            return fallback;
        }

        /// <summary>
        /// Takes a point into the Fort's shop: the nearest shop box (within
        /// 25 m) is stretched to hold it, with a margin. A point already inside
        /// a shop is left alone.
        /// </summary>
        void GrowShopTo(Vector3 p)
        {
            // A point already inside any shop volume leaves every box unchanged.
            if (InsideShop(p)) return;
            BoxCollider best = null;
            float bestDist = float.MaxValue;
            // Finds the enabled shop box nearest to the point, measured by ClosestPoint.
            foreach (ShopArea a in FindObjectsOfType<ShopArea>())
                foreach (BoxCollider c in a.GetComponents<BoxCollider>())
                {
                    if (c == null || !c.enabled) continue;
                    float d = (c.ClosestPoint(p) - p).magnitude;
                    if (d < bestDist) { bestDist = d; best = c; }
                }
            if (best == null || bestDist > 25f)
            {
                Logger.LogWarning("Galley Range: the marked spot is " + (best == null ? "nowhere near" : bestDist.ToString("0") + " m from") + " a shop - the range there would not be for sale.");
                return;
            }
            // The box is grown in its own local frame.
            Vector3 local = best.transform.InverseTransformPoint(p);
            Vector3 lo = best.center - best.size * 0.5f;
            Vector3 hi = best.center + best.size * 0.5f;
            // A 1.5 m margin round the point, whichever way the spot faces.
            Vector3 margin = new Vector3(1.5f / Mathf.Max(0.01f, best.transform.lossyScale.x), 0f,
                1.5f / Mathf.Max(0.01f, best.transform.lossyScale.z));
            // The margin is 1.5 m along x and z, whatever the box's scale; a scale of 2 gives 0.75
            // local units. In y the box only grows to reach the point.
            lo = Vector3.Min(lo, local - margin);
            hi = Vector3.Max(hi, local + margin);
            best.center = (lo + hi) * 0.5f;
            best.size = hi - lo;
            Logger.LogInfo("Galley Range: the Fort's shop volume stretched " + bestDist.ToString("0.0") + " m to take in the marked spot.");
        }

        /// <summary>An invisible shop spawner beside a stock one, selling <paramref name="prefab"/>.</summary>
        Transform Spot(string name, Transform like, Vector3 at, Quaternion face, GameObject prefab)
        {
            if (prefab == null) return null;
            GameObject g = new GameObject(name);
            // Made a sibling of the stock spawner; the world position and rotation are then set
            // directly.
            g.transform.SetParent(like.parent, false);
            g.transform.position = at;
            g.transform.rotation = face;
            g.AddComponent<MeshFilter>();
            // The spawner's own renderer is switched off, so it is never seen.
            g.AddComponent<MeshRenderer>().enabled = false;
            ShopItemSpawner s = g.AddComponent<ShopItemSpawner>();
            s.itemPrefab = prefab;
            s.priceMult = 1f;
            // Open at night exactly when the stock spawner beside it is.
            s.availableAtNight = like.GetComponent<ShopItemSpawner>().availableAtNight;
            return g.transform;
        }

        /// <summary>
        /// Nothing in a box over the spot that reaches more than 12 cm above
        /// the ground there.
        /// </summary>
        static bool OpenGround(Vector3 at, Quaternion rot)
        {
            // A 1.8 × 1.8 × 2 m box rotated like the stock stove, its bottom 0.08 m above the
            // spot.
            Vector3 half = new Vector3(0.9f, 0.9f, 1f);
            Collider[] cs = Physics.OverlapBox(at + Vector3.up * (half.y + 0.08f), half, rot, ~0, QueryTriggerInteraction.Ignore);
            foreach (Collider c in cs)
                if (c != null && c.bounds.max.y >= at.y + 0.12f) return false;
            return true;
        }

        /// <summary>
        /// Whether a point is inside one of the scene's shop volumes. A concave
        /// mesh counts by its bounding box alone, which errs toward taking the spot.
        /// </summary>
        static bool InsideShop(Vector3 p)
        {
            foreach (ShopArea a in FindObjectsOfType<ShopArea>())
                foreach (Collider c in a.GetComponents<Collider>())
                {
                    if (c == null || !c.enabled) continue;
                    // For a concave mesh, only its bounding box is checked.
                    if (c is MeshCollider && !((MeshCollider)c).convex) { if (c.bounds.Contains(p)) return true; continue; }
                    // ClosestPoint returns the point itself when it lies inside, so a near-zero
                    // distance means inside.
                    if ((c.ClosestPoint(p) - p).sqrMagnitude < 1e-6f) return true;
                }
            return false;
        }
        #endregion
    }
}
