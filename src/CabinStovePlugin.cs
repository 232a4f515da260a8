/*
 * Adds a cabin stove to the game's items and shops through Harmony patches. Awake binds the
 * settings, opens the asset bundle and installs the patches. When the game fills its prefab
 * directory, the postfix builds one switched-off template from a copy of the stock stove dressed
 * in bundle pieces (or a plain copy if that fails), stores it at StoveIndex and runs the fill
 * again. Fuel patches hold extra logs back and slow their burn, and the insert patch stacks logs
 * in the firebox. Update marks a chosen shop spot, adds selling spots beside stock stove rows and
 * every three seconds reapplies the directory entry and looks, all sharing state through static
 * fields.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BetterStoves
{
    /// <summary>
    /// A MonoBehaviour host whose settings and template live in static fields, because the Harmony
    /// patch methods below are static and reach them without an instance.
    /// </summary>
    public class CabinStovePlugin : MonoBehaviour
    {
        /// <summary>
        /// Used as the Harmony id for every patch installed in Awake.
        /// </summary>
        public const string Guid = "com.alsatra.sailwind.cabinstove";
        public const string Version = "1.0.20";

        /// <summary>
        /// The prefab directory slot and SaveablePrefab index the stove is saved under;
        /// BeforePopulate grows the directory so this slot exists, and AfterPopulate refuses the
        /// slot if another object already holds it.
        /// </summary>
        internal const int StoveIndex = 32704;
        /// <summary>
        /// The directory slot Donor tries first for the stove to copy, and the only entry of
        /// StockStoves, so shop code treats spawners of this prefab as the stock stove row.
        /// </summary>
        private const int AlAnkhStove = 107;
        /// <summary>
        /// The bundle file name, looked for in the same folder as this assembly.
        /// </summary>
        private const string BundleFile = "cabinstove";
        private const string ItemName = "cabin stove";
        /// <summary>
        /// Metres added above the pot marks for the cook places, and the gap left under the
        /// clearance box in OpenGround; it is not multiplied by the stove size.
        /// </summary>
        private const float PotBottom = 0.08f;

        /// <summary>
        /// Overwritten in BuildTemplate with the donor's maxFuel (at least 1), read before that
        /// field is replaced with the Firewood setting; it keeps 3 if the read fails.
        /// </summary>
        internal static int StockFuel = 3;

        /// <summary>
        /// Both properties route through BetterStovesPlugin, so the entries land in its shared
        /// config file and log.
        /// </summary>
        private ConfigFile Config { get { return BetterStovesPlugin.Cfg; } }
        private ManualLogSource Logger { get { return BetterStovesPlugin.Log; } }

        /// <summary>
        /// Set first thing in Awake; the static glass helpers log through it, so they must not run
        /// before Awake.
        /// </summary>
        internal static CabinStovePlugin Instance;
        internal static ManualLogSource Log;

        internal static ConfigEntry<float> ChimneyDefault;
        internal static ConfigEntry<float> ShopAlong, ShopSide;
        internal static ConfigEntry<float> StoveSize;
        internal static ConfigEntry<bool> SellAtStoveShops;
        internal static ConfigEntry<bool> ReportShapes;
        internal static ConfigEntry<bool> MarkSpot, UseMarked;
        internal static ConfigEntry<float> SpotX, SpotZ, SpotYaw;
        internal static ConfigEntry<float> LoadHours;
        internal static ConfigEntry<int> LogsAtOnce, Firewood;
        internal static ConfigEntry<string> MarkedShop;
        internal static ConfigEntry<string> GlassMode;
        internal static ConfigEntry<bool> PotRail;
        /// <summary>
        /// Look handles returned by StoveLooks.Add; the code reads their current default with
        /// StoveLooks.Default&lt;T&gt;.
        /// </summary>
        internal static StoveLooks.Look LookChimney, LookGlass, LookRail;
        /// <summary>
        /// Cached lazily by DressPane the first time a mode needs them, then reused for every
        /// stove.
        /// </summary>
        private static Material _glassGame;
        private static Material _glassCrinkled;
        /// <summary>
        /// Does nothing until a template exists; otherwise shows or hides the template's cabin_rail
        /// child by the rail look's default. Called every three seconds from Update and from the
        /// look's change callback.
        /// </summary>
        private static void ApplyRail()
        {
            if (_template != null)
                BetterStovesPlugin.ShowPiece(_template.transform, "cabin_rail", StoveLooks.Default<bool>(LookRail));
        }

        /// <summary>
        /// Does nothing until a template exists; otherwise redresses the template's pane with the
        /// glass look's current mode.
        /// </summary>
        private static void ApplyGlass()
        {
            if (_template != null)
                DressPane(_template.transform, StoveLooks.Default<string>(LookGlass));
        }
        /// <summary>
        /// Looks a game material up only when the mode asks for it and it is not cached yet, so
        /// "none" and "clear" never search; the cached values and our own _glass are handed to
        /// BetterStovesPlugin.ApplyGlassTo for the cabin_glass piece.
        /// </summary>
        internal static void DressPane(Transform root, string mode)
        {
            if (_glassGame == null && mode == "game") _glassGame = BetterStovesPlugin.FindGameGlass("Cabin Stove");
            if (_glassCrinkled == null && mode == "crinkled") _glassCrinkled = BetterStovesPlugin.FindWindowGlass("Cabin Stove");
            BetterStovesPlugin.ApplyGlassTo(root, mode, "cabin_glass", _glass, _glassGame, _glassCrinkled);
        }

        void Awake()
        {
            // Instance and Log come first because the helpers called later in Awake, and the
            // patches, log through them.
            Instance = this;
            Log = Logger;
            // Read once in BuildTemplate to size the meshes, and live in OpenGround for the
            // clearance box; the built template keeps the size it was built with.
            StoveSize = Config.Bind("Cabin Stove", "Stove size", 1.00f,
                new ConfigDescription("How big the cabin stove is, as a share of the model: 1 = 0.75 m wide and 0.93 m to the top, 0.8 = 0.60 m wide. Takes effect when the game is next started.",
                    new AcceptableValueRange<float>(0.5f, 1.5f)));
            ChimneyDefault = Config.Bind("Cabin Stove", "Chimney length (m)", 0.8f,
                new ConfigDescription("How tall the pipe stands above the stove's collar. Up to 8 m, so it reaches the deck from the hold or the roof from a ground floor. Changes at once: within 2 m of a stove you own, that stove only; anywhere else, every stove not set by hand and the ones for sale.",
                    new AcceptableValueRange<float>(0.2f, 8f)));
            // Wraps ChimneyDefault as a look; StandIn and BuildTemplate take the pipe length they
            // give the new stove from its default.
            LookChimney = StoveLooks.Add(Config, ChimneyDefault, "cabin.chimney", "cabin stove's chimney", typeof(CabinStoveItem));
            // Written into the copy's maxFuel field in BuildTemplate, and used in AfterFuelUpdate
            // to work out how long a full load burns at stock speed.
            Firewood = Config.Bind("Cabin Stove", "Firewood it holds", 6,
                new ConfigDescription("Pieces of firewood the firebox takes, read when the game starts.",
                    new AcceptableValueRange<int>(3, 9)));
            // The burn time AfterFuelUpdate aims for by handing back part of each frame's lost log
            // health.
            LoadHours = Config.Bind("Cabin Stove", "Hours a full load burns", 12f,
                new ConfigDescription("How long a full load of logs lasts, in game hours, burnt one after another. The game's open stoves get 2 hours a log; a closed stove makes its wood go further. The heat on the pots is the same.",
                    new AcceptableValueRange<float>(3f, 48f)));
            // BeforeFuelUpdate skips a log's update while at least this many logs are ahead of it
            // in the queue.
            LogsAtOnce = Config.Bind("Cabin Stove", "Logs burning at once", 1,
                new ConfigDescription("How many logs burn at the same time; the rest wait their turn. The pots get a full stock stove's heat either way, so this only sets how fast the wood goes: 1 = a load that lasts longest; 3 = wood burnt as fast as on the game's stoves.",
                    new AcceptableValueRange<int>(1, 3)));
            SellAtStoveShops = Config.Bind("Cabin Stove", "Sell at the stove seller", true,
                "Put a cabin stove out beside the stock Al'Ankh stoves wherever they are sold, at the Al'Ankh stove's price.");
            ShopAlong = Config.Bind("Cabin Stove", "Spot along the stove row (m)", 1.2f,
                "How far past the end stock stove our stove's spot is, along the same row. Move it if it lands in something.");
            ShopSide = Config.Bind("Cabin Stove", "Spot sideways (m)", 0f,
                "Moves our stove's spot sideways off the row, in metres.");
            MarkSpot = Config.Bind("Cabin Stove", "Mark the spot where I stand", false,
                "Switch on while standing in a port shop where the stove should stand for sale, facing the way its door should face. The spot moves there at once and the switch goes off again.");
            // This entry and the four below are hidden from the settings window (Browsable false);
            // Mark writes them and PlaceAtStoveShops reads them.
            MarkedShop = Config.Bind("Cabin Stove", "Marked spot shop", "",
                new ConfigDescription("Which port scenery the mark was made in; set by the mark.",
                    null, new System.ComponentModel.BrowsableAttribute(false)));
            UseMarked = Config.Bind("Cabin Stove", "Use the marked spot", false,
                new ConfigDescription("Set by the mark above. Off = the spot is found along the stock stove row.",
                    null, new System.ComponentModel.BrowsableAttribute(false)));
            SpotX = Config.Bind("Cabin Stove", "Marked spot x", 0f,
                new ConfigDescription("In the port scenery frame, set by the mark.",
                    null, new System.ComponentModel.BrowsableAttribute(false)));
            SpotZ = Config.Bind("Cabin Stove", "Marked spot z", 0f,
                new ConfigDescription("In the port scenery frame, set by the mark.",
                    null, new System.ComponentModel.BrowsableAttribute(false)));
            SpotYaw = Config.Bind("Cabin Stove", "Marked spot facing", 0f,
                new ConfigDescription("Set by the mark.",
                    null, new System.ComponentModel.BrowsableAttribute(false)));
            GlassMode = Config.Bind("Cabin Stove", "Glass pane", "crinkled",
                new ConfigDescription("What the door's pane is drawn with: none = no pane at all; clear = an all but invisible pane; game = the game's own glass as it is; crinkled = the game's crinkled window glass (the clear kind, so the fire shows). Changes at once: within 2 m of a stove you own, that stove only; anywhere else, every stove not set by hand and the ones for sale.",
                    new AcceptableValueList<string>("none", "clear", "game", "crinkled")));
            // The callback reapplies the glass to the template at once; any exception is swallowed
            // so a failing redraw cannot break the settings event.
            LookGlass = StoveLooks.Add(Config, GlassMode, "cabin.glass", "cabin stove's glass pane", typeof(CabinStoveItem),
                null, () => { try { ApplyGlass(); } catch (Exception) { } });
            StoveLooks.CrinkleOnce(Config, "Cabin Stove", GlassMode, LookGlass);
            PotRail = Config.Bind("Cabin Stove", "Pot rail", true,
                "The safety rail round the top that keeps the pots from sliding off in a seaway. Switch it off for a stove ashore. Changes at once: within 2 m of a stove you own, that stove only; anywhere else, every stove not set by hand and the ones for sale.");
            // Same pattern as the glass look: the callback reapplies the rail to the template and
            // swallows any exception.
            LookRail = StoveLooks.Add(Config, PotRail, "cabin.rail", "cabin stove's pot rail", typeof(CabinStoveItem),
                null, () => { try { ApplyRail(); } catch (Exception) { } });
            ReportShapes = Config.Bind("Cabin Stove", "Report each stove shape", false,
                new ConfigDescription("Three seconds after a stove appears, the first three write a line to the log saying where their picture, pointing box and physics body are. For bug reports; switch off once all is well.",
                    null, new ConfigurationManagerAttributes { IsAdvanced = true }));
            // Runs before the patches exist; if the bundle fails, _pieces stays null,
            // BuildTemplate returns null and AfterPopulate falls back to StandIn.
            LoadBundle();
            try
            {
                // The prefix widens the directory before the game fills it; the postfix puts the
                // template into the widened slot and fills it again.
                new Harmony(Guid).Patch(
                    original: AccessTools.Method(typeof(PrefabsDirectory), "PopulateShipItems"),
                    prefix: new HarmonyMethod(typeof(CabinStovePlugin), "BeforePopulate"),
                    postfix: new HarmonyMethod(typeof(CabinStovePlugin), "AfterPopulate"));
                // Places each inserted log at a free spot in the firebox.
                new Harmony(Guid).Patch(
                    original: AccessTools.Method(typeof(StoveFuelTrigger), "InsertFuel"),
                    postfix: new HarmonyMethod(typeof(CabinStovePlugin), "AfterInsertFuel"));
                // The prefix either skips a queued log's update or records its health in __state;
                // the postfix compares against that value to slow the burn.
                new Harmony(Guid).Patch(
                    original: AccessTools.Method(typeof(StoveFuel), "Update"),
                    prefix: new HarmonyMethod(typeof(CabinStovePlugin), "BeforeFuelUpdate"),
                    postfix: new HarmonyMethod(typeof(CabinStovePlugin), "AfterFuelUpdate"));
                // Lets a cabin stove report when it is dropped.
                new Harmony(Guid).Patch(
                    original: AccessTools.Method(typeof(ShipItem), "OnDrop"),
                    postfix: new HarmonyMethod(typeof(CabinStovePlugin), "AfterDrop"));
                Logger.LogInfo("Cabin Stove " + Version + ": armed (save number " + StoveIndex + ").");
            }
            catch (Exception e)
            {
                Logger.LogError("Cabin Stove: could not patch the game - " + e);
            }
        }

        private static AssetBundle _bundle;
        /// <summary>
        /// The bundle's model; Piece, MeshOf and Mark search its children by name, and null means
        /// no stove can be built.
        /// </summary>
        private static GameObject _pieces;
        private static Material _iron, _brass, _soot, _glass, _pipe, _wood;
        private static Texture2D _sharedScuff, _sharedPits, _sharedWood;
        /// <summary>
        /// Each texture is made on first call and reused; internal so other stove code in the
        /// assembly can share the same textures.
        /// </summary>
        internal static Texture2D SharedScuff() { return _sharedScuff ?? (_sharedScuff = ScuffTexture(512, 0.05f, 0.5f)); }
        internal static Texture2D SharedPits() { return _sharedPits ?? (_sharedPits = PitNormals(256)); }
        internal static Texture2D SharedWood() { return _sharedWood ?? (_sharedWood = WoodTexture(256)); }
        /// <summary>
        /// The switched-off prefab placed in the directory; null until AfterPopulate gets one from
        /// BuildTemplate or StandIn.
        /// </summary>
        private static GameObject _template;
        /// <summary>
        /// Inactive parent of the templates, made by Holder.
        /// </summary>
        private static Transform _holder;
        /// <summary>
        /// _repopulating stops AfterPopulate reacting to its own second fill; _gaveUp stops a
        /// failed build being retried, so later fills go straight to StandIn.
        /// </summary>
        private static bool _repopulating, _gaveUp;
        /// <summary>
        /// Running counter that gives each log burning in a cabin stove its place in the queue.
        /// </summary>
        private static int _logOrder;

        void LoadBundle()
        {
            // GetDirectoryName can return null, so the empty string keeps Path.Combine working.
            string dir = System.IO.Path.GetDirectoryName(typeof(CabinStovePlugin).Assembly.Location) ?? "";
            string path = System.IO.Path.Combine(dir, BundleFile);
            if (!System.IO.File.Exists(path))
            {
                Logger.LogError("Cabin Stove: NO BUNDLE - the file '" + BundleFile +
                    "' must sit beside BetterStoves.dll, at " + path +
                    ". Without it there is no stove, and a save that holds one will not load.");
                return;
            }
            // A throwing load is logged and leaves _bundle null, which the check below reports as
            // well.
            try { _bundle = AssetBundle.LoadFromFile(path); }
            catch (Exception e) { Logger.LogError("Cabin Stove: bundle would not open - " + e.Message); }
            if (_bundle == null)
            {
                Logger.LogError("Cabin Stove: bundle loaded as nothing (built with the wrong Unity? Sailwind needs 2019.1.10).");
                return;
            }
            // Every asset ending in .fbx is loaded in turn, so when there are several the last one
            // listed is kept.
            foreach (string name in _bundle.GetAllAssetNames())
                if (name.EndsWith(".fbx")) _pieces = _bundle.LoadAsset<GameObject>(name);
            if (_pieces == null) { Logger.LogError("Cabin Stove: the bundle holds no stove model."); return; }
            Logger.LogInfo("Cabin Stove: bundle opened, model '" + _pieces.name + "' with " + _pieces.transform.childCount + " piece(s).");
        }

        private static Transform Piece(string name)
        {
            // Without a model no piece can be found, so every lookup returns null and callers use
            // their fallbacks or skip the piece.
            if (_pieces == null) return null;
            // Searches inactive children too and returns the first match in hierarchy order, which
            // may be the model root itself.
            foreach (Transform t in _pieces.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }
        /// <summary>
        /// Null when the piece or its MeshFilter is missing.
        /// </summary>
        private static Mesh MeshOf(string name) { var t = Piece(name); var f = t != null ? t.GetComponent<MeshFilter>() : null; return f != null ? f.sharedMesh : null; }
        /// <summary>
        /// Returns a named marker's unscaled local position, or the fallback when the marker is
        /// absent; callers multiply by the stove size. For example, Mark("cp_fire", (0, 0.375,
        /// 0.02)) gives that fallback if the bundle has no cp_fire.
        /// </summary>
        private static Vector3 Mark(string name, Vector3 fallback) { var t = Piece(name); return t != null ? t.localPosition : fallback; }

        private static void MakeMaterials()
        {
            // _iron is set first below, so a second call returns at once and every material is
            // built only once.
            if (_iron != null) return;
            Shader std = Shader.Find("Standard");
            // Builds a Standard material from a colour, a metallic value and a smoothness value.
            Func<Color, float, float, Material> made = (c, metal, gloss) =>
            {
                Material m = new Material(std) { color = c };
                m.SetFloat("_Metallic", metal);
                m.SetFloat("_Glossiness", gloss);
                return m;
            };
            // White base colour so the scuff texture alone sets the iron's colour.
            _iron = made(Color.white, 0.42f, 0.2f);
            _iron.name = "cabin stove cast iron";
            _iron.mainTexture = SharedScuff();
            _pipe = made(new Color(0.090f, 0.088f, 0.086f), 0.4f, 0.3f);
            _pipe.name = "cabin stove pipe";
            AlveLia.TextureLook.TagMat(_pipe, "bs_pipe");
            Texture2D pits = SharedPits();
            // A normal map set at runtime on the Standard shader needs the _NORMALMAP keyword, or
            // the shader ignores it.
            _iron.SetTexture("_BumpMap", pits);
            _iron.SetFloat("_BumpScale", 0.12f);
            _iron.EnableKeyword("_NORMALMAP");
            _iron.mainTextureScale = new Vector2(1f, 1f);
            _brass = made(new Color(0.702f, 0.584f, 0.353f), 0.85f, 0.72f);
            _brass.name = "cabin stove brass";
            AlveLia.TextureLook.TagMat(_brass, "bs_brass");
            _soot = made(new Color(0.045f, 0.035f, 0.030f), 0f, 0.02f);
            _soot.name = "cabin stove soot";
            AlveLia.TextureLook.TagMat(_soot, "bs_soot");
            _wood = made(Color.white, 0f, 0.30f);
            _wood.name = "cabin stove handle wood";
            _wood.mainTexture = SharedWood();
            // Made last; GlassMaterial searches the game's loaded materials and may fall back to
            // Standard.
            _glass = GlassMaterial();
        }

        /// <summary>
        /// Paints a procedural cast-iron texture from four Perlin noise layers: broad grain, finer
        /// scuffs, fine pits and rust patches. Wear is clamped to 0..1 and lightens both base
        /// tones; rustAmount scales how strongly the rust patches show. The texture gets mipmaps,
        /// repeats and uses trilinear filtering.
        /// </summary>
        internal static Texture2D ScuffTexture(int n, float rustAmount, float wear = 1f)
        {
            // Mipmapped RGBA32, so the Apply below can build the mip chain.
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
            Color[] cols = new Color[n * n];
            wear = Mathf.Clamp01(wear);
            // Wear blends the base black between two tones; at wear 0.5 it is (0.0825, 0.079,
            // 0.076).
            Color black = Color.Lerp(new Color(0.060f, 0.058f, 0.056f), new Color(0.105f, 0.100f, 0.096f), wear);
            Color rust = new Color(0.30f, 0.17f, 0.09f);
            Color pit = new Color(0.05f, 0.048f, 0.046f);
            Color mid = Color.Lerp(new Color(0.105f, 0.102f, 0.099f), new Color(0.150f, 0.148f, 0.145f), wear);
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    float u = (float)x / n, v = (float)y / n;
                    float grain = Mathf.PerlinNoise(u * 5f + 3.1f, v * 5f + 7.3f);
                    float scuff = Mathf.PerlinNoise(u * 38f + 11.2f, v * 38f + 5.7f);
                    float pitch = Mathf.PerlinNoise(u * 110f + 2.3f, v * 110f + 9.1f);
                    // Brightness factor around 0.9; grain lifts it by up to 0.1 times wear and
                    // scuff and pitch nudge it by ±0.025 and ±0.02, so at full wear it lies
                    // between 0.855 and 1.045.
                    float shade = 0.90f + 0.10f * grain * wear + 0.05f * (scuff - 0.5f) + 0.04f * (pitch - 0.5f);
                    Color c = Color.Lerp(black * shade, mid, 0.25f * grain * wear);
                    // Only where the fine noise exceeds 0.86 is a pit darkened in, at 35 percent.
                    if (pitch > 0.86f) c = Color.Lerp(c, pit * Mathf.Lerp(0.6f, 1f, wear), 0.35f);
                    // Rust appears only where the patch noise exceeds 0.66 and reaches full weight
                    // at about 0.993; scuff then scales it by 0.4 to 1.
                    float patch = Mathf.Clamp01((Mathf.PerlinNoise(u * 7f + 21.4f, v * 7f + 17.9f) - 0.66f) * 3.0f) * (0.4f + 0.6f * scuff);
                    // Blend weight is patch times rustAmount times 2, so the shared texture's
                    // rustAmount of 0.05 gives at most 0.1 of the rust colour.
                    c = Color.Lerp(c, rust * (0.8f + 0.4f * pitch), patch * rustAmount * 2f);
                    c.a = 1f;
                    cols[y * n + x] = c;
                }
            }
            tex.SetPixels(cols);
            // Builds the mip chain and drops the CPU copy of the pixels, so the texture can no
            // longer be read or written from script.
            tex.Apply(true, true);
            return AlveLia.TextureLook.Sig(tex, "ScuffTexture");
        }

        /// <summary>
        /// Paints wood grain: a sine across u gives the rings, low-frequency Perlin noise bends
        /// them, and a broad noise layer shades the whole.
        /// </summary>
        internal static Texture2D WoodTexture(int n)
        {
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Trilinear;
            Color[] cols = new Color[n * n];
            Color pale = new Color(0.34f, 0.20f, 0.09f), dark = new Color(0.16f, 0.08f, 0.035f);
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float u = (float)x / n, v = (float)y / n;
                    float curl = Mathf.PerlinNoise(u * 3f + 5.5f, v * 9f + 2.2f) * 0.25f;
                    // Sixty radians across the texture is about 9.5 ring cycles; cubing the 0..1
                    // sine keeps the dark bands narrow.
                    float ring = Mathf.Pow((Mathf.Sin((u + curl) * 60f) * 0.5f + 0.5f), 3f);
                    float fine = Mathf.PerlinNoise(u * 2f + 9.9f, v * 2f + 4.4f);
                    // Weight runs from 0.25 to 1.0, so no texel is as pale as the pale colour
                    // itself.
                    Color c = Color.Lerp(pale, dark, 0.25f + 0.55f * ring + 0.2f * fine);
                    c.a = 1f;
                    cols[y * n + x] = c;
                }
            tex.SetPixels(cols);
            tex.Apply(true, true);
            return AlveLia.TextureLook.Sig(tex, "WoodTexture");
        }

        /// <summary>
        /// Builds a tiling normal map for pitted iron: first a height field, then slopes from
        /// neighbouring heights, packed into colours.
        /// </summary>
        internal static Texture2D PitNormals(int n)
        {
            float[] h = new float[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float u = (float)x / n, v = (float)y / n;
                    // Two noise layers averaged give a 0..1 base height.
                    float heat = Mathf.PerlinNoise(u * 60f + 4.4f, v * 60f + 8.8f) * 0.5f
                               + Mathf.PerlinNoise(u * 14f + 1.1f, v * 14f + 3.3f) * 0.5f;
                    float pits = Mathf.PerlinNoise(u * 120f + 6.6f, v * 120f + 2.2f);
                    // Where the fine noise passes 0.72 the height is cut by three times the
                    // excess, up to 0.84 deep, which makes the pits.
                    h[y * n + x] = heat - (pits > 0.72f ? (pits - 0.72f) * 3f : 0f);
                }
            // The last argument makes the texture linear, so the packed normals are not altered by
            // colour-space conversion.
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, true, true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Trilinear;
            Color[] cols = new Color[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Central differences with modulo indices, so the edges read the opposite
                    // side: at x = 0 the left neighbour is x = n - 1, and the map tiles without a
                    // seam in its slopes.
                    float dx = h[y * n + (x + 1) % n] - h[y * n + (x + n - 1) % n];
                    float dy = h[((y + 1) % n) * n + x] - h[((y + n - 1) % n) * n + x];
                    // Slopes are multiplied by 6 to deepen the relief before normalising.
                    Vector3 nrm = new Vector3(-dx * 6f, -dy * 6f, 1f).normalized;
                    // Packs each component from -1..1 into 0..1, so a flat texel becomes (0.5,
                    // 0.5, 1).
                    cols[y * n + x] = new Color(nrm.x * 0.5f + 0.5f, nrm.y * 0.5f + 0.5f, nrm.z * 0.5f + 0.5f, 1f);
                }
            tex.SetPixels(cols);
            tex.Apply(true, true);
            return tex;
        }

        /// <summary>
        /// Tries the listed shaders in order and builds a nearly invisible pane (alpha 0.015) from
        /// the first one that exists and is supported; returns null if none does. It logs through
        /// Instance, so Awake must have run first.
        /// </summary>
        internal static Material UnlitPane(string owner)
        {
            Color tint = new Color(0.85f, 0.88f, 0.92f, 0.015f);
            foreach (string name in new[] { "Unlit/Transparent", "Sprites/Default", "UI/Default",
                                            "Legacy Shaders/Transparent/Diffuse", "Mobile/Particles/Alpha Blended" })
            {
                Shader sh = Shader.Find(name);
                if (sh == null || !sh.isSupported) continue;
                Material m = new Material(sh);
                // These two shaders draw their main texture, so a 2x2 tinted texture carries the
                // tint.
                if (name == "Unlit/Transparent" || name == "Mobile/Particles/Alpha Blended")
                {
                    Texture2D w = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    w.SetPixels(new[] { tint, tint, tint, tint });
                    w.Apply();
                    m.mainTexture = w;
                }
                if (m.HasProperty("_Color")) m.color = tint;
                if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", tint);
                // Queue 3000 is the transparent queue, so the pane draws after opaque geometry.
                m.renderQueue = 3000;
                m.name = owner + " glass";
                Instance.Logger.LogInfo(owner + ": glass is an unlit pane on '" + name + "'.");
                return m;
            }
            return null;
        }

        /// <summary>
        /// Copies the first loaded material whose name starts with GAL_glass, so changes to the
        /// copy leave the game's material alone; returns null when no such material is loaded.
        /// </summary>
        private static Material GallusGlass(string owner)
        {
            Material[] all = Resources.FindObjectsOfTypeAll<Material>();
            foreach (Material m in all)
            {
                if (m == null || m.shader == null || !m.name.StartsWith("GAL_glass")) continue;
                Material copy = new Material(m);
                copy.name = owner + " glass (Gallus)";
                Instance.Logger.LogInfo(owner + ": glass is the Gallus skylight's own '" + m.name
                    + "' (" + m.shader.name + ", queue " + m.renderQueue + ").");
                return copy;
            }
            return null;
        }

        /// <summary>
        /// Glass fallback chain: a copy of the GAL_glass material, then UnlitPane, then Standard
        /// set up by hand as transparent. The search of loaded materials further down runs only
        /// when the Standard shader is not found.
        /// </summary>
        private static Material GlassMaterial()
        {
            Material gal = GallusGlass("Cabin Stove");
            if (gal == null) gal = UnlitPane("Cabin Stove");
            if (gal != null) return gal;
            Shader std = Shader.Find("Standard");
            if (std != null)
            {
                Material m = new Material(std);
                // Setting _Mode to 3 by script does not reconfigure the Standard shader by itself,
                // so the blend factors, depth writes and keywords of its premultiplied transparent
                // mode are set here one by one.
                m.SetFloat("_Mode", 3);
                m.SetInt("_SrcBlend", (int)BlendMode.One);
                m.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                m.SetInt("_ZWrite", 0);
                m.DisableKeyword("_ALPHATEST_ON");
                m.DisableKeyword("_ALPHABLEND_ON");
                m.EnableKeyword("_ALPHAPREMULTIPLY_ON");
                m.renderQueue = 3000;
                // Alpha 0.05 keeps the pane faint.
                m.color = new Color(0.68f, 0.72f, 0.755f, 0.05f);
                m.SetFloat("_Metallic", 0.03f);
                m.SetFloat("_Glossiness", 0.0f);
                m.name = "cabin stove glass";
                Instance.Logger.LogInfo("Cabin Stove: glass set like Orlen's telescope glass (transparent, no gloss, alpha 0.05).");
                return m;
            }
            Material found = null;
            foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (m == null || m.shader == null) continue;
                string mat = m.name.ToLowerInvariant();
                string shr = m.shader.name.ToLowerInvariant();
                if (!mat.Contains("glass")) continue;
                // Takes the first material named like glass whose shader name says transparent or
                // glass, or whose queue is at least 2900, near the transparent queue.
                if (shr.Contains("transparent") || shr.Contains("glass") || m.renderQueue >= 2900)
                {
                    found = m;
                    break;
                }
            }
            Material g;
            if (found != null)
            {
                g = new Material(found);
                // The copy is made almost clear and glossy where its shader has those properties.
                if (g.HasProperty("_Color")) g.color = new Color(1f, 1f, 1f, 0.07f);
                if (g.HasProperty("_Glossiness")) g.SetFloat("_Glossiness", 0.95f);
                Instance.Logger.LogInfo("Cabin Stove: glass copied from the game's '" + found.name
                    + "' (" + found.shader.name + ").");
            }
            else
            {
                g = new Material(Shader.Find("Standard"));
                g.SetFloat("_Mode", 3);
                g.SetInt("_SrcBlend", (int)BlendMode.One);
                g.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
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

        /// <summary>
        /// Runs before the game fills its directory. When the array is too short it is grown to
        /// StoveIndex + 1 entries, so slot StoveIndex exists; Array.Resize keeps the existing
        /// entries. Errors are only warned about, so the fill still goes ahead.
        /// </summary>
        public static void BeforePopulate(PrefabsDirectory __instance)
        {
            try
            {
                if (__instance != null && __instance.directory != null && __instance.directory.Length <= StoveIndex)
                    Array.Resize(ref __instance.directory, StoveIndex + 1);
            }
            catch (Exception e) { Instance.Logger.LogWarning("Cabin Stove (resize): " + e.Message); }
        }

        public static void AfterPopulate(PrefabsDirectory __instance)
        {
            // The second fill started below runs through these patches too, and this return stops
            // it recursing.
            if (_repopulating) return;
            try
            {
                if (_template == null && !_gaveUp)
                {
                    // Built only on the first fill; a throw or a null result leaves _template
                    // null.
                    try { _template = BuildTemplate(__instance); }
                    catch (Exception e)
                    {
                        Instance.Logger.LogError("Cabin Stove: building the stove failed - " + e);
                        // A failed build may leave a half-made copy under the holder, so every
                        // child is destroyed; the list is filled first because destroying while
                        // iterating the transform would upset the loop.
                        if (_holder != null)
                        {
                            List<Transform> kids = new List<Transform>();
                            foreach (Transform t in _holder) kids.Add(t);
                            foreach (Transform t in kids) UnityEngine.Object.DestroyImmediate(t.gameObject);
                        }
                        _template = null;
                    }
                    // For example, a missing bundle leaves _pieces null, BuildTemplate returns
                    // null, _gaveUp becomes true and StandIn is used from then on.
                    _gaveUp = _template == null;
                }
                // StandIn's plain copy keeps saves that hold the stove index loadable.
                if (_template == null) _template = StandIn(__instance);
                if (_template == null) return;
                GameObject occupant = __instance.directory[StoveIndex];
                // The slot may already hold our own template on a later fill; any other object is
                // left alone and the stove is not added.
                if (occupant != null && occupant != _template)
                {
                    Instance.Logger.LogError("Cabin Stove: save number " + StoveIndex + " is already held by '"
                        + occupant.name + "' (another mod) - NOT taking it. The stove will not be in the game. Tell Brann.");
                    return;
                }
                __instance.directory[StoveIndex] = _template;
                // The game's fill runs again so it also processes the entry just placed; finally
                // clears the flag even if that fill throws.
                _repopulating = true;
                try { AccessTools.Method(typeof(PrefabsDirectory), "PopulateShipItems").Invoke(__instance, null); }
                finally { _repopulating = false; }
                Instance.Logger.LogInfo("Cabin Stove: the cabin stove is in the game's prefab list at " + StoveIndex + ".");
            }
            catch (Exception e) { Instance.Logger.LogError("Cabin Stove: " + e); }
        }

        /// <summary>
        /// Makes the holder once: an inactive object kept across scene loads, so templates parented
        /// to it stay out of play.
        /// </summary>
        private static Transform Holder()
        {
            if (_holder != null) return _holder;
            GameObject h = new GameObject("CabinStove templates (switched off)");
            UnityEngine.Object.DontDestroyOnLoad(h);
            h.SetActive(false);
            _holder = h.transform;
            return _holder;
        }

        private static GameObject Donor(PrefabsDirectory dir)
        {
            // Prefers the expected slot when it really holds a stove; otherwise takes the first
            // directory entry whose name contains stove_small_A and has a ShipItemStove, or null.
            GameObject g = AlAnkhStove < dir.directory.Length ? dir.directory[AlAnkhStove] : null;
            if (g != null && g.GetComponent<ShipItemStove>() != null) return g;
            foreach (GameObject o in dir.directory)
                if (o != null && o.name.Contains("stove_small_A") && o.GetComponent<ShipItemStove>() != null) return o;
            return null;
        }

        /// <summary>
        /// Used when BuildTemplate fails: clones the donor stove unchanged apart from its name and
        /// save index, and adds the chimney item and StoveGuard, so saves referring to StoveIndex
        /// still find a prefab.
        /// </summary>
        private static GameObject StandIn(PrefabsDirectory dir)
        {
            GameObject donor = Donor(dir);
            if (donor == null) { Instance.Logger.LogError("Cabin Stove: no Al'Ankh stove to stand in either - a save holding a cabin stove will not load."); return null; }
            // Cloned under the inactive holder; SetActive(true) on the copy only matters once it
            // is cloned again into play.
            GameObject copy = UnityEngine.Object.Instantiate(donor, Holder(), false);
            copy.name = "cabin stove (stand-in)";
            copy.SetActive(true);
            copy.GetComponent<SaveablePrefab>().prefabIndex = StoveIndex;
            CabinStoveItem pipe = copy.AddComponent<CabinStoveItem>();
            pipe.length = StoveLooks.Default<float>(LookChimney);
            copy.AddComponent<StoveGuard>();
            Instance.Logger.LogError("Cabin Stove: our stove could not be built, so a plain Al'Ankh stove stands in under number "
                + StoveIndex + " - saves load, but the stoves look like Al'Ankh stoves. Put the 'cabinstove' file back beside BetterStoves.dll.");
            return copy;
        }

        /// <summary>
        /// Destroys the whole GameObject of each child collider, except colliders on the root or on
        /// or under a cook or fuel trigger. Returns the removed names for the log, or "none".
        /// </summary>
        private static string StripInheritedColliders(Transform root)
        {
            List<string> removed = new List<string>();
            // The array is collected before anything is destroyed; an entry whose parent went
            // first reads as null and is skipped by the check below.
            foreach (Collider col in root.GetComponentsInChildren<Collider>(true))
            {
                if (col == null || col.transform == root) continue;
                bool partOfAWorkingPiece = false;
                for (Transform t = col.transform; t != null && t != root; t = t.parent)
                    if (t.GetComponent<StoveCookTrigger>() != null || t.GetComponent<StoveFuelTrigger>() != null)
                    {
                        partOfAWorkingPiece = true;
                        break;
                    }
                if (partOfAWorkingPiece) continue;
                removed.Add(col.gameObject.name + (col.gameObject.CompareTag("ItemSubcollider") ? " (sub-collider)" : ""));
                UnityEngine.Object.DestroyImmediate(col.gameObject);
            }
            return removed.Count == 0 ? "none" : string.Join(", ", removed.ToArray());
        }

        /// <summary>
        /// Builds the template: clones the donor stove under the holder, strips foreign behaviours
        /// and inherited colliders, swaps in the bundle meshes and materials, sets up two pot
        /// places, moves the fire, smoke and light into the firebox, adds glowing coals and a door
        /// light, and fills CabinStoveItem. Returns null without a model or donor; other failures
        /// throw to AfterPopulate.
        /// </summary>
        private static GameObject BuildTemplate(PrefabsDirectory dir)
        {
            if (_pieces == null) return null;
            GameObject donor = Donor(dir);
            if (donor == null) { Instance.Logger.LogError("Cabin Stove: the game's Al'Ankh stove (107, stove_small_A) was not found."); return null; }
            MakeMaterials();
            GameObject copy = UnityEngine.Object.Instantiate(donor, Holder(), false);
            copy.name = ItemName;
            copy.SetActive(true);
            Transform root = copy.transform;
            string what = BetterStovesPlugin.StripForeignBehaviours(copy);
            if (what != "none") Instance.Logger.LogInfo("Cabin Stove: other mods' behaviours taken off the copy: " + what + ".");
            // The size is clamped again and stored in _scale for ScaledMesh, Add and
            // AfterInsertFuel.
            float S = Mathf.Clamp(StoveSize != null ? StoveSize.Value : 1f, 0.5f, 1.5f);
            // The root stays at scale 1; the size is applied to vertices and offsets instead.
            root.localScale = Vector3.one;
            _scale = S;
            ShipItemStove stove = copy.GetComponent<ShipItemStove>();
            // The stove component is also the ShipItem; value and mass come from the donor
            // unchanged and are only logged here.
            ShipItem item = stove;
            string keep = "donor '" + donor.name + "': value " + item.value + ", mass " + item.mass;
            item.name = ItemName;
            // The root draws the cabin_iron body in place of the donor's mesh.
            copy.GetComponent<MeshFilter>().sharedMesh = ScaledMesh("cabin_iron");
            copy.GetComponent<MeshRenderer>().sharedMaterials = new Material[] { _iron };
            // The donor's mesh collider is swapped for a single box.
            var oldMeshCollider = copy.GetComponent<MeshCollider>();
            if (oldMeshCollider != null) UnityEngine.Object.DestroyImmediate(oldMeshCollider);
            var col = copy.GetComponent<BoxCollider>();
            if (col == null) col = copy.AddComponent<BoxCollider>();
            Mesh cmesh = MeshOf("cabin_col");
            if (cmesh != null)
            {
                // The box takes the bounds of the bundle's cabin_col mesh, scaled; without it, a
                // 0.75 × 1.016 × 0.59 m box resting on the origin is used at size 1.
                col.center = cmesh.bounds.center * S;
                col.size = cmesh.bounds.size * S;
            }
            else
            {
                col.center = new Vector3(0f, 0.508f, 0f) * S;
                col.size = new Vector3(0.75f, 1.016f, 0.59f) * S;
            }

            // The fuel trigger's own cookTrigger field is used through reflection when set;
            // otherwise the first cook trigger under the root.
            StoveFuelTrigger stock = root.GetComponentInChildren<StoveFuelTrigger>(true);
            StoveCookTrigger cook = stock != null ? Traverse.Create(stock).Field("cookTrigger").GetValue<StoveCookTrigger>() : null;
            if (cook == null) cook = root.GetComponentInChildren<StoveCookTrigger>(true);
            // Every other cook trigger is destroyed, so one remains to be cloned.
            foreach (StoveCookTrigger other in root.GetComponentsInChildren<StoveCookTrigger>(true))
                if (other != cook) UnityEngine.Object.DestroyImmediate(other.gameObject);

            // The donor's extras child is removed.
            Transform stockExtras = root.Find("extras");
            if (stockExtras != null) UnityEngine.Object.DestroyImmediate(stockExtras.gameObject);
            // Runs after the cook-trigger cleanup, and pieces under the cook and fuel triggers
            // keep their colliders.
            string strippedColliders = StripInheritedColliders(root);

            // The second pot place is cloned from the first before either is placed; a donor with
            // no cook trigger throws here.
            StoveCookTrigger firstHolder = UnityEngine.Object.Instantiate(cook.gameObject, root).GetComponent<StoveCookTrigger>();
            Action<StoveCookTrigger, string, string> place = (ct, name, mark) =>
            {
                ct.gameObject.name = "cook place " + name;
                ct.transform.SetParent(root, false);
                // Marker position times size, raised by PotBottom: the fallback (0, 0.945, -0.12)
                // gives (0, 1.025, -0.12) at size 1 and (0, 0.836, -0.096) at size 0.8.
                ct.transform.localPosition = Mark(mark, new Vector3(0f, 0.945f, -0.12f)) * S + new Vector3(0f, PotBottom, 0f);
                ct.transform.localRotation = Quaternion.identity;
                // A flat 0.30 × 0.05 × 0.30 trigger box, scaled by size.
                ct.transform.localScale = new Vector3(0.30f, 0.05f, 0.30f) * S;
                ct.stove = stove;
                // Food and smoking state are cleared so neither place starts with the donor's
                // state.
                ct.currentFood = null;
                ct.smoking = false;
            };
            place(cook, "eye a", "cp_eye_a");
            place(firstHolder, "eye b", "cp_eye_b");
            // The stove's slot list becomes exactly these two places.
            stove.slots = new StoveCookTrigger[] { cook, firstHolder };

            // Brass is optional; the other pieces are always tried, and Add warns and returns null
            // for any that are missing.
            if (Piece("cabin_brass") != null) Add(root, "cabin_brass", _brass);
            Add(root, "cabin_wood", _wood);
            Add(root, "cabin_glass", _glass);
            Add(root, "cabin_firebox", _soot);
            Add(root, "cabin_grate", _pipe);
            if (Piece("cabin_rail") != null)
            {
                Transform rl = Add(root, "cabin_rail", _iron);
                // The rail is hidden at build time when the look is off; ApplyRail toggles it
                // later.
                if (rl != null && LookRail != null && !StoveLooks.Default<bool>(LookRail)) rl.gameObject.SetActive(false);
            }
            // Pipe and cap are handed to CabinStoveItem below.
            Transform pipe = Add(root, "cabin_pipe", _pipe);
            Transform cap = Add(root, "cabin_cap", _pipe);

            Light light = null;
            ParticleSystem fire = null, smoke = null;
            string fireKnobs = "";
            // The firebox centre, used for the fuel trigger, fire and coals.
            Vector3 firePos = Mark("cp_fire", new Vector3(0f, 0.375f, 0.020f)) * S;
            if (stock != null)
            {
                // The fuel trigger's private fields are read and written through reflection.
                Traverse t = Traverse.Create(stock);
                light = t.Field("light").GetValue<Light>();
                fire = t.Field("fireParticles").GetValue<ParticleSystem>();
                smoke = t.Field("smokeParticles").GetValue<ParticleSystem>();
                // Read before the next line replaces the field; Max keeps it at least 1.
                try { StockFuel = Mathf.Max(1, t.Field("maxFuel").GetValue<int>()); } catch (Exception) { }
                try { t.Field("maxFuel").SetValue(Firewood.Value); } catch (Exception) { }
                Transform lt = stock.transform;
                // The -90 degree turn about x points the trigger's local z up. With the unit box
                // centred at z = 0.5 and this scale, the fuel box rises 0.5 × size from the
                // firebox centre and is 0.5 × size wide and 0.36 × size deep.
                lt.localPosition = firePos;
                lt.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                lt.localScale = new Vector3(0.5f, 0.36f, 0.5f) * S;
                BoxCollider bc = stock.GetComponent<BoxCollider>();
                if (bc != null)
                {
                    bc.center = new Vector3(0f, 0f, 0.5f);
                    bc.size = Vector3.one;
                }
            }
            if (fire != null)
            {
                // The fire is moved to the root with plain rotation and scale, so it no longer
                // follows the trigger's turn and squash; its old settings go into the log first.
                fire.transform.SetParent(root, false);
                fire.transform.localRotation = Quaternion.identity;
                fire.transform.localScale = Vector3.one;
                fire.transform.localPosition = firePos + new Vector3(0f, -0.02f, -0.045f * S);
                ParticleSystem.MainModule m = fire.main;
                ParticleSystem.ShapeModule sh = fire.shape;
                fireKnobs = "fire was: size " + m.startSizeMultiplier.ToString("0.###") +
                    ", speed " + m.startSpeedMultiplier.ToString("0.###") +
                    ", life " + m.startLifetimeMultiplier.ToString("0.###") +
                    ", radius " + sh.radius.ToString("0.###") +
                    ", scaling " + m.scalingMode.ToString();
                // Flames shrink to match the firebox: at size 1, size × 0.9, speed × 0.8, lifetime
                // × 0.9 and emitter radius × 0.45.
                m.startSizeMultiplier *= 0.9f * S;
                m.startSpeedMultiplier *= 0.8f;
                m.startLifetimeMultiplier *= 0.9f;
                sh.radius *= 0.45f * S;
                ParticleSystem.ColorOverLifetimeModule col2 = fire.colorOverLifetime;
                // Only an enabled colour-over-lifetime is trimmed.
                if (col2.enabled) col2.color = TrimTail(col2.color);
            }

            string smokeNote = smoke != null ? "the Al'Ankh stove's own" : "none on the Al'Ankh stove";
            // When the donor has no smoke, the smoke of the fuel trigger on directory entry 105 is
            // cloned and written into our trigger's field, so the game's fuel code drives it.
            if (smoke == null && stock != null)
            {
                try
                {
                    GameObject aestrin = 105 < dir.directory.Length ? dir.directory[105] : null;
                    StoveFuelTrigger aestrinFuel = aestrin != null ? aestrin.GetComponentInChildren<StoveFuelTrigger>(true) : null;
                    ParticleSystem fromAestrin = aestrinFuel != null ? Traverse.Create(aestrinFuel).Field("smokeParticles").GetValue<ParticleSystem>() : null;
                    if (fromAestrin != null)
                    {
                        smoke = UnityEngine.Object.Instantiate(fromAestrin.gameObject, root).GetComponent<ParticleSystem>();
                        smoke.gameObject.name = "chimney smoke";
                        Traverse.Create(stock).Field("smokeParticles").SetValue(smoke);
                        smokeNote = "borrowed from the Aestrin stove";
                    }
                }
                catch (Exception e) { smokeNote = "could not be borrowed: " + e.Message; }
            }
            if (smoke != null)
            {
                smoke.transform.SetParent(root, false);
                smoke.transform.localRotation = Quaternion.identity;
                smoke.transform.localScale = Vector3.one;
                ParticleSystem.MainModule m = smoke.main;
                ParticleSystem.EmissionModule em = smoke.emission;
                m.startSizeMultiplier *= 1.6f;
                m.startLifetimeMultiplier *= 1.4f;
                // Emission is doubled from its constant value, so a curve-driven rate becomes a
                // plain constant.
                em.rateOverTime = em.rateOverTime.constant * 2f;
                // World space lets the puffs stay behind as the ship moves instead of travelling
                // with it.
                m.simulationSpace = ParticleSystemSimulationSpace.World;
            }

            Material coals = new Material(Shader.Find("Standard"));
            coals.color = new Color(0.07f, 0.02f, 0.01f);
            coals.SetFloat("_Metallic", 0f);
            coals.SetFloat("_Glossiness", 0.1f);
            // Emission set at runtime on Standard needs the _EMISSION keyword.
            coals.EnableKeyword("_EMISSION");
            coals.SetColor("_EmissionColor", new Color(1f, 0.32f, 0.06f) * 1.2f);
            coals.name = "cabin stove coals";
            // This later colour is the one kept and copied to CabinStoveItem below.
            coals.SetColor("_EmissionColor", new Color(1f, 0.42f, 0.14f) * 1.6f);
            GameObject clump = new GameObject("coals");
            clump.layer = root.gameObject.layer;
            clump.transform.SetParent(root, false);
            clump.transform.localPosition = firePos + new Vector3(0f, -0.05f * S, 0f);
            List<MeshRenderer> pieces = new List<MeshRenderer>();
            // A fixed seed gives the same coal heap on every build.
            System.Random rng = new System.Random(4421);
            // Eighty spheres: the first 50 form a bottom layer 0.018 to 0.030 up, the last 30 lie
            // on top 0.045 to 0.057 up, spread ±0.23 across and ±0.13 deep, all times size.
            for (int i = 0; i < 80; i++)
            {
                GameObject p = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                p.name = "coal";
                p.layer = root.gameObject.layer;
                var rcol = p.GetComponent<Collider>();
                // Sphere primitives come with a collider, which is removed so the coals add
                // nothing to physics.
                if (rcol != null) UnityEngine.Object.DestroyImmediate(rcol);
                p.transform.SetParent(clump.transform, false);
                float size = (0.035f + 0.035f * (float)rng.NextDouble());
                p.transform.localScale = new Vector3(size * (0.7f + 0.6f * (float)rng.NextDouble()),
                                                     size * (0.5f + 0.3f * (float)rng.NextDouble()),
                                                     size * (0.7f + 0.6f * (float)rng.NextDouble())) * S;
                bool onTop = i >= 50;
                p.transform.localPosition = new Vector3((-0.23f + 0.46f * (float)rng.NextDouble()) * S,
                                                        ((onTop ? 0.045f : 0.018f) + 0.012f * (float)rng.NextDouble()) * S,
                                                        (-0.13f + 0.26f * (float)rng.NextDouble()) * S);
                p.transform.localRotation = Quaternion.Euler((float)rng.NextDouble() * 40f - 20f,
                                                             (float)rng.NextDouble() * 180f,
                                                             (float)rng.NextDouble() * 40f - 20f);
                MeshRenderer mr = p.GetComponent<MeshRenderer>();
                mr.sharedMaterial = coals;
                // Shadows are off for each coal.
                mr.shadowCastingMode = ShadowCastingMode.Off;
                pieces.Add(mr);
            }
            MeshRenderer[] coalPieces = pieces.ToArray();

            Light glow = null;
            // The stock fire light becomes a short-range glow inside the firebox; a second light,
            // carrying hard shadows to 8 m, shines from the door mark. Both are made only when the
            // stock light exists; otherwise glow stays null.
            if (light != null)
            {
                Color glowCol = new Color(1.0f, 0.58f, 0.26f);
                light.color = glowCol;
                light.range = 1.3f * S;
                light.intensity = 1.7f;
                light.shadows = LightShadows.None;
                GameObject glowObj = new GameObject("door glow");
                glowObj.transform.SetParent(root, false);
                glowObj.transform.localPosition = Mark("cp_glow", new Vector3(0f, 0.580f, -0.390f)) * S;
                glow = glowObj.AddComponent<Light>();
                glow.type = LightType.Point;
                glow.color = glowCol;
                glow.range = 8f;
                glow.intensity = 1.5f;
                glow.shadows = LightShadows.Hard;
            }

            // StoveGuard is added to the template so each spawned copy carries it.
            copy.AddComponent<StoveGuard>();
            CabinStoveItem visual = copy.AddComponent<CabinStoveItem>();
            visual.pipe = pipe;
            visual.cap = cap;
            visual.smoke = smoke != null ? smoke.transform : null;
            visual.inside = light;
            visual.glow = glow;
            // 1.7 is the same intensity set on the inside light above.
            visual.insideFull = light != null ? light.intensity : 1.7f;
            visual.coals = coalPieces;
            // The full coal brightness is taken from the final emission colour.
            visual.coalsFull = coals.GetColor("_EmissionColor");
            // Without a pipe piece the base height falls back to 1.010 × size.
            visual.pipeBaseY = pipe != null ? pipe.localPosition.y : 1.010f * S;
            visual.pipeMeshLength = 1.0f * S;
            visual.length = StoveLooks.Default<float>(LookChimney);
            // Spawned copies save under StoveIndex.
            copy.GetComponent<SaveablePrefab>().prefabIndex = StoveIndex;

            Instance.Logger.LogInfo("Cabin Stove: built from the " + keep +
                " (kept: the Al'Ankh stove's value, mass, cooking and fuel); size " + S.ToString("0.00") +
                " (" + (0.75f * S).ToString("0.00") + " m wide, " + (0.93f * S).ToString("0.00") + " m to the top); " +
                "two pot places; inherited collider children stripped: " + strippedColliders + "; " +
                fireKnobs + "; smoke " + smokeNote + "; chimney " + visual.length.ToString("0.0") + " m; " +
                "collider = one box, centre " + col.center.ToString("F3") + " size " + col.size.ToString("F3") + "; " +
                "Unity " + Application.unityVersion + ", game " + Application.version + ".");
            return copy;
        }

        /// <summary>
        /// Cache of scaled meshes keyed by piece name, so pieces share one copy.
        /// </summary>
        private static Dictionary<string, Mesh> _scaled = new Dictionary<string, Mesh>();
        /// <summary>
        /// Set in BuildTemplate; 1 until then, which makes ScaledMesh return bundle meshes
        /// untouched.
        /// </summary>
        private static float _scale = 1f;

        private static Mesh ScaledMesh(string piece)
        {
            Mesh src = MeshOf(piece);
            // At size 1 the bundle mesh is used as it is; a null piece stays null.
            if (src == null || Mathf.Approximately(_scale, 1f)) return src;
            // An unreadable mesh's vertices cannot be reached, so it is used at model size while
            // Add still scales its position.
            if (!src.isReadable)
            {
                Instance.Logger.LogWarning("Cabin Stove: the bundle's '" + piece + "' is not readable, so the F1 size cannot be applied to it.");
                return src;
            }
            Mesh m;
            if (_scaled.TryGetValue(piece, out m) && m != null) return m;
            // The bundle mesh is copied and only the copy's vertices are scaled.
            m = UnityEngine.Object.Instantiate(src);
            m.name = src.name + " x" + _scale.ToString("0.00");
            Vector3[] vs = m.vertices;
            for (int i = 0; i < vs.Length; i++) vs[i] *= _scale;
            m.vertices = vs;
            // Bounds are rebuilt so culling and the collider code that reads bounds see the new
            // size.
            m.RecalculateBounds();
            _scaled[piece] = m;
            return m;
        }

        /// <summary>
        /// Shortens a flame colour gradient: the first half of its colours is spread over the whole
        /// lifetime, and alpha fades to zero by three quarters of life. Plain colour modes are
        /// returned unchanged.
        /// </summary>
        internal static ParticleSystem.MinMaxGradient TrimTail(ParticleSystem.MinMaxGradient g)
        {
            Func<Gradient, Gradient> cut = src =>
            {
                if (src == null) return null;
                Gradient dst = new Gradient();
                GradientColorKey[] ck = new GradientColorKey[5];
                GradientAlphaKey[] ak = new GradientAlphaKey[5];
                for (int i = 0; i < 5; i++)
                {
                    // Five keys at 0, 0.25, 0.5, 0.75 and 1 take the source colour at 0, 0.125,
                    // 0.25, 0.375 and 0.5.
                    float t = i / 4f;
                    Color c = src.Evaluate(t * 0.5f);
                    ck[i] = new GradientColorKey(c, t);
                }
                // Alpha keeps the source's values at 0, 0.15 and 0.3 (the last times 0.9), placed
                // at 0, 0.30 and 0.55, then holds zero from 0.75.
                ak[0] = new GradientAlphaKey(src.Evaluate(0f).a, 0f);
                ak[1] = new GradientAlphaKey(src.Evaluate(0.15f).a, 0.30f);
                ak[2] = new GradientAlphaKey(src.Evaluate(0.30f).a * 0.9f, 0.55f);
                ak[3] = new GradientAlphaKey(0f, 0.75f);
                ak[4] = new GradientAlphaKey(0f, 1f);
                dst.SetKeys(ck, ak);
                return dst;
            };
            if (g.mode == ParticleSystemGradientMode.Gradient) return new ParticleSystem.MinMaxGradient(cut(g.gradient));
            if (g.mode == ParticleSystemGradientMode.TwoGradients) return new ParticleSystem.MinMaxGradient(cut(g.gradientMin), cut(g.gradientMax));
            return g;
        }

        /// <summary>
        /// Makes a child object for a bundle piece on the root's layer, with the scaled mesh and
        /// the piece's rotation and scale, its position scaled by size. No collider is added.
        /// Returns null with a warning when the piece or mesh is missing.
        /// </summary>
        private static Transform Add(Transform root, string piece, Material mat)
        {
            Transform src = Piece(piece);
            Mesh mesh = ScaledMesh(piece);
            if (src == null || mesh == null) { Instance.Logger.LogWarning("Cabin Stove: piece '" + piece + "' is not in the bundle."); return null; }
            GameObject child = new GameObject(piece);
            child.layer = root.gameObject.layer;
            child.transform.SetParent(root, false);
            child.transform.localPosition = src.localPosition * _scale;
            child.transform.localRotation = src.localRotation;
            child.transform.localScale = src.localScale;
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = child.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            // The pane casts no shadow, so light from the fire passes the door.
            if (mat == _glass) r.shadowCastingMode = ShadowCastingMode.Off;
            return child.transform;
        }

        public static void AfterDrop(ShipItem __instance)
        {
            try
            {
                // Only items carrying CabinStoveItem report; any exception is swallowed so a drop
                // always completes.
                CabinStoveItem pipe = __instance != null ? __instance.GetComponent<CabinStoveItem>() : null;
                if (pipe != null) pipe.ReportDrop();
            }
            catch (Exception) { }
        }

        // A log in our stove may wait its turn behind the ones already burning.
        public static bool BeforeFuelUpdate(StoveFuel __instance, out float __state)
        {
            // -1 tells the postfix there is nothing to adjust.
            __state = -1f;
            try
            {
                // Logs not yet inserted, without a parent, or in a stove without CabinStoveItem
                // run the game's update untouched.
                if (__instance == null || !__instance.inserted || __instance.transform.parent == null) return true;
                if (__instance.transform.parent.GetComponent<CabinStoveItem>() == null) return true;
                ShipItem item = __instance.GetComponent<ShipItem>();
                StoveLogs.Set set = StoveLogs.Of<CSLog>(__instance.transform.parent, ref _logOrder);
                CSLog mine = __instance.GetComponent<CSLog>();
                // A log seen for the first time takes the next queue number, so logs put in
                // earlier are ahead of it.
                if (mine == null) { mine = __instance.gameObject.AddComponent<CSLog>(); mine.order = _logOrder = _logOrder + 1; }
                // Returning false skips the game's update for this frame, so a waiting log loses
                // no health; with LogsAtOnce at 1, any log with one log ahead of it waits.
                if (StoveLogs.Ahead(set, __instance, mine.order) >= (LogsAtOnce != null ? LogsAtOnce.Value : 1)) return false;
                // The health before the game's update is handed to the postfix through __state.
                __state = item != null ? item.health : -1f;
                return true;
            }
            catch (Exception) { return true; }
        }

        public static void AfterFuelUpdate(StoveFuel __instance, float __state)
        {
            try
            {
                // Nothing is done for skipped or foreign logs, or when no health was recorded.
                if (__state < 0f || __instance == null) return;
                ShipItem item = __instance.GetComponent<ShipItem>();
                // A log already burnt out is not given health back.
                if (item == null || item.health <= 0f) return;
                float lost = __state - item.health;
                if (lost <= 0f) return;

                // 200 is used when the log's starting fuel cannot be read.
                float initial = 200f;
                try { initial = StoveLogs.InitialFuel(__instance); } catch (Exception) { }
                // Stock burn time of a full load, at initial / 100 hours a log: 6 logs of 200 give
                // 12 hours.
                float burnHours = (Firewood != null ? Firewood.Value : 6) * initial / 100f;
                float load = LoadHours != null ? LoadHours.Value : 8f;
                // Share of each frame's loss handed back. With 12 stock hours and 24 wanted, scale
                // is 0.5 and the load lasts twice as long; when the wanted time is at or below the
                // stock time, scale is 0 and nothing is returned.
                float scale = Mathf.Clamp01(1f - burnHours / load);
                item.health += lost * scale;
            }
            catch (Exception) { }
        }

        public static void AfterInsertFuel(StoveFuelTrigger __instance, ShipItem item)
        {
            try
            {
                // Only acts when the log really went into a cabin stove, that is, it ended up
                // under the same parent as the trigger.
                if (item == null || __instance.transform.parent == null) return;
                if (__instance.transform.parent.GetComponent<CabinStoveItem>() == null) return;
                if (item.transform.parent != __instance.transform.parent) return;

                Transform stove = __instance.transform.parent;
                Vector3 at = __instance.transform.localPosition;
                // Slot offsets are multiplied by the stove size the template was built with.
                float idsize = _scale;

                // Nine log places relative to the fuel trigger: three on the floor, two at 0.09 m,
                // three at 0.175 m and one at 0.26 m, matching the largest Firewood setting.
                Vector3[] offsets = new Vector3[]
                {
                    new Vector3(0.00f, 0f, 0.000f),
                    new Vector3(0.02f, 0f, -0.115f),
                    new Vector3(-0.02f, 0f, 0.115f),
                    new Vector3(0.03f, 0.09f, -0.05f),
                    new Vector3(-0.04f, 0.09f, 0.06f),
                    new Vector3(0.00f, 0.175f, 0.005f),
                    new Vector3(0.05f, 0.175f, -0.09f),
                    new Vector3(-0.05f, 0.175f, 0.10f),
                    new Vector3(0.00f, 0.260f, 0.00f),
                };
                // Each slot's turn, so stacked logs do not lie perfectly parallel.
                Vector3[] turns = new Vector3[]
                {
                    new Vector3(0f, 0f, 0f),
                    new Vector3(0f, 10f, 0f),
                    new Vector3(0f, -8f, 0f),
                    new Vector3(4f, 35f, 0f),
                    new Vector3(-3f, -30f, 0f),
                    new Vector3(0f, 15f, 5f),
                    new Vector3(0f, -20f, 0f),
                    new Vector3(0f, 25f, 0f),
                    new Vector3(0f, 40f, 0f),
                };
                // When all nine are taken, the last slot is used again.
                int chosen = offsets.Length - 1;
                for (int i = 0; i < offsets.Length; i++)
                {
                    bool occupied = false;
                    foreach (StoveFuel f in stove.GetComponentsInChildren<StoveFuel>(true))
                    {
                        // A slot counts as taken when another inserted log sits within 0.04 × size
                        // of it; the new log itself is ignored.
                        if (f.transform == item.transform || !f.inserted) continue;
                        if ((f.transform.localPosition - (at + offsets[i] * idsize)).magnitude < 0.04f * idsize)
                        {
                            occupied = true;
                        }
                    }
                    if (!occupied)
                    {
                        chosen = i;
                        break;
                    }
                }
                // For example, with one log in slot 0 the next goes to (0.02, 0, -0.115) × size,
                // turned 10 degrees.
                item.transform.localRotation = Quaternion.Euler(turns[chosen]);
                item.transform.localScale = Vector3.one;
                item.transform.localPosition = at + offsets[chosen] * idsize;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Timer for shop placement: Update polls Due, Later defers a run and Now asks for one at
        /// once.
        /// </summary>
        private readonly ShopWatch _shops = new ShopWatch();
        /// <summary>
        /// Shop areas already handled, so each area gets one spot; Mark removes an area to have it
        /// redone.
        /// </summary>
        private readonly List<Transform> _shopsDone = new List<Transform>();
        /// <summary>
        /// Next time the three-second upkeep in Update runs.
        /// </summary>
        private float _nextShopCheck;
        /// <summary>
        /// Name given to our spot object and searched for to find it again.
        /// </summary>
        private const string SpotName = "cabin stove (shop spot)";

        void Start()
        {
            // Switching selling on asks for placement at once.
            try { SellAtStoveShops.SettingChanged += (s, a) => { if (SellAtStoveShops.Value) _shops.Now(); }; }
            catch (Exception) { }
        }

        void Update()
        {
            try
            {
                if (MarkSpot.Value)
                {
                    // The switch is turned off before marking, so a mark that throws does not
                    // repeat every frame.
                    MarkSpot.Value = false;
                    Mark();
                }
            }
            catch (Exception e) { Logger.LogWarning("Cabin Stove (mark): " + e.Message); }
            if (_shops.Due())
            {
                try
                {
                    // Placement waits five seconds while no template exists, and thirty after an
                    // error; nothing is scheduled while selling is off.
                    if (SellAtStoveShops.Value && _template != null) PlaceAtStoveShops();
                    else if (SellAtStoveShops.Value) _shops.Later(5f);
                }
                catch (Exception e)
                {
                    Logger.LogWarning("Cabin Stove (shop): " + e.Message);
                    _shops.Later(30f);
                }
            }
            // The rest runs at most once every three seconds.
            if (Time.time < _nextShopCheck) return;
            _nextShopCheck = Time.time + 3f;
            // Keeps our template at StoveIndex through BetterStovesPlugin, then reapplies glass
            // and rail to the template.
            BetterStovesPlugin.KeepInDirectory(StoveIndex, _template, "Cabin Stove");
            try { ApplyGlass(); } catch (Exception) { }
            try { ApplyRail(); } catch (Exception) { }
        }

        // The standing spot, and where it points: the way the player faces.
        private void Mark()
        {
            // The camera gives the standing point and facing; without a main camera nothing
            // happens.
            Camera cam = Camera.main;
            if (cam == null) return;
            Vector3 at = cam.transform.position;
            Vector3 fw = cam.transform.forward;
            // Facing is flattened to the horizontal.
            fw.y = 0f;
            Transform parent = null;
            const float ReachM = 60f;
            // The nearest stock stove spawner within 60 m picks the shop; its parent is the area
            // the spot is stored against.
            float nearest = ReachM;
            foreach (ShopItemSpawner s in FindObjectsOfType<ShopItemSpawner>())
            {
                if (s == null || s.itemPrefab == null || s.transform.parent == null) continue;
                SaveablePrefab sp = s.itemPrefab.GetComponent<SaveablePrefab>();
                if (sp == null || Array.IndexOf(StockStoves, sp.prefabIndex) < 0) continue;
                float d = Vector3.Distance(s.transform.position, at);
                if (d < nearest) { nearest = d; parent = s.transform.parent; }
            }
            if (parent == null)
            {
                Note("Stand near the stove seller to mark the spot.");
                return;
            }
            // The old spot and everything under it is destroyed below, so marking is refused while
            // a stove from that spot is held.
            foreach (Transform c in parent)
                if (c.name == SpotName)
                    foreach (ShipItem it in c.GetComponentsInChildren<ShipItem>(true))
                        if (it != null && it.held != null)
                        {
                            Note("Put the stove down first, then mark the spot.");
                            return;
                        }
            Vector3 foot = at;
            RaycastHit hit;
            // Ground is found by a ray from half a metre above the eye down 6 m, ignoring
            // triggers; otherwise 1.6 m below the eye is used.
            if (Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out hit, 6f, ~0, QueryTriggerInteraction.Ignore))
                foot = hit.point;
            else
                foot.y -= 1.6f;
            // Position and facing are kept in the area's frame, so the spot follows the shop
            // scenery wherever it sits.
            Vector3 local = parent.InverseTransformPoint(foot);
            // A facing of almost zero length, as when looking straight down, falls back to the
            // area's forward.
            float yaw = Quaternion.LookRotation(parent.InverseTransformDirection(fw.sqrMagnitude > 0.001f ? fw.normalized : Vector3.forward), Vector3.up).eulerAngles.y;
            SpotX.Value = local.x;
            SpotZ.Value = local.z;
            SpotYaw.Value = yaw;
            MarkedShop.Value = parent.name;
            UseMarked.Value = true;
            // Saved at once so the mark survives a restart.
            Config.Save();
            Logger.LogInfo("Cabin Stove: the spot marked at (" + local.x.ToString("0.00") + ", " + local.z.ToString("0.00")
                + ") in '" + parent.name + "', facing " + yaw.ToString("0") + " degrees.");
            // The old spot goes, the area is forgotten and placement is asked for at once, so the
            // new spot appears.
            foreach (Transform c in parent)
                if (c.name == SpotName) Destroy(c.gameObject);
            _shopsDone.Remove(parent);
            _shops.Now();
            Note("Cabin stove spot marked here.");
        }

        private static void Note(string s)
        {
            // The notification UI may not exist yet, so any exception is ignored.
            try { NotificationUi.instance.ShowNotification(s, 2f); }
            catch (Exception) { }
        }

        // Nothing is taken out of the shop: its own volume stretches to hold the spot.
        private void GrowShopTo(Vector3 p)
        {
            // A point already inside any shop volume needs nothing.
            if (InsideShop(p)) return;
            BoxCollider best = null;
            float bestGap = float.MaxValue;
            // Only enabled box colliders on shop areas count, the nearest within 25 m.
            foreach (ShopArea a in FindObjectsOfType<ShopArea>())
                foreach (BoxCollider b in a.GetComponents<BoxCollider>())
                {
                    if (b == null || !b.enabled) continue;
                    float gap = (b.ClosestPoint(p) - p).magnitude;
                    if (gap < bestGap)
                    {
                        bestGap = gap;
                        best = b;
                    }
                }
            if (best == null || bestGap > 25f)
            {
                Logger.LogWarning("Cabin Stove: the marked spot is not near a shop - the stove there would not be for sale.");
                return;
            }
            Vector3 local = best.transform.InverseTransformPoint(p);
            Vector3 mn = best.center - best.size * 0.5f;
            Vector3 mx = best.center + best.size * 0.5f;
            // One metre of world margin on x and z, turned into the box's local units by its
            // scale; y gets no margin.
            Vector3 margin = new Vector3(1f / Mathf.Max(0.01f, best.transform.lossyScale.x), 0f,
                                         1f / Mathf.Max(0.01f, best.transform.lossyScale.z));
            // The box grows to hold the point. For example, local x from -2 to 2 with the point at
            // 3 and scale 1 becomes -2 to 4, centre 1 and size 6.
            mn = Vector3.Min(mn, local - margin);
            mx = Vector3.Max(mx, local + margin);
            best.center = (mn + mx) * 0.5f;
            best.size = mx - mn;
            Logger.LogInfo("Cabin Stove: the shop volume stretched " + bestGap.ToString("0.0") + " m to take in the marked spot.");
        }

        /// <summary>
        /// Groups the stock stove spawners by parent area and, in each area not yet handled, adds
        /// one spawner for our template at the marked spot or at the first clear place beside the
        /// row.
        /// </summary>
        private void PlaceAtStoveShops()
        {
            // Destroyed areas compare equal to null and are dropped.
            _shopsDone.RemoveAll(t => t == null);
            Dictionary<Transform, List<Transform>> areas = new Dictionary<Transform, List<Transform>>();
            foreach (ShopItemSpawner s in FindObjectsOfType<ShopItemSpawner>())
            {
                if (s == null || s.itemPrefab == null || s.transform.parent == null) continue;
                SaveablePrefab p = s.itemPrefab.GetComponent<SaveablePrefab>();
                if (p == null || Array.IndexOf(StockStoves, p.prefabIndex) < 0) continue;
                List<Transform> spots;
                if (!areas.TryGetValue(s.transform.parent, out spots)) areas[s.transform.parent] = spots = new List<Transform>();
                spots.Add(s.transform);
            }
            foreach (KeyValuePair<Transform, List<Transform>> kv in areas)
            {
                Transform area = kv.Key;
                // The area is recorded before any checks, so an area with no room is not tried
                // again until a mark clears it.
                if (_shopsDone.Contains(area)) continue;
                _shopsDone.Add(area);
                bool ours = false;
                // An area that already has our spot is skipped.
                foreach (Transform c in area)
                    if (c.name == SpotName) { ours = true; break; }
                if (ours) continue;

                // Sorting by name picks the same first and second spawner every time; the row runs
                // from second to first and on past first, or along first's right when there is one
                // spawner.
                kv.Value.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
                Transform first = kv.Value[0];
                Transform second = kv.Value.Count > 1 ? kv.Value[1] : null;
                Vector3 along = second != null ? (first.position - second.position) : first.right;
                along.y = 0f;
                if (along.sqrMagnitude < 0.0001f) along = Vector3.right;
                along.Normalize();
                // Horizontal, at right angles to the row.
                Vector3 side = Vector3.Cross(Vector3.up, along);

                // Every spawner in the area except first and second must stay at least 1.1 m away
                // horizontally, and the ground must pass OpenGround.
                List<Vector3> others = new List<Vector3>();
                foreach (ShopItemSpawner s in area.GetComponentsInChildren<ShopItemSpawner>(true))
                    if (s != null && s.transform != first && s.transform != second)
                        others.Add(s.transform.position);
                Func<Vector3, bool> clear = (c =>
                {
                    foreach (Vector3 o in others)
                    {
                        Vector3 d = o - c;
                        d.y = 0f;
                        if (d.sqrMagnitude < 1.1f * 1.1f) return false;
                    }
                    return OpenGround(c, first.rotation);
                });
                Vector3 chosen = Vector3.zero;
                bool found = false;
                float offset = 0f;
                Quaternion face = first.rotation;
                // The mark wins: where and which way the player stood in the shop.
                if (UseMarked.Value && area.name == MarkedShop.Value)
                {
                    // The stored point in the area's frame; height comes from a ray from 3 m above
                    // down 8 m, or from first's height. The shop volume is stretched to hold it
                    // and the clearance test is not applied.
                    chosen = area.TransformPoint(new Vector3(SpotX.Value, 0f, SpotZ.Value));
                    RaycastHit mh;
                    chosen.y = Physics.Raycast(chosen + Vector3.up * 3f, Vector3.down, out mh, 8f, ~0, QueryTriggerInteraction.Ignore)
                        ? mh.point.y : first.position.y;
                    face = area.rotation * Quaternion.Euler(0f, SpotYaw.Value, 0f);
                    GrowShopTo(chosen);
                    found = true;
                }
                // Tries ShopAlong, then 0.5 m steps up to 3 m further out past the first stove:
                // with 1.2 that is 1.2, 1.7, 2.2 and so on.
                for (float o = ShopAlong.Value; o <= ShopAlong.Value + 3.0f && !found; o += 0.5f)
                {
                    Vector3 c = first.position + along * o + side * ShopSide.Value;
                    if (InsideShop(c) && clear(c)) { chosen = c; found = true; offset = o; }
                }
                // Then the same steps out from the other end of the row, recorded as a negative
                // offset.
                for (float o = ShopAlong.Value; o <= ShopAlong.Value + 3.0f && !found; o += 0.5f)
                {
                    Vector3 c = (second != null ? second.position : first.position) - along * o + side * ShopSide.Value;
                    if (InsideShop(c) && clear(c)) { chosen = c; found = true; offset = -o; }
                }
                string shopName = ShopName(area);
                RaycastHit ground;
                // The spot drops to the ground only if the ray's hit is no more than 0.30 m above
                // it, so a shelf overhead is not used; it sits 5 mm above the hit.
                if (found && Physics.Raycast(chosen + Vector3.up * 1.5f, Vector3.down, out ground, 6f, ~0, QueryTriggerInteraction.Ignore) && ground.point.y < chosen.y + 0.30f)
                    chosen.y = ground.point.y + 0.005f;
                if (!found)
                {
                    Logger.LogWarning("Cabin Stove: no clear place along the stove row at " + shopName + " lies inside the shop - not selling there. Change 'Spot along the stove row' or 'Spot sideways' in F1, or mark a spot.");
                    continue;
                }
                // An invisible holder: the renderer is switched off, so only the spawner matters.
                GameObject spotObj = new GameObject(SpotName);
                spotObj.transform.SetParent(area, false);
                // Takes the stock spot's scale, so the stove spawns at the same scale as the stock
                // ones.
                spotObj.transform.localScale = first.localScale;
                spotObj.transform.position = chosen;
                spotObj.transform.rotation = face;
                spotObj.AddComponent<MeshFilter>();
                spotObj.AddComponent<MeshRenderer>().enabled = false;
                ShopItemSpawner spawn = spotObj.AddComponent<ShopItemSpawner>();
                spawn.itemPrefab = _template;
                // Multiplier 1 leaves the price at the item's value, which was kept from the donor
                // stove.
                spawn.priceMult = 1f;
                // Night availability is copied from the stock spot.
                spawn.availableAtNight = first.GetComponent<ShopItemSpawner>().availableAtNight;
                Logger.LogInfo("Cabin Stove: spot scale " + spotObj.transform.lossyScale.ToString("F2")
                    + " (the stock spot's " + first.lossyScale.ToString("F2") + ", its parent's "
                    + area.lossyScale.ToString("F2") + ").");
                Logger.LogInfo("Cabin Stove: a cabin stove spot set inside the shop at " + shopName + ", "
                    + (offset == 0f && UseMarked.Value ? "at the marked spot" : Mathf.Abs(offset).ToString("0.0") + " m " + (offset >= 0f ? "past" : "before") + " the stock stoves")
                    + " (" + kv.Value.Count + " stove spot(s) there).");
            }
        }

        private static bool OpenGround(Vector3 at, Quaternion rot)
        {
            // Half extents of a 0.76 × 0.94 × 0.62 m box at size 1, times the live size setting.
            Vector3 half = new Vector3(0.38f, 0.47f, 0.31f) * (StoveSize != null ? StoveSize.Value : 1f);
            // The box is lifted so its bottom sits PotBottom above the spot; any non-trigger
            // collider reaching higher than 0.12 m above the spot blocks it, so a floor beneath
            // does not.
            foreach (Collider c in Physics.OverlapBox(at + Vector3.up * (half.y + PotBottom), half, rot, ~0, QueryTriggerInteraction.Ignore))
                if (c != null && c.bounds.max.y >= at.y + 0.12f) return false;
            return true;
        }

        private static string ShopName(Transform parent)
        {
            // Climbs to the first ancestor named like an island or containing Shipyard, for the
            // log; otherwise the area's own name.
            for (Transform t = parent; t != null; t = t.parent)
                if (t.name.StartsWith("island") || t.name.Contains("Shipyard")) return t.name;
            return parent.name;
        }

        /// <summary>
        /// True when the point lies in any enabled collider of any shop area.
        /// </summary>
        private static bool InsideShop(Vector3 p)
        {
            foreach (ShopArea a in FindObjectsOfType<ShopArea>())
                foreach (Collider b in a.GetComponents<Collider>())
                {
                    if (b == null || !b.enabled) continue;
                    // ClosestPoint does not work on non-convex mesh colliders, so their bounding
                    // box is used instead.
                    if (b is MeshCollider && !((MeshCollider)b).convex)
                    {
                        if (b.bounds.Contains(p)) return true;
                        continue;
                    }
                    // ClosestPoint returns the point itself when it lies inside, so a distance of
                    // almost zero means inside.
                    if ((b.ClosestPoint(p) - p).sqrMagnitude < 0.000001f) return true;
                }
            return false;
        }

        /// <summary>
        /// Prefab indexes whose shop spawners count as the stock stove row, for both Mark and
        /// PlaceAtStoveShops.
        /// </summary>
        private static readonly int[] StockStoves = { AlAnkhStove };
    }
}
