/*
 * Builds a sellable cabin stove by copying the game's stove prefab 107 inside a Harmony postfix on
 * PrefabsDirectory.PopulateShipItems, replacing its body with meshes from an asset bundle and
 * materials made in code, and storing the result at a fixed directory slot so saves can find it by
 * number. The prefix widens the directory array first. The postfix builds the template once, falls
 * back to a plain copy of the donor if the build fails, and then runs the populate method again
 * under a flag so the nested pass does nothing. Patches on StoveFuel.Update and
 * StoveFuelTrigger.InsertFuel decide which logs burn, stretch their burn time and stack them in
 * the firebox. Every three seconds Update reapplies the glass and rail settings to the template
 * and adds a shop spawner beside each stock stove row, or at a spot the player marked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BetterStoves
{
    /// <summary>
    /// Cabin Stove: a closed cast-iron stove built from a copy of the game's Al'Ankh stove, dressed with
    /// the model from the 'cabinstove' bundle, saved under its own prefab number and put out for sale
    /// beside the stock stoves.
    /// </summary>
    public class CabinStovePlugin : MonoBehaviour
    {
        /// <summary>
        /// Guid is the Harmony id used when patching in Awake; Version only appears in the log line
        /// written there.
        /// </summary>
        public const string Guid = "com.alsatra.sailwind.cabinstove";
        public const string Version = "0.1.0";

        /// <summary>The save number the cabin stove is stored under.</summary>
        internal const int StoveIndex = 32704;

        /// <summary>The donor: the game's Al'Ankh stove, prefab 107.</summary>
        private const int AlAnkhStove = 107;

        /// <summary>
        /// The bundle is looked for under this exact file name in the folder of the plugin's own
        /// assembly, and ItemName becomes the name of the built root object and its ShipItem.
        /// </summary>
        private const string BundleFile = "cabinstove";
        private const string ItemName = "cabin stove";

        /// <summary>How far above the cooking marks the pots stand.</summary>
        private const float PotBottom = 0.08f;

        /// <summary>
        /// PlaceAtStoveShops treats a shop child with exactly this name as proof that the shop
        /// already has a cabin stove spot, and Mark destroys children with this name so a new spot
        /// is placed.
        /// </summary>
        private const string SpotName = "cabin stove (shop spot)";

        /// <summary>
        /// Set in Awake; the static patch methods and material helpers log through Instance, so
        /// they assume Awake has already run.
        /// </summary>
        internal static CabinStovePlugin Instance;
        internal static ManualLogSource Log;

        // The settings. Size and firewood are read when the stove is built; chimney, glass and rail
        // change live through StoveLooks.
        internal static ConfigEntry<float> ChimneyDefault, ShopAlong, ShopSide, StoveSize;
        /// <summary>
        /// SellAtStoveShops is checked on every periodic pass in Update, so turning it off stops
        /// new spots but leaves spots already placed.
        /// </summary>
        internal static ConfigEntry<bool> SellAtStoveShops, ReportShapes;
        /// <summary>
        /// MarkSpot works as a one-shot switch: Update sets it back to false and calls Mark, which
        /// then writes UseMarked, MarkedShop and the spot values.
        /// </summary>
        internal static ConfigEntry<bool> MarkSpot, UseMarked;
        /// <summary>
        /// SpotX and SpotZ are in the local frame of the shop's Transform, SpotYaw is degrees about
        /// that Transform's up axis; LoadHours is read by AfterFuelUpdate on every burning frame.
        /// </summary>
        internal static ConfigEntry<float> SpotX, SpotZ, SpotYaw, LoadHours;
        /// <summary>
        /// LogsAtOnce is read live by BeforeFuelUpdate; Firewood is written into the fuel trigger's
        /// maxFuel only when the template is built, but the burn-time sum reads it live.
        /// </summary>
        internal static ConfigEntry<int> LogsAtOnce, Firewood;
        /// <summary>
        /// MarkedShop is compared with the shop Transform's name, so the mark applies to every shop
        /// whose parent object carries that same name.
        /// </summary>
        internal static ConfigEntry<string> MarkedShop, GlassMode;
        internal static ConfigEntry<bool> PotRail;
        /// <summary>
        /// Handles returned by StoveLooks.Add; the current value of each look is read through
        /// StoveLooks.Default&lt;T&gt;.
        /// </summary>
        internal static StoveLooks.Look LookChimney, LookGlass, LookRail;
        /// <summary>The game's own glass, found once when the "game" pane is first asked for.</summary>
        private static Material _glassGame;

        private static GameObject _template;
        /// <summary>
        /// Parent of every template; because it is inactive, templates under it stay switched off
        /// in the hierarchy even after SetActive(true) on themselves.
        /// </summary>
        private static Transform _holder;
        /// <summary>
        /// True only while AfterPopulate runs the nested PopulateShipItems call, so that call's
        /// postfix returns at once.
        /// </summary>
        private static bool _repopulating;
        private static bool _gaveUp;
        /// <summary>
        /// _pieces holds the last asset in the bundle whose name ends in ".fbx"; every piece and
        /// mark is searched for under it.
        /// </summary>
        private static AssetBundle _bundle;
        private static GameObject _pieces;
        /// <summary>
        /// Made once by MakeMaterials and shared by every copy of the stove, so changing one of
        /// them changes all stoves.
        /// </summary>
        private static Material _iron, _brass, _soot, _glass, _pipe, _wood;
        /// <summary>
        /// Grows by one for each log the fuel patch first meets, so a lower CSLog.order means a log
        /// seen earlier.
        /// </summary>
        private static int _logOrder;
        /// <summary>
        /// Time.time before which Update skips its periodic work; Mark sets it to zero to force the
        /// next pass.
        /// </summary>
        private float _nextShopCheck;

        /// <summary>
        /// A shop is added here before placement is tried, so a shop where no clear spot was found
        /// is not retried until Mark removes it or the shop object is destroyed.
        /// </summary>
        private readonly List<Transform> _shopsDone = new List<Transform>();
        /// <summary>
        /// The donor's maxFuel, kept at least 1, read before the build overwrites it with the
        /// Firewood setting; stays 3 if the field cannot be read.
        /// </summary>
        internal static int StockFuel = 3;
        /// <summary>
        /// Stove size used by ScaledMesh, Add and the log stacking; BuildTemplate sets it before
        /// any scaled mesh is made.
        /// </summary>
        private static float _scale = 1f;
        /// <summary>
        /// Scaled copies of the bundle meshes keyed by piece name, so each piece is scaled only
        /// once.
        /// </summary>
        private static readonly Dictionary<string, Mesh> _scaled = new Dictionary<string, Mesh>();
        /// <summary>
        /// Prefab numbers whose shop spawners count as stove sellers for Mark and
        /// PlaceAtStoveShops.
        /// </summary>
        private static readonly int[] StockStoves = new int[] { AlAnkhStove };

        /// <summary>
        /// Settings file and logger are those of the main BetterStoves plugin, so this class's
        /// entries share its config file.
        /// </summary>
        private ConfigFile Config => BetterStovesPlugin.Cfg;
        private ManualLogSource Logger => BetterStovesPlugin.Log;

        /// <summary>Shows or hides the pot rail on the template as set.</summary>
        private static void ApplyRail()
        {
            // Before the template exists there is nothing to change; Update calls this again on
            // each periodic pass, so a setting changed early still reaches the template.
            if (_template != null)
                BetterStovesPlugin.ShowPiece(_template.transform, "cabin_rail", StoveLooks.Default<bool>(LookRail));
        }

        private static void ApplyGlass()
        {
            // Same guard as ApplyRail: the pane mode is pushed onto the template only once it
            // exists.
            if (_template != null)
                DressPane(_template.transform, StoveLooks.Default<string>(LookGlass));
        }

        /// <summary>Puts the door's pane into the mode named: "none" no pane at all, "clear" the all
        /// but invisible pane, "game" the game's own glass as it is.</summary>
        internal static void DressPane(Transform root, string mode)
        {
            // The game's glass is looked up only the first time "game" mode is asked for and then
            // kept; if the lookup finds nothing it is tried again on the next call.
            if (_glassGame == null && mode == "game") _glassGame = BetterStovesPlugin.FindGameGlass("Cabin Stove");
            // Both our own pane material and the game's glass are passed, so the shared helper can
            // pick between them by mode.
            BetterStovesPlugin.ApplyGlassTo(root, mode, "cabin_glass", _glass, _glassGame);
        }

        /// <summary>
        /// Binds every setting, opens the bundle and patches the game; a failure in patching is
        /// only logged, and then no stove ever reaches the directory.
        /// </summary>
        private void Awake()
        {
            // Instance and Log are set first because UnlitPane, GallusGlass and the patches log
            // through them.
            Instance = this;
            Log = Logger;

            const string stoveTab = "Cabin Stove";
            // Read once in BuildTemplate, which clamps it again to 0.5..1.5; OpenGround also reads
            // the live value when sizing its test box.
            StoveSize = Config.Bind(stoveTab, "Stove size", 1f, new ConfigDescription(
                "How big the cabin stove is, as a share of the model: 1 = 0.75 m wide and 0.93 m to the" +
                " top, 0.8 = 0.60 m wide. Takes effect when the game is next started.",
                new AcceptableValueRange<float>(0.5f, 1.5f)));
            ChimneyDefault = Config.Bind(stoveTab, "Chimney length (m)", 0.8f,
                new ConfigDescription("How tall the pipe stands above the stove's collar. Changes at once: within " +
                    "2 m of a stove you own, that stove only; anywhere else, every stove not set by hand and the " +
                    "ones for sale.", new AcceptableValueRange<float>(0.2f, 3f)));
            // The chimney look has no change callback; only glass and rail get a delegate that
            // reapplies them to the template.
            LookChimney = StoveLooks.Add(Config, ChimneyDefault, "cabin.chimney",
                "cabin stove's chimney", typeof(CabinStoveItem), null, null);
            Firewood = Config.Bind(stoveTab, "Firewood it holds", 6,
                new ConfigDescription("Pieces of firewood the firebox takes, read when the game starts.",
                    new AcceptableValueRange<int>(3, 9)));
            LoadHours = Config.Bind(stoveTab, "Hours a full load burns", 12f,
                new ConfigDescription("How long a full load of logs lasts, in game hours, burnt one after another." +
                    " The game's open stoves get 2 hours a log; a closed stove makes its wood go further. The heat" +
                    " on the pots is the same.", new AcceptableValueRange<float>(3f, 48f)));
            LogsAtOnce = Config.Bind(stoveTab, "Logs burning at once", 1,
                new ConfigDescription("How many logs burn at the same time; the rest wait their turn. The pots get"
                    + " a full stock stove's heat either way, so this only sets how fast the wood goes: 1 = a load"
                    + " that lasts longest; 3 = wood burnt as fast as on the game's stoves.",
                    new AcceptableValueRange<int>(1, 3)));
            SellAtStoveShops = Config.Bind(stoveTab, "Sell at the stove seller", true,
                "Put a cabin stove out beside the stock Al'Ankh stoves wherever they are sold, at the Al'Ankh stove's price.");
            ShopAlong = Config.Bind(stoveTab, "Spot along the stove row (m)", 1.2f,
                "How far past the end stock stove our stove's spot is, along the same row. Move it if it lands in something.");
            ShopSide = Config.Bind(stoveTab, "Spot sideways (m)", 0f,
                "Moves our stove's spot sideways off the row, in metres.");
            MarkSpot = Config.Bind(stoveTab, "Mark the spot where I stand", false,
                "Switch on while standing in a port shop where the stove should stand for sale, facing the way its door should face. The spot moves there at once and the switch goes off again.");
            UseMarked = Config.Bind(stoveTab, "Use the marked spot", false,
                "Set by the mark above. Off = the spot is found along the stock stove row.");
            MarkedShop = Config.Bind(stoveTab, "Marked spot shop", "",
                "Which port scenery the mark was made in; set by the mark.");
            SpotX = Config.Bind(stoveTab, "Marked spot x", 0f, "In the port scenery frame, set by the mark.");
            SpotZ = Config.Bind(stoveTab, "Marked spot z", 0f, "");
            SpotYaw = Config.Bind(stoveTab, "Marked spot facing", 0f, "");
            GlassMode = Config.Bind(stoveTab, "Glass pane", "clear",
                new ConfigDescription("What the door's pane is drawn with: none = no pane at all; clear = an all but" +
                    " invisible pane; game = the game's own glass as it is. Changes at once: within 2 m of a stove you" +
                    " own, that stove only; anywhere else, every stove not set by hand and the ones for sale.",
                    new AcceptableValueList<string>("none", "clear", "game")));
            // The reapply runs inside a try so an error while dressing the template cannot escape
            // into the config change event.
            LookGlass = StoveLooks.Add(Config, GlassMode, "cabin.glass",
                "cabin stove's glass pane", typeof(CabinStoveItem), null,
                delegate { try { ApplyGlass(); } catch (Exception) { } });
            PotRail = Config.Bind(stoveTab, "Pot rail", true,
                "The safety rail round the top that keeps the pots from sliding off in a seaway. Switch it off" +
                " for a stove ashore. Changes at once: within 2 m of a stove you own, that stove only; anywhere" +
                " else, every stove not set by hand and the ones for sale.");
            LookRail = StoveLooks.Add(Config, PotRail, "cabin.rail",
                "cabin stove's pot rail", typeof(CabinStoveItem), null,
                delegate { try { ApplyRail(); } catch (Exception) { } });
            // Bound here so the setting appears in the config file.
            ReportShapes = Config.Bind(stoveTab, "Report each stove shape", true,
                "Three seconds after a stove appears, the first three write a line to the log saying where their picture, pointing box and physics body are. For bug reports; switch off once all is well.");

            LoadBundle();
            try
            {
                Harmony h = new Harmony(Guid);
                // The prefix widens the directory array before the game fills it; the postfix puts
                // the template into the new slot.
                h.Patch(AccessTools.Method(typeof(PrefabsDirectory), "PopulateShipItems"),
                    prefix: new HarmonyMethod(typeof(CabinStovePlugin), nameof(BeforePopulate)),
                    postfix: new HarmonyMethod(typeof(CabinStovePlugin), nameof(AfterPopulate)));
                // After the game takes a log into a stove, the postfix restacks it on the firebox
                // pile.
                h.Patch(AccessTools.Method(typeof(StoveFuelTrigger), "InsertFuel"),
                    postfix: new HarmonyMethod(typeof(CabinStovePlugin), nameof(AfterInsertFuel)));
                // The prefix can skip a log's update entirely and hands the log's health to the
                // postfix through __state, which then gives part of the loss back.
                h.Patch(AccessTools.Method(typeof(StoveFuel), "Update"),
                    prefix: new HarmonyMethod(typeof(CabinStovePlugin), nameof(BeforeFuelUpdate)),
                    postfix: new HarmonyMethod(typeof(CabinStovePlugin), nameof(AfterFuelUpdate)));
                // Every dropped ShipItem goes through this postfix; only those carrying a
                // CabinStoveItem are passed on.
                h.Patch(AccessTools.Method(typeof(ShipItem), "OnDrop"),
                    postfix: new HarmonyMethod(typeof(CabinStovePlugin), nameof(AfterDrop)));
                Logger.LogInfo("Cabin Stove " + Version + ": armed (save number " + StoveIndex + ").");
            }
            catch (Exception e) { Logger.LogError("Cabin Stove: could not patch the game - " + e); }
        }

        private void LoadBundle()
        {
            // If the assembly's folder cannot be found, the ?? "" leaves a path relative to the
            // working folder.
            string path = Path.Combine(Path.GetDirectoryName(typeof(CabinStovePlugin).Assembly.Location) ?? "", BundleFile);
            if (!File.Exists(path))
            {
                Logger.LogError("Cabin Stove: NO BUNDLE - the file '" + BundleFile + "' must sit beside BetterStoves.dll, at " + path +
                    ". Without it there is no stove, and a save that holds one will not load.");
                return;
            }
            // LoadFromFile can throw or return null; both end at the null check below.
            try { _bundle = AssetBundle.LoadFromFile(path); }
            catch (Exception e) { Logger.LogError("Cabin Stove: bundle would not open - " + e.Message); }
            if (_bundle == null)
            {
                Logger.LogError("Cabin Stove: bundle loaded as nothing (built with the wrong Unity? Sailwind needs 2019.1.10).");
                return;
            }
            // Each .fbx asset found overwrites _pieces, so with several in the bundle the last one
            // listed is used.
            foreach (string n in _bundle.GetAllAssetNames())
                if (n.EndsWith(".fbx")) _pieces = _bundle.LoadAsset<GameObject>(n);
            if (_pieces == null)
            {
                Logger.LogError("Cabin Stove: the bundle holds no stove model.");
                return;
            }
            Logger.LogInfo("Cabin Stove: bundle opened, model '" + _pieces.name + "' with " + _pieces.transform.childCount + " piece(s).");
        }

        /// <summary>A piece of the model by exact name.</summary>
        private static Transform Piece(string name)
        {
            // Returns null when the bundle is not loaded; every caller treats null as a missing
            // piece.
            if (_pieces == null) return null;
            // The search includes inactive children and the model root itself, and returns the
            // first exact name match.
            foreach (Transform t in _pieces.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        /// <summary>
        /// Gives the shared mesh of a named piece, or null if the piece or its MeshFilter is
        /// missing.
        /// </summary>
        private static Mesh MeshOf(string name)
        {
            Transform t = Piece(name);
            MeshFilter f = t != null ? t.GetComponent<MeshFilter>() : null;
            return f != null ? f.sharedMesh : null;
        }

        /// <summary>An empty child of the model marks a position (a cooking place, the fire, the glow);
        /// the fallback stands in when the model lacks it.</summary>
        private static Vector3 Mark(string name, Vector3 fallback)
        {
            // The position is the piece's localPosition in the unscaled model, so callers multiply
            // the result by the stove size.
            Transform t = Piece(name);
            return t != null ? t.localPosition : fallback;
        }

        /// <summary>Makes the stove's materials, once.</summary>
        private static void MakeMaterials()
        {
            // _iron doubles as the done flag: once it exists, none of the materials are made
            // again.
            if (_iron != null) return;
            // Every material but the glass is built on Standard through this small maker taking
            // colour, metallic and smoothness.
            Shader std = Shader.Find("Standard");
            Func<Color, float, float, Material> mat = (Color c, float metal, float gloss) =>
            {
                Material m = new Material(std) { color = c };
                m.SetFloat("_Metallic", metal);
                m.SetFloat("_Glossiness", gloss);
                return m;
            };
            // The iron's colour is white so that the scuff texture alone sets its colour; wear 0.5
            // and rust 0.05 keep it dark with little rust.
            _iron = mat(Color.white, 0.42f, 0.2f);
            _iron.name = "cabin stove cast iron";
            _iron.mainTexture = ScuffTexture(512, 0.05f, 0.5f);
            _pipe = mat(new Color(0.09f, 0.088f, 0.086f), 0.4f, 0.3f);
            _pipe.name = "cabin stove pipe";
            // The pit normals are attached as _BumpMap; Standard only samples a normal map set
            // from code when the _NORMALMAP keyword is on.
            Texture2D pit = PitNormals(256);
            _iron.SetTexture("_BumpMap", pit);
            _iron.SetFloat("_BumpScale", 0.12f);
            _iron.EnableKeyword("_NORMALMAP");
            _iron.mainTextureScale = new Vector2(1f, 1f);
            _brass = mat(new Color(0.702f, 0.584f, 0.353f), 0.85f, 0.72f);
            _brass.name = "cabin stove brass";
            _soot = mat(new Color(0.045f, 0.035f, 0.03f), 0f, 0.02f);
            _soot.name = "cabin stove soot";
            _wood = mat(Color.white, 0f, 0.3f);
            _wood.name = "cabin stove handle wood";
            _wood.mainTexture = WoodTexture(256);
            // The pane material goes through the fallback chain in GlassMaterial.
            _glass = GlassMaterial();
        }

        /// <summary>Scuffed cast iron: a dark grey with lighter and darker specks and a little rust;
        /// more wear makes it lighter.</summary>
        internal static Texture2D ScuffTexture(int n, float rustAmount, float wear = 1f)
        {
            // The texture is built with mipmaps and then uploaded with Apply(true, true), which
            // rebuilds the mip levels and drops the CPU copy, so it cannot be read or edited
            // afterwards.
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
            Color[] pix = new Color[n * n];
            // Wear is clamped to 0..1 because it is used both as a Lerp factor and as a brightness
            // weight.
            wear = Mathf.Clamp01(wear);
            Color baseLo = Color.Lerp(new Color(0.06f, 0.058f, 0.056f), new Color(0.105f, 0.1f, 0.096f), wear);
            Color rust = new Color(0.30f, 0.17f, 0.09f);
            Color cut = new Color(0.05f, 0.048f, 0.046f);
            Color sparkle = Color.Lerp(new Color(0.105f, 0.102f, 0.099f), new Color(0.15f, 0.148f, 0.145f), wear);
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    // Three noise scales (5, 38 and 110 across the texture) give broad patches,
                    // grain and fine specks; the added offsets make each sample a different
                    // stretch of the same Perlin field.
                    float u = (float)x / n, v = (float)y / n;
                    float broad = Mathf.PerlinNoise(u * 5 + 3.1f, v * 5 + 7.3f);
                    float grain = Mathf.PerlinNoise(u * 38 + 11.2f, v * 38 + 5.7f);
                    float spark = Mathf.PerlinNoise(u * 110 + 2.3f, v * 110 + 9.1f);
                    // With broad, grain and spark all 0.5 and wear 0.5 the brightness is 0.9 + 0.1
                    // × 0.5 × 0.5 = 0.925; grain and spark then move it by at most 0.025 and 0.02.
                    float light = 0.9f + 0.1f * broad * wear + 0.05f * (grain - 0.5f) + 0.04f * (spark - 0.5f);
                    Color col = Color.Lerp(baseLo * light, sparkle, 0.25f * broad * wear);
                    // Only the brightest fine-noise samples, above 0.86, are pulled 35% toward the
                    // darker cut colour, giving scattered dark specks.
                    if (spark > 0.86f) col = Color.Lerp(col, cut * Mathf.Lerp(0.6f, 1f, wear), 0.35f);
                    // Rust appears only where a broad noise passes 0.66: at 0.8 this gives (0.8 −
                    // 0.66) × 3 = 0.42, times 0.4 + 0.6 × grain, so 0.294 when grain is 0.5.
                    float rouge = Mathf.Clamp01((Mathf.PerlinNoise(u * 7 + 21.4f, v * 7 + 17.9f) - 0.66f) * 3f) * (0.4f + 0.6f * grain);
                    // The rust blend weight is rouge × rustAmount × 2; for the iron, 0.294 × 0.05
                    // × 2 ≈ 0.03, a faint tint.
                    col = Color.Lerp(col, rust * (0.8f + 0.4f * spark), rouge * rustAmount * 2f);
                    col.a = 1f;
                    pix[y * n + x] = col;
                }
            }
            tex.SetPixels(pix);
            tex.Apply(true, true);
            return tex;
        }

        /// <summary>Handle wood: brown grain in long streaks.</summary>
        internal static Texture2D WoodTexture(int n)
        {
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Trilinear;
            Color[] pix = new Color[n * n];
            // Each pixel is a blend from lo toward hi by a factor that runs from 0.25 to 1.0.
            Color lo = new Color(0.34f, 0.20f, 0.09f), hi = new Color(0.16f, 0.08f, 0.035f);
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    float u = (float)x / n, v = (float)y / n;
                    float wobble = Mathf.PerlinNoise(u * 3 + 5.5f, v * 9 + 2.2f) * 0.25f;
                    // The sine runs 60 radians across u, about 9.5 light-dark cycles, shifted by a
                    // quarter-strength noise wobble; cubing the 0..1 value narrows the peaks into
                    // thin streaks that run along v.
                    float sling = Mathf.Pow(Mathf.Sin((u + wobble) * 60f) * 0.5f + 0.5f, 3f);
                    float mask = Mathf.PerlinNoise(u * 2 + 9.9f, v * 2 + 4.4f);
                    Color c = Color.Lerp(lo, hi, 0.25f + 0.55f * sling + 0.20f * mask);
                    c.a = 1f;
                    pix[y * n + x] = c;
                }
            }
            tex.SetPixels(pix);
            tex.Apply(true, true);
            return tex;
        }

        /// <summary>Cast iron's pits: two octaves of noise with sharp dips cut into it. Wraps in both axes.</summary>
        internal static Texture2D PitNormals(int n)
        {
            // Heights are filled in a first pass because each normal in the second pass needs its
            // neighbours' heights.
            float[] h = new float[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float px = (float)x / n, py = (float)y / n;
                    float bumps = Mathf.PerlinNoise(px * 60 + 4.4f, py * 60 + 8.8f) * 0.5f
                                + Mathf.PerlinNoise(px * 14 + 1.1f, py * 14 + 3.3f) * 0.5f;
                    float peak = Mathf.PerlinNoise(px * 120 + 6.6f, py * 120 + 2.2f);
                    // Where the finest noise passes 0.72 the height is cut down sharply: a peak of
                    // 0.82 subtracts (0.82 − 0.72) × 3 = 0.3, making a pit.
                    h[y * n + x] = bumps - ((peak > 0.72f) ? (peak - 0.72f) * 3f : 0f);
                }
            // The last argument makes the texture linear, so the encoded normals are not
            // colour-corrected as sRGB.
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, true, true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Trilinear;
            Color[] pix = new Color[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Central differences wrap with modulo, so x = 0 reads x = n − 1 and the
                    // normal map tiles without a seam.
                    float dx = h[y * n + (x + 1) % n] - h[y * n + (x + n - 1) % n];
                    float dy = h[((y + 1) % n) * n + x] - h[((y + n - 1) % n) * n + x];
                    // Slopes are boosted six times before normalizing, then each axis is mapped
                    // from −1..1 into 0..1 as a colour.
                    Vector3 nrm = new Vector3(-dx * 6f, -dy * 6f, 1f).normalized;
                    pix[y * n + x] = new Color(nrm.x * 0.5f + 0.5f, nrm.y * 0.5f + 0.5f, nrm.z * 0.5f + 0.5f, 1f);
                }
            tex.SetPixels(pix);
            tex.Apply(true, true);
            return tex;
        }

        /// <summary>An all but clear unlit pane on the first supported transparent shader of a list.</summary>
        internal static Material UnlitPane(string owner)
        {
            // An alpha of 0.015 leaves the pane barely visible while still giving it a faint
            // blue-grey tint.
            Color tint = new Color(0.85f, 0.88f, 0.92f, 0.015f);
            // The shaders are tried in this order and the first one that exists and is supported
            // on this machine wins.
            foreach (string want in new[] { "Unlit/Transparent", "Sprites/Default", "UI/Default",
                                            "Legacy Shaders/Transparent/Diffuse", "Mobile/Particles/Alpha Blended" })
            {
                Shader s = Shader.Find(want);
                if (s == null || !s.isSupported) continue;
                Material m = new Material(s);
                if (want == "Unlit/Transparent" || want == "Mobile/Particles/Alpha Blended")
                {
                    // These shaders take their see-through from the texture, so it carries the tint.
                    Texture2D white = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    white.SetPixels(new[] { tint, tint, tint, tint });
                    white.Apply();
                    m.mainTexture = white;
                }
                // The tint goes into whichever colour property the chosen shader has, _Color or
                // _TintColor.
                if (m.HasProperty("_Color")) m.color = tint;
                if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", tint);
                // Queue 3000 puts the pane in Unity's transparent queue, drawn after the opaque
                // iron and fire behind it.
                m.renderQueue = 3000;
                m.name = owner + " glass";
                Instance.Logger.LogInfo(owner + ": glass is an unlit pane on '" + want + "'.");
                return m;
            }
            // Null when none of the listed shaders is available; GlassMaterial then moves on to
            // Standard.
            return null;
        }

        /// <summary>A copy of the game's own GAL_glass material, if one is loaded.</summary>
        private static Material GallusGlass(string owner)
        {
            // FindObjectsOfTypeAll also finds loaded materials not used in the scene; the first
            // whose name starts with GAL_glass is copied so the game's own material is left
            // untouched.
            foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (m == null || m.shader == null || !m.name.StartsWith("GAL_glass")) continue;
                Material g = new Material(m);
                g.name = owner + " glass (Gallus)";
                Instance.Logger.LogInfo(owner + ": glass is the Gallus skylight's own '" + m.name + "' (" +
                    m.shader.name + ", queue " + m.renderQueue + ").");
                return g;
            }
            return null;
        }

        /// <summary>
        /// Tries in turn a copy of the game's GAL_glass, an unlit pane, Standard set to
        /// transparent, then a copy of any game material that looks like glass, and last Standard
        /// again.
        /// </summary>
        private static Material GlassMaterial()
        {
            Material gallus = GallusGlass("Cabin Stove");
            if (gallus == null) gallus = UnlitPane("Cabin Stove");    // no Gallus glass: an unlit pane of our own
            if (gallus != null) return gallus;

            // Standard in transparent mode: clear, with no gloss, so the fire behind shows through.
            Shader std = Shader.Find("Standard");
            if (std != null)
            {
                Material mg = new Material(std);
                // Setting _Mode alone from code does not change how Standard blends, so the blend
                // factors, depth write, keywords and queue are set to match its premultiplied
                // Transparent mode.
                mg.SetFloat("_Mode", 3f);                               // RenderingMode.Transparent
                mg.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
                mg.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                mg.SetInt("_ZWrite", 0);
                mg.DisableKeyword("_ALPHATEST_ON");
                mg.DisableKeyword("_ALPHABLEND_ON");
                mg.EnableKeyword("_ALPHAPREMULTIPLY_ON");
                mg.renderQueue = 3000;
                mg.color = new Color(0.68f, 0.72f, 0.755f, 0.05f);
                mg.SetFloat("_Metallic", 0.03f);
                mg.SetFloat("_Glossiness", 0f);
                mg.name = "cabin stove glass";
                Instance.Logger.LogInfo("Cabin Stove: glass set like Kemy's telescope glass (transparent, no gloss, alpha 0.05).");
                return mg;
            }

            // No Standard on this platform: copy the game's own glass material instead.
            Material fallbackFrom = null;
            foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (m == null || m.shader == null) continue;
                string n = m.name.ToLowerInvariant(), sn = m.shader.name.ToLowerInvariant();
                // A material counts as glass when its name contains "glass" and its shader looks
                // transparent or it draws in a queue of 2900 or later.
                if ((n.Contains("glass")) && (sn.Contains("transparent") || sn.Contains("glass") || m.renderQueue >= 2900))
                { fallbackFrom = m; break; }
            }
            Material g;
            if (fallbackFrom != null)
            {
                g = new Material(fallbackFrom);
                if (g.HasProperty("_Color")) g.color = new Color(1f, 1f, 1f, 0.07f);
                if (g.HasProperty("_Glossiness")) g.SetFloat("_Glossiness", 0.95f);
                Instance.Logger.LogInfo("Cabin Stove: glass copied from the game's '" + fallbackFrom.name + "' (" + fallbackFrom.shader.name + ").");
            }
            else
            {
                g = new Material(Shader.Find("Standard"));
                g.SetFloat("_Mode", 3f);
                g.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
                g.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                g.SetInt("_ZWrite", 0);
                g.DisableKeyword("_ALPHATEST_ON");
                g.DisableKeyword("_ALPHABLEND_ON");
                g.EnableKeyword("_ALPHAPREMULTIPLY_ON");
                g.renderQueue = 3000;
                g.color = new Color(1f, 1f, 1f, 0.07f);
                g.SetFloat("_Glossiness", 0.95f);
                Instance.Logger.LogInfo("Cabin Stove: no glass material found in the game - Standard set to transparent.");
            }
            g.name = "cabin stove glass";
            return g;
        }

        /// <summary>Resize the directory BEFORE the game casts ships into it.</summary>
        public static void BeforePopulate(PrefabsDirectory __instance)
        {
            try
            {
                // The array only grows, never shrinks: a directory of length 32704 or less becomes
                // 32705 long, so slot StoveIndex exists; Array.Resize keeps the entries already
                // there.
                if (__instance != null && __instance.directory != null && __instance.directory.Length <= StoveIndex)
                    Array.Resize(ref __instance.directory, StoveIndex + 1);
            }
            catch (Exception e) { Instance.Logger.LogWarning("Cabin Stove (resize): " + e.Message); }
        }

        public static void AfterPopulate(PrefabsDirectory __instance)
        {
            // The nested PopulateShipItems call below runs this postfix again; returning here
            // keeps it from building or re-inserting.
            if (_repopulating) return;   // the extra pass below: nothing to build twice
            try
            {
                if (_template == null && !_gaveUp)
                {
                    try { _template = BuildTemplate(__instance); }
                    catch (Exception e)
                    {
                        Instance.Logger.LogError("Cabin Stove: building the stove failed - " + e);
                        // Whatever was already parented under the holder is a half-built copy: it goes,
                        // and a stand-in takes the slot below.
                        if (_holder != null)
                        {
                            List<Transform> junk = new List<Transform>();
                            // Children are copied into a list first because destroying them while
                            // enumerating the holder would change the enumeration.
                            foreach (Transform t in _holder) junk.Add(t);
                            foreach (Transform t in junk) UnityEngine.Object.DestroyImmediate(t.gameObject);
                        }
                        _template = null;
                    }
                    _gaveUp = _template == null;
                }
                if (_template == null) _template = StandIn(__instance);
                if (_template == null) return;

                GameObject was = StoveIndex < __instance.directory.Length ? __instance.directory[StoveIndex] : null;
                // If another object already holds the slot, nothing is overwritten and the
                // template stays parked under the holder.
                if (was != null && was != _template)
                {
                    Instance.Logger.LogError("Cabin Stove: save number " + StoveIndex + " is already held by '" + was.name +
                        "' (another mod) - NOT taking it. The stove will not be in the game. Tell Bram.");
                    return;
                }
                __instance.directory[StoveIndex] = _template;
                _repopulating = true;
                // Invoking the method through reflection goes through the Harmony patches again,
                // so the game processes the newly filled slot while _repopulating makes this
                // postfix return early; finally clears the flag even if that pass throws.
                try { AccessTools.Method(typeof(PrefabsDirectory), "PopulateShipItems").Invoke(__instance, null); }
                finally { _repopulating = false; }
                Instance.Logger.LogInfo("Cabin Stove: the cabin stove is in the game's prefab list at " + StoveIndex + ".");
            }
            catch (Exception e) { Instance.Logger.LogError("Cabin Stove: " + e); }
        }

        /// <summary>Our prefabs are parked here, switched off, and kept across scene loads.</summary>
        private static Transform Holder()
        {
            // Made once and reused; DontDestroyOnLoad keeps the templates alive across scene
            // changes.
            if (_holder != null) return _holder;
            GameObject h = new GameObject("CabinStove templates (switched off)");
            UnityEngine.Object.DontDestroyOnLoad(h);
            h.SetActive(false);
            _holder = h.transform;
            return _holder;
        }

        private static GameObject Donor(PrefabsDirectory dir)
        {
            // Prefers slot 107 when it holds a ShipItemStove, else the first directory entry named
            // with stove_small_A that has one.
            GameObject d = AlAnkhStove < dir.directory.Length ? dir.directory[AlAnkhStove] : null;
            if (d != null && d.GetComponent<ShipItemStove>() != null) return d;
            foreach (GameObject g in dir.directory)
                if (g != null && g.name.Contains("stove_small_A") && g.GetComponent<ShipItemStove>() != null) return g;
            return null;
        }

        /// <summary>If our stove cannot be built, put a game stove in its place so a save that
        /// names it still loads.</summary>
        private static GameObject StandIn(PrefabsDirectory dir)
        {
            GameObject donor = Donor(dir);
            if (donor == null)
            {
                Instance.Logger.LogError("Cabin Stove: no Al'Ankh stove to stand in either - a save holding a cabin stove will not load.");
                return null;
            }
            // Instantiate with worldPositionStays false puts the copy at the holder's origin;
            // SetActive(true) only sets its own flag, since the inactive holder keeps it off in
            // the hierarchy.
            GameObject so = UnityEngine.Object.Instantiate(donor, Holder(), false);
            so.name = "cabin stove (stand-in)";
            so.SetActive(true);
            so.GetComponent<SaveablePrefab>().prefabIndex = StoveIndex;
            so.AddComponent<CabinStoveItem>().length = StoveLooks.Default<float>(LookChimney);
            Instance.Logger.LogError("Cabin Stove: our stove could not be built, so a plain Al'Ankh stove stands in under number "
                + StoveIndex + " - saves load, but the stoves look like Al'Ankh stoves. Put the 'cabinstove' file back beside BetterStoves.dll.");
            return so;
        }

        /// <summary>Takes off every collider the donor left below the stove's root, except those of the
        /// cooking and fuel triggers. Returns their names, or "none".</summary>
        private static string StripInheritedColliders(Transform root)
        {
            List<string> done = new List<string>();
            // The collider list is taken up front; a collider whose object already went with a
            // destroyed parent compares equal to null and is skipped.
            foreach (Collider c in root.GetComponentsInChildren<Collider>(true))
            {
                if (c == null || c.transform == root) continue;
                bool needed = false;
                // A collider is kept if its own object or any ancestor below the root carries a
                // cook or fuel trigger, so the triggers' own boxes survive.
                for (Transform t = c.transform; t != null && t != root; t = t.parent)
                    if (t.GetComponent<StoveCookTrigger>() != null || t.GetComponent<StoveFuelTrigger>() != null)
                    { needed = true; break; }
                if (needed) continue;
                done.Add(c.gameObject.name + (c.gameObject.CompareTag("ItemSubcollider") ? " (sub-collider)" : ""));
                // The whole GameObject of a stripped collider is destroyed, together with any
                // children it had.
                UnityEngine.Object.DestroyImmediate(c.gameObject);
            }
            return done.Count == 0 ? "none" : string.Join(", ", done.ToArray());
        }

        private static GameObject BuildTemplate(PrefabsDirectory dir)
        {
            if (_pieces == null) return null;
            GameObject donor = Donor(dir);
            if (donor == null) { Instance.Logger.LogError("Cabin Stove: the game's Al'Ankh stove (107, stove_small_A) was not found."); return null; }
            MakeMaterials();

            GameObject root = UnityEngine.Object.Instantiate(donor, Holder(), false);
            root.name = ItemName;
            root.SetActive(true);

            Transform t = root.transform;
            // Other mods' behaviours come off the copy; ShipItemStove - the part that cooks and takes fuel - stays.
            string strip = BetterStovesPlugin.StripForeignBehaviours(root);
            if (strip != "none") Instance.Logger.LogInfo("Cabin Stove: other mods' behaviours taken off the copy: " + strip + ".");

            // The root's scale is kept at 1; the size is applied by scaling meshes, the collider
            // box and every local offset by this factor instead.
            float scale = Mathf.Clamp(StoveSize != null ? StoveSize.Value : 1f, 0.5f, 1.5f);
            t.localScale = Vector3.one;
            // ScaledMesh and Add read _scale, so it is set before any mesh is fetched.
            _scale = scale;

            ShipItemStove stove = root.GetComponent<ShipItemStove>();
            ShipItem si = stove;
            // Value and mass are read from the copy for the log line; they stay as the donor had
            // them.
            string got = "donor '" + donor.name + "': value " + si.value + ", mass " + si.mass;
            si.name = ItemName;

            // The body is the model's cast iron, and one box is its collider.
            root.GetComponent<MeshFilter>().sharedMesh = ScaledMesh("cabin_iron");
            root.GetComponent<MeshRenderer>().sharedMaterials = new[] { _iron };
            MeshCollider meshCol = root.GetComponent<MeshCollider>();
            // The donor's mesh collider is removed and a single box takes its place, reusing a box
            // already on the root if there is one.
            if (meshCol != null) UnityEngine.Object.DestroyImmediate(meshCol);
            BoxCollider box = root.GetComponent<BoxCollider>();
            if (box == null) box = root.AddComponent<BoxCollider>();
            Mesh colMesh = MeshOf("cabin_col");
            if (colMesh != null)
            {
                // The box copies the bounds of the model's cabin_col mesh, which are in unscaled
                // model units, hence the multiplication by scale.
                box.center = colMesh.bounds.center * scale;
                box.size = colMesh.bounds.size * scale;
            }
            else
            {
                // Without cabin_col the box is 0.75 × 1.016 × 0.59 m at size 1, centred at half
                // its height so its bottom sits at the root's origin.
                box.center = new Vector3(0f, 0.508f, 0f) * scale;
                box.size = new Vector3(0.75f, 1.016f, 0.59f) * scale;
            }

            // The cooking place the fuel door heats is kept; every other one goes.
            StoveFuelTrigger fuel = t.GetComponentInChildren<StoveFuelTrigger>(true);
            // The cook trigger the fuel door heats is read from its private cookTrigger field; if
            // that fails, the first cook trigger found stands in.
            StoveCookTrigger first = fuel != null ? Traverse.Create(fuel).Field("cookTrigger").GetValue<StoveCookTrigger>() : null;
            if (first == null) first = t.GetComponentInChildren<StoveCookTrigger>(true);
            // Every other cook trigger is destroyed with its whole object, leaving one pot place
            // to copy from.
            foreach (StoveCookTrigger leftover in t.GetComponentsInChildren<StoveCookTrigger>(true))
                if (leftover != first) UnityEngine.Object.DestroyImmediate(leftover.gameObject);

            Transform donorExtras = t.Find("extras");
            // The donor's "extras" child, if any, is removed before the colliders are stripped.
            if (donorExtras != null) UnityEngine.Object.DestroyImmediate(donorExtras.gameObject);
            // Runs after the spare cook triggers are gone, so the only colliders it keeps are
            // those of the remaining cook and fuel triggers.
            string stripped = StripInheritedColliders(t);

            // A second cooking place, copied from the first.
            StoveCookTrigger extra = UnityEngine.Object.Instantiate(first.gameObject, t).GetComponent<StoveCookTrigger>();
            void Place(StoveCookTrigger ct, string name, string mark)
            {
                ct.name = "cook place " + name;
                ct.transform.SetParent(t, false);
                // The mark is scaled but PotBottom is not: at size 0.8 the default mark (0, 0.945,
                // −0.12) becomes (0, 0.756, −0.096), then (0, 0.836, −0.096) after the lift.
                ct.transform.localPosition = Mark(mark, new Vector3(0f, 0.945f, -0.12f)) * scale + new Vector3(0f, PotBottom, 0f);
                ct.transform.localRotation = Quaternion.identity;
                ct.transform.localScale = new Vector3(0.3f, 0.05f, 0.3f) * scale;
                ct.stove = stove;
                // Food and smoking are cleared so the clone does not carry the donor trigger's
                // state.
                ct.currentFood = null;
                ct.smoking = false;
            }
            Place(first, "eye a", "cp_eye_a");
            Place(extra, "eye b", "cp_eye_b");
            // The stove's slots are replaced by exactly these two pot places.
            stove.slots = new[] { first, extra };

            // The model's other pieces, each in its material.
            if (Piece("cabin_brass") != null) Add(t, "cabin_brass", _brass);
            Add(t, "cabin_wood", _wood);
            Add(t, "cabin_glass", _glass);
            Add(t, "cabin_firebox", _soot);
            Add(t, "cabin_grate", _pipe);
            if (Piece("cabin_rail") != null)
            {
                Transform rail = Add(t, "cabin_rail", _iron);
                // The rail is built either way and only hidden when the setting is off, so
                // ApplyRail can show it again later.
                if (rail != null && LookRail != null && !StoveLooks.Default<bool>(LookRail))
                    rail.gameObject.SetActive(false);
            }
            Transform pipe = Add(t, "cabin_pipe", _pipe);
            Transform cap = Add(t, "cabin_cap", _pipe);

            // The fuel door moves into the firebox, taking the set amount of firewood.
            Light inside = null;
            ParticleSystem fire = null, smoke = null;
            string fireWas = "";
            // The fire mark sets where the fuel door, flames and coal bed go; without it the
            // default (0, 0.375, 0.02) is used, scaled.
            Vector3 firePos = Mark("cp_fire", new Vector3(0f, 0.375f, 0.02f)) * scale;
            if (fuel != null)
            {
                // Light, particles and fuel limits are private fields of the fuel trigger, read
                // and written through Traverse.
                Traverse ft = Traverse.Create(fuel);
                inside = ft.Field("light").GetValue<Light>();
                fire = ft.Field("fireParticles").GetValue<ParticleSystem>();
                smoke = ft.Field("smokeParticles").GetValue<ParticleSystem>();
                // The donor's maxFuel is read before it is overwritten; each access sits in its
                // own try so a missing field does not stop the build.
                try { StockFuel = Mathf.Max(1, ft.Field("maxFuel").GetValue<int>()); } catch (Exception) { }
                try { ft.Field("maxFuel").SetValue(Firewood.Value); } catch (Exception) { }
                Transform door = fuel.transform;
                door.localPosition = firePos;
                // The door is turned −90° about x and its unit box collider is centred half a unit
                // forward, so the box runs from the door's origin to one unit along its local z,
                // sized by the door's scale.
                door.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                door.localScale = new Vector3(0.5f, 0.36f, 0.5f) * scale;
                BoxCollider doorBox = fuel.GetComponent<BoxCollider>();
                if (doorBox != null)
                {
                    doorBox.center = new Vector3(0f, 0f, 0.5f);
                    doorBox.size = Vector3.one;
                }
            }

            // The flames, smaller to fit the firebox, with their tail faded out early.
            if (fire != null)
            {
                // The flames are moved from the door onto the stove root at unit scale, so the
                // door's squashed scale does not distort them.
                fire.transform.SetParent(t, false);
                fire.transform.localRotation = Quaternion.identity;
                fire.transform.localScale = Vector3.one;
                fire.transform.localPosition = firePos + new Vector3(0f, -0.02f, -0.045f * scale);
                ParticleSystem.MainModule main = fire.main;
                ParticleSystem.ShapeModule shape = fire.shape;
                // The flame settings before shrinking are kept only for the build log line.
                fireWas = "fire was: size " + main.startSizeMultiplier.ToString("0.###") + ", speed " + main.startSpeedMultiplier.ToString("0.###")
                    + ", life " + main.startLifetimeMultiplier.ToString("0.###") + ", radius " + shape.radius.ToString("0.###") + ", scaling " + main.scalingMode;
                // At size 1 the flames get 0.9 × the size, 0.8 × the speed, 0.9 × the lifetime and
                // 0.45 × the emitter radius.
                main.startSizeMultiplier *= 0.9f * scale;
                main.startSpeedMultiplier *= 0.8f;
                main.startLifetimeMultiplier *= 0.9f;
                shape.radius *= 0.45f * scale;
                ParticleSystem.ColorOverLifetimeModule fade = fire.colorOverLifetime;
                // The tail is trimmed only when colour over lifetime is already on; otherwise the
                // flames are left with their own colours.
                if (fade.enabled) fade.color = TrimTail(fade.color);
            }

            // Smoke: the donor's own if it has any, else borrowed from the game's stove at 105.
            string smokeFrom = smoke != null ? "the Al'Ankh stove's own" : "none on the Al'Ankh stove";
            // Smoke is borrowed only when the donor has none; the copy is taken from the fuel
            // trigger of prefab 105 and written back into this stove's smokeParticles field.
            if (smoke == null && fuel != null)
            {
                try
                {
                    GameObject other = 105 < dir.directory.Length ? dir.directory[105] : null;
                    StoveFuelTrigger otherFuel = other != null ? other.GetComponentInChildren<StoveFuelTrigger>(true) : null;
                    ParticleSystem otherSmoke = otherFuel != null ? Traverse.Create(otherFuel).Field("smokeParticles").GetValue<ParticleSystem>() : null;
                    if (otherSmoke != null)
                    {
                        smoke = UnityEngine.Object.Instantiate(otherSmoke.gameObject, t).GetComponent<ParticleSystem>();
                        smoke.gameObject.name = "chimney smoke";
                        Traverse.Create(fuel).Field("smokeParticles").SetValue(smoke);
                        smokeFrom = "borrowed from the Aestrin stove";
                    }
                }
                catch (Exception e) { smokeFrom = "could not be borrowed: " + e.Message; }
            }
            if (smoke != null)
            {
                smoke.transform.SetParent(t, false);
                smoke.transform.localRotation = Quaternion.identity;
                smoke.transform.localScale = Vector3.one;
                ParticleSystem.MainModule sm = smoke.main;
                ParticleSystem.EmissionModule em = smoke.emission;
                // Puffs are made 1.6 × larger, live 1.4 × longer and come twice as often; world
                // simulation space leaves emitted puffs in the world instead of dragging them with
                // the stove.
                sm.startSizeMultiplier *= 1.6f;
                sm.startLifetimeMultiplier *= 1.4f;
                em.rateOverTime = em.rateOverTime.constant * 2f;
                sm.simulationSpace = ParticleSystemSimulationSpace.World;
            }

            // A bed of glowing coals in the firebox.
            Material coal = new Material(Shader.Find("Standard"));
            coal.color = new Color(0.07f, 0.02f, 0.01f);
            coal.SetFloat("_Metallic", 0f);
            coal.SetFloat("_Glossiness", 0.1f);
            coal.EnableKeyword("_EMISSION");
            coal.name = "cabin stove coals";
            coal.SetColor("_EmissionColor", new Color(1f, 0.42f, 0.14f) * 1.6f);
            GameObject bed = new GameObject("coals");
            bed.layer = root.layer;
            bed.transform.SetParent(t, false);
            bed.transform.localPosition = firePos + new Vector3(0f, -0.05f * scale, 0f);
            List<MeshRenderer> coals = new List<MeshRenderer>();
            // A fixed seed gives the same coal pile on every build.
            System.Random rnd = new System.Random(4421);
            // 80 lumps: the first 50 lie low near 0.018 m, the last 30 sit higher near 0.045 m,
            // spread ±0.23 m across and ±0.13 m deep, all times the size.
            for (int i = 0; i < 80; i++)
            {
                GameObject lump = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                lump.name = "coal";
                lump.layer = root.layer;
                Collider lumpCol = lump.GetComponent<Collider>();
                // The sphere colliders are removed so the coals neither take part in physics nor
                // catch pointing.
                if (lumpCol != null) UnityEngine.Object.DestroyImmediate(lumpCol);
                lump.transform.SetParent(bed.transform, false);
                // Each lump is 0.035 to 0.07 m across before its axes are stretched unevenly and
                // flattened.
                float size = 0.035f + 0.035f * (float)rnd.NextDouble();
                lump.transform.localScale = new Vector3(size * (0.7f + 0.6f * (float)rnd.NextDouble()),
                    size * (0.5f + 0.3f * (float)rnd.NextDouble()), size * (0.7f + 0.6f * (float)rnd.NextDouble())) * scale;
                bool top = i >= 50;
                lump.transform.localPosition = new Vector3((-0.23f + 0.46f * (float)rnd.NextDouble()) * scale,
                    ((top ? 0.045f : 0.018f) + 0.012f * (float)rnd.NextDouble()) * scale, (-0.13f + 0.26f * (float)rnd.NextDouble()) * scale);
                lump.transform.localRotation = Quaternion.Euler((float)rnd.NextDouble() * 40f - 20f,
                    (float)rnd.NextDouble() * 180f, (float)rnd.NextDouble() * 40f - 20f);
                MeshRenderer mr = lump.GetComponent<MeshRenderer>();
                mr.sharedMaterial = coal;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                coals.Add(mr);
            }

            // The fire's light stays inside; a second light glows out through the door.
            Light glow = null;
            // The inside light is shortened to 1.3 m × size with no shadows; the door glow gets
            // the same colour, an 8 m range and hard shadows to throw light out of the door.
            if (inside != null)
            {
                Color fireLight = new Color(1f, 0.58f, 0.26f);
                inside.color = fireLight;
                inside.range = 1.3f * scale;
                inside.intensity = 1.7f;
                inside.shadows = LightShadows.None;
                GameObject glowGo = new GameObject("door glow");
                glowGo.transform.SetParent(t, false);
                glowGo.transform.localPosition = Mark("cp_glow", new Vector3(0f, 0.58f, -0.39f)) * scale;
                glow = glowGo.AddComponent<Light>();
                glow.type = LightType.Point;
                glow.color = fireLight;
                glow.range = 8f;
                glow.intensity = 1.5f;
                glow.shadows = LightShadows.Hard;
            }

            CabinStoveItem cons = root.AddComponent<CabinStoveItem>();
            // CabinStoveItem gets every part it drives: pipe, cap, smoke, both lights, the coals
            // and their full brightness.
            cons.pipe = pipe;
            cons.cap = cap;
            cons.smoke = smoke != null ? smoke.transform : null;
            cons.inside = inside;
            cons.glow = glow;
            cons.insideFull = inside != null ? inside.intensity : 1.7f;
            cons.coals = coals.ToArray();
            cons.coalsFull = coal.GetColor("_EmissionColor");
            // With no pipe piece the pipe base height falls back to 1.01 m × size.
            cons.pipeBaseY = pipe != null ? pipe.localPosition.y : 1.01f * scale;
            cons.pipeMeshLength = 1f * scale;
            cons.length = StoveLooks.Default<float>(LookChimney);

            // Saved prefabs are found by number alone, so the SaveablePrefab must hold our number.
            root.GetComponent<SaveablePrefab>().prefabIndex = StoveIndex;

            Instance.Logger.LogInfo("Cabin Stove: built from the " + got + " (kept: the Al'Ankh stove's value, mass, cooking and fuel); size "
                + scale.ToString("0.00") + " (" + (0.75f * scale).ToString("0.00") + " m wide, " + (0.93f * scale).ToString("0.00")
                + " m to the top); two pot places; inherited collider children stripped: " + stripped + "; " + fireWas
                + "; smoke " + smokeFrom + "; chimney " + cons.length.ToString("0.0") + " m; collider = one box, centre "
                + box.center.ToString("F3") + " size " + box.size.ToString("F3")
                + "; Unity " + Application.unityVersion + ", game " + Application.version + ".");
            return root;
        }

        /// <summary>A piece's mesh at the set stove size, made once per piece.</summary>
        private static Mesh ScaledMesh(string piece)
        {
            Mesh src = MeshOf(piece);
            // At size 1 the bundle mesh is used as it is, and a mesh that is not readable cannot
            // have its vertices changed, so it is used unscaled.
            if (src == null || Mathf.Approximately(_scale, 1f)) return src;
            if (!src.isReadable)
            {
                Instance.Logger.LogWarning("Cabin Stove: the bundle's '" + piece + "' is not readable, so the F1 size cannot be applied to it.");
                return src;
            }
            Mesh m;
            // The cache is keyed by piece name only, so the first scaled mesh made for a piece is
            // reused for the rest of the session.
            if (_scaled.TryGetValue(piece, out m) && m != null) return m;
            m = UnityEngine.Object.Instantiate(src);
            m.name = src.name + " x" + _scale.ToString("0.00");
            Vector3[] verts = m.vertices;
            // Every vertex is multiplied by the size and the bounds are recalculated; with a
            // uniform scale the normals stay valid.
            for (int i = 0; i < verts.Length; i++) verts[i] *= _scale;
            m.vertices = verts;
            m.RecalculateBounds();
            _scaled[piece] = m;
            return m;
        }

        /// <summary>The flames' colour over life, squeezed into the first half and faded out by
        /// three quarters, so they stay inside the firebox.</summary>
        internal static ParticleSystem.MinMaxGradient TrimTail(ParticleSystem.MinMaxGradient g)
        {
            Func<Gradient, Gradient> trim = src =>
            {
                if (src == null) return null;
                Gradient cut = new Gradient();
                GradientColorKey[] colours = new GradientColorKey[5];
                GradientAlphaKey[] alphas = new GradientAlphaKey[5];
                for (int i = 0; i < 5; i++)
                {
                    float at = i / 4f;
                    // Five colour keys at 0, 0.25, 0.5, 0.75 and 1 sample the source at half those
                    // times, so the first half of the original colours is stretched over the whole
                    // life.
                    colours[i] = new GradientColorKey(src.Evaluate(at * 0.5f), at);
                }
                // Alpha starts as the source's, takes the source value at 0.15 by 0.3 of life and
                // 90% of the value at 0.3 by 0.55, then is 0 from 0.75 to the end.
                alphas[0] = new GradientAlphaKey(src.Evaluate(0f).a, 0f);
                alphas[1] = new GradientAlphaKey(src.Evaluate(0.15f).a, 0.3f);
                alphas[2] = new GradientAlphaKey(src.Evaluate(0.3f).a * 0.9f, 0.55f);
                alphas[3] = new GradientAlphaKey(0f, 0.75f);
                alphas[4] = new GradientAlphaKey(0f, 1f);
                cut.SetKeys(colours, alphas);
                return cut;
            };
            // Only the two gradient modes are trimmed; plain colours and random colours are
            // returned unchanged.
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(trim(g.gradient));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(trim(g.gradientMin), trim(g.gradientMax));
                default:
                    return g;
            }
        }

        /// <summary>Adds a piece of the model under the stove in the material given.</summary>
        private static Transform Add(Transform root, string piece, Material mat)
        {
            // The piece's transform supplies position, rotation and scale while the mesh comes
            // from ScaledMesh; a warning and null result if either is missing.
            Transform src = Piece(piece);
            Mesh mesh = ScaledMesh(piece);
            if (src == null || mesh == null)
            {
                Instance.Logger.LogWarning("Cabin Stove: piece '" + piece + "' is not in the bundle.");
                return null;
            }
            GameObject go = new GameObject(piece) { layer = root.gameObject.layer };
            go.transform.SetParent(root, false);
            // Only the position is scaled, because the mesh vertices already carry the size.
            go.transform.localPosition = src.localPosition * _scale;
            go.transform.localRotation = src.localRotation;
            go.transform.localScale = src.localScale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            // The pane casts no shadow, so it does not darken the firebox behind it.
            if (mat == _glass) mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go.transform;
        }

        public static void AfterDrop(ShipItem __instance)
        {
            try
            {
                CabinStoveItem cs = __instance != null ? __instance.GetComponent<CabinStoveItem>() : null;
                // Errors are swallowed so a fault here never stops the game's own drop handling.
                if (cs != null) cs.ReportDrop();
            }
            catch (Exception) { }
        }

        /// <summary>In a cabin stove only the set number of logs burn at once, oldest first; the rest
        /// wait. The log's health before the update is handed to the postfix.</summary>
        public static bool BeforeFuelUpdate(StoveFuel __instance, out float __state)
        {
            // −1 tells the postfix to do nothing, which is what happens whenever the game's update
            // is skipped or the log is not in a cabin stove.
            __state = -1f;
            try
            {
                // Only inserted logs whose direct parent carries CabinStoveItem are managed; every
                // other log runs the game's update as normal.
                if (__instance == null || !__instance.inserted || __instance.transform.parent == null) return true;
                if (__instance.transform.parent.GetComponent<CabinStoveItem>() == null) return true;
                ShipItem item = __instance.GetComponent<ShipItem>();
                // A log gets its order the first time the patch meets it, either as the updating
                // log or as a sibling.
                CSLog mine = __instance.GetComponent<CSLog>();
                if (mine == null)
                {
                    mine = __instance.gameObject.AddComponent<CSLog>();
                    mine.order = ++_logOrder;
                }
                int burningBefore = 0;
                foreach (StoveFuel other in __instance.transform.parent.GetComponentsInChildren<StoveFuel>(true))
                {
                    if (other == null || other == __instance || !other.inserted) continue;
                    CSLog theirs = other.GetComponent<CSLog>();
                    if (theirs == null)
                    {
                        theirs = other.gameObject.AddComponent<CSLog>();
                        theirs.order = ++_logOrder;
                    }
                    ShipItem otherItem = other.GetComponent<ShipItem>();
                    // Counts older logs in the same stove that are inserted and still have health
                    // left, the ones ahead in the queue.
                    if (theirs.order < mine.order && otherItem != null && otherItem.health > 0f) burningBefore++;
                }
                // Returning false skips the game's update for this log this frame. With one at a
                // time and logs ordered 1, 2, 3, log 2 waits while log 1 has health and starts
                // burning once log 1 reaches zero.
                if (burningBefore >= (LogsAtOnce != null ? LogsAtOnce.Value : 1)) return false;
                __state = item != null ? item.health : -1f;
                return true;
            }
            catch (Exception) { return true; }
        }

        /// <summary>Gives back part of what a burning log lost, so a full load lasts the set hours.</summary>
        public static void AfterFuelUpdate(StoveFuel __instance, float __state)
        {
            try
            {
                if (__state < 0f || __instance == null) return;
                ShipItem item = __instance.GetComponent<ShipItem>();
                // A log at zero health is left alone, so it can burn out.
                if (item == null || item.health <= 0f) return;
                float burnt = __state - item.health;
                if (burnt <= 0f) return;
                // 200 stands in for the log's initialFuel only when the private field cannot be
                // read.
                float initial = 200f;
                try { initial = Traverse.Create(__instance).Field("initialFuel").GetValue<float>(); } catch (Exception) { }
                // With 6 logs and initialFuel 200, stockHours is 6 × 200 / 100 = 12. Wanting 24
                // hours gives giveBack 1 − 12/24 = 0.5, so half of each frame's loss is restored
                // and the load lasts twice as long; wanting 12 or less gives 0.
                float stockHours = (Firewood != null ? Firewood.Value : 6) * initial / 100f;
                float wantHours = LoadHours != null ? LoadHours.Value : 8f;
                float giveBack = Mathf.Clamp01(1f - stockHours / wantHours);
                item.health += burnt * giveBack;
            }
            catch (Exception) { }
        }

        /// <summary>Stacks a log put into a cabin stove on the first free place of the firebox's pile.</summary>
        public static void AfterInsertFuel(StoveFuelTrigger __instance, ShipItem item)
        {
            try
            {
                // Only logs the game placed directly under a cabin stove are moved.
                if (item == null || __instance.transform.parent == null) return;
                if (__instance.transform.parent.GetComponent<CabinStoveItem>() == null) return;
                if (item.transform.parent != __instance.transform.parent) return;
                Transform stove = __instance.transform.parent;
                Vector3 door = __instance.transform.localPosition;
                float s = _scale;
                // Nine places stacked in four layers, offsets from the fuel door's local position
                // scaled by the stove size; each has a matching small turn in turns.
                Vector3[] places = new Vector3[]
                {
                    new Vector3(0f, 0f, 0f), new Vector3(0.02f, 0f, -0.115f), new Vector3(-0.02f, 0f, 0.115f),
                    new Vector3(0.03f, 0.09f, -0.05f), new Vector3(-0.04f, 0.09f, 0.06f),
                    new Vector3(0f, 0.175f, 0.005f), new Vector3(0.05f, 0.175f, -0.09f), new Vector3(-0.05f, 0.175f, 0.1f),
                    new Vector3(0f, 0.26f, 0f)
                };
                Vector3[] turns = new Vector3[]
                {
                    new Vector3(0f, 0f, 0f), new Vector3(0f, 10f, 0f), new Vector3(0f, -8f, 0f),
                    new Vector3(4f, 35f, 0f), new Vector3(-3f, -30f, 0f),
                    new Vector3(0f, 15f, 5f), new Vector3(0f, -20f, 0f), new Vector3(0f, 25f, 0f),
                    new Vector3(0f, 40f, 0f)
                };
                // The first place with no other inserted log within 0.04 m × size is taken; if
                // every place is filled the log goes on the top place.
                int pick = places.Length - 1;
                for (int i = 0; i < places.Length; i++)
                {
                    bool taken = false;
                    foreach (StoveFuel f in stove.GetComponentsInChildren<StoveFuel>(true))
                        if (f.transform != item.transform && f.inserted
                            && (f.transform.localPosition - (door + places[i] * s)).magnitude < 0.04f * s)
                            taken = true;
                    if (!taken) { pick = i; break; }
                }
                // Rotation, scale and position are set in the stove's local frame, the same frame
                // as the door.
                item.transform.localRotation = Quaternion.Euler(turns[pick]);
                item.transform.localScale = Vector3.one;
                item.transform.localPosition = door + places[pick] * s;
            }
            catch (Exception) { }
        }

        private void Update()
        {
            try
            {
                // The switch is turned off before marking, so a mark runs once per flip even if
                // Mark throws.
                if (MarkSpot.Value)
                {
                    MarkSpot.Value = false;
                    Mark();
                    // The old spot goes only at the end of this frame, so the shops wait for the
                    // next Update.
                    return;
                }
            }
            catch (Exception e) { Logger.LogWarning("Cabin Stove (mark): " + e.Message); }
            // The rest runs at most once every three seconds.
            if (Time.time < _nextShopCheck) return;
            _nextShopCheck = Time.time + 3f;
            // Each pass checks the directory still holds the template at StoveIndex.
            BetterStovesPlugin.KeepInDirectory(StoveIndex, _template, "Cabin Stove");
            try { ApplyGlass(); } catch (Exception) { }
            try { ApplyRail(); } catch (Exception) { }
            try
            {
                if (SellAtStoveShops.Value && _template != null) PlaceAtStoveShops();
            }
            catch (Exception e)
            {
                Logger.LogWarning("Cabin Stove (shop): " + e.Message);
                // A shop failure postpones the next pass by thirty seconds instead of three.
                _nextShopCheck = Time.time + 30f;
            }
        }

        /// <summary>Marks where the player stands, in the nearest stove seller's frame, as the sale spot.</summary>
        private void Mark()
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            Vector3 eye = cam.transform.position;
            Vector3 look = cam.transform.forward;
            // The camera's facing is flattened so only its heading counts.
            look.y = 0f;
            Transform shop = null;
            // Only stove spawners within 60 m of the camera count; the nearest one's parent is
            // taken as the shop.
            float nearest = 60f;
            foreach (ShopItemSpawner sp in UnityEngine.Object.FindObjectsOfType<ShopItemSpawner>())
            {
                if (sp == null || sp.itemPrefab == null || sp.transform.parent == null) continue;
                SaveablePrefab sv = sp.itemPrefab.GetComponent<SaveablePrefab>();
                if (sv == null || Array.IndexOf(StockStoves, sv.prefabIndex) < 0) continue;
                float d = Vector3.Distance(sp.transform.position, eye);
                if (d < nearest)
                {
                    nearest = d;
                    shop = sp.transform.parent;
                }
            }
            if (shop == null)
            {
                Note("Stand near the stove seller to mark the spot.");
                return;
            }
            foreach (Transform child in shop)
            {
                if (child.name != SpotName) continue;
                // If the cabin stove now for sale in this shop is held, marking is refused.
                foreach (ShipItem it in child.GetComponentsInChildren<ShipItem>(true))
                    if (it != null && it.held != null)
                    {
                        Note("Put the stove down first, then mark the spot.");
                        return;
                    }
            }
            Vector3 floor = eye;
            RaycastHit hit;
            // The floor is found by a 6 m ray cast down from half a metre above the eye, ignoring
            // triggers; on a miss it is taken as 1.6 m below the eye.
            if (Physics.Raycast(eye + Vector3.up * 0.5f, Vector3.down, out hit, 6f, -1, QueryTriggerInteraction.Ignore))
                floor = hit.point;
            else
                floor.y -= 1.6f;
            Vector3 local = shop.InverseTransformPoint(floor);
            // The flattened look is turned into the shop's frame and only its yaw kept; with no
            // usable heading the shop's forward is used.
            float yaw = Quaternion.LookRotation(shop.InverseTransformDirection(look.sqrMagnitude > 0.001f ? look.normalized : Vector3.forward), Vector3.up).eulerAngles.y;
            SpotX.Value = local.x;
            SpotZ.Value = local.z;
            SpotYaw.Value = yaw;
            MarkedShop.Value = shop.name;
            UseMarked.Value = true;
            // Saved at once so the mark survives a restart.
            Config.Save();
            Logger.LogInfo("Cabin Stove: the spot marked at (" + local.x.ToString("0.00") + ", " + local.z.ToString("0.00") + ") in '"
                + shop.name + "', facing " + yaw.ToString("0") + " degrees.");
            foreach (Transform child in shop)
                if (child.name == SpotName) UnityEngine.Object.Destroy(child.gameObject);
            // Removing the old spot and the shop's done entry, and zeroing the timer, make the
            // next periodic pass place a new spot at the mark.
            _shopsDone.Remove(shop);
            _nextShopCheck = 0f;
            Note("Cabin stove spot marked here.");
        }

        private static void Note(string s)
        {
            // The notification is only a hint; any failure showing it is ignored.
            try { NotificationUi.instance.ShowNotification(s, 2f); }
            catch (Exception) { }
        }

        /// <summary>Stretches the nearest shop volume to take in a point outside every shop.</summary>
        private void GrowShopTo(Vector3 p)
        {
            // A point already inside any shop volume needs nothing.
            if (InsideShop(p)) return;
            BoxCollider best = null;
            float bestDist = float.MaxValue;
            foreach (ShopArea area in UnityEngine.Object.FindObjectsOfType<ShopArea>())
                foreach (BoxCollider b in area.GetComponents<BoxCollider>())
                {
                    if (b == null || !b.enabled) continue;
                    float d = (b.ClosestPoint(p) - p).magnitude;
                    if (d < bestDist)
                    {
                        bestDist = d;
                        best = b;
                    }
                }
            // Only box colliders on shop areas within 25 m are stretched; past that the mark is
            // only warned about.
            if (best == null || bestDist > 25f)
            {
                Logger.LogWarning("Cabin Stove: the marked spot is not near a shop - the stove there would not be for sale.");
                return;
            }
            Vector3 local = best.transform.InverseTransformPoint(p);
            Vector3 min = best.center - best.size * 0.5f;
            Vector3 max = best.center + best.size * 0.5f;
            // The margin is 1 m in world units on x and z, turned into the box's local units by
            // its scale; y is not grown. At scale 1 a box spanning x −2..2 with the point at x 3
            // becomes −2..4.
            Vector3 margin = new Vector3(1f / Mathf.Max(0.01f, best.transform.lossyScale.x), 0f, 1f / Mathf.Max(0.01f, best.transform.lossyScale.z));
            min = Vector3.Min(min, local - margin);
            max = Vector3.Max(max, local + margin);
            best.center = (min + max) * 0.5f;
            best.size = max - min;
            Logger.LogInfo("Cabin Stove: the shop volume stretched " + bestDist.ToString("0.0") + " m to take in the marked spot.");
        }

        /// <summary>Puts a sale spot for the cabin stove beside the stock stoves of every shop that sells them.</summary>
        private void PlaceAtStoveShops()
        {
            // Shops destroyed since the last pass compare equal to null and are dropped.
            _shopsDone.RemoveAll(s => s == null);
            Dictionary<Transform, List<Transform>> rows = new Dictionary<Transform, List<Transform>>();
            // Stock stove spawners are grouped by their parent, each parent counting as one shop's
            // stove row.
            foreach (ShopItemSpawner sp in UnityEngine.Object.FindObjectsOfType<ShopItemSpawner>())
            {
                if (sp == null || sp.itemPrefab == null || sp.transform.parent == null) continue;
                SaveablePrefab sv = sp.itemPrefab.GetComponent<SaveablePrefab>();
                if (sv == null || Array.IndexOf(StockStoves, sv.prefabIndex) < 0) continue;
                List<Transform> row;
                if (!rows.TryGetValue(sp.transform.parent, out row))
                {
                    row = new List<Transform>();
                    rows[sp.transform.parent] = row;
                }
                row.Add(sp.transform);
            }
            foreach (KeyValuePair<Transform, List<Transform>> kv in rows)
            {
                Transform shop = kv.Key;
                // A shop that already has our spot, or was already tried, is skipped.
                if (_shopsDone.Contains(shop)) continue;
                _shopsDone.Add(shop);
                bool placed = false;
                foreach (Transform child in shop)
                    if (child.name == SpotName) { placed = true; break; }
                if (placed) continue;

                // Sorting by name gives a fixed first and second spawner on every pass.
                kv.Value.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
                Transform first = kv.Value[0];
                Transform second = kv.Value.Count > 1 ? kv.Value[1] : null;
                // along points from the second spawner to the first, so positive distances move
                // past the first; with a single spawner its right vector is used, and a zero
                // vector falls back to world right.
                Vector3 along = second != null ? first.position - second.position : first.right;
                along.y = 0f;
                if (along.sqrMagnitude < 0.0001f) along = Vector3.right;
                along.Normalize();
                // side is horizontal and at right angles to along; ShopSide moves the spot along
                // it.
                Vector3 side = Vector3.Cross(Vector3.up, along);
                List<Vector3> others = new List<Vector3>();
                foreach (ShopItemSpawner o in shop.GetComponentsInChildren<ShopItemSpawner>(true))
                    if (o != null && o.transform != first && o.transform != second) others.Add(o.transform.position);
                Func<Vector3, bool> clear = c =>
                {
                    foreach (Vector3 q in others)
                    {
                        Vector3 d = q - c;
                        d.y = 0f;
                        // A candidate is refused when any other spawner in the shop lies within
                        // 1.1 m horizontally (1.21 is 1.1 squared), or when OpenGround finds
                        // something in the way.
                        if (d.sqrMagnitude < 1.21f) return false;
                    }
                    return OpenGround(c, first.rotation);
                };

                Vector3 spot = Vector3.zero;
                bool found = false;
                float off = 0f;
                Quaternion facing = first.rotation;
                // The marked spot is used without the clearance test; its height comes from a ray
                // down from 3 m above, or from the first stock spawner's height.
                if (UseMarked.Value && shop.name == MarkedShop.Value)
                {
                    spot = shop.TransformPoint(new Vector3(SpotX.Value, 0f, SpotZ.Value));
                    RaycastHit down;
                    spot.y = Physics.Raycast(spot + Vector3.up * 3f, Vector3.down, out down, 8f, -1, QueryTriggerInteraction.Ignore)
                        ? down.point.y : first.position.y;
                    facing = shop.rotation * Quaternion.Euler(0f, SpotYaw.Value, 0f);
                    GrowShopTo(spot);
                    found = true;
                }
                // Steps of 0.5 m from ShopAlong to ShopAlong + 3 give seven tries; with 1.2 these
                // are 1.2, 1.7 and so on up to 4.2 m past the first stove.
                for (float d = ShopAlong.Value; d <= ShopAlong.Value + 3f && !found; d += 0.5f)
                {
                    Vector3 p = first.position + along * d + side * ShopSide.Value;
                    if (InsideShop(p) && clear(p))
                    {
                        spot = p;
                        found = true;
                        off = d;
                    }
                }
                if (!found)
                {
                    // If nothing past the row works, the same seven distances are tried before the
                    // second spawner, stored as negative offsets.
                    for (float d = ShopAlong.Value; d <= ShopAlong.Value + 3f && !found; d += 0.5f)
                    {
                        Vector3 p = (second != null ? second.position : first.position) - along * d + side * ShopSide.Value;
                        if (InsideShop(p) && clear(p))
                        {
                            spot = p;
                            found = true;
                            off = -d;
                        }
                    }
                }
                string where = ShopName(shop);
                RaycastHit ground;
                // The spot is dropped onto the ground only if the hit is no more than 0.3 m above
                // it, then raised 5 mm.
                if (found && Physics.Raycast(spot + Vector3.up * 1.5f, Vector3.down, out ground, 6f, -1, QueryTriggerInteraction.Ignore)
                    && ground.point.y < spot.y + 0.3f)
                    spot.y = ground.point.y + 0.005f;
                if (!found)
                {
                    Logger.LogWarning("Cabin Stove: no clear place along the stove row at " + where + " lies inside the shop - not selling there."
                        + " Change 'Spot along the stove row' or 'Spot sideways' in F1, or mark a spot.");
                    continue;
                }
                // The new spawner copies the first stock spawner's local scale and its night
                // setting, sells our template at price multiplier 1, and has a disabled renderer
                // so only the item shows.
                GameObject go = new GameObject(SpotName);
                go.transform.SetParent(shop, false);
                go.transform.localScale = first.localScale;
                go.transform.position = spot;
                go.transform.rotation = facing;
                go.AddComponent<MeshFilter>();
                go.AddComponent<MeshRenderer>().enabled = false;
                ShopItemSpawner spawner = go.AddComponent<ShopItemSpawner>();
                spawner.itemPrefab = _template;
                spawner.priceMult = 1f;
                spawner.availableAtNight = first.GetComponent<ShopItemSpawner>().availableAtNight;
                Logger.LogInfo("Cabin Stove: spot scale " + go.transform.lossyScale.ToString("F2") + " (the stock spot's "
                    + first.lossyScale.ToString("F2") + ", its parent's " + shop.lossyScale.ToString("F2") + ").");
                Logger.LogInfo("Cabin Stove: a cabin stove spot set inside the shop at " + where + ", "
                    + (off == 0f && UseMarked.Value ? "at the marked spot" : Mathf.Abs(off).ToString("0.0") + " m " + (off >= 0f ? "past" : "before") + " the stock stoves")
                    + " (" + kv.Value.Count + " stove spot(s) there).");
            }
        }

        /// <summary>Whether a stove-sized box at the point meets nothing but the floor.</summary>
        private static bool OpenGround(Vector3 at, Quaternion rot)
        {
            // The test box is about the stove's half size, 0.38 × 0.47 × 0.31 m at size 1, lifted
            // by its half height plus PotBottom so it sits where the stove would stand.
            Vector3 half = new Vector3(0.38f, 0.47f, 0.31f) * (StoveSize != null ? StoveSize.Value : 1f);
            foreach (Collider c in Physics.OverlapBox(at + Vector3.up * (half.y + PotBottom), half, rot, -1, QueryTriggerInteraction.Ignore))
            {
                if (c == null) continue;
                // A collider whose top lies below 0.12 m above the spot counts as floor; anything
                // reaching higher makes the ground not open.
                if (!(c.bounds.max.y < at.y + 0.12f)) return false;
            }
            return true;
        }

        private static string ShopName(Transform parent)
        {
            // Walks up from the shop to the first ancestor named like an island or a shipyard, for
            // the log; otherwise the shop's own name.
            for (Transform t = parent; t != null; t = t.parent)
                if (t.name.StartsWith("island") || t.name.Contains("Shipyard")) return t.name;
            return parent.name;
        }

        private static bool InsideShop(Vector3 p)
        {
            foreach (ShopArea area in UnityEngine.Object.FindObjectsOfType<ShopArea>())
                foreach (Collider c in area.GetComponents<Collider>())
                {
                    if (c == null || !c.enabled) continue;
                    // ClosestPoint does not work on non-convex mesh colliders, so for those the
                    // point is only tested against their bounding box.
                    if (c is MeshCollider mc && !mc.convex)
                    {
                        if (c.bounds.Contains(p)) return true;
                    }
                    else if ((c.ClosestPoint(p) - p).sqrMagnitude < 1e-06f)
                        return true;
                }
            // A point counts as inside a collider when its closest point lies within 1 mm of it,
            // since ClosestPoint returns the point itself for points inside.
            return false;
        }
    }
}
