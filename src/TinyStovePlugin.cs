/*
 * Adds a cast iron stove to the game as one more ship item, using BepInEx settings and Harmony
 * patches. Awake binds the settings, opens the asset bundle that sits beside the DLL and patches
 * prefab population, fuel insertion, fuel update and item dropping. When the game fills its prefab
 * list, the code copies the stock stove found at index 105, gives it the bundle's meshes and
 * materials, resizes its triggers, fire and light, and puts it at index 32701; if that build
 * fails, a plain copy stands in. The fuel patches limit how many logs burn at once and stretch a
 * load to the configured length. Update handles the mark and remove switches, puts sale spawners
 * beside stock stove rows or at marked spots, and every 3 seconds re-registers the template and
 * reapplies the glass and rail looks.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;
using BepConfig = BepInEx.Configuration.ConfigDescription;

namespace BetterStoves
{
    /// <summary>
    /// Holds static state that is shared by the static Harmony patch methods and by the instance's
    /// Update. Static code logs through Instance.Logger, so it expects Awake to have run first.
    /// </summary>
    public class TinyStovePlugin : MonoBehaviour
    {
        // The Harmony id, the DLL and the log all keep this name.
        public const string Guid = "com.alsatra.sailwind.tinystove";
        public const string Version = "1.0.20";

        /// <summary>
        /// Prefab slot the template takes in PrefabsDirectory.directory, and the prefabIndex
        /// written into its SaveablePrefab so that saves refer to it. BeforePopulate grows the
        /// array to 32702 entries so this index is valid.
        /// </summary>
        internal const int StoveIndex = 32701;
        /// <summary>
        /// Donor's slot, tried first by Donor. If the object there carries no ShipItemStove, Donor
        /// falls back to searching by name.
        /// </summary>
        private const int AestrinStove = 105;               // stove_small_M
        /// <summary>
        /// Has no extension; LoadBundle joins it to the folder the assembly was loaded from.
        /// </summary>
        private const string BundleFile = "tinystove";
        private const string ItemName = "cast iron stove";

        /// <summary>
        /// Also handed to TinyStoveItem as the length of the pipe mesh.
        /// </summary>
        private const float ModelScale = 0.85f;
        /// <summary>
        /// 0.85 / 0.65 ≈ 1.3077. Positions, sizes, fire values and light ranges inherited from the
        /// donor are multiplied by it; for example, the fallback box height becomes 0.54 × K ≈
        /// 0.706.
        /// </summary>
        private const float K = 1.3076924f; // ModelScale / 0.65
        private const float TopY = 0.666145f;

        /// <summary>
        /// Set in Awake. The static patch methods read their logger through it, so any of them
        /// running before Awake would throw.
        /// </summary>
        internal static TinyStovePlugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static BepInEx.Configuration.ConfigEntry<float> ChimneyDefault;
        internal static BepInEx.Configuration.ConfigEntry<float> ShopAlong;
        internal static BepInEx.Configuration.ConfigEntry<float> ShopSide;
        internal static BepInEx.Configuration.ConfigEntry<bool> SellAtStoveShops;
        internal static BepInEx.Configuration.ConfigEntry<bool> ReportShapes;
        internal static BepInEx.Configuration.ConfigEntry<bool> MarkSpot;
        /// <summary>
        /// Legacy single-mark entries (this one through SpotYaw). They are hidden from the settings
        /// UI and read only once in Awake, where PortMarks.Adopt folds them into Marks.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> UseMarked;
        internal static BepInEx.Configuration.ConfigEntry<bool> RemoveSpot;
        internal static BepInEx.Configuration.ConfigEntry<float> SpotX;
        internal static BepInEx.Configuration.ConfigEntry<float> SpotZ;
        internal static BepInEx.Configuration.ConfigEntry<float> SpotYaw;
        internal static BepInEx.Configuration.ConfigEntry<float> LoadHours;
        internal static BepInEx.Configuration.ConfigEntry<int> LogsAtOnce;
        internal static BepInEx.Configuration.ConfigEntry<string> MarkedShop;
        /// <summary>What the door's pane is drawn with: none, clear, game or crinkled.</summary>
        internal static BepInEx.Configuration.ConfigEntry<string> GlassMode;
        /// <summary>
        /// One entry per port, with entries separated by ';'. As the default shows, each entry is a
        /// shop name followed by four numbers separated by '|'. Only PortMarks reads and writes it.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<string> Marks;
        /// <summary>The safety rail round the top: on or off.</summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> PotRail;
        /// <summary>
        /// Handles returned by StoveLooks.Add. StoveLooks.Default reads the value currently in
        /// force through them when the template is built and when the glass and rail are reapplied.
        /// </summary>
        internal static StoveLooks.Look LookChimney;
        internal static StoveLooks.Look LookGlass;
        internal static StoveLooks.Look LookRail;
        /// <summary>
        /// Both come from BetterStovesPlugin's statics, so this component writes to that plugin's
        /// config file and log, not its own.
        /// </summary>
        private BepInEx.Configuration.ConfigFile Config => BetterStovesPlugin.Cfg;
        private BepInEx.Logging.ManualLogSource Logger => BetterStovesPlugin.Log;

        private static AssetBundle _bundle;
        /// <summary>
        /// Null when the bundle is missing or holds no .fbx asset. Piece and MeshOf then return
        /// null and BuildTemplate returns null.
        /// </summary>
        private static GameObject _pieces;         // the whole stove out of the bundle
        private static GameObject _template;       // what gets handed to the game under 32701
        private static Transform _holder;          // where it waits, switched off
        /// <summary>
        /// Raised while AfterPopulate re-invokes PopulateShipItems, so the nested postfix returns
        /// at once instead of recursing.
        /// </summary>
        private static bool _repopulating;
        private static bool _gaveUp;               // tried to build it; failed; not again
        /// <summary>
        /// Created once in MakeMaterials and shared by every copy of the template. _brass is the
        /// same object as _iron.
        /// </summary>
        private static Material _iron, _brass, _soot, _glass, _pipe, _wood;
        /// <summary>
        /// Found lazily in DressPane the first time their mode is requested, then cached. A lookup
        /// that returned null is tried again on the next call.
        /// </summary>
        private static Material _glassGame, _glassCrinkled;
        /// <summary>
        /// Running counter that gives every log its burn order across all stoves. StoveLogs.Of
        /// receives it by reference.
        /// </summary>
        private static int _logOrder;
        /// <summary>
        /// Time.time at which Update next does its 3-second chores.
        /// </summary>
        private float _nextShopCheck;
        /// <summary>
        /// Name of the spawner object this code puts into a shop. Checks for "already placed",
        /// HeldHere, Mark and RemoveHere all find the spawner again by this name.
        /// </summary>
        private const string SpotName = "tiny cast iron stove (shop spot)";

        /// <summary>
        /// Prefab indexes that mark a spawner as a stock stove, both for grouping spawners into
        /// shop rows and for PortMarks.ShopNear.
        /// </summary>
        private static readonly int[] StockStoves = new[] { 105 };

        /// <summary>
        /// Touches only the template, showing or hiding its stove_rail piece as the current default
        /// says. Called every 3 seconds from Update and whenever the default changes.
        /// </summary>
        static void ApplyRail()
        {
            if (_template != null) BetterStovesPlugin.ShowPiece(_template.transform, "stove_rail",
                StoveLooks.Default<bool>(LookRail));
        }

        /// <summary>Change the pane of the stove shown in the shop.</summary>
        static void ApplyGlass()
        {
            // Same as ApplyRail, for the pane: does nothing until a template exists.
            if (_template != null) DressPane(_template.transform, StoveLooks.Default<string>(LookGlass));
        }

        /// <summary>Put the pane into a stove (none, clear, game or crinkled).</summary>
        internal static void DressPane(Transform root, string mode)
        {
            // Each game material is searched for only when its own mode is asked for, so a stove
            // set to clear never triggers the search.
            if (_glassGame == null && mode == "game") _glassGame = BetterStovesPlugin.FindGameGlass("Tiny Stove");
            if (_glassCrinkled == null && mode == "crinkled")
                _glassCrinkled = BetterStovesPlugin.FindWindowGlass("Tiny Stove");
            // Receives all three candidate materials; ApplyGlassTo picks the one for the mode on
            // the piece named stove_glass under the root.
            BetterStovesPlugin.ApplyGlassTo(root, mode, "stove_glass", _glass, _glassGame, _glassCrinkled);
        }

        /// <summary>
        /// Schedules shop placement. Update asks it Due(), Later(seconds) pushes the next try back,
        /// and Now() brings it forward.
        /// </summary>
        private readonly ShopWatch _shops = new ShopWatch();

        /// <summary>Shops already given a stove this run - cheap, and enough.</summary>
        private readonly List<Transform> _shopsDone = new List<Transform>();

        /// <summary>
        /// Order matters: each Look is registered right after its entry is bound, old marks are
        /// adopted before anything reads Marks, and the bundle is loaded before the patches can
        /// trigger a build.
        /// </summary>
        void Awake()
        {
            Instance = this;
            Log = Logger;
            ChimneyDefault = Config.Bind("Tiny Stove", "Chimney length (m)", 0.6f,
                new BepConfig("How tall the pipe stands above the stove's top. Up to 8 m, so it "
                    + "reaches the deck from the hold or the roof from a ground floor. Changes at "
                    + "once: within 2 m of a stove you own, that stove only; anywhere else, every "
                    + "stove not set by hand and the ones for sale.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0.2f, 8f)));
            // Ties the chimney setting to TinyStoveItem under the key tiny.chimney, so the length
            // can be set per stove as well as by default.
            LookChimney = StoveLooks.Add(Config, ChimneyDefault, "tiny.chimney",
                "tiny stove's chimney", typeof(TinyStoveItem));
            SellAtStoveShops = Config.Bind("Tiny Stove", "Sell at the Fort", true,
                "Put a cast iron stove out beside the stock Aestrin stoves at the Fort (island 15), at the Aestrin stove's price, and at every other port where a spot is marked for it.");
            ShopAlong = Config.Bind("Tiny Stove", "Spot along the stove row (m)", 1f,
                "How far past the end stock stove our stove's spot is, along the same row. Move it if it lands in something.");
            ShopSide = Config.Bind("Tiny Stove", "Spot sideways (m)", 0f,
                "Moves our stove's spot sideways off the row, in metres.");
            MarkSpot = Config.Bind("Tiny Stove", "Mark the spot where I stand", false,
                "Switch on while standing in a port shop where the stove should stand for sale, facing the way its door should face. This port's spot moves there at once and the switch goes off again; spots marked in other ports stay as they are. Any port with a shop will do (a general goods table), so a stove can be sold in more ports than the Fort.");
            RemoveSpot = Config.Bind("Tiny Stove", "Remove the marked spot at this port", false,
                "Switch on in a port where you marked one: that mark and its stove for sale go. At the Fort the stove goes back to its own place along the stock stove row; elsewhere it is no longer sold there. The switch goes off again.");
            Marks = Config.Bind("Tiny Stove", "Marked spots",
                "island 15 M (Fort) scenery|-25.632|-999|68.053|57;island 9 E (dragon cliffs) scenery|-84.302|3.606|-542.734|38.7",
                "One for each port it was marked in, kept by the two switches above.");
            // Passed as a tag on the legacy entries so that settings UIs which honour
            // BrowsableAttribute do not list them.
            var hide = new System.ComponentModel.BrowsableAttribute(false);
            UseMarked = Config.Bind("Tiny Stove", "Use the marked spot", false,
                new BepConfig("Old single mark, carried into Marked spots.", null, hide));
            MarkedShop = Config.Bind("Tiny Stove", "Marked spot shop", "",
                new BepConfig("Old single mark.", null, hide));
            SpotX = Config.Bind("Tiny Stove", "Marked spot x", 0f,
                new BepConfig("Old single mark.", null, hide));
            SpotZ = Config.Bind("Tiny Stove", "Marked spot z", 0f,
                new BepConfig("Old single mark.", null, hide));
            SpotYaw = Config.Bind("Tiny Stove", "Marked spot facing", 0f,
                new BepConfig("Old single mark.", null, hide));
            // Moves any old single mark into the Marks list. -999 is passed where a height would
            // go, because the old entries stored none.
            PortMarks.Adopt(Marks, UseMarked, MarkedShop, SpotX.Value, -999f, SpotZ.Value, SpotYaw.Value);
            // Read by AfterFuelUpdate on every fuel update, so a change takes effect on the very
            // next frame.
            LoadHours = Config.Bind("Tiny Stove", "Hours a full load burns", 8f,
                new BepConfig("How long three logs last, in game hours, burnt one after another. "
                    + "The game's open stoves get 2 hours a log; a closed stove makes its wood go "
                    + "further. The heat on the pot is the same.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(3f, 48f)));
            LogsAtOnce = Config.Bind("Tiny Stove", "Logs burning at once", 1,
                new BepConfig("How many logs burn at the same time; the rest wait their turn. The pot " +
                    "gets a full stock stove's heat either way, so this only sets how fast the wood " +
                    "goes: 1 = a load that lasts longest; 3 = wood burnt as fast as on the game's stoves.",
                    new BepInEx.Configuration.AcceptableValueRange<int>(1, 3)));
            GlassMode = Config.Bind("Tiny Stove", "Glass pane", "crinkled",
                new BepConfig("What the door's pane is drawn with: none = no pane at all; clear = an "
                    + "all but invisible pane; game = the game's own glass as it is; crinkled = the game's "
                    + "crinkled window glass (the clear kind, so the fire shows). "
                    + "Changes at once: within 2 m of a stove you own, that stove only; anywhere else, "
                    + "every stove not set by hand and the ones for sale.",
                    new BepInEx.Configuration.AcceptableValueList<string>(
                        new[] { "none", "clear", "game", "crinkled" })));
            LookGlass = StoveLooks.Add(Config, GlassMode, "tiny.glass",
                "tiny stove's glass pane", typeof(TinyStoveItem),
                onDefault: () => { try { ApplyGlass(); } catch (Exception) { } });
            StoveLooks.CrinkleOnce(Config, "Tiny Stove", GlassMode, LookGlass);
            PotRail = Config.Bind("Tiny Stove", "Pot rail", true,
                "The safety rail round the top that keeps a pot from sliding off in a seaway. Switch "
                + "it off for a stove ashore. Changes at once: within 2 m of a stove you own, that "
                + "stove only; anywhere else, every stove not set by hand and the ones for sale.");
            LookRail = StoveLooks.Add(Config, PotRail, "tiny.rail",
                "tiny stove's pot rail", typeof(TinyStoveItem),
                onDefault: () => { try { ApplyRail(); } catch (Exception) { } });
            ReportShapes = Config.Bind("Tiny Stove", "Report each stove shape", false,
                new BepConfig("Three seconds after a stove appears, the first three write a line to "
                    + "the log saying where their picture, pointing box and physics body are. For "
                    + "bug reports; switch off once all is well.",
                    null, new ConfigurationManagerAttributes { IsAdvanced = true }));
            LoadBundle();
            // The patches are applied one after another, so an exception stops every patch after
            // the failing one. Only the error is logged; Awake still finishes normally.
            try
            {
                var harmony = new Harmony(Guid);
                // The prefix makes room at index 32701 before the game reads the list; the postfix
                // fills that slot and makes the game read the list again.
                harmony.Patch(
                    AccessTools.Method(typeof(PrefabsDirectory), "PopulateShipItems"),
                    prefix: new HarmonyMethod(typeof(TinyStovePlugin), nameof(BeforePopulate)),
                    postfix: new HarmonyMethod(typeof(TinyStovePlugin), nameof(AfterPopulate)));
                harmony.Patch(
                    AccessTools.Method(typeof(StoveFuelTrigger), nameof(StoveFuelTrigger.InsertFuel)),
                    postfix: new HarmonyMethod(typeof(TinyStovePlugin), nameof(AfterInsertFuel)));
                // The prefix can skip the stock Update entirely by returning false, and hands the
                // log's health to the postfix through __state.
                harmony.Patch(
                    AccessTools.Method(typeof(StoveFuel), "Update"),
                    prefix: new HarmonyMethod(typeof(TinyStovePlugin), nameof(BeforeFuelUpdate)),
                    postfix: new HarmonyMethod(typeof(TinyStovePlugin), nameof(AfterFuelUpdate)));
                harmony.Patch(
                    AccessTools.Method(typeof(ShipItem), nameof(ShipItem.OnDrop)),
                    postfix: new HarmonyMethod(typeof(TinyStovePlugin), nameof(AfterDrop)));
                Logger.LogInfo($"Tiny Stove {Version}: armed (save number {StoveIndex}).");
            }
            catch (Exception e)
            {
                Logger.LogError("Tiny Stove: could not patch the game - " + e);
            }
        }

        private void LoadBundle()
        {
            // If the assembly's folder cannot be found, the empty string makes this a path
            // relative to the working directory.
            var path = Path.Combine(Path.GetDirectoryName(typeof(TinyStovePlugin).Assembly.Location) ?? "", BundleFile);
            if (!File.Exists(path))
            {
                Logger.LogError($"Tiny Stove: NO BUNDLE - the file '{BundleFile}' must sit beside BetterStoves.dll, at {path}. Without it there is no stove, and a save that holds one will not load.");
                return;
            }
            // LoadFromFile can throw or return null; both end in the null check below.
            try { _bundle = AssetBundle.LoadFromFile(path); }
            catch (Exception e) { Logger.LogError($"Tiny Stove: bundle would not open - {e.Message}"); }
            if (_bundle == null)
            {
                Logger.LogError("Tiny Stove: bundle loaded as nothing (built with the wrong Unity? Sailwind needs 2019.1.10).");
                return;
            }
            // Every asset whose name ends in .fbx is loaded in turn, so if there are several, the
            // last one listed wins.
            foreach (var name in _bundle.GetAllAssetNames())
                if (name.EndsWith(".fbx"))
                    _pieces = _bundle.LoadAsset<GameObject>(name);
            if (_pieces == null) { Logger.LogError("Tiny Stove: the bundle holds no stove model."); return; }
            Logger.LogInfo($"Tiny Stove: bundle opened, model '{_pieces.name}' with {_pieces.transform.childCount} piece(s).");
        }

        /// <summary>
        /// Searches every descendant of the model, inactive ones included, and returns the first
        /// with an exact name match.
        /// </summary>
        static Transform Piece(string name)
        {
            if (_pieces == null) return null;
            foreach (var t in _pieces.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        /// <summary>
        /// Null when the piece or its MeshFilter is missing. The mesh comes back shared, not
        /// copied.
        /// </summary>
        static Mesh MeshOf(string name)
        {
            var p = Piece(name);
            var f = p != null ? p.GetComponent<MeshFilter>() : null;
            return f != null ? f.sharedMesh : null;
        }

        /// <summary>Six flat materials: iron, brass, soot, glass, pipe, wood.</summary>
        static void MakeMaterials()
        {
            // _iron doubles as the "already made" flag, so every later call returns without
            // creating anything.
            if (_iron != null) return;
            var std = Shader.Find("Standard");
            Func<Color, float, float, Material> mk = (color, metal, gloss) =>
            {
                var m = new Material(std) { color = color };
                m.SetFloat("_Metallic", metal);
                m.SetFloat("_Glossiness", gloss);
                return m;
            };
            _iron = mk(Color.white, 0.42f, 0.2f); _iron.name = "tiny stove cast iron";
            // Worn cast iron: the shared scuff over the paint (white tint, so the
            // colour shows) and the shared pitting as a subtle relief.
            _iron.mainTexture = CabinStovePlugin.SharedScuff();
            // Standard only samples _BumpMap when the _NORMALMAP keyword is on, so the keyword
            // must be enabled along with the texture.
            _iron.SetTexture("_BumpMap", CabinStovePlugin.SharedPits());
            _iron.SetFloat("_BumpScale", 0.12f);
            _iron.EnableKeyword("_NORMALMAP");
            _pipe = mk(new Color(0.09f, 0.088f, 0.086f), 0.4f, 0.3f); _pipe.name = "tiny stove pipe";
            AlveLia.TextureLook.TagMat(_pipe, "bs_pipe");
            // Brass pieces get the very same worn iron material object.
            _brass = _iron;
            _soot = mk(new Color(0.045f, 0.035f, 0.03f), 0f, 0.02f); _soot.name = "tiny stove soot";
            AlveLia.TextureLook.TagMat(_soot, "bs_soot");
            _wood = mk(Color.white, 0f, 0.3f); _wood.name = "tiny stove handle wood";
            _wood.mainTexture = CabinStovePlugin.SharedWood();
            // Made last, once the others exist; see GlassMaterial for the chain of fallbacks it
            // tries.
            _glass = GlassMaterial();
        }

        /// <summary>An unlit pane: one colour, one texel, nothing to go wrong with light or shade.</summary>
        private static Material UnlitPane(string owner)
        {
            // Alpha 0.015 leaves the pane almost invisible; the small blue tint barely shows.
            var tint = new Color(0.85f, 0.88f, 0.92f, 0.015f);
            // Shaders are tried in this order and the first one that exists and is supported wins.
            // The method returns null only when none of the five qualifies.
            foreach (var sh in new[] {
                "Unlit/Transparent", "Sprites/Default", "UI/Default",
                "Legacy Shaders/Transparent/Diffuse", "Mobile/Particles/Alpha Blended" })
            {
                var shader = Shader.Find(sh);
                if (shader == null || !shader.isSupported) continue;
                var m = new Material(shader);
                if (sh == "Unlit/Transparent" || sh == "Mobile/Particles/Alpha Blended")
                {
                    // These ignore the material colour and read the texture: give them one.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    tex.SetPixels(new[] { tint, tint, tint, tint }); tex.Apply();
                    m.mainTexture = tex;
                }
                if (m.HasProperty("_Color")) m.color = tint;
                if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", tint);
                // 3000 is Unity's Transparent queue, so the pane draws after the opaque iron
                // behind it.
                m.renderQueue = 3000;
                m.name = owner + " glass";
                Instance.Logger.LogInfo($"{owner}: glass is an unlit pane on '{sh}'.");
                return m;
            }
            return null;
        }

        /// <summary>The Gallus skylight's glass, if it is loaded: copied whole for the door.</summary>
        private static Material GallusGlass(string owner)
        {
            // Returns a copy of the first loaded material whose name starts with GAL_glass, so
            // changes to the pane never reach the game's own material.
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (m == null || m.shader == null || !m.name.StartsWith("GAL_glass")) continue;
                var g = new Material(m);
                g.name = owner + " glass (Gallus)";
                Instance.Logger.LogInfo($"{owner}: glass is the Gallus skylight's own '{m.name}' " +
                    $"({m.shader.name}, queue {m.renderQueue}).");
                return g;
            }
            return null;
        }

        /// <summary>The door's glass: the Gallus skylight's if there is one; else an unlit pane;
        /// else transparent Standard (no gloss, alpha 0.05); else a copy of a transparent glass
        /// material kept in memory; else Standard set to transparent.</summary>
        private static Material GlassMaterial()
        {
            // The copied game glass is tried first and the unlit pane second. In practice the
            // Standard branch below runs only if none of the five unlit shaders exists.
            var g = GallusGlass("Tiny Stove") ?? UnlitPane("Tiny Stove");
            if (g != null) return g;
            var standard = Shader.Find("Standard");
            if (standard != null)
            {
                var m = new Material(standard);
                // These are the values the Standard shader needs when a script switches it to
                // Transparent mode: premultiplied blending, no depth writes and the transparent
                // queue.
                m.SetFloat("_Mode", 3);                // Transparent
                m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
                m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                m.SetInt("_ZWrite", 0);
                m.DisableKeyword("_ALPHATEST_ON");
                m.DisableKeyword("_ALPHABLEND_ON");
                m.EnableKeyword("_ALPHAPREMULTIPLY_ON");
                m.renderQueue = 3000;
                m.color = new Color(0.68f, 0.72f, 0.755f, 0.05f);
                m.SetFloat("_Metallic", 0.03f);
                m.SetFloat("_Glossiness", 0f);
                m.name = "tiny stove glass";
                Instance.Logger.LogInfo("Tiny Stove: glass set like Maren's telescope glass (transparent, no gloss, alpha 0.05).");
                return m;
            }
            // Reached only when Shader.Find("Standard") gives null. It takes the first material
            // that has glass in its name and a transparent or glass shader, or a queue of at least
            // 2900.
            Material src = null;
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (m == null || m.shader == null) continue;
                var mn = m.name.ToLowerInvariant();
                var sn = m.shader.name.ToLowerInvariant();
                if (mn.Contains("glass") && (sn.Contains("transparent") || sn.Contains("glass") || m.renderQueue >= 2900)) { src = m; break; }
            }
            Material glass;
            if (src != null)
            {
                glass = new Material(src);
                if (glass.HasProperty("_Color")) glass.color = new Color(0.82f, 0.74f, 0.62f, 0.22f);
                Instance.Logger.LogInfo($"Tiny Stove: glass copied from the game's '{src.name}' ({src.shader.name}).");
            }
            else
            {
                glass = new Material(Shader.Find("Standard"));
                glass.SetFloat("_Mode", 3);
                glass.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
                glass.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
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

        // ------------------------------------------------------------------
        // Putting the stove into the game
        // ------------------------------------------------------------------

        /// <summary>First: if the game's list is too short to hold 32701, grow it
        /// before the game reads it.</summary>
        public static void BeforePopulate(PrefabsDirectory __instance)
        {
            try
            {
                // Only ever grows the array. Array.Resize keeps the existing entries; a directory
                // of 1000 entries becomes 32702 long, so index 32701 can be written.
                if (__instance != null && __instance.directory != null && __instance.directory.Length <= StoveIndex)
                    Array.Resize(ref __instance.directory, StoveIndex + 1);
            }
            catch (Exception e) { Instance.Logger.LogWarning("Tiny Stove (resize): " + e.Message); }
        }

        /// <summary>Then, after the game has read its list: put ours in 32701 and have the
        /// game read the list again.</summary>
        public static void AfterPopulate(PrefabsDirectory __instance)
        {
            // True only during AfterPopulate's own re-invocation below, so the nested postfix does
            // nothing.
            if (_repopulating) return;
            try
            {
                // Attempted once per run. BuildTemplate returning null and BuildTemplate throwing
                // both set _gaveUp through the line after the catch.
                if (_template == null && !_gaveUp)
                {
                    try { _template = BuildTemplate(__instance); }
                    catch (Exception e)
                    {
                        // Never again, or every retry costs a bag of garbage for nothing.
                        Instance.Logger.LogError("Tiny Stove: building the stove failed - " + e);
                        // And throw away whatever it left half-made.
                        if (_holder != null)
                        {
                            // Children are collected first and destroyed afterwards, because
                            // destroying them while enumerating the holder would change the
                            // collection being walked.
                            var left = new System.Collections.Generic.List<Transform>();
                            foreach (Transform t in _holder) left.Add(t);
                            foreach (var t in left) UnityEngine.Object.DestroyImmediate(t.gameObject);
                        }
                        _template = null;
                    }
                    _gaveUp = _template == null;
                }
                if (_template == null)
                {
                    // A plain Aestrin stands in under 32701, so saves that hold the stove still load.
                    _template = StandIn(__instance);
                }
                if (_template == null) return;

                // If another object already sits in the slot, the code leaves it there and does
                // not reinsert.
                var held = StoveIndex < __instance.directory.Length ? __instance.directory[StoveIndex] : null;
                if (held != null && held != _template)
                {
                    Instance.Logger.LogError($"Tiny Stove: save number {StoveIndex} is already held by '{held.name}' (another mod) - NOT taking it. The stove will not be in the game. Tell Jonas.");
                    return;
                }
                __instance.directory[StoveIndex] = _template;

                // The flag brackets the reflective call, and finally clears it even if the game's
                // method throws. The nested prefix still runs but finds the array already large
                // enough.
                _repopulating = true;
                try { AccessTools.Method(typeof(PrefabsDirectory), "PopulateShipItems").Invoke(__instance, null); }
                finally { _repopulating = false; }
                Instance.Logger.LogInfo($"Tiny Stove: the cast iron stove is in the game's prefab list at {StoveIndex}.");
            }
            catch (Exception e) { Instance.Logger.LogError("Tiny Stove: " + e); }
        }

        /// <summary>
        /// Inactive root kept across scene loads. Templates placed under it can be SetActive(true)
        /// themselves yet stay inactive in the hierarchy, so they never run in the scene.
        /// </summary>
        static Transform Holder()
        {
            if (_holder != null) return _holder;
            var go = new GameObject("TinyStove templates (switched off)");
            UnityEngine.Object.DontDestroyOnLoad(go); go.SetActive(false);
            _holder = go.transform;
            return _holder;
        }

        /// <summary>
        /// Index 105 first, then the first entry whose name contains stove_small_M. Both must carry
        /// a ShipItemStove, otherwise the method returns null.
        /// </summary>
        static GameObject Donor(PrefabsDirectory dir)
        {
            var plain = AestrinStove < dir.directory.Length ? dir.directory[AestrinStove] : null;
            if (plain != null && plain.GetComponent<ShipItemStove>() != null) return plain;
            foreach (var go in dir.directory)
                if (go != null && go.name.Contains("stove_small_M") && go.GetComponent<ShipItemStove>() != null)
                    return go;
            return null;
        }

        /// <summary>The fallback: a plain Aestrin to stand in under the stove's number, so
        /// nothing that was saved for it breaks. Only ever taken when the real one could not
        /// be made this run.</summary>
        static GameObject StandIn(PrefabsDirectory dir)
        {
            // The copy keeps the donor's look and shape. It is only renumbered and given
            // TinyStoveItem and StoveGuard, so a saved stove still loads.
            var donor = Donor(dir);
            if (donor == null)
            { Instance.Logger.LogError("Tiny Stove: no Aestrin stove to stand in either - a save holding a cast iron stove will not load."); return null; }
            var go = Instantiate(donor, Holder(), false);
            go.name = "tiny cast iron stove (stand-in)";
            go.SetActive(true);
            // Assumes the donor carries a SaveablePrefab; without one this line throws and
            // AfterPopulate logs the exception.
            go.GetComponent<SaveablePrefab>().prefabIndex = StoveIndex;
            go.AddComponent<TinyStoveItem>().length = StoveLooks.Default<float>(LookChimney);
            go.AddComponent<StoveGuard>();
            Instance.Logger.LogError($"Tiny Stove: our stove could not be built, so a plain Aestrin stove stands in under number {StoveIndex} - saves load, but the stoves look like Aestrin stoves. Put the 'tinystove' file back beside BetterStoves.dll.");
            return go;
        }

        /// <summary>
        /// Destroys each collider's whole GameObject, not just the collider. A child whose parent
        /// was destroyed first then shows up as null in the array fetched earlier, which the null
        /// check skips.
        /// </summary>
        static string StripInheritedColliders(Transform root)
        {
            // Every collider the donor's children carry goes, so none of the Aestrin's
            // shape is added to ours; the root's own and the triggers' stay.
            var removed = new System.Collections.Generic.List<string>();
            foreach (var c in root.GetComponentsInChildren<Collider>(true))
            {
                if (c == null || c.transform == root) continue;
                if (UnderTrigger(c.transform, root)) continue; // the cook/fuel triggers: not ours to remove
                removed.Add(c.gameObject.name + (c.gameObject.CompareTag("ItemSubcollider") ? " (sub-collider)" : ""));
                UnityEngine.Object.DestroyImmediate(c.gameObject);
            }
            // The names joined by ", ", or "none"; this string only goes into the build log.
            return removed.Count == 0 ? "none" : string.Join(", ", removed.ToArray());
        }

        /// <summary>
        /// Walks up from t to root, root excluded, and reports whether any step carries a cook or
        /// fuel trigger.
        /// </summary>
        static bool UnderTrigger(Transform t, Transform root)
        {
            for (var p = t; p != null && p != root; p = p.parent)
                if (p.GetComponent<StoveCookTrigger>() != null || p.GetComponent<StoveFuelTrigger>() != null)
                    return true;
            return false;
        }

        static GameObject BuildTemplate(PrefabsDirectory dir)
        {
            if (_pieces == null) return null;
            var donor = Donor(dir);
            if (donor == null)
            {
                Instance.Logger.LogError("Tiny Stove: the game's Aestrin stove (105, stove_small_M) was not found.");
                return null;
            }
            MakeMaterials();

            var go = Instantiate(donor, Holder(), false);
            go.name = "tiny cast iron stove";
            go.SetActive(true);
            var t = go.transform;
            // Returns "none" or a list of what it took off, and that list is only logged.
            var foreign = BetterStovesPlugin.StripForeignBehaviours(go);
            if (foreign != "none") Instance.Logger.LogInfo($"Tiny Stove: other mods' behaviours taken off the copy: {foreign}.");

            var aestrin = go.GetComponent<ShipItemStove>();
            // Value and mass come over from the donor unchanged, which gives the stove the stock
            // stove's price and weight.
            var sale = (ShipItem)aestrin; // value and mass from the donor
            var donorSale = $"donor '{donor.name}': value {sale.value}, mass {sale.mass}";
            // A component's name is its GameObject's name, so this replaces the name set a few
            // lines up.
            sale.name = ItemName;

            // Body.
            go.GetComponent<MeshFilter>().sharedMesh = MeshOf("stove_iron");
            go.GetComponent<MeshRenderer>().sharedMaterials = new[] { _iron };
            // The donor's mesh collider goes, and one box takes its place, either fitted to the
            // bounds of the bundle's stove_col mesh or set to the fallback size.
            var meshCol = go.GetComponent<MeshCollider>();
            if (meshCol != null) Object.DestroyImmediate(meshCol);
            var box = go.GetComponent<BoxCollider>() ?? go.AddComponent<BoxCollider>();
            var col = MeshOf("stove_col");
            if (col != null) { box.center = col.bounds.center; box.size = col.bounds.size; }
            else { box.center = new Vector3(0f, 0.27f, -0.01f) * K; box.size = new Vector3(0.32f, 0.54f, 0.42f) * K; }

            // The pot place: the Aestrin's own cook trigger, moved onto our top.
            var fuelTrig = t.GetComponentInChildren<StoveFuelTrigger>(true);
            // Prefers the trigger the fuel trigger links to through its private cookTrigger field,
            // so fuel and pot stay paired, and falls back to the first cook trigger found.
            var cook = fuelTrig != null ? Traverse.Create(fuelTrig).Field("cookTrigger").GetValue<StoveCookTrigger>() : null;
            if (cook == null) cook = t.GetComponentInChildren<StoveCookTrigger>(true);
            // Only that one cook trigger stays.
            foreach (var ct in t.GetComponentsInChildren<StoveCookTrigger>(true))
                if (ct != cook) Object.DestroyImmediate(ct.gameObject);
            var extras = t.Find("extras");
            if (extras != null) Object.DestroyImmediate(extras.gameObject);
            var removedBehaviours = StripInheritedColliders(t);
            // If no cook trigger was found at all, cook is null and the next line throws;
            // AfterPopulate then counts the build as failed.
            aestrin.slots = new[] { cook };
            // x and z are -0.01 × K and -0.045 × K, and 0.3923 is 0.3 × K, which makes the pot
            // place a 0.392 m square on the top.
            cook.transform.localPosition = new Vector3(-0.013076924f, 0.746145f, -0.05884616f);
            cook.transform.localRotation = Quaternion.identity;
            cook.transform.localScale = new Vector3(0.39230773f, 0.05f, 0.39230773f);
            cook.stove = aestrin;

            // The pieces, in the firebox's own place.
            Add(t, "stove_brass", _brass);
            Add(t, "stove_wood", _wood);
            Add(t, "stove_glass", _glass);
            Add(t, "stove_firebox", _soot);
            var ring = Add(t, "stove_rail", _iron);
            // The safety rail round the top that keeps a pot from sliding off in a seaway;
            // switched off at the menu, the edge is open for a stove ashore.
            if (ring != null && LookRail != null && !StoveLooks.Default<bool>(LookRail)) ring.gameObject.SetActive(false);
            var pipe0 = Add(t, "stove_pipe", _pipe);
            var cap = Add(t, "stove_cap", _pipe);

            // The fire and the light come from the trigger, as on every other stove.
            Light inside = null;
            ParticleSystem fire = null, smoke = null;
            var scaling = "";
            if (fuelTrig != null)
            {
                // The fuel trigger's light and particle systems are private fields, read through
                // Traverse.
                var tr = Traverse.Create(fuelTrig);
                inside = tr.Field("light").GetValue<Light>();
                fire = tr.Field("fireParticles").GetValue<ParticleSystem>();
                smoke = tr.Field("smokeParticles").GetValue<ParticleSystem>();
                var ft = fuelTrig.transform;
                ft.localPosition = new Vector3(0f, 0.2f, -0.005f) * K;
                ft.localScale = new Vector3(0.24f, 0.32f, 0.4f) * K;
                // Centre (0, 0, 0.5) with unit size makes the box reach from the trigger's origin
                // forward along z, sized by the localScale above: about 0.314 × 0.418 × 0.523.
                var bc = fuelTrig.GetComponent<BoxCollider>();
                if (bc != null) { bc.center = new Vector3(0f, 0f, 0.5f); bc.size = Vector3.one; }
            }
            if (fire != null)
            {
                fire.transform.localPosition = new Vector3(0f, 0.175f, -0.005f) * K;
                // Particle module properties are structs that write through to their system, so
                // changing these locals changes the fire itself.
                var am = fire.main; var ash = fire.shape;
                scaling = $"fire was: size {am.startSizeMultiplier:0.###}, speed {am.startSpeedMultiplier:0.###}, life {am.startLifetimeMultiplier:0.###}, radius {ash.radius:0.###}";
                // Start size is scaled by 0.45 × K ≈ 0.588, speed by 0.5 × K ≈ 0.654, lifetime by
                // 0.7 and emitter radius by 0.35 × K ≈ 0.458.
                am.startSizeMultiplier *= 0.45f * K;
                am.startSpeedMultiplier *= 0.5f * K;
                am.startLifetimeMultiplier *= 0.7f;
                ash.radius *= 0.35f * K;
            }
            Light glow = null;
            if (inside != null)
            {
                // The inner light shrinks to about a 0.785 m range without shadows. A second point
                // light placed 0.33 × K ≈ 0.43 m in front casts hard shadows out of the door to 5
                // m.
                inside.range = 0.6f * K; inside.intensity = 1.5f; inside.shadows = LightShadows.None;
                var g = new GameObject("door glow");
                g.transform.SetParent(t, false);
                g.transform.localPosition = new Vector3(0f, 0.3f, -0.33f) * K;
                glow = g.AddComponent<Light>();
                glow.type = LightType.Point; glow.color = inside.color; glow.range = 5f; glow.intensity = 0.9f;
                glow.shadows = LightShadows.Hard;
            }

            go.AddComponent<StoveGuard>();
            // TinyStoveItem receives the pipe, cap, smoke, lights and the chimney length currently
            // in force, and uses them to work the chimney on this stove and its copies.
            var ti = go.AddComponent<TinyStoveItem>();
            ti.pipe = pipe0;
            ti.cap = cap;
            ti.smoke = smoke != null ? smoke.transform : null;
            ti.inside = inside;
            ti.glow = glow;
            // 0.692155 stands in as the pipe's base height when the bundle has no stove_pipe
            // piece.
            ti.pipeBaseY = pipe0 != null ? pipe0.localPosition.y : 0.692155f;
            ti.pipeMeshLength = ModelScale;
            ti.length = StoveLooks.Default<float>(LookChimney);
            // Saved copies record 32701 as their prefab index and are looked up there when a save
            // loads.
            go.GetComponent<SaveablePrefab>().prefabIndex = StoveIndex;

            Instance.Logger.LogInfo($"Tiny Stove: built from the {donorSale} (kept: the Aestrin stove's value, mass, cooking 0.5, fuel 3); one pot place; inherited collider children stripped: {removedBehaviours}; {scaling}; chimney {ti.length:0.0} m; collider = one box, centre {box.center.ToString("F3")} size {box.size.ToString("F3")}; body mesh readable {MeshOf("stove_iron") != null && MeshOf("stove_iron").isReadable}; Unity {Application.unityVersion}, game {Application.version}.");
            return go;
        }

        /// <summary>
        /// The mesh is shared, not copied. A missing piece logs a warning and returns null, so
        /// callers must allow for null.
        /// </summary>
        static Transform Add(Transform root, string piece, Material mat)
        {
            var p = Piece(piece); var mesh = MeshOf(piece);
            if (p == null || mesh == null) { Instance.Logger.LogWarning($"Tiny Stove: piece '{piece}' is not in the bundle."); return null; }
            var go = new GameObject(piece) { layer = root.gameObject.layer };
            go.transform.SetParent(root, false);
            go.transform.localPosition = p.localPosition;
            go.transform.localRotation = p.localRotation;
            go.transform.localScale = p.localScale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            // Compares against the material _glass held when this ran, so only the pane made in
            // MakeMaterials has shadows turned off.
            if (mat == _glass) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; // the glass casts no shadow
            return go.transform;
        }

        /// <summary>
        /// Postfix on every ShipItem drop. It acts only on objects carrying TinyStoveItem and
        /// swallows errors, so the game's drop always goes through.
        /// </summary>
        public static void AfterDrop(ShipItem __instance)
        {
            try
            {
                var ours = __instance != null ? __instance.GetComponent<TinyStoveItem>() : null;
                if (ours != null) ours.ReportDrop();
            }
            catch (Exception) { }
        }

        // ------------------------------------------------------------------
        // Fuel: only so many logs burn at once, and a load lasts LoadHours.
        // ------------------------------------------------------------------
        public static bool BeforeFuelUpdate(StoveFuel __instance, out float __state)
        {
            // -1 tells AfterFuelUpdate to do nothing. It stays -1 for logs that are not in this
            // stove, for logs held back and for errors.
            __state = -1f;
            try
            {
                // Only inserted fuel whose parent carries TinyStoveItem is handled; anything else
                // runs the stock Update unchanged.
                if (__instance == null || !__instance.inserted || __instance.transform.parent == null) return true;
                if (__instance.transform.parent.GetComponent<TinyStoveItem>() == null) return true;
                var logItem = __instance.GetComponent<ShipItem>();
                var log = StoveLogs.Of<TSLog>(__instance.transform.parent, ref _logOrder);
                var me = __instance.GetComponent<TSLog>();
                // A log seen for the first time gets the next order number. If the counter stands
                // at 4, this log becomes 5 and so does the counter.
                if (me == null) { me = __instance.gameObject.AddComponent<TSLog>(); me.order = _logOrder = _logOrder + 1; }
                // Logs ahead of this one that are still burning keep it waiting.
                if (StoveLogs.Ahead(log, __instance, me.order) >= (LogsAtOnce == null ? 1 : LogsAtOnce.Value)) return false;
                __state = logItem != null ? logItem.health : -1f;
                return true;
            }
            catch (Exception) { return true; }
        }

        // A load burns LoadHours game hours: what the stock update burnt is partly given back.
        public static void AfterFuelUpdate(StoveFuel __instance, float __state)
        {
            try
            {
                if (__state < 0f || __instance == null) return;
                var logItem = __instance.GetComponent<ShipItem>();
                // A log that has reached zero is not topped up again, so it stays burnt out.
                if (logItem == null || logItem.health <= 0f) return; // already burnt out
                var delta = __state - logItem.health;
                if (delta <= 0f) return;
                float initial = 200f;
                try { initial = StoveLogs.InitialFuel(__instance); } catch (Exception) { }
                var burnHours = 3f * initial / 100f;
                var hours = LoadHours != null ? LoadHours.Value : 8f;
                float scale = Mathf.Clamp01(1f - burnHours / hours);
                logItem.health += delta * scale;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Lays a freshly inserted log in the first free place: the centre, then 0.085 m to one
        /// side, then the other. A place is free when no other inserted log lies within 0.03 m of
        /// it in x. If all three are taken, the log goes in the centre.
        /// </summary>
        public static void AfterInsertFuel(StoveFuelTrigger __instance, ShipItem item)
        {
            try
            {
                if (item == null || __instance.transform.parent == null) return;
                if (__instance.transform.parent.GetComponent<TinyStoveItem>() == null) return;
                // Only logs that are now children of this stove are moved.
                if (item.transform.parent != __instance.transform.parent) return;
                var stove = __instance.transform.parent;
                var bunk = __instance.transform.localPosition;
                float x = 0f, step = 0.085f;
                foreach (var o in new[] { 0f, -step, step })
                {
                    bool free = true;
                    foreach (var s in stove.GetComponentsInChildren<StoveFuel>(true))
                        if (s.transform != item.transform && s.inserted && Mathf.Abs(s.transform.localPosition.x - (bunk.x + o)) < 0.03f)
                            free = false;
                    if (free) { x = o; break; }
                }
                // The log is turned 90 degrees about y and scaled to min(1, 0.7 × K) ≈ 0.915 to
                // fit the smaller firebox.
                item.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
                item.transform.localScale = Vector3.one * Mathf.Min(1f, 0.7f * K);
                item.transform.localPosition = bunk + new Vector3(x, 0f, 0f);
            }
            catch (Exception) { }
        }

        // ------------------------------------------------------------------
        // Sells at the Fort, and anywhere a spot is marked
        // ------------------------------------------------------------------

        private void Start()
        {
            // Only switching sale on asks for an immediate placement pass here.
            try { SellAtStoveShops.SettingChanged += (s, a) => { if (SellAtStoveShops.Value) _shops.Now(); }; } catch (Exception) { }
        }

        void Update()
        {
            try
            {
                // The switch is reset before Mark runs, so each time it is turned on gives one
                // attempt, even if Mark throws.
                if (MarkSpot.Value) { MarkSpot.Value = false; Mark(); }
            }
            catch (Exception e) { Logger.LogWarning("Tiny Stove (mark): " + e.Message); }
            try
            {
                if (RemoveSpot.Value) { RemoveSpot.Value = false; RemoveHere(); }
            }
            catch (Exception e) { Logger.LogWarning("Tiny Stove (remove mark): " + e.Message); }
            // Shop work runs only when ShopWatch says it is due. It retries in 5 seconds while the
            // template is missing and in 30 seconds after an error.
            if (_shops.Due())
            {
                try
                {
                    if (SellAtStoveShops.Value && _template != null) PlaceAtStoveShops();
                    else if (SellAtStoveShops.Value) _shops.Later(5f); // not built yet; soon
                }
                catch (Exception e) { Logger.LogWarning("Tiny Stove (shop): " + e.Message); _shops.Later(30f); }
            }
            // The rest runs at most every 3 seconds.
            if (Time.time < _nextShopCheck) return;
            _nextShopCheck = Time.time + 3f;
            BetterStovesPlugin.KeepInDirectory(StoveIndex, _template, "Tiny Stove");
            try { ApplyGlass(); } catch (Exception) { }
            try { ApplyRail(); } catch (Exception) { }
        }

        /// <summary>Mark the spot from where the player stands: in a port shop, facing the way the
        /// stove's door should face. Stored against the shop (every port has its own numbering)
        /// in the config's Marks list, marked in as many ports as you like.</summary>
        private void Mark()
        {
            var cam = Camera.main;
            if (cam == null) return;
            var pos = cam.transform.position;
            var fwd = cam.transform.forward;
            // Only the horizontal facing counts. When the camera looks straight down, the
            // flattened vector is nearly zero and world forward is used instead.
            fwd.y = 0f;
            var shop = PortMarks.ShopNear(pos, StockStoves);
            if (shop == null) { Note("Stand in a port shop to mark the spot."); return; }
            // Refused while someone holds the stove from this port's spot, because the spot object
            // is about to be destroyed.
            if (HeldHere(shop)) { Note("Put the stove down first, then mark the spot."); return; }
            // The floor below the eye, or 1.6 m below the eye where none is found.
            var floor = BetterStovesPlugin.FloorBelow(pos, 6f);
            // The point is stored in the shop's local space, so it stays right whichever way the
            // port is placed in the world.
            var local = shop.InverseTransformPoint(floor.HasValue ? new Vector3(pos.x, floor.Value, pos.z) : pos - new Vector3(0, 1.6f, 0));
            var localDir = shop.InverseTransformDirection(fwd.sqrMagnitude > 0.001f ? fwd.normalized : Vector3.forward);
            // The yaw is measured in the shop's own frame; PlaceAtStoveShops multiplies it back by
            // the shop's rotation.
            float yaw = Quaternion.LookRotation(localDir, Vector3.up).eulerAngles.y;
            PortMarks.Put(Marks, new PortMark { shop = shop.name, x = local.x, y = local.y, z = local.z, yaw = yaw });
            Config.Save();
            Logger.LogInfo($"Tiny Stove: the spot marked at ({local.x:0.00}, {local.z:0.00}) in '{shop.name}', facing {yaw:0} degrees ({PortMarks.Read(Marks).Count} port(s) marked).");
            // The old spot object goes, and the shop leaves _shopsDone so the next pass, brought
            // forward by Now, builds the spot at the new mark.
            foreach (Transform t in shop) if (t.name == SpotName) Destroy(t.gameObject);
            _shopsDone.Remove(shop); _shops.Now();
            Note("Cast iron stove spot marked here.");
        }

        /// <summary>Take this port's marked spot away.</summary>
        private void RemoveHere()
        {
            var cam = Camera.main;
            if (cam == null) return;
            var shop = PortMarks.ShopNear(cam.transform.position, StockStoves);
            // Only ports that have a mark stored can have one removed.
            if (shop == null || !PortMarks.TryGet(Marks, shop.name, out _))
            { Note("No cast iron stove spot is marked in this port."); return; }
            if (HeldHere(shop)) { Note("Put the stove down first, then remove the spot."); return; }
            PortMarks.Remove(Marks, shop.name);
            Config.Save();
            Logger.LogInfo($"Tiny Stove: the mark in '{shop.name}' removed ({PortMarks.Read(Marks).Count} port(s) still marked).");
            foreach (Transform t in shop) if (t.name == SpotName) Destroy(t.gameObject);
            _shopsDone.Remove(shop); _shops.Now();
            Note("Cast iron stove spot removed here.");
        }

        /// <summary>
        /// True when any ship item under a spot object of this name is held.
        /// </summary>
        private static bool HeldHere(Transform parent)
        {
            foreach (Transform t in parent)
                if (t.name == SpotName)
                    foreach (var item in t.GetComponentsInChildren<ShipItem>(true))
                        if (item != null && item.held != null) return true;
            return false;
        }

        private static void Note(string s)
        {
            // Any failure to show the message, such as a missing UI, is ignored.
            try { NotificationUi.instance.ShowNotification(s, 2f); } catch (Exception) { }
        }

        /// <summary>Stretch the shop's trigger volume, if one is near the point, so it covers the
        /// spot - a mark far down the counter, or across an aisle, is then in the shop.</summary>
        private void GrowShopTo(Vector3 p)
        {
            // Nothing happens when some shop volume already contains the point. Otherwise the
            // nearest enabled box volume within 25 m is grown.
            if (InsideShop(p)) return;
            BoxCollider best = null;
            float bestD = float.MaxValue;
            foreach (var area in Object.FindObjectsOfType<ShopArea>())
                foreach (var c in area.GetComponents<BoxCollider>())
                {
                    if (c == null || !c.enabled) continue;
                    float d = (c.ClosestPoint(p) - p).magnitude;
                    if (d < bestD) { bestD = d; best = c; }
                }
            if (best == null || bestD > 25f)
            {
                Logger.LogWarning("Tiny Stove: the marked spot is not near a shop - the stove there would not be for sale.");
                return;
            }
            // The box is grown in the collider's own local space, since its centre and size are
            // kept there.
            var local = best.transform.InverseTransformPoint(p);
            var lo = best.center - best.size * 0.5f;
            var hi = best.center + best.size * 0.5f;
            // 1 m clearance a side, in the volume's own (possibly scaled) units.
            var eps = new Vector3(1f / Mathf.Max(0.01f, best.transform.lossyScale.x), 0f,
                1f / Mathf.Max(0.01f, best.transform.lossyScale.z));
            lo = Vector3.Min(lo, local - eps);
            hi = Vector3.Max(hi, local + eps);
            best.center = (lo + hi) * 0.5f;
            best.size = hi - lo;
            Logger.LogInfo($"Tiny Stove: the shop volume stretched {bestD:0.0} m to take in the marked spot.");
        }

        /// <summary>Put a spawner for our stove in every shop that sells the stock stoves, along
        /// their row inside the shop volume, and at every port where a spot is marked for it
        /// (PortMarks). A marked spot wins over the row. Our stove's spawner is a child of its
        /// own, so it does not take the stock stoves' places.</summary>
        private void PlaceAtStoveShops()
        {
            // Unity's equality treats destroyed shops as null, so this drops shops that were
            // unloaded.
            _shopsDone.RemoveAll(t => t == null);
            // Stock stove spawners grouped by parent object; each parent counts as one shop.
            var spawners = new Dictionary<Transform, List<Transform>>();
            foreach (var sp in Object.FindObjectsOfType<ShopItemSpawner>())
            {
                if (sp == null || sp.itemPrefab == null || sp.transform.parent == null) continue;
                var sav = sp.itemPrefab.GetComponent<SaveablePrefab>();
                if (sav == null || Array.IndexOf(StockStoves, sav.prefabIndex) < 0) continue;
                List<Transform> row;
                if (!spawners.TryGetValue(sp.transform.parent, out row)) spawners[sp.transform.parent] = row = new List<Transform>();
                row.Add(sp.transform);
            }
            // Adds marked ports whose shops have no stock stove spawner, so a stove can be sold in
            // shops without a stove row.
            foreach (var port in PortMarks.MarkedShopsWithout(Marks, spawners.Keys)) spawners[port.Key] = port.Value;
            foreach (var shop in spawners)
            {
                var area = shop.Key;
                if (_shopsDone.Contains(area)) continue;
                // The shop is recorded before any attempt, so a shop where no place is found is
                // not tried again until Mark or RemoveHere takes it off the list.
                _shopsDone.Add(area);
                bool mine = false;
                foreach (Transform t in area) if (t.name == SpotName) { mine = true; break; }
                if (mine) continue;
                // The row runs along the shop's own stoves; a stove may go past the last,
                // or before the first.
                PortMark spot;
                bool hasSpot = PortMarks.TryGet(Marks, area.name, out spot);
                // After sorting by name, "last" is the first spawner in ordinal order, and the
                // row's direction runs from the second spawner to it. A lone spawner uses its own
                // right axis instead.
                shop.Value.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
                var last = shop.Value[0];
                var prev = shop.Value.Count > 1 ? shop.Value[1] : null;
                var along = prev != null ? (last.position - prev.position) : last.right;
                along.y = 0f;
                if (along.sqrMagnitude < 0.0001f) along = Vector3.right;
                along.Normalize();
                // Horizontal and at right angles to the row. With along = (1, 0, 0), across comes
                // out as (0, 0, -1).
                var across = Vector3.Cross(Vector3.up, along);
                // No stove may land on another spawner's spot.
                var others = new List<Vector3>();
                foreach (var sp in area.GetComponentsInChildren<ShopItemSpawner>(true))
                    if (sp != null && sp.transform != last && sp.transform != prev) others.Add(sp.transform.position);
                // A candidate must be at least 0.9 m away, horizontally, from every other spawner
                // in the shop and pass OpenGround.
                Func<Vector3, bool> clear = c =>
                {
                    foreach (var o in others)
                    {
                        var d = o - c; d.y = 0f;
                        if (d.sqrMagnitude < 0.9f * 0.9f) return false;
                    }
                    return OpenGround(c, last.rotation);
                };
                // A marked spot may be anywhere in its port; one that is not inside the
                // shop gets the shop volume grown over it.
                var where = Vector3.zero;
                bool placed = false;
                float off = 0f;
                var rot = last.rotation;
                // A marked spot skips the clearance check. Its height comes from the mark when
                // known, otherwise from the first stove, and a floor search starting 0.3 m or 1 m
                // above it can lower or raise it.
                if (hasSpot)
                {
                    where = area.TransformPoint(new Vector3(spot.x, spot.KnownY ? spot.y : 0f, spot.z));
                    if (!spot.KnownY) where.y = last.position.y;
                    {
                        var fl = BetterStovesPlugin.FloorBelow(where + Vector3.up * (spot.KnownY ? 0.3f : 1f), 4f);
                        if (fl.HasValue) where.y = fl.Value;
                    }
                    rot = area.rotation * Quaternion.Euler(0f, spot.yaw, 0f);
                    GrowShopTo(where);
                    placed = true;
                }
                // With ShopAlong at 1, the candidates lie at 1, 1.5, … 4 m past the first stove.
                // The second loop tries the same distances going back from the second stove.
                for (float o = ShopAlong.Value; o <= ShopAlong.Value + 3f && !placed; o += 0.5f)
                {
                    var c = last.position + along * o + across * ShopSide.Value;
                    if (InsideShop(c) && clear(c)) { where = c; placed = true; off = o; }
                }
                if (!placed) // both ways (a row built with its last stove against the wall)
                    for (float o = ShopAlong.Value; o <= ShopAlong.Value + 3f && !placed; o += 0.5f)
                    {
                        var c = (prev != null ? prev.position : last.position) - along * o + across * ShopSide.Value;
                        if (InsideShop(c) && clear(c)) { where = c; placed = true; off = -o; }
                    }
                var shopName = ShopName(area);
                // A ray from 1.5 m above, ignoring triggers, sets the spot 5 mm above the hit. A
                // hit 0.3 m or more above the spot is ignored, so the floor search above is not
                // undone by a prop.
                if (placed && Physics.Raycast(where + Vector3.up * 1.5f, Vector3.down, out var ground, 6f, ~0, QueryTriggerInteraction.Ignore)
                              && ground.point.y < where.y + 0.3f)
                    where.y = ground.point.y + 0.005f; // the floor, not a prop under the spot
                // The shop stays in _shopsDone, so it is only tried again after a mark or removal
                // there.
                if (!placed)
                { Logger.LogWarning($"Tiny Stove: no place along the stove row at {shopName} lies inside the shop - not selling there. Change 'Spot along the stove row' or 'Spot sideways' in F1."); continue; }
                // A spawner of our own, with an empty, hidden mesh.
                var sph = new GameObject(SpotName);
                sph.transform.SetParent(area, false);
                sph.transform.localScale = last.localScale;
                sph.transform.position = where;
                sph.transform.rotation = rot;
                sph.AddComponent<MeshFilter>();
                sph.AddComponent<MeshRenderer>().enabled = false;
                var spn = sph.AddComponent<ShopItemSpawner>();
                spn.itemPrefab = _template;
                spn.priceMult = 1f;
                // Copies the first stock stove's night setting, so the cast iron stove is on sale
                // at the same hours.
                spn.availableAtNight = last.GetComponent<ShopItemSpawner>().availableAtNight;
                Logger.LogInfo($"Tiny Stove: a cast iron stove spot set inside the shop at {shopName}, {(hasSpot ? "at the marked spot" : $"{Mathf.Abs(off):0.0} m {(off >= 0f ? "past" : "before")} the stock stoves")} ({shop.Value.Count} stove spot(s) there).");
            }
        }

        /// <summary>Nothing below and beside the spot: no table, counter or chest whose
        /// top rises above the point.</summary>
        private static bool OpenGround(Vector3 at, Quaternion rot)
        {
            // Checks a 0.44 × 0.66 × 0.58 m box rotated like the row, whose bottom sits 0.08 m
            // above the point. Any solid collider there whose top reaches 0.12 m or more above the
            // point makes the spot unusable.
            var half = new Vector3(0.22f, 0.33f, 0.29f);
            float tol = 0.12f;
            foreach (var c in Physics.OverlapBox(at + Vector3.up * (half.y + 0.08f), half, rot,
                                                  ~0, QueryTriggerInteraction.Ignore))
            {
                if (c == null) continue;
                if (c.bounds.max.y < at.y + tol) continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the nearest ancestor, parent included, named island… or containing Shipyard,
        /// else the parent's own name; the result only goes into log lines.
        /// </summary>
        static string ShopName(Transform parent)
        {
            for (var t = parent; t != null; t = t.parent)
                if (t.name.StartsWith("island") || t.name.Contains("Shipyard")) return t.name;
            return parent.name;
        }

        /// <summary>Inside any shop's trigger volume: a concave mesh collider counts by its
        /// bounds, any other collider by its closest point.</summary>
        private static bool InsideShop(Vector3 p)
        {
            // A concave mesh collider counts by its bounds, since Unity's ClosestPoint needs a
            // convex collider. For other colliders ClosestPoint returns the point itself when the
            // point is inside, giving a distance of zero.
            foreach (var area in Object.FindObjectsOfType<ShopArea>())
                foreach (var c in area.GetComponents<Collider>())
                {
                    if (c == null || !c.enabled) continue;
                    if (c is MeshCollider && !((MeshCollider)c).convex) { if (c.bounds.Contains(p)) return true; }
                    else if ((c.ClosestPoint(p) - p).sqrMagnitude < 1e-6f) return true;
                }
            return false;
        }
    }
}
