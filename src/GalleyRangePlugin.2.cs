/*
 * Adds a cast-iron galley range and a copper boiler to the game as items with their own save
 * numbers. Each is built once from a copy of a stock item: the small stove for the range and the
 * big pot for the boiler. The copy is reshaped with meshes from an asset bundle and fitted with
 * cook places, a firebox and coals. Harmony patches then step into the game's prefab list, stove
 * heating and clicks, log burning and soup-pot clicks. These make the range heat its slots its own
 * way, burn logs in turn and let a boiler be ladled into an ordinary pot. Awake binds the
 * settings, loads the bundle and installs the patches. The prefab-list postfix builds or
 * substitutes the two templates and slots them in. Update handles the one-shot "mark spot"
 * switches and, every two seconds, keeps the templates listed and places shop spawners for them at
 * the Fort.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BetterStoves
{
    /// <summary>
    /// A Unity component, so Unity calls Awake and Update on it. Its patch methods are public and
    /// static because Harmony finds them by name. They reach per-session state only through the
    /// static fields below.
    /// </summary>
    public class GalleyRangePlugin : MonoBehaviour
    {
        /// <summary>
        /// Used as the Harmony instance id in Awake.
        /// </summary>
        public const string Guid = "com.alsatra.sailwind.galleyrange";
        public const string Version = "0.1.0";

        // SAVING: the game writes every item out by its number in the item list.
        //    This plugin takes a number only when the game's item list is empty there (or already holds its own thing),
        //    and logs an error and keeps its hands off if not - so a clash will not wipe a save.
        internal const int RangeIndex = 32702;          // the galley range
        /// <summary>
        /// BeforePopulate grows the game's prefab array to BoilerIndex + 1. That covers RangeIndex
        /// as well only while RangeIndex stays below BoilerIndex.
        /// </summary>
        internal const int BoilerIndex = 32703;         // the copper boiler that sits on it

        /// <summary>
        /// Donor first tries this index and accepts it only if that prefab carries a ShipItemStove.
        /// PlaceAtFort also uses it to recognise the stock stove spawners by their prefab index.
        /// </summary>
        private const int AestrinStove = 105;           // "Aestrin stove (small)" - the range is built from it
        /// <summary>
        /// Donor accepts this index only if the prefab there carries a ShipItemSoup; otherwise it
        /// searches by the name "pot big".
        /// </summary>
        private const int BigPot = 157;                 // "big pot" - capacity 20, stand-in and donor for the boilers

        /// <summary>
        /// Looked up in the same folder as this plugin's assembly.
        /// </summary>
        private const string BundleFile = "galleyrange";

        /// <summary>
        /// Set in Awake; Log is what every static patch method writes to, so a patch that fires
        /// before Awake would have no logger.
        /// </summary>
        internal static GalleyRangePlugin Instance;
        internal static ManualLogSource Log;

        // ------ Settings ------
        internal static ConfigEntry<float> ChimneyLength;   // how tall the riser above the hood is, in metres
        /// <summary>
        /// Kept between 0 and 360 by its acceptable range.
        /// </summary>
        internal static ConfigEntry<float> CowlFacing;      // which way the mouth of the cowl points, in degrees about straight up
        /// <summary>
        /// Used only when UseMarked is off, to search for a range spot along the stock stove row.
        /// </summary>
        internal static ConfigEntry<float> ShopAlong, ShopSide;
        /// <summary>
        /// Local x and z in the Fort scenery object's frame, and a yaw in degrees added to that
        /// object's rotation; Mark writes them.
        /// </summary>
        internal static ConfigEntry<float> SpotX, SpotZ, SpotYaw;
        internal static ConfigEntry<float> BoilerSpotX, BoilerSpotZ, BoilerSpotYaw;
        /// <summary>
        /// MarkRange and MarkBoilers act as one-shot buttons: Update sees them true, sets them back
        /// to false and records the spot.
        /// </summary>
        internal static ConfigEntry<bool> CowlFromWind, SpitTurns, SellAtFort, UseMarked, MarkRange, MarkBoilers, BoilersMarked;
        // Cowl turning from the wind: on, the bend at the top of the flue turns its mouth away from where the wind comes
        // from, as the real one was turned by hand; off, it points where "Cowl facing" says.
        internal static StoveLooks.Look LookChimney, LookCowlWind, LookCowlFacing;
        /// <summary>
        /// Firewood, Price, BoilerCapacity and BoilerPrice are copied into the templates when they
        /// are built, so later changes reach only a template built after the change.
        /// </summary>
        internal static ConfigEntry<int> Firewood, LogsAtOnce, BoilerCapacity, BoilersForSale, Price, BoilerPrice;

        // ------ What it loads from ------
        private static GameObject _range, _boiler;          // templates, live under a switched-off holder; they are put into the game's own list
        /// <summary>
        /// _repopulating blocks this plugin's own re-run of the prefab list from re-entering
        /// AfterPopulate. _gaveUp records a failed build: building is not tried again, substitute
        /// copies are used instead and Fort selling stays off.
        /// </summary>
        private static Transform _holder; private static bool _repopulating, _gaveUp;
        private static AssetBundle _bundle;
        /// <summary>
        /// When the bundle holds several .fbx assets, the last one listed is kept.
        /// </summary>
        private static GameObject _pieces;                  // the bundle's model. Parts are copied out of it by name.
        /// <summary>
        /// Created once, on the first template build, and shared by every copy made from the
        /// templates.
        /// </summary>
        private static Material _iron, _dark, _copper, _pipeMat;
        internal static Material _coalMat, _ashMat;
        /// <summary>
        /// The coal material's emission colour, set in MakeCoalMaterials; it stays default until
        /// that runs.
        /// </summary>
        internal static Color CoalGlow;
        /// <summary>
        /// A counter shared by every range in the session. Each log gets a number from it once, and
        /// lower numbers burn first.
        /// </summary>
        private static int _logOrder;    // the order in which logs went into a range's firebox

        /// <summary>
        /// The Fort's range spawner once it is made or found. PlaceAtFort does nothing more while
        /// this is set.
        /// </summary>
        private Transform _spot;
        /// <summary>
        /// Set when the Fort has no usable spot, so the search is not repeated every two seconds.
        /// It is cleared when the Fort is not loaded or when a spot is marked.
        /// </summary>
        private bool _spotRefused;

        internal const int MaxBoilersPerPort = 2;
        /// <summary>
        /// The next Time.time at which Update does its slower work: two seconds after each run,
        /// thirty after a shop error.
        /// </summary>
        private float _nextShopCheck;

        /// <summary>
        /// Found with GameObject.Find, so it must match the scene object's name exactly.
        /// </summary>
        private const string FortScenery = "island 15 M (Fort) scenery";
        /// <summary>
        /// The same name is used to create the range spawner and to recognise it later, so a
        /// spawner already in the scene is found instead of duplicated.
        /// </summary>
        private const string SpotName = "galley range (shop spot)";
        /// <summary>
        /// Settings and log messages go through the main plugin's config file and logger, not
        /// through a file of this component's own.
        /// </summary>
        private ConfigFile Config => BetterStovesPlugin.Cfg;
        private ManualLogSource Logger => BetterStovesPlugin.Log;
        internal static GameObject BoilerTemplate => _boiler;
        /// <summary>
        /// Replaced in BuildBoiler by the bundle's pot_top height above pot_copper when both pieces
        /// exist.
        /// </summary>
        internal static float BoilerTopY = 0.345f;

        /// <summary>
        /// Binds the settings, opens the bundle, then patches the game. The settings must exist
        /// first because the templates read them when the game fills its prefab list.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Limited to 0.3 to 3.5 m by its acceptable range.
            ChimneyLength = Config.Bind("Galley Range", "Chimney length (m)", 1.2f,
                new ConfigDescription("How tall the flue stands above the hood. Changes at once: within 2 m of a stove you own, that stove only; anywhere else, every stove not set by hand and the ones for sale.",
                    new AcceptableValueRange<float>(0.3f, 3.5f)));
            CowlFromWind = Config.Bind("Galley Range", "Cowl turns from the wind", false,
                "The bend at the top of the flue turns its mouth away from the wind, as the real one was turned by hand. Off: it points where Cowl facing says. Changes at once: within 2 m of a stove you own, that stove only; anywhere else, every stove not set by hand and the ones for sale.");
            CowlFacing = Config.Bind("Galley Range", "Cowl facing (degrees)", 0f,
                new ConfigDescription("Which way the bend at the top of the flue points, so you can aim it at the stern however the range stands: 0 = toward the front of the range (the grill), 90 = to its right, 180 = behind it, 270 = to its left. Changes at once: within 2 m of a stove you own, that stove only; anywhere else, every stove not set by hand and the ones for sale.",
                    new AcceptableValueRange<float>(0f, 360f)));
            // The three look settings are registered with StoveLooks under these keys against the
            // GRRange type. The null arguments are passed as shown.
            LookChimney = StoveLooks.Add<float>(Config, ChimneyLength, "range.chimney", "galley range's chimney", typeof(GRRange), null, null);
            LookCowlWind = StoveLooks.Add<bool>(Config, CowlFromWind, "range.cowlwind", "galley range's cowl turning from the wind", typeof(GRRange), null, null);
            LookCowlFacing = StoveLooks.Add<float>(Config, CowlFacing, "range.cowlfacing", "galley range's cowl facing", typeof(GRRange), null, null);
            SpitTurns = Config.Bind("Galley Range", "Spit turns", true,
                "The spit turns while the fire is lit, and whatever is on it turns with it.");
            // Limited to 3 to 24 logs and written into the firebox's maxFuel when the range
            // template is built.
            Firewood = Config.Bind("Galley Range", "Firewood it holds", 12,
                new ConfigDescription("Pieces of firewood the firebox takes (read when the game starts). A log burns 2 game-hours; 12 is a day and a night.",
                    new AcceptableValueRange<int>(3, 24)));
            // Read by BeforeFuelUpdate every frame for each log in a range, so a change applies at
            // once.
            LogsAtOnce = Config.Bind("Galley Range", "Logs burning at once", 1,
                new ConfigDescription("How many logs burn at the same time; the rest wait their turn. The pots get a full stock stove's heat either way, so this only sets how fast the wood goes: 1 = a load that lasts longest; 3 = wood burnt as fast as on the game's stoves.",
                    new AcceptableValueRange<int>(1, 3)));
            Price = Config.Bind("Galley Range", "Range price", 7500,
                "The range's price before the local rate (read when the game starts). The Aestrin stove is 2600.");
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
            ShopAlong = Config.Bind("Galley Range", "Spot along the stove row (m)", 2.6f,
                "How far past the end stock stove the range's spot is, along the row. If that lands outside the shop the mod looks further along by itself.");
            ShopSide = Config.Bind("Galley Range", "Spot sideways (m)", 0f,
                "Moves the range's spot sideways off the row.");
            MarkRange = Config.Bind("Galley Range", "Mark the range spot where I stand", false,
                "Switch on while standing at the Fort where the range should stand for sale, facing the way its front should face. The spot moves there at once and the switch goes off again.");
            MarkBoilers = Config.Bind("Galley Range", "Mark the boiler spot where I stand", false,
                "Switch on while standing where the copper boilers should stand (they line up to your right). Until marked, they stand to the range's right.");
            UseMarked = Config.Bind("Galley Range", "Use the marked spots", true,
                "Set by the marks above. Off = the spots are found along the stock stove row.");
            BoilersMarked = Config.Bind("Galley Range", "Boiler spot marked", true,
                "Set by the boiler mark.");
            // These defaults put the range at a spot in the Fort's frame; UseMarked being true by
            // default makes them the ones used.
            SpotX = Config.Bind("Galley Range", "Marked range spot x", -25.92519f, "In the Fort's own frame, set by the mark.");
            SpotZ = Config.Bind("Galley Range", "Marked range spot z", 69.82944f, "");
            SpotYaw = Config.Bind("Galley Range", "Marked range spot facing", 44.53194f, "");
            BoilerSpotX = Config.Bind("Galley Range", "Marked boiler spot x", -27.25f, "");
            BoilerSpotZ = Config.Bind("Galley Range", "Marked boiler spot z", 68.58f, "");
            BoilerSpotYaw = Config.Bind("Galley Range", "Marked boiler spot facing", 50f, "");

            // If the bundle is missing or holds no model, _pieces stays null, BuildRange and
            // BuildBoiler return null, and AfterPopulate falls back to renamed copies of the stock
            // items.
            LoadBundle();

            // All the patches share one try. If one of them throws, the ones after it are not
            // installed and only the error is logged.
            try
            {
                var harmony = new Harmony(Guid);
                // The prefix makes room in the prefab array before the game fills it; the postfix
                // puts the two templates into the room made.
                harmony.Patch(AccessTools.Method(typeof(PrefabsDirectory), "PopulateShipItems"),
                    prefix: new HarmonyMethod(typeof(GalleyRangePlugin), "BeforePopulate"),
                    postfix: new HarmonyMethod(typeof(GalleyRangePlugin), "AfterPopulate"));
                // Only ranges are handled by the prefix; it returns true, so the game's own code
                // runs, for every other stove.
                harmony.Patch(AccessTools.Method(typeof(ShipItemStove), "AddHeat"),
                    prefix: new HarmonyMethod(typeof(GalleyRangePlugin), "BeforeAddHeat"));
                harmony.Patch(AccessTools.Method(typeof(ShipItemStove), "OnItemClick"),
                    prefix: new HarmonyMethod(typeof(GalleyRangePlugin), "BeforeStoveClick"));
                // Cook-trigger entry and soup seating go to GRSlot's handlers.
                harmony.Patch(AccessTools.Method(typeof(StoveCookTrigger), "OnTriggerEnter"),
                    prefix: new HarmonyMethod(typeof(GRSlot), "BeforeTriggerEnter"));
                harmony.Patch(AccessTools.Method(typeof(CookableFoodSoup), "UpdatePosition"),
                    postfix: new HarmonyMethod(typeof(GRSlot), "AfterSoupSeat"));
                harmony.Patch(AccessTools.Method(typeof(StoveFuel), "Update"),
                    prefix: new HarmonyMethod(typeof(GalleyRangePlugin), "BeforeFuelUpdate"));
                harmony.Patch(AccessTools.Method(typeof(ShipItemSoup), "OnItemClick"),
                    prefix: new HarmonyMethod(typeof(GalleyRangePlugin), "BeforeSoupClick"));
                harmony.Patch(AccessTools.Method(typeof(ShipItemSoup), "AllowOnItemClick"),
                    postfix: new HarmonyMethod(typeof(GalleyRangePlugin), "AfterSoupAllowClick"));
                harmony.Patch(AccessTools.Method(typeof(ShipItemSoup), "OnAltHeld"),
                    prefix: new HarmonyMethod(typeof(GalleyRangePlugin), "BeforeSoupAltHeld"));
                harmony.Patch(AccessTools.Method(typeof(StoveFuelTrigger), "InsertFuel"),
                    postfix: new HarmonyMethod(typeof(GalleyRangePlugin), "AfterInsertFuel"));
                // The liquid, drink, look-text, bottle-click and save/load hooks all go to
                // SoupMug's handlers.
                harmony.Patch(AccessTools.Method(typeof(Liquids), "GetLiquidName"),
                    prefix: new HarmonyMethod(typeof(SoupMug), "BeforeLiquidName"));
                harmony.Patch(AccessTools.Method(typeof(Liquids), "GetLiquidHydration"),
                    prefix: new HarmonyMethod(typeof(SoupMug), "BeforeLiquidHydration"));
                harmony.Patch(AccessTools.Method(typeof(Liquids), "GetLiquidAlcohol"),
                    prefix: new HarmonyMethod(typeof(SoupMug), "BeforeLiquidAlcohol"));
                harmony.Patch(AccessTools.Method(typeof(ShipItemBottle), "Drink"),
                    prefix: new HarmonyMethod(typeof(SoupMug), "BeforeDrink"),
                    postfix: new HarmonyMethod(typeof(SoupMug), "AfterDrink"));
                harmony.Patch(AccessTools.Method(typeof(ShipItemBottle), "UpdateLookText"),
                    postfix: new HarmonyMethod(typeof(SoupMug), "AfterLookText"));
                harmony.Patch(AccessTools.Method(typeof(ShipItemBottle), "OnItemClick"),
                    postfix: new HarmonyMethod(typeof(SoupMug), "AfterBottleClick"));
                harmony.Patch(AccessTools.Method(typeof(SaveablePrefab), "PrepareSaveData"),
                    postfix: new HarmonyMethod(typeof(SoupMug), "AfterPrepareSave"));
                harmony.Patch(AccessTools.Method(typeof(SaveablePrefab), "Load"),
                    postfix: new HarmonyMethod(typeof(SoupMug), "AfterPrefabLoad"));
                Logger.LogInfo("Galley Range " + Version + ": armed (save numbers " + RangeIndex + " range, " + BoilerIndex + " boiler).");
                // A separate try, so a failure to arm the boiler hooks is only a warning and does
                // not count as a failure to patch the game.
                try
                {
                    BoilerHook.Arm(harmony, "copper boiler");
                }
                catch (Exception hookError)
                {
                    Logger.LogWarning("Galley Range (hooks): " + hookError.Message);
                }
            }
            catch (Exception e)
            {
                Logger.LogError("Galley Range: could not patch the game - " + e);
            }
        }

        /// <summary>
        /// Opens the bundle file beside the plugin and keeps its model in _pieces. Each failure
        /// logs an error and leaves _pieces null.
        /// </summary>
        private void LoadBundle()
        {
            // GetDirectoryName can return null; the empty string then makes the path relative to
            // the working folder.
            string path = Path.Combine(Path.GetDirectoryName(typeof(GalleyRangePlugin).Assembly.Location) ?? "", BundleFile);
            if (!File.Exists(path))
            {
                Logger.LogError("Galley Range: NO BUNDLE - the file 'galleyrange' must sit beside BetterStoves.dll, at " + path + ". Without it the range and the boilers stand in as a plain Aestrin stove and big pot.");
                return;
            }
            try
            {
                _bundle = AssetBundle.LoadFromFile(path);
            }
            catch (Exception e)
            {
                Logger.LogError("Galley Range: bundle would not open - " + e.Message);
            }
            // Also reached after a caught exception, since _bundle is still null then.
            if (_bundle == null)
            {
                Logger.LogError("Galley Range: bundle loaded as nothing (built with the wrong Unity? Sailwind needs 2019.1.10).");
                return;
            }
            foreach (string asset in _bundle.GetAllAssetNames())
            {
                if (asset.EndsWith(".fbx"))
                    _pieces = _bundle.LoadAsset<GameObject>(asset);
            }
            if (_pieces == null)
            {
                Logger.LogError("Galley Range: the bundle holds no model.");
                return;
            }
            Logger.LogInfo("Galley Range: bundle opened, model '" + _pieces.name + "' with " + _pieces.transform.childCount + " piece(s).");
        }

        /// <summary>
        /// Walks the whole model, inactive pieces included, and returns the first transform with
        /// this exact name. It returns null with no model or no match, and every call walks the
        /// hierarchy again.
        /// </summary>
        private static Transform Piece(string name)
        {
            if (_pieces == null) return null;
            foreach (Transform t in _pieces.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == name) return t;
            }
            return null;
        }

        /// <summary>
        /// Null when the piece is missing or has no MeshFilter.
        /// </summary>
        private static Mesh MeshOf(string name)
        {
            Transform piece = Piece(name);
            MeshFilter filter = piece != null ? piece.GetComponent<MeshFilter>() : null;
            return filter != null ? filter.sharedMesh : null;
        }

        /// <summary>
        /// Returns the named piece's local position, relative to its parent in the model, or the
        /// fallback when that piece is absent.
        /// </summary>
        private static Vector3 Mark(string name, Vector3 fallback)
        {
            Transform piece = Piece(name);
            return piece != null ? piece.localPosition : fallback;
        }

        /// <summary>
        /// Builds the four Standard-shader materials once; the null check on _iron makes later
        /// calls return at once.
        /// </summary>
        private static void MakeMaterials()
        {
            if (_iron != null) return;
            Shader std = Shader.Find("Standard");
            // Sets colour, metallic and smoothness on a new Standard material and names it.
            Func<Color, float, float, string, Material> make = (c, metal, gloss, n) =>
            {
                var mat = new Material(std) { color = c };
                mat.SetFloat("_Metallic", metal);
                mat.SetFloat("_Glossiness", gloss);
                mat.name = n;
                return mat;
            };
            Texture2D scuff = CabinStovePlugin.ScuffTexture(512, 0.05f, 0.5f);
            Texture2D pits = CabinStovePlugin.PitNormals(256);
            _iron = make(Color.white, 0.42f, 0.2f, "galley range iron");
            _dark = make(new Color(0.72f, 0.72f, 0.72f), 0.4f, 0.14f, "galley range dark iron");
            // Only the two iron materials get the scuff texture, tiled three times, and the pitted
            // normal map; the flue and copper stay plain.
            foreach (Material mat in new[] { _iron, _dark })
            {
                mat.mainTexture = scuff;
                mat.mainTextureScale = new Vector2(3f, 3f);
                mat.SetTexture("_BumpMap", pits);
                mat.SetFloat("_BumpScale", 0.12f);
                mat.EnableKeyword("_NORMALMAP");
            }
            _pipeMat = make(new Color(0.09f, 0.088f, 0.085f), 0.45f, 0.16f, "galley range flue");
            _copper = make(new Color(0.55f, 0.3f, 0.17f), 0.9f, 0.45f, "galley range copper");
        }

        /// <summary>
        /// Grows the prefab array before the game fills it, so that Slot can write at both save
        /// numbers. Array.Resize keeps existing entries and leaves the new ones null. For example,
        /// a length of 500 becomes 32704, and a length of 32703 becomes 32704 as well. Errors are
        /// only logged, and the game's method still runs.
        /// </summary>
        public static void BeforePopulate(PrefabsDirectory __instance)
        {
            try
            {
                if (__instance != null && __instance.directory != null && __instance.directory.Length <= BoilerIndex)
                    Array.Resize(ref __instance.directory, BoilerIndex + 1);
            }
            catch (Exception e)
            {
                Log.LogWarning("Galley Range (resize): " + e.Message);
            }
        }

        /// <summary>
        /// Makes sure both templates exist and sit at their save numbers, then has the game fill
        /// its list again so it takes them in.
        /// </summary>
        public static void AfterPopulate(PrefabsDirectory __instance)
        {
            // True only during the nested re-run below, which must not add or rebuild anything.
            if (_repopulating) return;
            try
            {
                // Building is tried once per session. If either template fails, both are dropped
                // and everything under the holder is destroyed, so no half-built range stays
                // behind.
                if ((_range == null || _boiler == null) && !_gaveUp)
                {
                    try
                    {
                        if (_range == null) _range = BuildRange(__instance);
                        if (_boiler == null) _boiler = BuildBoiler(__instance);
                    }
                    catch (Exception e)
                    {
                        Log.LogError("Galley Range: building failed - " + e);
                    }
                    if (_range == null || _boiler == null)
                    {
                        _gaveUp = true;
                        if (_holder != null)
                        {
                            var children = new List<Transform>();
                            foreach (Transform child in _holder) children.Add(child);
                            foreach (Transform child in children) DestroyImmediate(child.gameObject);
                        }
                        _range = null;
                        _boiler = null;
                    }
                }
                // Reached after a failed build, or on every run after giving up. The substitute
                // keeps a save that holds these numbers loadable.
                if (_range == null) _range = StandIn(__instance, AestrinStove, RangeIndex, "stove_small_M", "galley range (stand-in)");
                if (_boiler == null) _boiler = StandIn(__instance, BigPot, BoilerIndex, "pot big", "copper boiler (stand-in)");

                // Slot returns true only when it newly puts a template at its number. A later run,
                // with both already in place, adds nothing and triggers no re-run.
                int added = 0;
                if (Slot(__instance, RangeIndex, _range)) added++;
                if (Slot(__instance, BoilerIndex, _boiler)) added++;
                if (added > 0)
                {
                    _repopulating = true;
                    try
                    {
                        // Runs the game's method again, reached by reflection. _repopulating makes
                        // the nested call of this postfix return at once, and the finally clears
                        // the flag even if the game's code throws.
                        AccessTools.Method(typeof(PrefabsDirectory), "PopulateShipItems").Invoke(__instance, null);
                    }
                    finally
                    {
                        _repopulating = false;
                    }
                    Log.LogInfo("Galley Range: " + added + " item(s) in the game's prefab list (" + RangeIndex + " range, " + BoilerIndex + " boiler).");
                }
            }
            catch (Exception e)
            {
                Log.LogError("Galley Range: " + e);
            }
        }

        /// <summary>
        /// Three outcomes: another prefab already at the number is left alone with an error; the
        /// same template already there changes nothing; an empty slot is filled. Only the last
        /// returns true.
        /// </summary>
        private static bool Slot(PrefabsDirectory dir, int idx, GameObject tpl)
        {
            if (tpl == null) return false;
            GameObject held = dir.directory[idx];
            if (held != null && held != tpl)
            {
                Log.LogError("Galley Range: save number " + idx + " is already held by '" + held.name + "' (another mod) - NOT taking it. Tell Morgan.");
                return false;
            }
            if (held == tpl) return false;
            dir.directory[idx] = tpl;
            return true;
        }

        /// <summary>
        /// An inactive root kept across scene loads. Templates placed under it are inactive in the
        /// hierarchy even after SetActive(true), so they sit in the scene without acting.
        /// </summary>
        private static Transform Holder()
        {
            if (_holder != null) return _holder;
            var holder = new GameObject("GalleyRange templates (switched off)");
            DontDestroyOnLoad(holder);
            holder.SetActive(false);
            _holder = holder.transform;
            return _holder;
        }

        /// <summary>
        /// Takes the prefab at the expected index if it has the required component. Otherwise it
        /// takes the first prefab whose name contains nameBit and has that component, or null.
        /// </summary>
        private static GameObject Donor(PrefabsDirectory dir, int idx, string nameBit, Type must)
        {
            GameObject atIndex = idx < dir.directory.Length ? dir.directory[idx] : null;
            if (atIndex != null && atIndex.GetComponent(must) != null) return atIndex;
            foreach (GameObject prefab in dir.directory)
            {
                if (prefab != null && prefab.name.Contains(nameBit) && prefab.GetComponent(must) != null)
                    return prefab;
            }
            return null;
        }

        /// <summary>
        /// Copies the stock item under the holder, renames it and gives it this plugin's save
        /// number, so saved ranges and boilers load as plain stock items. The component checked for
        /// is the stove type for the stove index and the soup type for anything else.
        /// </summary>
        private static GameObject StandIn(PrefabsDirectory dir, int donorIdx, int ourIdx, string nameBit, string name)
        {
            GameObject donor = Donor(dir, donorIdx, nameBit, donorIdx == AestrinStove ? typeof(ShipItemStove) : typeof(ShipItemSoup));
            if (donor == null)
            {
                Log.LogError("Galley Range: no '" + nameBit + "' to stand in for " + ourIdx + " - a save holding it will not load.");
                return null;
            }
            GameObject copy = Instantiate(donor, Holder(), false);
            copy.name = name;
            copy.SetActive(true);
            copy.GetComponent<SaveablePrefab>().prefabIndex = ourIdx;
            Log.LogError("Galley Range: '" + name + "' stands in under number " + ourIdx + " - saves load, but it looks like the game's own. Put the 'galleyrange' file back beside BetterStoves.dll.");
            return copy;
        }

        /// <summary>
        /// Turns a copy of the stock stove into the range template: new mesh and colliders, one
        /// cook trigger cloned into thirteen typed slots, movable parts, a reshaped firebox, lights
        /// and a coal bed. Any missing donor or mesh returns null, and AfterPopulate then gives up
        /// building.
        /// </summary>
        private static GameObject BuildRange(PrefabsDirectory dir)
        {
            if (_pieces == null) return null;
            GameObject donor = Donor(dir, AestrinStove, "stove_small_M", typeof(ShipItemStove));
            if (donor == null)
            {
                Log.LogError("Galley Range: the game's Aestrin stove (105) was not found.");
                return null;
            }
            MakeMaterials();
            GameObject range = Instantiate(donor, Holder(), false);
            range.name = "galley range";
            range.SetActive(true);
            Transform root = range.transform;
            // Takes other mods' behaviours off the copy; the returned text is "none" when nothing
            // was removed.
            string stripped = BetterStovesPlugin.StripForeignBehaviours(range);
            if (stripped != "none")
                Log.LogInfo("Galley Range: other mods' behaviours taken off the copy: " + stripped + ".");

            ShipItemStove stove = range.GetComponent<ShipItemStove>();
            stove.name = "galley range";
            stove.value = Price.Value;
            stove.mass = 400f;
            stove.holdDistance = 1.9f;
            stove.furniturePlaceHeight = 0.05f;

            // The visible mesh and the collision mesh come from separate pieces. range_col is used
            // only for its bounds, and the copy's mesh collider is removed in favour of boxes.
            Mesh ironMesh = MeshOf("range_iron");
            Mesh colMesh = MeshOf("range_col");
            if (ironMesh == null || colMesh == null)
            {
                Log.LogError("Galley Range: the bundle has no range_iron / range_col.");
                Destroy(range);
                return null;
            }
            range.GetComponent<MeshFilter>().sharedMesh = ironMesh;
            range.GetComponent<MeshRenderer>().sharedMaterials = new[] { _iron };
            MeshCollider meshCollider = range.GetComponent<MeshCollider>();
            if (meshCollider != null) DestroyImmediate(meshCollider);

            // Drop the stock stove's collider children, but keep those of its cook and fuel triggers.
            var dropped = new List<string>();
            // Removes each collider child of the stock stove unless it sits on or under a cook or
            // fuel trigger, checked by walking up its parents to the root. The null check skips
            // colliders whose object was already destroyed earlier in this loop.
            foreach (Collider col in root.GetComponentsInChildren<Collider>(true))
            {
                if (col == null || col.transform == root) continue;
                bool isTrigger = false;
                for (Transform t = col.transform; t != null && t != root; t = t.parent)
                {
                    if (t.GetComponent<StoveCookTrigger>() != null || t.GetComponent<StoveFuelTrigger>() != null)
                    {
                        isTrigger = true;
                        break;
                    }
                }
                if (!isTrigger)
                {
                    dropped.Add(col.gameObject.name);
                    DestroyImmediate(col.gameObject);
                }
            }
            if (dropped.Count > 0)
                Log.LogInfo("Galley Range: dropped " + dropped.Count + " collider child(ren) the stock stove carried: " + string.Join(", ", dropped.ToArray()) + ".");

            // The solid body covers only the part of the range in front of splitZ, up to the
            // cooking top. With the fallback marks, top is 1.393 − 0.076 = 1.317 m, centred at
            // 0.6585 m, and splitZ is −0.36 + 0.15 = −0.21.
            BoxCollider body = range.GetComponent<BoxCollider>();
            if (body == null) body = range.AddComponent<BoxCollider>();
            Bounds bounds = colMesh.bounds;
            float top = Mark("cp_eye_a", new Vector3(0f, 1.393f, 0f)).y - 0.076f;
            float splitZ = Mark("fire", new Vector3(0f, 0.19f, -0.36f)).z + 0.15f;
            float hoodBackZ = -0.65f;
            float sillY = 0.52f;
            float cheekX = 0.67f;
            float pipeY = Mark("range_pipe", new Vector3(0f, 1.73f, 0f)).y;
            body.center = new Vector3(bounds.center.x, top / 2f, (bounds.max.z + splitZ) / 2f);
            body.size = new Vector3(bounds.size.x, top, bounds.max.z - splitZ);

            // Adds a trigger box on a child tagged ItemSubcollider, on the range's layer, to give
            // the part of the range behind splitZ a clickable shape without solid collision.
            Action<string, Vector3, Vector3> addSub = (n, c, s) =>
            {
                var sub = new GameObject(n);
                sub.transform.SetParent(root, false);
                sub.tag = "ItemSubcollider";
                sub.layer = root.gameObject.layer;
                BoxCollider box = sub.AddComponent<BoxCollider>();
                box.center = c;
                box.size = s;
                box.isTrigger = true;
            };
            // The firebox front below the sill, the hood up to the flue foot, and two cheeks from
            // cheekX out to the body's side. With the fallbacks, the hood runs from 1.167 m to
            // 1.73 m, so it is 0.563 m tall.
            addSub("front sub", new Vector3(0f, sillY / 2f, (splitZ + bounds.min.z) / 2f), new Vector3(bounds.size.x, sillY, splitZ - bounds.min.z));
            addSub("hood sub", new Vector3(0f, (top - 0.15f + pipeY) / 2f, (splitZ + hoodBackZ) / 2f), new Vector3(1.5f, pipeY - (top - 0.15f), splitZ - hoodBackZ));
            foreach (float sideSign in new[] { -1f, 1f })
                addSub("cheek sub", new Vector3(sideSign * (cheekX + bounds.max.x) / 2f, (sillY + top) / 2f, (splitZ + hoodBackZ) / 2f), new Vector3(bounds.max.x - cheekX, top - sillY, splitZ - hoodBackZ));

            // Keeps one cook trigger: the one the fuel trigger holds in its private cookTrigger
            // field, or else the first found. Every other cook trigger and the "extras" child is
            // destroyed, so the slots are all cloned from that one.
            StoveFuelTrigger fuel = root.GetComponentInChildren<StoveFuelTrigger>(true);
            StoveCookTrigger first = fuel != null ? Traverse.Create(fuel).Field("cookTrigger").GetValue<StoveCookTrigger>() : null;
            if (first == null) first = root.GetComponentInChildren<StoveCookTrigger>(true);
            foreach (StoveCookTrigger other in root.GetComponentsInChildren<StoveCookTrigger>(true))
            {
                if (other != first) DestroyImmediate(other.gameObject);
            }
            Transform extras = root.Find("extras");
            if (extras != null) DestroyImmediate(extras.gameObject);

            // A model without range_wellframe uses range_copper in its place, with the iron
            // material.
            Add(root, Piece("range_wellframe") != null ? "range_wellframe" : "range_copper", _iron);
            Transform grill = Add(root, "range_grill", _dark);
            Add(root, "range_shelf", _dark);
            Add(root, "range_well", _dark);
            Transform pipe = Add(root, "range_pipe", _pipeMat);
            Transform cowl = Add(root, "range_cowl", _pipeMat);
            Transform spit = Add(root, "range_spit", _dark);
            // Entries stay null for hooks the model lacks; GRPart.Make is still called for them,
            // and keepPart drops what it returns as null.
            var hooks = new Transform[5];
            for (int i = 0; i < 5; i++)
            {
                if (Piece("range_hook_" + (i + 1)) != null)
                    hooks[i] = Add(root, "range_hook_" + (i + 1), _dark);
            }

            var slots = new List<StoveCookTrigger>();
            // "boiler a" reuses the kept trigger and every other slot is a clone of it. Because
            // clones already carry the GRSlot added to the first, the component is looked up
            // before one is added. Position, rotation and scale are set in the range's frame
            // before any reparenting, which keeps the world pose.
            Func<string, string, GRSlot.Kind, Vector3, Transform, StoveCookTrigger> makeSlot = (slotName, mark, kind, size, parent) =>
            {
                StoveCookTrigger trigger = slotName == "boiler a"
                    ? first
                    : Instantiate(first.gameObject, root).GetComponent<StoveCookTrigger>();
                trigger.gameObject.name = "cook place " + slotName;
                trigger.transform.SetParent(root, false);
                trigger.transform.localPosition = Mark(mark, Vector3.zero);
                trigger.transform.localRotation = Quaternion.identity;
                trigger.transform.localScale = size;
                if (parent != null) trigger.transform.SetParent(parent, true);
                trigger.stove = stove;
                trigger.currentFood = null;
                trigger.smoking = false;
                GRSlot slot = trigger.gameObject.GetComponent<GRSlot>();
                if (slot == null) slot = trigger.gameObject.AddComponent<GRSlot>();
                slot.kind = kind;
                slots.Add(trigger);
                return trigger;
            };
            // Read before the slot loop below overwrites this box with boiler dimensions, since
            // the kept trigger becomes "boiler a".
            BoxCollider firstBox = first.GetComponent<BoxCollider>();
            Vector3 cookCenter = firstBox != null ? firstBox.center : Vector3.zero;
            Vector3 cookSize = firstBox != null ? firstBox.size : Vector3.one;

            makeSlot("boiler a", "cp_boiler_a", GRSlot.Kind.Boiler, new Vector3(0.44f, 0.06f, 0.44f), null);
            makeSlot("boiler b", "cp_boiler_b", GRSlot.Kind.Boiler, new Vector3(0.44f, 0.06f, 0.44f), null);
            makeSlot("eye a", "cp_eye_a", GRSlot.Kind.Eye, new Vector3(0.36f, 0.06f, 0.36f), null);
            makeSlot("eye b", "cp_eye_b", GRSlot.Kind.Eye, new Vector3(0.36f, 0.06f, 0.36f), null);

            var spitSlots = new List<StoveCookTrigger>();
            // Three spit places at −0.3, 0 and 0.3 m along x from the cp_spit mark. They are
            // parented to the spit, so they move with it.
            foreach (float offset in new[] { -0.3f, 0f, 0.3f })
            {
                StoveCookTrigger onSpit = makeSlot("spit " + (spitSlots.Count + 1), "cp_spit", GRSlot.Kind.Spit, new Vector3(0.26f, 0.2f, 0.2f), null);
                onSpit.transform.localPosition = Mark("cp_spit", Vector3.zero) + new Vector3(offset, 0f, 0f);
                if (spit != null) onSpit.transform.SetParent(spit, true);
                spitSlots.Add(onSpit);
            }
            StoveCookTrigger grillSlot = makeSlot("grill", "cp_grill", GRSlot.Kind.Grill, new Vector3(1f, 0.08f, 0.26f), null);
            Vector3 shelf = Mark("cp_shelf", new Vector3(0f, 0.92f, -0.6f));
            var hookSlots = new StoveCookTrigger[5];
            // Five hooks hang 0.2 m below the shelf mark, spaced 0.19 m apart from −0.38 to +0.38
            // m in x, each turned 90° about z.
            for (int i = 0; i < 5; i++)
            {
                StoveCookTrigger hook = makeSlot("hook " + (i + 1), "cp_shelf", GRSlot.Kind.Smoke, new Vector3(0.17f, 0.22f, 0.17f), null);
                hook.transform.localPosition = shelf + new Vector3((i - 2) * 0.19f, -0.2f, 0f);
                hook.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
                hookSlots[i] = hook;
            }

            // Only parts that GRPart.Make actually returns are handed to the GRRange component.
            var partsMade = new List<GRPart>();
            Action<GRPart> keepPart = p =>
            {
                if (p != null) partsMade.Add(p);
            };
            keepPart(GRPart.Make(spit, GRSlot.Kind.Spit, spitSlots.ToArray(), "the spit",
                new[] { new Vector3(0f, 0f, 0f), new Vector3(-0.845f, 0f, 0f) },
                new[] { new Vector3(1.74f, 0.08f, 0.08f), new Vector3(0.05f, 0.21f, 0.21f) }));
            keepPart(GRPart.Make(grill, GRSlot.Kind.Grill, new[] { grillSlot }, "the gridiron",
                new[] { new Vector3(0f, 0.7f, -0.364f) },
                new[] { new Vector3(1.19f, 0.05f, 0.3f) }));
            for (int i = 0; i < 5; i++)
            {
                keepPart(GRPart.Make(hooks[i], GRSlot.Kind.Smoke, new[] { hookSlots[i] }, "the hook",
                    new[] { new Vector3(0.015f, -0.06f, 0f) },
                    new[] { new Vector3(0.07f, 0.14f, 0.05f) }));
            }

            // Boiler slots get a tall box in the trigger's own scaled space. With a local scale of
            // 0.06 in y, a centre of 3.5 and a size of 8 give 0.21 and 0.48, so the box spans
            // about −0.03 to 0.45 above the mark. Every other slot gets the stock box.
            foreach (StoveCookTrigger trigger in slots)
            {
                BoxCollider box = trigger.GetComponent<BoxCollider>();
                if (box == null) continue;
                GRSlot slot = trigger.GetComponent<GRSlot>();
                if (slot != null && slot.kind == GRSlot.Kind.Boiler)
                {
                    box.center = new Vector3(0f, 3.5f, 0f);
                    box.size = new Vector3(1f, 8f, 1f);
                }
                else
                {
                    box.center = cookCenter;
                    box.size = cookSize;
                }
            }
            stove.slots = slots.ToArray();

            Light inside = null;
            ParticleSystem fire = null, smoke = null;
            Vector3 firePos = Mark("fire", new Vector3(0f, 0.19f, -0.36f));
            // The firebox's light, particles and capacity are private fields reached through
            // Traverse. maxFuel takes the Firewood value once, here.
            if (fuel != null)
            {
                Traverse fuelFields = Traverse.Create(fuel);
                inside = fuelFields.Field("light").GetValue<Light>();
                fire = fuelFields.Field("fireParticles").GetValue<ParticleSystem>();
                smoke = fuelFields.Field("smokeParticles").GetValue<ParticleSystem>();
                fuelFields.Field("maxFuel").SetValue(Firewood.Value);
                fuel.transform.localPosition = firePos + new Vector3(0f, 0.02f, 0f);
                fuel.transform.localScale = new Vector3(0.6f, 0.8f, 0.5f);
                BoxCollider fuelBox = fuel.GetComponent<BoxCollider>();
                if (fuelBox != null)
                {
                    fuelBox.center = new Vector3(0f, 0f, 0.5f);
                    fuelBox.size = Vector3.one;
                }
            }
            // The flame is enlarged for the wider firebox: 1.4 times the size, 1.2 times the
            // speed, and a 0.42 radius.
            if (fire != null)
            {
                fire.transform.localPosition = firePos + new Vector3(0f, 0.03f, 0f);
                ParticleSystem.MainModule main = fire.main;
                ParticleSystem.ShapeModule shape = fire.shape;
                main.startSizeMultiplier *= 1.4f;
                main.startSpeedMultiplier *= 1.2f;
                shape.radius = 0.42f;
            }
            Light glow = null;
            // The stock inner light is shortened and loses its shadows. A wider shadow-casting
            // "hearth glow" light of the same colour is added. Without the inner light neither
            // change happens and glow stays null.
            if (inside != null)
            {
                inside.range = 1.6f;
                inside.intensity = 1.6f;
                inside.shadows = LightShadows.None;
                var glowObject = new GameObject("hearth glow");
                glowObject.transform.SetParent(root, false);
                glowObject.transform.localPosition = Mark("glow", new Vector3(0f, 0.67f, -0.88f));
                glow = glowObject.AddComponent<Light>();
                glow.type = LightType.Point;
                glow.color = inside.color;
                glow.range = 6f;
                glow.intensity = 1.1f;
                glow.shadows = LightShadows.Hard;
            }

            // 110 flattened spheres with their colliders removed, all starting with the ash
            // material. The fixed seed makes every build lay them out the same way. Every fourth
            // sphere (i % 4 == 3, 27 of them) is left out of the list handed to GRRange, so 83 are
            // listed.
            var coals = new List<MeshRenderer>();
            MakeCoalMaterials();
            var coalBed = new GameObject("coals");
            coalBed.layer = root.gameObject.layer;
            coalBed.transform.SetParent(root, false);
            coalBed.transform.localPosition = Mark("cp_coals", new Vector3(0f, 0.053f, -0.8f));
            var rng = new System.Random(1782);
            for (int i = 0; i < 110; i++)
            {
                GameObject coal = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                Collider coalCollider = coal.GetComponent<Collider>();
                if (coalCollider != null) DestroyImmediate(coalCollider);
                coal.name = "coal";
                coal.layer = root.gameObject.layer;
                coal.transform.SetParent(coalBed.transform, false);
                float size = 0.03f + 0.028f * (float)rng.NextDouble();
                coal.transform.localScale = new Vector3(size * (0.7f + 0.6f * (float)rng.NextDouble()), size * 0.55f, size * (0.7f + 0.6f * (float)rng.NextDouble()));
                coal.transform.localPosition = new Vector3(-0.58f + 1.16f * (float)rng.NextDouble(), 0.006f + 0.016f * (float)rng.NextDouble(), -0.1f + 0.2f * (float)rng.NextDouble());
                coal.transform.localRotation = Quaternion.Euler((float)rng.NextDouble() * 40f - 20f, (float)rng.NextDouble() * 180f, 0f);
                MeshRenderer coalRenderer = coal.GetComponent<MeshRenderer>();
                coalRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                coalRenderer.sharedMaterial = _ashMat;
                if (i % 4 != 3) coals.Add(coalRenderer);
            }

            GRRange look = range.AddComponent<GRRange>();
            look.parts = partsMade.ToArray();
            look.coals = coals.ToArray();
            look.pipe = pipe;
            look.cowl = cowl;
            look.spit = spit;
            look.smoke = smoke != null ? smoke.transform : null;
            look.inside = inside;
            look.glow = glow;
            look.fuel = fuel;
            look.pipeFoot = pipe != null ? pipe.localPosition : new Vector3(0f, 1.73f, -0.29f);
            look.pipeMeshLength = 0.44f;
            look.cowlHeight = 0.74f;
            // The smoke is moved under the cowl, or under the range root when there is no cowl
            // piece.
            if (smoke != null)
            {
                smoke.transform.SetParent(cowl != null ? cowl : root, false);
                smoke.transform.localPosition = new Vector3(0f, 0.62f, -0.3f);
            }

            // The save number the game writes for every range made from this template.
            range.GetComponent<SaveablePrefab>().prefabIndex = RangeIndex;
            // The thirteen places named in the message match the slots made above: 2 boilers, 2
            // eyes, 3 on the spit, 1 gridiron and 5 hooks.
            Log.LogInfo("Galley Range: the range is built from the Aestrin stove (cooking 0.5, firewood " + Firewood.Value
                + ", price " + Price.Value
                + ", mass 400), 13 cook places (2 boilers, 2 eyes, spit for 3, gridiron, 5 smoking hooks), " + partsMade.Count
                + " aimed part(s), " + coals.Count
                + " glowing coals, body " + colMesh.bounds.size.ToString("F2") + " m.");
            return range;
        }

        /// <summary>
        /// Creates the coal and ash materials once. The coal is near black with an orange emission
        /// at 1.6 times strength, and the ash is matte grey.
        /// </summary>
        private static void MakeCoalMaterials()
        {
            if (_coalMat != null) return;
            _coalMat = new Material(Shader.Find("Standard"));
            _coalMat.name = "galley range coals";
            _coalMat.color = new Color(0.07f, 0.02f, 0.01f);
            _coalMat.SetFloat("_Metallic", 0f);
            _coalMat.SetFloat("_Glossiness", 0.1f);
            _coalMat.EnableKeyword("_EMISSION");
            CoalGlow = new Color(1f, 0.42f, 0.14f) * 1.6f;
            _coalMat.SetColor("_EmissionColor", CoalGlow);
            _ashMat = new Material(Shader.Find("Standard"));
            _ashMat.name = "galley range ash";
            _ashMat.color = new Color(0.46f, 0.44f, 0.41f);
            _ashMat.SetFloat("_Metallic", 0f);
            _ashMat.SetFloat("_Glossiness", 0.02f);
        }

        /// <summary>
        /// Copies the named model piece onto a new child of root, with its mesh, the given material
        /// and its local position, rotation and scale. It returns null with a warning when the
        /// piece or its mesh is missing.
        /// </summary>
        private static Transform Add(Transform root, string piece, Material mat)
        {
            Transform source = Piece(piece);
            Mesh mesh = MeshOf(piece);
            if (source == null || mesh == null)
            {
                Log.LogWarning("Galley Range: piece '" + piece + "' is not in the bundle.");
                return null;
            }
            var part = new GameObject(piece) { layer = root.gameObject.layer };
            part.transform.SetParent(root, false);
            part.transform.localPosition = source.localPosition;
            part.transform.localRotation = source.localRotation;
            part.transform.localScale = source.localScale;
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return part.transform;
        }

        /// <summary>
        /// Turns a copy of the stock big pot into the boiler template, with the copper mesh, a
        /// convex collision mesh from pot_col and this plugin's capacity, price and mass. A missing
        /// donor or mesh returns null before anything is copied.
        /// </summary>
        private static GameObject BuildBoiler(PrefabsDirectory dir)
        {
            if (_pieces == null) return null;
            GameObject donor = Donor(dir, BigPot, "pot big", typeof(ShipItemSoup));
            if (donor == null)
            {
                Log.LogError("Galley Range: the game's big pot (157) was not found.");
                return null;
            }
            MakeMaterials();
            Mesh copperMesh = MeshOf("pot_copper");
            Mesh colMesh = MeshOf("pot_col");
            if (copperMesh == null || colMesh == null)
            {
                Log.LogError("Galley Range: the bundle has no pot_copper / pot_col.");
                return null;
            }
            GameObject boiler = Instantiate(donor, Holder(), false);
            boiler.name = "copper boiler";
            boiler.SetActive(true);
            ShipItemSoup soup = boiler.GetComponent<ShipItemSoup>();
            soup.name = "copper boiler";
            soup.value = BoilerPrice.Value;
            soup.mass = 8f;
            soup.big = true;
            soup.holdDistance = 1.3f;
            boiler.GetComponent<MeshFilter>().sharedMesh = copperMesh;
            boiler.GetComponent<MeshRenderer>().sharedMaterials = new[] { _copper };
            MeshCollider meshCollider = boiler.GetComponent<MeshCollider>();
            if (meshCollider != null)
            {
                meshCollider.sharedMesh = colMesh;
                meshCollider.convex = true;
            }
            // capacity is a private field, set through Traverse as a float.
            Traverse.Create(soup).Field("capacity").SetValue((float)BoilerCapacity.Value);

            SoupSpill spill = boiler.GetComponent<SoupSpill>();
            Transform liquid = spill != null ? spill.liquidMesh : boiler.transform.Find("liquid mesh");
            // The rim height is the pot_top mark measured from the pot_copper mark, or 0.345 m
            // when either mark is missing.
            Vector3 potTop = Piece("pot_top") != null && Piece("pot_copper") != null
                ? Piece("pot_top").localPosition - Piece("pot_copper").localPosition
                : new Vector3(0f, 0.345f, 0f);
            BoilerTopY = potTop.y;
            if (liquid != null) liquid.localScale = Vector3.one * 1.33f;
            if (spill != null)
            {
                // With the 0.345 m fallback, the liquid sits at 0.345 − 0.04 + 0.08379 = 0.38879.
                spill.liquidHeight = potTop.y - 0.04f + 0.08379f;
                if (spill.spillParticles != null)
                    spill.spillParticles.transform.localPosition = new Vector3(0f, potTop.y + 0.02f, 0f);
            }
            // GRBoiler is what the click patches test to tell a boiler from an ordinary pot.
            boiler.AddComponent<GRBoiler>();
            boiler.GetComponent<SaveablePrefab>().prefabIndex = BoilerIndex;
            Log.LogInfo("Galley Range: the copper boiler is built from the big pot (capacity " + BoilerCapacity.Value + ", price " + BoilerPrice.Value + ", mass 8).");
            return boiler;
        }

        /// <summary>
        /// For a range, this gives the heat to each occupied slot and skips the game's own method.
        /// Smoking hooks get 0.16 of the heat with the smoking flag; every other slot gets 0.5. For
        /// heat 2, a pot on an eye cooks by 1 and a fish on a hook by 0.32. Other stoves, and any
        /// exception here, fall through to the game's code.
        /// </summary>
        public static bool BeforeAddHeat(ShipItemStove __instance, float heat)
        {
            try
            {
                if (__instance == null || __instance.GetComponent<GRRange>() == null || __instance.slots == null) return true;
                foreach (StoveCookTrigger trigger in __instance.slots)
                {
                    if (trigger == null || trigger.currentFood == null) continue;
                    GRSlot slot = trigger.GetComponent<GRSlot>();
                    bool smoking = slot != null && slot.kind == GRSlot.Kind.Smoke;
                    trigger.currentFood.Cook(heat * (smoking ? 0.16f : 0.5f), smoking);
                }
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Decides where a clicked item goes on a range. Fuel goes to the game's code. Non-food is
        /// refused. A boiler goes to a free well and a pot or kettle to a free eye. Any other food
        /// is turned away with a hint. Returning false with __result set replaces the game's click.
        /// </summary>
        public static bool BeforeStoveClick(ShipItemStove __instance, PickupableItem heldItem, ref bool __result)
        {
            try
            {
                if (__instance == null || heldItem == null || __instance.GetComponent<GRRange>() == null) return true;
                if (heldItem.GetComponent<StoveFuel>() != null) return true;
                CookableFood food = heldItem.GetComponent<CookableFood>();
                if (food == null)
                {
                    __result = false;
                    return false;
                }
                bool isBoiler = heldItem.GetComponent<GRBoiler>() != null;
                bool isPot = !isBoiler && (heldItem.GetComponent<CookableFoodSoup>() != null || heldItem.GetComponent<CookableFoodKettle>() != null);
                if (!isBoiler && !isPot)
                {
                    try { NotificationUi.instance.ShowNotification("Where on the Brodie? Aim at the spit, the gridiron or a hook.", 1.8f); } catch (Exception) { }
                    __result = false;
                    return false;
                }
                // A pot that GRSlot.Allows does not accept on an eye is refused here, before any
                // slot is searched.
                if (isPot && !GRSlot.Allows(GRSlot.Kind.Eye, food))
                {
                    try { NotificationUi.instance.ShowNotification("The big pot is too big for the Brodie's eyes - its boilers do that work.", 2f); } catch (Exception) { }
                    __result = false;
                    return false;
                }
                GRSlot.Kind[] kinds = isBoiler ? new[] { GRSlot.Kind.Boiler } : new[] { GRSlot.Kind.Eye };
                StoveCookTrigger best = null;
                float bestScore = float.MaxValue;
                Camera cam = Camera.main;
                foreach (StoveCookTrigger trigger in __instance.slots)
                {
                    if (trigger == null || trigger.currentFood != null) continue;
                    GRSlot slot = trigger.GetComponent<GRSlot>();
                    if (slot == null) continue;
                    int rank = Array.IndexOf(kinds, slot.kind);
                    if (rank < 0) continue;
                    // The score is the slot's distance from the camera's line of sight, from the
                    // cross product with the unit forward vector, plus 0.35 times its rank in
                    // kinds. With one kind listed the rank is always 0, so a slot 0.2 m off the
                    // line beats one 0.5 m off.
                    float score = (cam != null ? Vector3.Cross(cam.transform.forward, trigger.transform.position - cam.transform.position).magnitude : 0f) + rank * 0.35f;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = trigger;
                    }
                }
                if (best == null)
                {
                    try { NotificationUi.instance.ShowNotification(isBoiler ? "Both wells are taken." : "Both eyes are taken - pots and kettles go on the eyes.", 1.5f); } catch (Exception) { }
                    __result = false;
                    return false;
                }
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

        /// <summary>
        /// Lets only the first LogsAtOnce unburnt logs in a range burn. A log whose Update is
        /// skipped waits. For example, with a setting of 1 and logs numbered 3, 4 and 5, log 3
        /// burns. Log 4 counts one earlier log with health left and waits until log 3's health
        /// reaches zero.
        /// </summary>
        public static bool BeforeFuelUpdate(StoveFuel __instance)
        {
            try
            {
                if (__instance == null || !__instance.inserted || __instance.transform.parent == null) return true;
                GRRange range = __instance.transform.parent.GetComponent<GRRange>();
                if (range == null) return true;
                GRLog mine = __instance.GetComponent<GRLog>();
                // Logs met without a number, such as ones loaded with a save, are numbered in the
                // order this patch first sees them.
                if (mine == null)
                {
                    mine = __instance.gameObject.AddComponent<GRLog>();
                    mine.order = ++_logOrder;
                }
                int burningBefore = 0;
                foreach (StoveFuel other in range.GetComponentsInChildren<StoveFuel>(true))
                {
                    if (other == null || other == __instance || !other.inserted) continue;
                    GRLog otherLog = other.GetComponent<GRLog>();
                    if (otherLog == null)
                    {
                        otherLog = other.gameObject.AddComponent<GRLog>();
                        otherLog.order = ++_logOrder;
                    }
                    ShipItem item = other.GetComponent<ShipItem>();
                    // Only earlier logs still above zero health hold a later log back.
                    if (otherLog.order < mine.order && item != null && item.health > 0f) burningBefore++;
                }
                int atOnce = LogsAtOnce != null ? LogsAtOnce.Value : 1;
                return burningBefore < atOnce;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Moves a log just put in a range to the first free place on a 3-wide, 4-high, 2-deep
        /// stack of 24. Its order number is given here, so logs burn in the order they went in.
        /// When all 24 places are taken, the game's placement stays.
        /// </summary>
        public static void AfterInsertFuel(StoveFuelTrigger __instance, ShipItem item)
        {
            try
            {
                if (item == null || __instance.transform.parent == null || __instance.transform.parent.GetComponent<GRRange>() == null) return;
                // Only logs the game has put directly under the range are moved.
                if (item.transform.parent != __instance.transform.parent) return;
                Transform range = __instance.transform.parent;
                Vector3 origin = __instance.transform.localPosition;
                var taken = new List<Vector3>();
                foreach (StoveFuel other in range.GetComponentsInChildren<StoveFuel>(true))
                {
                    if (other.transform != item.transform && other.inserted) taken.Add(other.transform.localPosition);
                }
                GRLog log = item.GetComponent<GRLog>();
                if (log == null) log = item.gameObject.AddComponent<GRLog>();
                log.order = ++_logOrder;
                for (int i = 0; i < 24; i++)
                {
                    // Worked for i = 4: x = 0, y = 0.02 + 1 × 0.09 = 0.11 and z = 0. i = 12 starts
                    // the second row, 0.1 m deeper.
                    Vector3 place = origin + new Vector3((i % 3 - 1) * 0.42f, 0.02f + i / 3 % 4 * 0.09f, i / 12 * 0.1f);
                    bool free = true;
                    foreach (Vector3 other in taken)
                    {
                        // A place counts as taken when another inserted log sits within 0.1 m of
                        // it, a squared distance under 0.01.
                        if ((other - place).sqrMagnitude < 0.01f)
                        {
                            free = false;
                            break;
                        }
                    }
                    if (free)
                    {
                        item.transform.localRotation = Quaternion.Euler(0f, (i % 3 - 1) * 8f, 0f);
                        item.transform.localPosition = place;
                        return;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Skips the game's alt-hold action for boilers only.
        /// </summary>
        public static bool BeforeSoupAltHeld(ShipItemSoup __instance)
        {
            try
            {
                return __instance == null || __instance.GetComponent<GRBoiler>() == null;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Climbs to the first ancestor whose name starts with "island", or to the scene root, and
        /// counts the spawners there selling the boiler template. It returns 0 when there is no
        /// template.
        /// </summary>
        internal static int BoilerSpotsIn(Transform anywhereInPort)
        {
            if (anywhereInPort == null || _boiler == null) return 0;
            Transform island = anywhereInPort;
            while (island.parent != null && !island.name.StartsWith("island")) island = island.parent;
            int count = 0;
            foreach (ShopItemSpawner spawner in island.GetComponentsInChildren<ShopItemSpawner>(true))
            {
                if (spawner != null && spawner.itemPrefab == _boiler) count++;
            }
            return count;
        }

        /// <summary>
        /// True for items whose save number lies from 32707 to 32710 inclusive. The soup patches
        /// leave such items to the game.
        /// </summary>
        internal static bool IsStirFry(Component c)
        {
            SaveablePrefab saveable = c != null ? c.GetComponent<SaveablePrefab>() : null;
            return saveable != null && saveable.prefabIndex >= 32707 && saveable.prefabIndex <= 32710;
        }

        /// <summary>
        /// Handles two clicks on a sold pot. A bottle that SoupMug says takes soup is filled from a
        /// pot with soup. Clicking a boiler while holding a sold ordinary pot ladles into the held
        /// pot. Everything else, and any exception, goes to the game's code.
        /// </summary>
        public static bool BeforeSoupClick(ShipItemSoup __instance, PickupableItem heldItem, ref bool __result)
        {
            try
            {
                if (__instance == null || heldItem == null || !__instance.sold) return true;
                if (IsStirFry(__instance) || IsStirFry(heldItem)) return true;
                ShipItemBottle bottle = heldItem.GetComponent<ShipItemBottle>();
                if (bottle != null && SoupMug.TakesSoup(bottle) && SoupMug.HasSoup(__instance))
                {
                    __result = false;
                    SoupMug.Fill(__instance, bottle);
                    return false;
                }
                if (__instance.GetComponent<GRBoiler>() == null) return true;
                ShipItemSoup pot = heldItem.GetComponent<ShipItemSoup>();
                if (pot == null || pot.GetComponent<GRBoiler>() != null || !pot.sold) return true;
                __result = false;
                Ladle(__instance, pot);
                return false;
            }
            catch (Exception e)
            {
                Log.LogWarning("Galley Range (ladle): " + e.Message);
                return true;
            }
        }

        /// <summary>
        /// Moves whole units from the boiler into the pot, carrying the same share of every
        /// nutrient the boiler holds. The amount is the floor of the smaller of the pot's free room
        /// and the boiler's water. For a pot of capacity 20 holding 5 and a boiler holding 30, it
        /// moves 15 units, so share is 0.5 and half of each total moves.
        /// </summary>
        private static void Ladle(ShipItemSoup boiler, ShipItemSoup pot)
        {
            float amount = Mathf.Floor(Mathf.Min(pot.GetCapacity() - pot.currentWater, boiler.currentWater));
            if (amount < 1f)
            {
                try { NotificationUi.instance.ShowNotification(boiler.currentWater < 1f ? "The boiler is empty." : "That pot is full.", 1f); } catch (Exception) { }
                return;
            }
            float share = amount / boiler.currentWater;
            pot.currentEnergy += boiler.currentEnergy * share;
            boiler.currentEnergy -= boiler.currentEnergy * share;
            pot.currentUncookedEnergy += boiler.currentUncookedEnergy * share;
            boiler.currentUncookedEnergy -= boiler.currentUncookedEnergy * share;
            pot.currentSpoiled += boiler.currentSpoiled * share;
            boiler.currentSpoiled -= boiler.currentSpoiled * share;
            pot.currentVitamins += boiler.currentVitamins * share;
            boiler.currentVitamins -= boiler.currentVitamins * share;
            pot.currentProtein += boiler.currentProtein * share;
            boiler.currentProtein -= boiler.currentProtein * share;
            // At 7700 or more, the boiler's salted value is copied to the pot and not split or
            // reduced.
            if (boiler.currentSalted >= 7700f)
            {
                pot.currentSalted = boiler.currentSalted;
            }
            else
            {
                pot.currentSalted += boiler.currentSalted * share;
                boiler.currentSalted -= boiler.currentSalted * share;
            }
            pot.currentWater += amount;
            boiler.currentWater -= amount;
            // Below 0.001 units of water, the boiler is zeroed outright so rounding leaves no
            // stray nutrients behind. A salted value of 7700 or more is kept.
            if (boiler.currentWater < 0.001f)
            {
                boiler.currentWater = 0f;
                boiler.currentEnergy = 0f;
                boiler.currentUncookedEnergy = 0f;
                boiler.currentSpoiled = 0f;
                boiler.currentVitamins = 0f;
                boiler.currentProtein = 0f;
                if (boiler.currentSalted < 7700f) boiler.currentSalted = 0f;
            }
            // Look text, mass and sound each run in their own try, so a failure there does not
            // undo the transfer already made.
            try
            {
                pot.UpdateLookText();
                boiler.UpdateLookText();
                pot.itemRigidbodyC.UpdateMass();
                boiler.itemRigidbodyC.UpdateMass();
            }
            catch (Exception)
            {
            }
            try
            {
                UISoundPlayer.instance.PlayLiquidPourSound();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Turns the game's refusal into permission when a sold, ordinary, non-stir-fry pot is
        /// checked against a boiler it is aimed at. This lets the click reach BeforeSoupClick for
        /// ladling.
        /// </summary>
        public static void AfterSoupAllowClick(ShipItemSoup __instance, GoPointerButton lookedAtButton, ref bool __result)
        {
            try
            {
                if (__result || __instance == null || lookedAtButton == null || !__instance.sold) return;
                if (__instance.GetComponent<GRBoiler>() != null || IsStirFry(__instance)) return;
                if (lookedAtButton.GetComponent<GRBoiler>() != null) __result = true;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The mark switches are checked every frame. The directory upkeep and Fort placement run
        /// at most every two seconds, and a shop error puts them off for thirty.
        /// </summary>
        private void Update()
        {
            try
            {
                if (MarkRange.Value)
                {
                    MarkRange.Value = false;
                    Mark(false);
                }
                if (MarkBoilers.Value)
                {
                    MarkBoilers.Value = false;
                    Mark(true);
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning("Galley Range (mark): " + e.Message);
            }

            if (Time.time < _nextShopCheck) return;
            _nextShopCheck = Time.time + 2f;
            BetterStovesPlugin.KeepInDirectory(RangeIndex, _range, "Galley Range");
            BetterStovesPlugin.KeepInDirectory(BoilerIndex, _boiler, "Galley Range");
            try
            {
                // PlaceAtFort returns at once once a spot is held, so this mostly costs a field
                // check.
                if (SellAtFort.Value && _range != null && !_gaveUp) PlaceAtFort();
            }
            catch (Exception e)
            {
                Logger.LogWarning("Galley Range (shop): " + e.Message);
                _nextShopCheck = Time.time + 30f;
            }
        }

        /// <summary>
        /// Records where the player stands at the Fort as the range or boiler spot, in the Fort's
        /// own frame. It then removes the existing spawners so they are placed afresh on the next
        /// Update. It refuses when the Fort object is not found, when the camera is more than 400 m
        /// from it, or while any item at a spot is held.
        /// </summary>
        private void Mark(bool boilers)
        {
            GameObject fort = GameObject.Find(FortScenery);
            Camera cam = Camera.main;
            if (fort == null || cam == null)
            {
                Note("Stand at the Fort to mark a spot there.");
                return;
            }
            Vector3 eye = cam.transform.position;
            Vector3 facing = cam.transform.forward;
            facing.y = 0f;
            if (Vector3.Distance(eye, fort.transform.position) > 400f)
            {
                Note("Stand at the Fort to mark a spot there.");
                return;
            }
            foreach (Transform t in fort.GetComponentsInChildren<Transform>(true))
            {
                if (t == null) continue;
                if (t.name == SpotName || t.name.StartsWith("copper boiler (shop spot"))
                {
                    foreach (ShipItem item in t.GetComponentsInChildren<ShipItem>(true))
                    {
                        if (item != null && item.held != null)
                        {
                            Note("Put the " + item.name + " down first, then mark the spot.");
                            return;
                        }
                    }
                }
            }
            // The ground is found by a downward ray from 0.5 m above the eye that reaches 6 m and
            // ignores triggers. With no hit, it is taken as 1.6 m below the eye.
            Vector3 ground = eye;
            RaycastHit hit;
            if (Physics.Raycast(eye + Vector3.up * 0.5f, Vector3.down, out hit, 6f, -1, QueryTriggerInteraction.Ignore))
                ground = hit.point;
            else
                ground.y -= 1.6f;
            Vector3 local = fort.transform.InverseTransformPoint(ground);
            // The yaw comes from the camera's level forward direction in the Fort's frame; looking
            // straight down leaves no direction, and the Fort's forward is used then.
            float yaw = Quaternion.LookRotation(fort.transform.InverseTransformDirection(facing.sqrMagnitude > 0.001f ? facing.normalized : Vector3.forward), Vector3.up).eulerAngles.y;
            if (boilers)
            {
                BoilerSpotX.Value = local.x;
                BoilerSpotZ.Value = local.z;
                BoilerSpotYaw.Value = yaw;
                BoilersMarked.Value = true;
            }
            else
            {
                SpotX.Value = local.x;
                SpotZ.Value = local.z;
                SpotYaw.Value = yaw;
            }
            // Marking either spot turns UseMarked on. The range then uses the stored range spot
            // even if only the boilers were marked.
            UseMarked.Value = true;
            Config.Save();
            Logger.LogInfo("Galley Range: the " + (boilers ? "boiler" : "range") + " spot marked at (" + local.x.ToString("0.00") + ", " + local.y.ToString("0.00") + ", " + local.z.ToString("0.00") + ") in the Fort's frame, facing " + yaw.ToString("0") + " degrees.");
            // Destroys the existing spawners together with everything under them, so items already
            // standing there go too.
            foreach (Transform t in fort.GetComponentsInChildren<Transform>(true))
            {
                if (t == null) continue;
                if (t.name == SpotName || t.name.StartsWith("copper boiler (shop spot"))
                    Destroy(t.gameObject);
            }
            _spot = null;
            _spotRefused = false;
            _nextShopCheck = 0f;
            Note("Galley range " + (boilers ? "boiler " : "") + "spot marked here.");
        }

        private static void Note(string s)
        {
            try
            {
                NotificationUi.instance.ShowNotification(s, 2f);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Finds the stock stove spawners at the Fort, works out the range and boiler positions
        /// from the marks or from the stove row, and adds shop spawners for them. An existing range
        /// spawner in the scene is adopted, and then no spawners are added.
        /// </summary>
        private void PlaceAtFort()
        {
            if (_spot != null) return;
            GameObject fort = GameObject.Find(FortScenery);
            if (fort == null)
            {
                _spotRefused = false;
                return;
            }
            if (_spotRefused) return;

            Transform endStove = null;
            Transform nextStove = null;
            foreach (Transform t in fort.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "shop item (98)" && t.GetComponent<ShopItemSpawner>() != null)
                {
                    endStove = t;
                }
                else if (t.name == "shop item (99)" && t.GetComponent<ShopItemSpawner>() != null)
                {
                    nextStove = t;
                }
                else if (t.name == SpotName)
                {
                    _spot = t;
                    return;
                }
            }
            // When the named stock spawners are missing, the first two spawners selling the stock
            // stove serve as the row's end and next stove.
            if (endStove == null)
            {
                foreach (ShopItemSpawner spawner in fort.GetComponentsInChildren<ShopItemSpawner>(true))
                {
                    SaveablePrefab saveable = spawner.itemPrefab != null ? spawner.itemPrefab.GetComponent<SaveablePrefab>() : null;
                    if (saveable != null && saveable.prefabIndex == AestrinStove)
                    {
                        if (endStove == null) endStove = spawner.transform;
                        else if (nextStove == null) nextStove = spawner.transform;
                    }
                }
            }
            if (endStove == null)
            {
                Logger.LogWarning("Galley Range: no Aestrin stove spot found at the Fort - not selling there.");
                _spotRefused = true;
                return;
            }

            // The row direction points from the next stove to the end stove, flattened to level.
            // Without a next stove it is the end stove's right axis, and Vector3.right when that
            // flattens to nothing. side is level and square to it.
            Vector3 along = nextStove != null ? endStove.position - nextStove.position : endStove.right;
            along.y = 0f;
            if (along.sqrMagnitude < 0.0001f) along = Vector3.right;
            along.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, along);
            Quaternion rangeFacing = endStove.rotation;
            Vector3 rangeAt;
            Vector3 boilersAt;
            Quaternion boilerFacing;
            string where;
            if (UseMarked.Value)
            {
                Transform fortFrame = fort.transform;
                rangeAt = fortFrame.TransformPoint(new Vector3(SpotX.Value, 0f, SpotZ.Value));
                rangeAt.y = GroundAt(rangeAt, endStove.position.y);
                rangeFacing = fortFrame.rotation * Quaternion.Euler(0f, SpotYaw.Value, 0f);
                // Unmarked boilers stand 1.6 m to the range's right, facing the same way.
                if (BoilersMarked.Value)
                {
                    boilersAt = fortFrame.TransformPoint(new Vector3(BoilerSpotX.Value, 0f, BoilerSpotZ.Value));
                    boilersAt.y = GroundAt(boilersAt, rangeAt.y);
                    boilerFacing = fortFrame.rotation * Quaternion.Euler(0f, BoilerSpotYaw.Value, 0f);
                }
                else
                {
                    boilerFacing = rangeFacing;
                    boilersAt = rangeAt + rangeFacing * Vector3.right * 1.6f;
                }
                // Marked spots may lie outside the shop volume, so the volume is stretched to take
                // in the range and each boiler place before the spawners are made.
                GrowShopTo(rangeAt);
                for (int i = 0; i < BoilersForSale.Value; i++)
                    GrowShopTo(boilersAt + boilerFacing * Vector3.right * (0.7f * i));
                where = "at the marked spot";
            }
            else
            {
                bool found = false;
                float foundAlong = 0f;
                rangeAt = Vector3.zero;
                // Tries up to nine places, 0.5 m apart, from ShopAlong to ShopAlong + 4 m. The
                // default 2.6 tries 2.6, 3.1 and so on up to 6.6. The first one inside the shop
                // with open ground is taken.
                for (float distance = ShopAlong.Value; distance <= ShopAlong.Value + 4f && !found; distance += 0.5f)
                {
                    Vector3 candidate = endStove.position + along * distance + side * ShopSide.Value;
                    if (InsideShop(candidate) && OpenGround(candidate, endStove.rotation))
                    {
                        rangeAt = candidate;
                        found = true;
                        foundAlong = distance;
                    }
                }
                if (!found)
                {
                    _spotRefused = true;
                    Logger.LogWarning("Galley Range: no place along the Fort's stove row from " + ShopAlong.Value.ToString("0.0") + " to " + (ShopAlong.Value + 4f).ToString("0.0") + " m lies inside the shop - not selling there. Mark a spot in F1 instead.");
                    return;
                }
                boilersAt = rangeAt + along * 1.5f;
                boilerFacing = rangeFacing;
                where = foundAlong.ToString("0.0") + " m past the end Aestrin stove";
            }

            int made = 0;
            // The port's boilers for sale are capped at two: spawners already selling the boiler
            // on this island count against that.
            int boilersWanted = Mathf.Max(0, 2 - BoilerSpotsIn(fort.transform));
            _spot = Spot(SpotName, endStove, rangeAt, rangeFacing, _range);
            if (_spot != null) made++;
            for (int i = 0; i < Mathf.Min(BoilersForSale.Value, boilersWanted); i++)
            {
                // Each boiler stands 0.7 m further to the boiler facing's right than the one
                // before; one outside the shop is left out.
                Vector3 boilerAt = boilersAt + boilerFacing * Vector3.right * (0.7f * i);
                if (!InsideShop(boilerAt))
                {
                    Logger.LogInfo("Galley Range: boiler spot " + (i + 1) + " would be outside the shop - left out.");
                }
                else if (Spot("copper boiler (shop spot " + (i + 1) + ")", endStove, boilerAt, boilerFacing, _boiler) != null)
                {
                    made++;
                }
            }
            Logger.LogInfo("Galley Range: " + made + " spot(s) set at the Fort, the range " + where + ".");
        }

        /// <summary>
        /// Casts from 3 m above the point down 8 m, finding ground from 3 m above to 5 m below it,
        /// triggers ignored.
        /// </summary>
        private static float GroundAt(Vector3 p, float fallback)
        {
            RaycastHit hit;
            if (Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out hit, 8f, -1, QueryTriggerInteraction.Ignore))
                return hit.point.y;
            return fallback;
        }

        /// <summary>
        /// Stretches the nearest enabled shop box to take in p plus about 1.5 m of level margin,
        /// when p lies outside every shop within 25 m. The work is done in the box's local space,
        /// divided by its scale. For a box spanning x −5 to 5 with p at local x 7, the span becomes
        /// −5 to 8.5: size 13.5, centre 1.75. The margin in y is zero, so the box only grows in
        /// height as far as p itself.
        /// </summary>
        private void GrowShopTo(Vector3 p)
        {
            if (InsideShop(p)) return;
            BoxCollider nearest = null;
            float nearestDistance = float.MaxValue;
            foreach (ShopArea area in FindObjectsOfType<ShopArea>())
            {
                foreach (BoxCollider box in area.GetComponents<BoxCollider>())
                {
                    if (box == null || !box.enabled) continue;
                    float distance = (box.ClosestPoint(p) - p).magnitude;
                    if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        nearest = box;
                    }
                }
            }
            if (nearest == null || nearestDistance > 25f)
            {
                Logger.LogWarning("Galley Range: the marked spot is " + (nearest == null ? "nowhere near" : nearestDistance.ToString("0") + " m from") + " a shop - the range there would not be for sale.");
                return;
            }
            Vector3 local = nearest.transform.InverseTransformPoint(p);
            Vector3 min = nearest.center - nearest.size * 0.5f;
            Vector3 max = nearest.center + nearest.size * 0.5f;
            Vector3 margin = new Vector3(1.5f / Mathf.Max(0.01f, nearest.transform.lossyScale.x), 0f, 1.5f / Mathf.Max(0.01f, nearest.transform.lossyScale.z));
            min = Vector3.Min(min, local - margin);
            max = Vector3.Max(max, local + margin);
            nearest.center = (min + max) * 0.5f;
            nearest.size = max - min;
            Logger.LogInfo("Galley Range: the Fort's shop volume stretched " + nearestDistance.ToString("0.0") + " m to take in the marked spot.");
        }

        /// <summary>
        /// Makes a hidden spawner for prefab at the given pose, as a sibling of the stock stove
        /// spawner. Price multiplier 1 and night availability are copied from it, which needs like
        /// to carry a ShopItemSpawner, as the end stove does.
        /// </summary>
        private Transform Spot(string name, Transform like, Vector3 at, Quaternion face, GameObject prefab)
        {
            if (prefab == null) return null;
            var spot = new GameObject(name);
            spot.transform.SetParent(like.parent, false);
            spot.transform.position = at;
            spot.transform.rotation = face;
            spot.AddComponent<MeshFilter>();
            spot.AddComponent<MeshRenderer>().enabled = false;
            ShopItemSpawner spawner = spot.AddComponent<ShopItemSpawner>();
            spawner.itemPrefab = prefab;
            spawner.priceMult = 1f;
            spawner.availableAtNight = like.GetComponent<ShopItemSpawner>().availableAtNight;
            return spot.transform;
        }

        /// <summary>
        /// Tests a 1.8 × 1.8 × 2 m box whose bottom sits 0.08 m above the point, turned like the
        /// stock stove. Any non-trigger collider reaching higher than 0.12 m above the point counts
        /// as in the way, so thin floor surfaces do not.
        /// </summary>
        private static bool OpenGround(Vector3 at, Quaternion rot)
        {
            Vector3 half = new Vector3(0.9f, 0.9f, 1f);
            foreach (Collider hit in Physics.OverlapBox(at + Vector3.up * (half.y + 0.08f), half, rot, -1, QueryTriggerInteraction.Ignore))
            {
                if (hit == null) continue;
                if (!(hit.bounds.max.y < at.y + 0.12f)) return false;
            }
            return true;
        }

        /// <summary>
        /// Non-convex mesh colliders are tested against their world bounds, since ClosestPoint
        /// needs a convex shape. Every other collider counts p as inside when ClosestPoint returns
        /// p itself, to within 0.001 m.
        /// </summary>
        private static bool InsideShop(Vector3 p)
        {
            foreach (ShopArea area in FindObjectsOfType<ShopArea>())
            {
                foreach (Collider col in area.GetComponents<Collider>())
                {
                    if (col == null || !col.enabled) continue;
                    if (col is MeshCollider && !((MeshCollider)col).convex)
                    {
                        if (col.bounds.Contains(p)) return true;
                    }
                    else if ((col.ClosestPoint(p) - p).sqrMagnitude < 1e-06f)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
