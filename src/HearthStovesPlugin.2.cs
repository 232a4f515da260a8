/*
 * Builds two extra kitchen-range prefabs at run time by copying the stock stove found at prefab
 * index 105 (or any entry named stove_small_M), stripping it, and rebuilding it with meshes and
 * pictures from an asset bundle. It then seats the copies in the game's prefab directory at two
 * fixed save numbers. Awake binds the settings, loads the bundle and installs Harmony patches on
 * directory population, stove heat, stove clicks, fuel updates, fuel insertion, pickup and food
 * placement, so these ranges cook in three slots, burn logs in turn and seat food. Update polls
 * two per-kind switches for marking and removing shop spots, and every three seconds rescans the
 * shops to add spawner spots for each range and its copper boilers. The static Kind objects carry
 * all per-range settings, the built template and the shops already handled; the static materials
 * are made once and need the picture table that LoadBundle fills.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BetterStoves
{
    // Two kitchen ranges for the ships: the CAMBOOSE, a camp range, and the BRICK GALLEY, the
    // grand range. Both are built at run time from the game's Aestrin stove and the pieces in
    // the bundle 'hearthstoves' beside the dll. They cook in three places - the well, the eye
    // and the oven - burn their logs one after another, and are put out for sale beside the
    // stock stoves, or at a spot marked in a port shop, with copper boilers beside them.
    public class HearthStovesPlugin : MonoBehaviour
    {
        /// <summary>
        /// The Harmony id used in Awake; every patch below is registered under this one instance.
        /// </summary>
        public const string Guid = "com.alsatra.sailwind.betterstoves.hearth";

        // Save numbers in the game's prefab directory.
        internal const int CambooseIndex = 32705;
        /// <summary>
        /// BeforePopulate grows the directory only to GalleyIndex + 1, so this must stay the higher
        /// of the two save numbers or the camboose's slot could lie past the end of the array.
        /// </summary>
        internal const int GalleyIndex = 32706;
        /// <summary>
        /// Used both as the donor stove's directory index and, with the two below, as the prefab
        /// numbers matched against shop spawners to find the rows each range is sold beside.
        /// </summary>
        private const int AestrinStove = 105;
        private const int EmeraldStove = 106;
        private const int AlAnkhStove = 107;
        private const string BundleFile = "hearthstoves";
        /// <summary>
        /// Reused as a height and a gloss: the eye trigger is lifted by it, OpenGround raises its
        /// test box by it, and MakeMaterials passes it as the three clay bricks' glossiness.
        /// </summary>
        private const float PotBottom = 0.08f;
        /// <summary>
        /// The galley's collider is shortened by this much and the galley is set this much lower in
        /// shops, so the box bottom still meets the floor; WireScreenTexture also uses it as the
        /// brightness between wires.
        /// </summary>
        private const float Bed = 0.025f;
        internal static HearthStovesPlugin Instance;
        /// <summary>
        /// Set in Awake before any patch is installed, so the static patch methods always find a
        /// logger.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Every entry is bound into the shared BetterStovesPlugin config file, under each kind's
        /// own section.
        /// </summary>
        private ConfigFile Config
        {
            get { return BetterStovesPlugin.Cfg; }
        }

        private ManualLogSource Logger
        {
            get { return BetterStovesPlugin.Log; }
        }

        // One kind per range. Only the numbers differ.
        public class Kind
        {
            public string name;             // "Camboose" / "Brick Galley"
            public string section;
            public string itemName;
            public string modelName;        // the bundle's model: camboose_pieces / brickgalley_pieces
            public string piecePrefix;
            /// <summary>
            /// Name of the spawner child added to a shop; PlaceAtStoveShops skips a shop that
            /// already has a child of this name, and ClearSpots and the mark switches find it by
            /// this name.
            /// </summary>
            public string spotName;
            /// <summary>
            /// Both the prefab directory slot the template is seated in and the prefabIndex written
            /// on the template's SaveablePrefab.
            /// </summary>
            public int index;
            public int[] stockStoves;       // the stock stoves it is sold beside
            public float mass;
            /// <summary>
            /// Feeds OpenGround's overlap box, the corner probes in StandOnFeet and the galley
            /// placement, and the boilers' distance from the stove.
            /// </summary>
            public Vector3 half;            // half the size of its footprint and height
            public float fireSize;
            public float insideRange, insideIntensity, glowRange, glowIntensity;
            public bool coals;              // red-hot coals under the pot - the galley's
            public Vector3 fuelScale;
            public ConfigEntry<int> Price;
            public ConfigEntry<int> Firewood, LogsAtOnce, BoilersForSale;
            public ConfigEntry<float> Chimney, LoadHours, ShopAlong, ShopSide, SpotX, SpotZ, SpotYaw, SpotY;
            public ConfigEntry<bool> Sell, MarkSpot, UseMarked, RemoveSpot;
            public ConfigEntry<string> MarkedShop, BoilerSide, Marks;
            internal StoveLooks.Look LookChimney;
            /// <summary>
            /// Shops PlaceAtStoveShops has already handled; a shop is taken off again when no place
            /// was found or a mark changes, so the next scan retries it.
            /// </summary>
            public readonly List<Transform> shopsDone = new List<Transform>();
            public GameObject template, pieces;
            public bool gaveUp;
        }
        internal static Kind Camboose, Galley;
        /// <summary>
        /// Only assigned in Awake; Bind, LoadBundle, AfterPopulate and Update all walk this array,
        /// so it must be set before LoadBundle runs.
        /// </summary>
        internal static Kind[] Kinds;

        // The brick galley's own looks, switchable in F1.
        internal static ConfigEntry<bool> BackSplash;
        internal static ConfigEntry<string> SideSplash;
        internal static ConfigEntry<float> SootOnBricks;
        internal static StoveLooks.Look LookBack;
        internal static StoveLooks.Look LookSides;
        internal static StoveLooks.Look LookSoot;

        private static Transform _holder;
        /// <summary>
        /// True while AfterPopulate calls PopulateShipItems a second time, so the postfix does not
        /// recurse into itself.
        /// </summary>
        private static bool _repopulating;
        /// <summary>
        /// Time.time of the next shop scan; ClearSpots sets it to zero to force a scan on the next
        /// Update, and a failed scan pushes it 30 s ahead.
        /// </summary>
        private float _nextShopCheck;
        /// <summary>
        /// Keys are the shop's port name with the kind's name appended, so the "no clear place"
        /// warning is logged once per shop and kind until ClearSpots resets it.
        /// </summary>
        private readonly HashSet<string> _refused = new HashSet<string>();

        // ---- the bundle ----------------------------------------------------------------------
        private static AssetBundle _bundle;

        // ---- the brick and the cast iron -----------------------------------------------------
        // A tiling grime texture: soft patches, and specks and stains over them if asked.
        internal static Texture2D GrimeTexture(int n, int seed, float stain = 1f, bool spots = true)
        {
            // Seeded, so the same seed always gives the same texture; the bricks use 1750 and the
            // copper 1777.
            var rnd = new System.Random(seed);
            const int cells = 8;                        // low-frequency patches, 64 px across at 512
            // Nine by nine values for eight cells, so the cell at index 7 still has a right and a
            // lower neighbour to blend towards.
            var cell = new float[cells + 1, cells + 1];
            for (int j = 0; j <= cells; j++)
                for (int i = 0; i <= cells; i++)
                    cell[i, j] = (float)rnd.NextDouble();
            for (int k = 0; k <= cells; k++)            // wrap it so the texture tiles
            {
                // Copying the first row and column onto the last makes the value at x = n equal
                // the value at x = 0, so the edges meet when the texture repeats.
                cell[k, cells] = cell[k, 0];
                cell[cells, k] = cell[0, k];
            }
            var grain = new float[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Example at n = 512: x = 100 gives fx = 1.5625, so ix = 1 and tx = 0.5625,
                    // which the smoothstep below turns into about 0.593.
                    float fx = (float)x * cells / n, fy = (float)y * cells / n;
                    int ix = (int)fx, iy = (int)fy;
                    float tx = fx - ix, ty = fy - iy;
                    tx = tx * tx * (3 - 2 * tx); ty = ty * ty * (3 - 2 * ty);   // smooth, no sharp
                    float v = Mathf.Lerp(Mathf.Lerp(cell[ix, iy], cell[ix + 1, iy], tx),   // edges at the patch joins
                                         Mathf.Lerp(cell[ix, iy + 1], cell[ix + 1, iy + 1], tx), ty);
                    // The base shade stays between 0.86 and 1.0, so the patches are faint before
                    // the specks darken them.
                    grain[y * n + x] = 0.86f + 0.14f * v;
                }
            // The first 60 marks are broad stains, radius 6 to 20 px at strength 0.12 to 0.24; the
            // other 840 are specks, radius 1 to 4 px at 0.25 to 0.6; stain scales every strength,
            // capped at 0.9.
            for (int s = 0; spots && s < 900; s++)      // specks and stains, darker by default
            {
                int cx = rnd.Next(n), cy = rnd.Next(n);
                float r = s < 60 ? 6f + 14f * (float)rnd.NextDouble() : 1f + 3f * (float)rnd.NextDouble();
                float strength = s < 60 ? 0.12f + 0.12f * (float)rnd.NextDouble() : 0.25f + 0.35f * (float)rnd.NextDouble();
                strength = Mathf.Min(0.9f, strength * stain);
                int reach = Mathf.CeilToInt(r);
                for (int dy = -reach; dy <= reach; dy++)
                    for (int dx = -reach; dx <= reach; dx++)
                    {
                        // Distance from the mark's centre as a fraction of its radius; pixels of
                        // the square beyond the circle are skipped.
                        float rr2 = Mathf.Sqrt(dx * dx + dy * dy) / r;
                        if (rr2 > 1f)
                            continue;
                        // The double modulo wraps negative offsets too: with n = 512, cx + dx = -3
                        // gives (-3 + 512) % 512 = 509, so marks near an edge continue on the
                        // opposite side.
                        int x = ((cx + dx) % n + n) % n, y = ((cy + dy) % n + n) % n;
                        // At the centre the pixel loses the full strength; towards the rim the
                        // darkening falls to nothing along 1 - r².
                        grain[y * n + x] *= 1f - strength * (1f - rr2 * rr2);   // darker, bleeding into the surface
                    }
            }
            // Built with mipmaps; Apply(true, false) then regenerates them from the pixels and
            // leaves the texture readable.
            var tex = new Texture2D(n, n, TextureFormat.RGB24, true) { wrapMode = TextureWrapMode.Repeat };
            tex.name = "hearth grime";
            var pix = new Color[n * n];
            for (int i = 0; i < n * n; i++)
            {
                float g = grain[i];
                // Green and blue are scaled down slightly, so every grey comes out a little warm.
                pix[i] = new Color(g, g * 0.985f, g * 0.96f);   // soot discolours a touch warm
            }
            tex.SetPixels(pix);
            tex.Apply(true, false);
            return tex;
        }

        // ---- lifecycle ------------------------------------------------------------------------
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // Each range's fixed numbers are set here; the configured ones are bound in Bind right
            // after, so the Kinds array must exist first.
            Camboose = new Kind
            {
                name = "Camboose", section = "Camboose", itemName = "camboose",
                modelName = "camboose_pieces", piecePrefix = "camboose_", spotName = "camboose (shop spot)",
                index = CambooseIndex, stockStoves = new[] { AlAnkhStove, EmeraldStove },
                mass = 150f, half = new Vector3(0.55f, 0.35f, 0.5f),
                fireSize = 0.45f, insideRange = 0.5f, insideIntensity = 0.8f,
                glowRange = 4f, glowIntensity = 0.6f, coals = false,
                fuelScale = new Vector3(0.36f, 0.30f, 0.26f)
            };
            Galley = new Kind
            {
                name = "Brick Galley", section = "Brick Galley", itemName = "brick galley",
                modelName = "brickgalley_pieces", piecePrefix = "galley_", spotName = "brick galley (shop spot)",
                index = GalleyIndex, stockStoves = new[] { AestrinStove, EmeraldStove },
                mass = 600f, half = new Vector3(0.66f, 0.50f, 0.52f),
                fireSize = 1.0f, insideRange = 1.6f, insideIntensity = 1.7f,
                glowRange = 8f, glowIntensity = 1.8f, coals = true,
                fuelScale = new Vector3(0.40f, 0.34f, 0.40f)
            };
            Kinds = new[] { Camboose, Galley };

            // Arguments are price, chimney length, firewood count, load hours and distance along
            // the row, plus the text naming where it is sold.
            Bind(Camboose, 4000, 0.8f, 6, 12f, 3.5f,
                "Gold Rock and Dragon Cliffs, beside the stock Al'Ankh and Emerald stoves");
            Bind(Galley, 5000, 1f, 12, 24f, 5.5f, "the Fort and Dragon Cliffs, beside the stock Aestrin and Emerald stoves");
            // The brick galley's own bricks and soot, switchable in F1.
            BackSplash = Config.Bind("Brick Galley", "Brick back splash", false,
                "A brick wall from the block up to the hood across the back. Changes at once: within 2 m of a stove you own, that stove only; anywhere else, every stove not set by hand and the ones for sale.");
            SideSplash = Config.Bind("Brick Galley", "Brick side splashes", "none",
                new ConfigDescription("Short brick wings up to the hood at the back corners: none, left, right or both (left and right as you face the stove). Changes at once: within 2 m of a stove you own, that stove only; anywhere else, every stove not set by hand and the ones for sale.", new AcceptableValueList<string>("none", "left", "right", "both")));
            SootOnBricks = Config.Bind("Brick Galley", "Soot on the bricks", 1f,
                new ConfigDescription("How dark the smoke residue over the arch and on the splashes is: 1 = as made, 0 = clean bricks. Changes at once: within 2 m of a stove you own, that stove only; anywhere else, every stove not set by hand and the ones for sale.", new AcceptableValueRange<float>(0f, 1f)));
            // Limits the galley's three look settings to HearthItem components whose kind is the
            // galley, so the camboose ignores them.
            Func<Component, bool> isGalley = c => c is HearthItem hi && hi.kind == Galley;
            LookBack = StoveLooks.Add(Config, BackSplash, "galley.back", "brick galley's back splash", typeof(HearthItem), isGalley);
            LookSides = StoveLooks.Add(Config, SideSplash, "galley.sides", "brick galley's side splashes", typeof(HearthItem), isGalley);
            LookSoot = StoveLooks.Add(Config, SootOnBricks, "galley.soot", "brick galley's soot", typeof(HearthItem), isGalley);
            LoadBundle();

            // All patches share one try: if one target method cannot be found, the ones after it
            // are not applied and the error is logged.
            try
            {
                var harmony = new Harmony(Guid);
                // The prefix makes room in the directory array and the postfix seats the two
                // templates in it.
                harmony.Patch(AccessTools.Method(typeof(PrefabsDirectory), "PopulateShipItems"),
                    prefix: new HarmonyMethod(typeof(HearthStovesPlugin), "BeforePopulate"),
                    postfix: new HarmonyMethod(typeof(HearthStovesPlugin), "AfterPopulate"));
                // Returns false for hearth stoves, so the game's own AddHeat is skipped for them.
                harmony.Patch(AccessTools.Method(typeof(ShipItemStove), "AddHeat"),
                    prefix: new HarmonyMethod(typeof(HearthStovesPlugin), "BeforeAddHeat"));
                harmony.Patch(AccessTools.Method(typeof(ShipItemStove), "OnItemClick"),
                    prefix: new HarmonyMethod(typeof(HearthStovesPlugin), "BeforeStoveClick"));
                harmony.Patch(AccessTools.Method(typeof(StoveFuel), "Update"),
                    prefix: new HarmonyMethod(typeof(HearthStovesPlugin), "BeforeFuelUpdate"),
                    postfix: new HarmonyMethod(typeof(HearthStovesPlugin), "AfterFuelUpdate"));
                harmony.Patch(AccessTools.Method(typeof(StoveFuelTrigger), "InsertFuel"),
                    postfix: new HarmonyMethod(typeof(HearthStovesPlugin), "AfterInsertFuel"));
                // Harmony runs prefixes with higher priority first; 800 is Harmony's
                // Priority.First, so this swap of the picked-up item happens before other mods'
                // pickup prefixes.
                harmony.Patch(AccessTools.Method(typeof(GoPointer), "PickUpItem"),
                    prefix: new HarmonyMethod(typeof(HearthStovesPlugin), "BeforePickUp") { priority = 800 });
                harmony.Patch(AccessTools.Method(typeof(CookableFood), "UpdatePosition"),
                    postfix: new HarmonyMethod(typeof(HearthStovesPlugin), "AfterFoodSeat"));
                Logger.LogInfo("Hearth stoves: armed (save numbers " + CambooseIndex + " camboose, " + GalleyIndex + " brick galley).");
            }
            catch (Exception e)
            {
                Logger.LogError("Hearth stoves: could not patch the game - " + e);
            }
        }

        private void Bind(Kind k, int price, float chimney, int logs, float hours, float along, string where)
        {
            // Only read when BuildTemplate copies it onto the template's value, so a change
            // applies after a restart.
            k.Price = Config.Bind(k.section, "Price", price, "Before the local rate (read when the game starts).");
            k.Chimney = Config.Bind(k.section, "Chimney length (m)", chimney,
                new ConfigDescription("How tall the pipe stands above the trunk. Changes at once: within 2 m of a stove you own, that stove only; anywhere else, every stove not set by hand and the ones for sale.", new AcceptableValueRange<float>(0.2f, 3.5f)));
            // The key is the section lower-cased with spaces turned to underscores: "Brick Galley"
            // gives "brick_galley.chimney".
            k.LookChimney = StoveLooks.Add(Config, k.Chimney, k.section.ToLowerInvariant().Replace(' ', '_') + ".chimney",
                k.name.ToLowerInvariant() + "'s chimney", typeof(HearthItem),
                c => c is HearthItem hi && hi.kind == k);
            // Written into the fuel trigger's maxFuel when the template is built, and used again
            // by AfterFuelUpdate to work out how long a full load should last.
            k.Firewood = Config.Bind(k.section, "Firewood it holds", logs,
                new ConfigDescription("Pieces of firewood the firebox takes, read when the game starts.", new AcceptableValueRange<int>(3, 24)));
            // Together with Firewood this sets how much of each frame's burn AfterFuelUpdate gives
            // back to the log.
            k.LoadHours = Config.Bind(k.section, "Hours a full load burns", hours,
                new ConfigDescription("How long a full load of logs lasts, in game hours, burnt one after another. The heat on the pots is the same.", new AcceptableValueRange<float>(3f, 48f)));
            // Compared in BeforeFuelUpdate against the count of earlier logs still burning.
            k.LogsAtOnce = Config.Bind(k.section, "Logs burning at once", 1,
                new ConfigDescription("How many logs burn at the same time; the rest wait their turn. The pots get a full stock stove's heat either way, so this only sets how fast the wood goes: 1 = a load that lasts longest; 3 = wood burnt as fast as on the game's stoves.", new AcceptableValueRange<int>(1, 3)));
            k.Sell = Config.Bind(k.section, "Sell at the stove sellers", true,
                "Put one out for sale at " + where + ", with copper boilers beside it.");
            // PlaceAtStoveShops caps the count at two and places none where the shop already has
            // boiler spots.
            k.BoilersForSale = Config.Bind(k.section, "Boilers for sale", 1,
                new ConfigDescription("How many copper boilers stand for sale beside it (none where the galley range, or another stove with a well, already sells them).", new AcceptableValueRange<int>(0, 4)));
            k.BoilerSide = Config.Bind(k.section, "Boilers beside it on the", "right",
                new ConfigDescription("Which side of the stove its boilers stand on, as you face its doors (Mara, 22 Oct: the Gold Rock camboose's boiler was in the wall).", new AcceptableValueList<string>("right", "left")));
            k.ShopAlong = Config.Bind(k.section, "Spot along the stove row (m)", along, "How far past the end stock stove its spot is, along the same row. Move it if it lands in something.");
            k.ShopSide = Config.Bind(k.section, "Spot sideways (m)", 0f, "Moves its spot sideways off the row, in metres.");
            k.MarkSpot = Config.Bind(k.section, "Mark the spot where I stand", false,
                "Switch on while standing in a port shop where it should stand for sale, facing the way its front should face. This port's spot moves there at once and the switch goes off again; spots marked in other ports stay as they are. Any port with a shop will do, not only one that sells stoves.");
            k.RemoveSpot = Config.Bind(k.section, "Remove the marked spot at this port", false,
                "Switch on in a port where you marked one: that mark and its stove for sale go. Where the port sells stock stoves, the stove goes back to its own place along their row; elsewhere it is no longer sold there. The switch goes off again.");
            // The ports each range is sold in at first: shop, x, height, z and facing for each.
            string marks0 = k == Camboose
                ? "island 1 A (gold rock) scenery|1529.661|7.497|-389.201|232.7;island 9 E (dragon cliffs) scenery|-88.399|3.606|-540.607|130.4"
                : k == Galley
                    ? "island 15 M (Fort) scenery|-20.661|-999|63.159|25;island 9 E (dragon cliffs) scenery|-87.289|3.606|-538.766|133.9"
                    : "";
            // Read and written by PortMarks; MarkSpot and RemoveSpotHere change it and save the
            // file at once.
            k.Marks = Config.Bind(k.section, "Marked spots", marks0,
                "One for each port it was marked in, kept by the two switches above.");
            // Retired settings, hidden from the config menu, kept so older saved values carry over.
            var hidden = new System.ComponentModel.BrowsableAttribute(false);
            // Hidden from the config menu through the Browsable(false) attribute in the
            // ConfigDescription tags.
            k.UseMarked = Config.Bind(k.section, "Use the marked spot", false, new ConfigDescription("Old single mark, carried into Marked spots.", null, hidden));
            k.MarkedShop = Config.Bind(k.section, "Marked spot shop", "", new ConfigDescription("Old single mark.", null, hidden));
            k.SpotX = Config.Bind(k.section, "Marked spot x", 0f, new ConfigDescription("Old single mark.", null, hidden));
            k.SpotZ = Config.Bind(k.section, "Marked spot z", 0f, new ConfigDescription("Old single mark.", null, hidden));
            k.SpotYaw = Config.Bind(k.section, "Marked spot facing", 0f, new ConfigDescription("Old single mark.", null, hidden));
            k.SpotY = Config.Bind(k.section, "Marked spot height", -999f, new ConfigDescription("Old single mark.", null, hidden));
            // The retired single mark's values are passed to PortMarks.Adopt along with the Marks
            // entry; SpotY's default of -999 is the no-height value that KnownY reports on in
            // PlaceAtStoveShops.
            PortMarks.Adopt(k.Marks, k.UseMarked, k.MarkedShop, k.SpotX.Value, k.SpotY.Value, k.SpotZ.Value, k.SpotYaw.Value);
        }

        private void LoadBundle()
        {
            // If the assembly's folder cannot be read, the path becomes the bare file name.
            string here = Path.GetDirectoryName(typeof(HearthStovesPlugin).Assembly.Location) ?? "";
            string path = Path.Combine(here, BundleFile);
            if (!File.Exists(path))
            {
                Logger.LogError("Hearth stoves: NO BUNDLE - the file 'hearthstoves' must sit beside BetterStoves.dll, at " + path
                    + ". Without it the camboose and the brick galley stand in as plain Aestrin stoves.");
                return;
            }
            try
            {
                _bundle = AssetBundle.LoadFromFile(path);
            }
            catch (Exception e) { Logger.LogError("Hearth stoves: bundle would not open - " + e.Message); }
            // Reached both when LoadFromFile threw and when it returned null; either way no pieces
            // or pictures are loaded.
            if (_bundle == null)
            {
                Logger.LogError("Hearth stoves: bundle loaded as nothing.");
                return;
            }
            foreach (var n in _bundle.GetAllAssetNames())
            {
                // Pictures are keyed by file name without folder or extension, which is how
                // MakeMaterials looks up firebrick, firebrick_n and the soot_ sides.
                if (n.EndsWith(".png"))
                {
                    var t = _bundle.LoadAsset<Texture2D>(n);
                    if (t != null)
                        _pictures[Path.GetFileNameWithoutExtension(n)] = t;
                }
                else if (n.EndsWith(".fbx"))
                {
                    var m = _bundle.LoadAsset<GameObject>(n);
                    if (m == null)
                        continue;
                    // A model goes to every kind whose model name appears in its asset path; if
                    // two files match, the later one wins.
                    foreach (var k in Kinds)
                        if (n.ToLowerInvariant().Contains(k.modelName))
                            k.pieces = m;
                }
            }
            foreach (var k in Kinds)
                Logger.LogInfo("Hearth stoves: " + k.name + " model "
                    + (k.pieces != null ? "'" + k.pieces.name + "' with " + k.pieces.transform.childCount + " piece(s)" : "NOT in the bundle") + ".");
            Logger.LogInfo("Hearth stoves: pictures " + (_pictures.Count > 0
                ? string.Join(", ", new List<string>(_pictures.Keys).ToArray())
                : "NONE (no firebrick or soot on the galley)") + ".");
        }

        /// <summary>
        /// Searches every descendant of the loaded model, inactive ones included, and returns the
        /// first with the exact name; each miss logs a warning.
        /// </summary>
        private static Transform Piece(Kind k, string name)
        {
            if (k.pieces == null)
                return null;
            foreach (var t in k.pieces.GetComponentsInChildren<Transform>(true))
                if (t.name == name)
                    return t;
            Log.LogWarning("Hearth stoves: '" + name + "' is not in the " + k.name + " model - its fallback is used.");
            return null;
        }

        private static Mesh MeshOf(Kind k, string name)
        {
            var t = Piece(k, name);
            var mf = t != null ? t.GetComponent<MeshFilter>() : null;
            return mf != null ? mf.sharedMesh : null;
        }

        /// <summary>
        /// Gives a marker piece's local position within its parent in the model, or the fallback
        /// when the piece is absent.
        /// </summary>
        private static Vector3 Mark(Kind k, string name, Vector3 fallback)
        {
            var t = Piece(k, name);
            return t != null ? t.localPosition : fallback;
        }

        // ---- materials ------------------------------------------------------------------------
        private static Material _iron, _pipe, _soot, _mortar, _copper, _ghost, _firebrick;
        private static Material[] _brick;

        /// <summary>
        /// Runs once: the iron material doubles as the flag that all shared materials exist. It
        /// must follow LoadBundle, as the firebrick and soot films come from the picture table.
        /// </summary>
        private static void MakeMaterials()
        {
            if (_iron != null)
                return;
            var std = Shader.Find("Standard");
            // One Standard material of a colour with metallic and smoothness values; most
            // materials below start from it.
            Func<Color, float, float, Material> flat = (c, metal, gloss) =>
            {
                var m = new Material(std) { color = c };
                m.SetFloat("_Metallic", metal);
                m.SetFloat("_Glossiness", gloss);
                return m;
            };
            // A colour above 1 brightens the scuffed texture rather than tinting it.
            _iron = flat(new Color(1.18f, 1.17f, 1.16f), 0.42f, 0.3f);   // cast iron
            _iron.name = "hearth iron";
            _iron.mainTexture = CabinStovePlugin.ScuffTexture(512, 0.06f, 1f);
            _iron.SetTexture("_BumpMap", CabinStovePlugin.PitNormals(256));
            _iron.SetFloat("_BumpScale", 0.12f);
            _iron.EnableKeyword("_NORMALMAP");
            _pipe = flat(new Color(0.09f, 0.088f, 0.086f), 0.4f, 0.3f);  // smoked mild steel
            _pipe.name = "hearth pipe";
            _soot = flat(new Color(0.045f, 0.035f, 0.03f), 0f, 0.02f);
            _soot.name = "hearth soot";
            // The bricks: three clay shades and a sooty one, over the same mottling.
            var brickTex = GrimeTexture(512, 1750, 1f, false);           // clay mottling
            // Four brick shades sharing one texture; the fourth, darker and less glossy, is the
            // sooty set on the pieces ending in _s.
            _brick = new[] { flat(new Color(0.55f, 0.30f, 0.21f), 0f, PotBottom), flat(new Color(0.50f, 0.27f, 0.19f), 0f, PotBottom),
                flat(new Color(0.60f, 0.34f, 0.24f), 0f, PotBottom), flat(new Color(0.33f, 0.21f, 0.16f), 0f, 0.05f) };
            for (int b = 0; b < 4; b++)
            {
                _brick[b].name = "hearth brick " + b;
                _brick[b].mainTexture = brickTex;
            }
            _mortar = flat(new Color(0.60f, 0.56f, 0.48f), 0f, 0.05f);
            _mortar.name = "hearth mortar";
            _mortar.mainTexture = brickTex;
            // The shell keeps its mesh but draws nothing, because its colour's alpha is zero.
            var flatShader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent");
            _ghost = new Material(flatShader != null ? flatShader : std);
            _ghost.color = new Color(1f, 1f, 1f, 0f);      // invisible - the galley's outline shell
            _ghost.name = "hearth outline shell";
            // Hammered copper, stained.
            _copper = flat(new Color(0.66f, 0.36f, 0.2f), 0.95f, 0.62f);
            _copper.name = "hearth copper";
            _copper.mainTexture = GrimeTexture(512, 1777, 2.2f, true);
            _copper.SetTexture("_BumpMap", CabinStovePlugin.PitNormals(256));   // hammer marks in the sheet
            _copper.SetFloat("_BumpScale", 0.55f);
            _copper.EnableKeyword("_NORMALMAP");
            // Without a firebrick picture the firebox lining falls back to the plain soot
            // material, which the log line below reports.
            if (_pictures.TryGetValue("firebrick", out var fb))
            {
                // Firebrick lines the firebox where the bundle has its picture.
                _firebrick = flat(Color.white, 0f, 0.12f);
                _firebrick.name = "hearth firebrick";
                _firebrick.mainTexture = fb;
                if (_pictures.TryGetValue("firebrick_n", out var fbn))   // its own relief
                {
                    _firebrick.SetTexture("_BumpMap", fbn);
                    _firebrick.SetFloat("_BumpScale", 1f);
                    _firebrick.EnableKeyword("_NORMALMAP");
                }
            }
            else
                _firebrick = _soot;
            // The soot films, one per side, drawn from the bundle's pictures in a transparent shader.
            var sootShader = Shader.Find("Legacy Shaders/Transparent/Diffuse") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent");
            // Only sides with both a shader and a soot_ picture get a material; AddFilm silently
            // skips the other sides.
            foreach (var side in new[] { "front", "back", "left", "right" })
                if (sootShader != null && _pictures.TryGetValue("soot_" + side, out var sootTex))
                {
                    var m = new Material(sootShader);
                    m.name = "hearth soot " + side;
                    m.mainTexture = sootTex;
                    _sootFilm[side] = m;
                }
            TintSoot();
            Log.LogInfo("Hearth stoves: firebox " + (_firebrick != _soot ? "firebrick" : "plain soot (no picture)")
                + "; soot films " + _sootFilm.Count + " drawn with " + (sootShader != null ? sootShader.name : "NO SHADER") + ".");
        }

        /// <summary>
        /// Keyed by side name: front, back, left, right.
        /// </summary>
        private static readonly Dictionary<string, Material> _sootFilm = new Dictionary<string, Material>();
        /// <summary>
        /// Filled in LoadBundle; stays empty when the bundle is missing.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> _pictures = new Dictionary<string, Texture2D>();

        // The soot films show their pictures as they are.
        private static void TintSoot()
        {
            foreach (var m in _sootFilm.Values)
                m.color = Color.white;
        }

        // The spark screen: a wire-mesh disc laid below the pipe's hole, seen from above and below.
        private static Material _screen;
        /// <summary>
        /// Called only for the galley; with no cp_pipe piece nothing is added. The disc sits 18 cm
        /// below the pipe mark with a radius just under 12.5 cm.
        /// </summary>
        private static void AddScreen(Kind k, Transform root)
        {
            var p = Piece(k, "cp_pipe");   // the pipe marks the hole's centre
            if (p == null)
                return;
            // One material shared by every screen, made on first use.
            if (_screen == null)
            {
                _screen = new Material(Shader.Find("Standard")) { name = "hearth spark screen", color = Color.white, mainTexture = WireScreenTexture(128) };
                _screen.SetFloat("_Metallic", 0.35f);
                _screen.SetFloat("_Glossiness", 0.2f);
            }
            var go = new GameObject("galley_screen") { layer = root.gameObject.layer };
            go.transform.SetParent(root, false);
            go.transform.localPosition = p.localPosition + new Vector3(0f, -0.18f, 0f);
            // A new disc mesh is made on each call; it is built once per template.
            go.AddComponent<MeshFilter>().sharedMesh = ScreenMesh(0.1245f, 32);
            go.AddComponent<MeshRenderer>().sharedMaterial = _screen;
        }

        /// <summary>
        /// Two triangle fans of the same circle, one wound and lit downward, the other upward, so
        /// the disc shows from both sides: with segs = 32 that is 66 vertices and 128 triangles.
        /// </summary>
        private static Mesh ScreenMesh(float r, int segs)
        {
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            for (int face = 0; face < 2; face++)
            {
                int start = verts.Count;
                var up = face == 0 ? Vector3.down : Vector3.up;
                verts.Add(Vector3.zero);
                norms.Add(up);
                uvs.Add(Vector2.zero);
                for (int i = 0; i < segs; i++)
                {
                    float a = 2f * Mathf.PI * i / segs;
                    var v = new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                    verts.Add(v);
                    norms.Add(up);
                    // UVs are in metres divided by 0.1, so the rim at 0.1245 m reaches about 1.245
                    // and the 16 px wire pitch repeats every 10 cm at 128 px.
                    uvs.Add(new Vector2(v.x, v.z) / 0.1f);   // one texture tile per 10 cm
                }
                for (int i = 0; i < segs; i++)
                {
                    int a = start + 1 + i, b = start + 1 + (i + 1) % segs;
                    if (face == 0) { tris.Add(start); tris.Add(a); tris.Add(b); }
                    else { tris.Add(start); tris.Add(b); tris.Add(a); }
                }
            }
            var mesh = new Mesh { name = "spark screen" };
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Texture2D WireScreenTexture(int n)
        {
            // Woven wires 16 px apart over a dark bed.
            var px = new Color[n * n];
            for (int r = 0; r < n; r++)
                for (int c = 0; c < n; c++)
                {
                    // Distance from the wire centre line, which lies at pixel 7.5 of each 16 px
                    // cell: column 0 gives 7.5 (no wire) and column 8 gives 0.5 (on the wire).
                    float dx = Mathf.Abs((c + 0.5f) % 16f - 8f), dy = Mathf.Abs((r + 0.5f) % 16f - 8f);
                    bool wx = dx < 2.2f, wy = dy < 2.2f;
                    float v = Bed;
                    if (wx || wy)
                    {
                        // A checkerboard over the cells decides which wire lies on top where two
                        // cross, so the weave alternates.
                        bool cross = (c / 16 + r / 16) % 2 == 0;   // alternate over-under
                        float d = wx && wy ? (cross ? dx : dy) : (wx ? dx : dy);
                        // A half-circle profile: brightness 0.28 on the wire's centre line,
                        // falling to 0.06 at its 2.2 px edge.
                        float s = Mathf.Sqrt(Mathf.Max(0f, 1f - (d / 2.2f) * (d / 2.2f)));   // round, not a flat strip
                        v = 0.06f + 0.22f * s;
                    }
                    px[r * n + c] = new Color(v, v * 0.96f, v * 0.92f);   // wire iron, cool grey
                }
            var tex = new Texture2D(n, n, TextureFormat.RGB24, true) { wrapMode = TextureWrapMode.Repeat, anisoLevel = 4 };
            tex.name = "hearth spark screen";
            tex.SetPixels(px);
            tex.Apply(true, false);
            return tex;
        }

        // A soot film piece: no shadows, and white vertex colours where the mesh has none.
        private static void AddFilm(Kind k, Transform root, string piece, string side)
        {
            if (!_sootFilm.TryGetValue(side, out var mat))
                return;
            var t = Add(k, root, piece, mat);
            if (t == null)
                return;
            var mr = t.GetComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            var mesh = t.GetComponent<MeshFilter>().sharedMesh;
            // This writes to the bundle's shared mesh, so it happens once; later calls see the
            // colours already present and leave the mesh alone.
            if (mesh.isReadable && mesh.colors.Length == 0)
            {
                var cols = new Color[mesh.vertexCount];
                for (int i = 0; i < cols.Length; i++)
                    cols[i] = Color.white;
                mesh.colors = cols;
            }
        }

        // ---- the template: an Aestrin stove, rebuilt ------------------------------------------
        public static void BeforePopulate(PrefabsDirectory __instance)
        {
            try
            {
                // Growing the array before the game fills it lets AfterPopulate write to both save
                // numbers.
                if (__instance != null && __instance.directory != null && __instance.directory.Length <= GalleyIndex)
                    Array.Resize(ref __instance.directory, GalleyIndex + 1);
            }
            catch (Exception e) { Log.LogWarning("Hearth stoves (resize): " + e.Message); }
        }

        public static void AfterPopulate(PrefabsDirectory __instance)
        {
            // The second PopulateShipItems call below would otherwise reach this postfix again.
            if (_repopulating)
                return;
            try
            {
                bool seated = false;
                foreach (var k in Kinds)
                {
                    // A build is tried once per kind; gaveUp then keeps a failed kind from being
                    // rebuilt on later populates.
                    if (k.template == null && !k.gaveUp)
                    {
                        try { k.template = BuildTemplate(__instance, k); }
                        catch (Exception e) { Log.LogError("Hearth stoves: building the " + k.name + " failed - " + e); k.template = null; }
                        k.gaveUp = k.template == null;
                    }
                    if (k.template == null)
                        k.template = StandIn(__instance, k);
                    if (k.template == null)
                        continue;
                    var existing = __instance.directory[k.index];
                    // Another object already in this slot is left alone, so this kind is not
                    // registered at all.
                    if (existing != null && existing != k.template)
                    {
                        Log.LogError("Hearth stoves: save number " + k.index + " is already held by '" + existing.name
                            + "' (another mod) - NOT taking it. Tell Mara.");
                        continue;
                    }
                    // The game is asked to populate again only when a template newly took its
                    // slot, so later populates with everything already seated end here.
                    if (existing != k.template)
                        seated = true;
                    __instance.directory[k.index] = k.template;
                }
                if (!seated)
                    return;
                _repopulating = true;
                try { AccessTools.Method(typeof(PrefabsDirectory), "PopulateShipItems").Invoke(__instance, null); }
                finally { _repopulating = false; }
                Log.LogInfo("Hearth stoves: the camboose and the brick galley are in the game's prefab list at " + CambooseIndex + " and " + GalleyIndex + ".");
            }
            catch (Exception e) { Log.LogError("Hearth stoves: " + e); }
        }

        /// <summary>
        /// The holder is inactive and kept across scene loads, so templates parented under it stay
        /// inactive in the hierarchy and their scripts stay dormant while they wait to be copied.
        /// </summary>
        private static Transform Holder()
        {
            if (_holder != null)
                return _holder;
            var go = new GameObject("HearthStoves templates (switched off)");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.SetActive(false);
            _holder = go.transform;
            return _holder;
        }

        /// <summary>
        /// Prefers entry 105 if it has a stove component; otherwise the first directory entry whose
        /// name contains stove_small_M and has one.
        /// </summary>
        private static GameObject Donor(PrefabsDirectory dir)
        {
            var a = AestrinStove < dir.directory.Length ? dir.directory[AestrinStove] : null;
            if (a != null && a.GetComponent<ShipItemStove>() != null)
                return a;
            foreach (var d in dir.directory)
                if (d != null && d.name.Contains("stove_small_M") && d.GetComponent<ShipItemStove>() != null)
                    return d;
            return null;
        }

        /// <summary>
        /// A plain copy of the donor with only its name and save number changed.
        /// </summary>
        private static GameObject StandIn(PrefabsDirectory dir, Kind k)
        {
            var donor = Donor(dir);
            if (donor == null)
            {
                Log.LogError("Hearth stoves: no Aestrin stove to stand in for the " + k.name + " either - a save holding one will not load.");
                return null;
            }
            var copy = UnityEngine.Object.Instantiate(donor, Holder(), false);
            copy.name = k.itemName + " (stand-in)";
            copy.SetActive(true);
            copy.GetComponent<SaveablePrefab>().prefabIndex = k.index;
            Log.LogError("Hearth stoves: the " + k.name + " could not be built, so a plain Aestrin stove stands in under number " + k.index + ".");
            return copy;
        }

        // Colliders inherited from the stock stove go, except those under the cook and fuel
        // triggers. Returns what they were called.
        private static string StripInheritedColliders(Transform root)
        {
            var stripped = new List<string>();
            foreach (var col in root.GetComponentsInChildren<Collider>(true))
            {
                if (col == null || col.transform == root)
                    continue;
                bool mine = false;   // the cook and fuel triggers keep theirs
                for (var t = col.transform; t != null && t != root; t = t.parent)
                    if (t.GetComponent<StoveCookTrigger>() != null || t.GetComponent<StoveFuelTrigger>() != null)
                    { mine = true; break; }
                if (mine)
                    continue;
                stripped.Add(col.gameObject.name);
                UnityEngine.Object.DestroyImmediate(col.gameObject);
            }
            return stripped.Count > 0 ? string.Join(", ", stripped.ToArray()) : "none";
        }

        /// <summary>
        /// Builds from a copy of the donor: collider, three cook places, model pieces, fire, smoke,
        /// lights and coals, then a HearthItem holding references to them. Returns null without
        /// pieces or a donor; a throw is caught by AfterPopulate.
        /// </summary>
        private static GameObject BuildTemplate(PrefabsDirectory dir, Kind k)
        {
            if (k.pieces == null)
                return null;
            var donor = Donor(dir);
            if (donor == null)
            {
                Log.LogError("Hearth stoves: the game's Aestrin stove (105) was not found.");
                return null;
            }
            MakeMaterials();
            var go = UnityEngine.Object.Instantiate(donor, Holder(), false);
            go.name = k.itemName;
            go.SetActive(true);
            var root = go.transform;
            // The copy's scale is reset so model pieces keep their own size under it.
            root.localScale = Vector3.one;

            var originBehaviours = BetterStovesPlugin.StripForeignBehaviours(go); // other mods' behaviours on the copy
            var stove = go.GetComponent<ShipItemStove>();
            ShipItem si = stove;
            si.name = k.itemName;
            // The price is read once here; later changes to the setting are not seen until the
            // game restarts.
            si.value = k.Price.Value;
            si.mass = k.mass;
            bool galley = k == Galley;
            // The root's own mesh: the galley's invisible shell or the camboose's iron body.
            go.GetComponent<MeshFilter>().sharedMesh = MeshOf(k, galley ? "galley_shell" : "camboose_iron");
            go.GetComponent<MeshRenderer>().sharedMaterials = new[] { galley ? _ghost : _iron };
            if (galley)
                go.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // The inherited mesh collider is replaced by a box sized from the model's collision
            // piece, named with the kind's prefix, so camboose_col or galley_col.
            var mc = go.GetComponent<MeshCollider>();
            if (mc != null)
                UnityEngine.Object.DestroyImmediate(mc);
            var box = go.GetComponent<BoxCollider>();
            if (box == null)
                box = go.AddComponent<BoxCollider>();
            var colMesh = MeshOf(k, k.piecePrefix + "col");
            if (colMesh != null)
            {
                // The box is the collision piece's bounds.
                box.center = colMesh.bounds.center;
                box.size = colMesh.bounds.size;
            }
            else
            {
                box.center = new Vector3(0f, 0.4f, 0f);
                box.size = new Vector3(0.9f, 0.8f, 0.9f);
            }
            if (galley)
            {
                // Moving the centre up by half of Bed while shortening by Bed keeps the top fixed
                // and raises the bottom 2.5 cm, matching the galley being set Bed lower when
                // placed in a shop.
                box.center = box.center + new Vector3(0f, 0.0125f, 0f);
                box.size = box.size - new Vector3(0f, Bed, 0f);
            }

            // The triggers: the stock stove's one cook trigger cloned over the three places,
            // each with a GRSlot saying which place it is.
            var fuelTrigger = root.GetComponentInChildren<StoveFuelTrigger>(true);
            // The cook trigger the fuel trigger points at is kept; if neither that nor any cook
            // trigger is found, reading its collider below throws and the kind is given up.
            var first = fuelTrigger != null ? Traverse.Create(fuelTrigger).Field("cookTrigger").GetValue<StoveCookTrigger>() : null;
            if (first == null)
                first = root.GetComponentInChildren<StoveCookTrigger>(true);
            // All other cook triggers go, so only the kept one is cloned into the three places.
            foreach (var extra in root.GetComponentsInChildren<StoveCookTrigger>(true))
                if (extra != first)
                    UnityEngine.Object.DestroyImmediate(extra.gameObject);

            var oldExtras = root.Find("extras");
            if (oldExtras != null)
                UnityEngine.Object.DestroyImmediate(oldExtras.gameObject);

            // Run after the extra triggers are gone, so only colliders under the kept cook trigger
            // and the fuel trigger survive.
            string stripped = StripInheritedColliders(root);

            var stockBox = first.GetComponent<BoxCollider>();
            Vector3 stockCentre = stockBox != null ? stockBox.center : Vector3.zero;
            Vector3 stockSize = stockBox != null ? stockBox.size : Vector3.one;
            var slots = new List<StoveCookTrigger>();
            // The well reuses the kept trigger; the eye and oven are cloned from it after the well
            // is set up, so they arrive with its slot and tall box, and every value is set again
            // here, which is why an existing GRSlot is looked up first.
            Func<string, string, GRSlot.Kind, Vector3, Vector3, StoveCookTrigger> place = (name, mark, kind, size, lift) =>
            {
                var t = name == "well" ? first
                    : UnityEngine.Object.Instantiate(first.gameObject, root).GetComponent<StoveCookTrigger>();
                t.gameObject.name = "cook place " + name;
                t.transform.SetParent(root, false);
                t.transform.localPosition = Mark(k, mark, Vector3.zero) + lift;
                t.transform.localRotation = Quaternion.identity;
                t.transform.localScale = size;
                if (kind == GRSlot.Kind.EyeGrill)
                    t.transform.localRotation = Quaternion.Euler(0f, -90f, 0f);    // meat stands broadside
                t.stove = stove;
                t.currentFood = null;
                t.smoking = false;
                var slot = t.gameObject.GetComponent<GRSlot>();
                if (slot == null)
                    slot = t.gameObject.AddComponent<GRSlot>();
                slot.kind = kind;
                var bc = t.GetComponent<BoxCollider>();
                if (bc != null)
                {
                    if (kind == GRSlot.Kind.Boiler)
                    {
                        // In the trigger's scale of 0.44 × 0.06 × 0.44 this box is about 0.44 ×
                        // 0.48 × 0.44 m, centred 0.21 m above the well mark.
                        bc.center = new Vector3(0f, 3.5f, 0f);    // a tall trigger over the well
                        bc.size = new Vector3(1f, 8f, 1f);
                    }
                    else
                    {
                        // The eye and oven keep the stock trigger's box, scaled by their own
                        // sizes.
                        bc.center = stockCentre;
                        bc.size = stockSize;
                    }
                }
                slots.Add(t);
                return t;
            };
            // Marker pieces in the model set where each place goes; a missing marker puts it at
            // the stove's origin.
            place("well", "cp_boiler", GRSlot.Kind.Boiler, new Vector3(0.44f, 0.06f, 0.44f), Vector3.zero);
            place("eye", "cp_eye", GRSlot.Kind.EyeGrill, new Vector3(0.34f, 0.06f, 0.34f), new Vector3(0f, PotBottom, 0f));
            place("oven", "cp_smoke", GRSlot.Kind.Oven, new Vector3(0.3f, 0.3f, 0.3f), Vector3.zero);
            // The stove's slots are in the order well, eye, oven, and the click and pickup patches
            // search them by their GRSlot kind.
            stove.slots = slots.ToArray();

            if (galley)
            {
                Add(k, root, "brick_a", _brick[0]);
                Add(k, root, "brick_b", _brick[1]);
                Add(k, root, "brick_c", _brick[2]);
                Add(k, root, "brick_s", _brick[3]);   // the soot-stained set
                Add(k, root, "brick_mortar", _mortar);
                Add(k, root, "galley_iron", _iron);
                Add(k, root, "galley_dark", _firebrick);
                AddFilm(k, root, "galley_soot_front", "front");
                // All three sides' splashes are added whatever the look settings say; a missing
                // piece only logs a warning through Add.
                foreach (var side in new[] { "back", "left", "right" })
                {
                    Add(k, root, "splash_" + side + "_a", _brick[0]);
                    Add(k, root, "splash_" + side + "_b", _brick[1]);
                    Add(k, root, "splash_" + side + "_c", _brick[2]);
                    Add(k, root, "splash_" + side + "_s", _brick[3]);
                    Add(k, root, "splash_" + side + "_core", _mortar);
                    AddFilm(k, root, "splash_" + side + "_soot", side);
                }
                AddScreen(k, root);
            }
            else
                Add(k, root, "camboose_dark", _soot);

            // Names come from the prefix, for example camboose_pipe; both are handed to the
            // HearthItem.
            var pipe = Add(k, root, k.piecePrefix + "pipe", _pipe);
            var cap = Add(k, root, k.piecePrefix + "cap", _pipe);

            ParticleSystem fire2 = null;
            Light inside = null;
            ParticleSystem fire = null, smoke = null;
            // Where the logs burn; the firebox, flame and glow are all placed from it.
            var fireAt = Mark(k, "cp_fire", new Vector3(0f, 0.3f, 0f));   // where the logs burn
            string fireBefore = "";
            if (fuelTrigger != null)
            {
                var f = Traverse.Create(fuelTrigger);
                inside = f.Field("light").GetValue<Light>();
                fire = f.Field("fireParticles").GetValue<ParticleSystem>();
                smoke = f.Field("smokeParticles").GetValue<ParticleSystem>();
                // Sets the firebox capacity through a private field; a failure keeps the stock
                // capacity.
                try { f.Field("maxFuel").SetValue(k.Firewood.Value); }
                catch (Exception) { }
                var firebox = fuelTrigger.transform;
                firebox.localPosition = fireAt;
                // Turning -90 degrees about x points the trigger's local z upward, so with the box
                // centred at z = 0.5 and size 1 it rises from the fire mark: 0.36 wide, 0.30 deep
                // and 0.26 m tall for the camboose.
                firebox.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                firebox.localScale = k.fuelScale;
                var fb = fuelTrigger.GetComponent<BoxCollider>();
                if (fb != null)
                {
                    fb.center = new Vector3(0f, 0f, 0.5f);
                    fb.size = Vector3.one;
                }
            }
            if (fire != null)
            {
                // The flame is moved under the root, keeping its world placement, then set 2 cm
                // under the fire mark.
                fire.transform.SetParent(root, true);
                fire.transform.localScale = Vector3.one;
                fire.transform.localPosition = fireAt + new Vector3(0f, -0.02f, 0f);
                var fmain = fire.main;
                var fshape = fire.shape;
                // The flame's size and radius before scaling, kept for the log line at the end.
                fireBefore = "fire was size " + fmain.startSizeMultiplier.ToString("0.###") + ", radius " + fshape.radius.ToString("0.###");
                fmain.startSizeMultiplier *= k.fireSize;
                fmain.startSpeedMultiplier *= 0.8f;
                fmain.startLifetimeMultiplier *= 0.9f;
                fshape.radius *= 0.45f;
                var col = fire.colorOverLifetime;
                if (col.enabled)
                    col.color = CabinStovePlugin.TrimTail(col.color);
            }

            if (smoke != null)
            {
                smoke.transform.SetParent(root, false);
                smoke.transform.localRotation = Quaternion.identity;
                smoke.transform.localScale = Vector3.one;
                var m = smoke.main;
                var em = smoke.emission;
                m.startSizeMultiplier *= 1.6f;
                m.startLifetimeMultiplier *= 1.4f;
                // Uses the rate's constant value, so the smoke rate becomes twice that number.
                em.rateOverTime = em.rateOverTime.constant * 2f;   // twice the stock smoke
                m.simulationSpace = ParticleSystemSimulationSpace.World;   // the trail stands where it was made
            }

            Light glow = null, grateLight = null;
            // The glow and grate lights are only made when the stock fuel trigger had an inside
            // light to start from.
            if (inside != null)
            {
                var amber = new Color(1f, 0.58f, 0.26f);
                inside.color = amber;
                inside.range = k.insideRange;
                inside.intensity = k.insideIntensity;
                inside.shadows = LightShadows.None;
                var glowGo = new GameObject("hearth glow");
                glowGo.transform.SetParent(root, false);
                glowGo.transform.localPosition = Mark(k, "cp_glow", fireAt + new Vector3(0f, 0.1f, -0.4f));
                glow = glowGo.AddComponent<Light>();
                glow.type = LightType.Point;
                glow.color = amber;
                glow.range = k.glowRange;
                glow.intensity = k.glowIntensity;
                glow.shadows = LightShadows.Hard;
                if (k == Galley)
                {
                    // The galley's grate has its own firelight, off until the fire burns.
                    var grateFire = new GameObject("grate firelight");
                    grateFire.transform.SetParent(root, false);
                    // The grate light sits 16 cm under the eye mark, and starts switched off.
                    grateFire.transform.localPosition = Mark(k, "cp_eye", new Vector3(0f, 1f, 0f)) + new Vector3(0f, -0.16f, 0f);
                    grateLight = grateFire.AddComponent<Light>();
                    grateLight.type = LightType.Point;
                    grateLight.color = amber;
                    grateLight.range = 2.6f;
                    grateLight.intensity = 1.4f;
                    grateLight.shadows = LightShadows.Hard;
                    grateLight.shadowStrength = 0.9f;
                    grateLight.enabled = false;
                }
            }

            // Coals under the pot: glowing coal pieces and grey ash pieces.
            MeshRenderer[] coalRenders = null;
            Color coalsFull = Color.black;
            Material coalMat = null, ashMat = null;
            // Galley only; the coal and ash materials are new for each template built.
            if (k.coals)
            {
                coalMat = new Material(Shader.Find("Standard"));
                coalMat.color = new Color(0.07f, 0.02f, 0.01f);
                coalMat.SetFloat("_Metallic", 0f);
                coalMat.SetFloat("_Glossiness", 0.1f);
                coalMat.EnableKeyword("_EMISSION");
                coalMat.SetColor("_EmissionColor", new Color(1f, 0.42f, 0.14f) * 1.6f);
                coalMat.name = "hearth coals";
                // The coals' full glow, handed to the HearthItem as coalsFull.
                coalsFull = coalMat.GetColor("_EmissionColor");
                ashMat = new Material(Shader.Find("Standard"));
                ashMat.color = new Color(0.46f, 0.44f, 0.41f);
                ashMat.SetFloat("_Metallic", 0f);
                ashMat.SetFloat("_Glossiness", 0.02f);
                ashMat.name = "hearth ash";
                var bits = new GameObject("coals");
                bits.layer = root.gameObject.layer;
                bits.transform.SetParent(root, false);
                bits.transform.localPosition = Mark(k, "cp_coals", fireAt + new Vector3(0f, -0.11f, 0f));
                // Sixty pieces scattered over the bed, every third one ash, the same each time.
                var made = new List<MeshRenderer>();
                // A fixed seed gives the same layout on every build; with i % 3 == 2 as ash, 20 of
                // the 60 pieces are ash and 40 are coal.
                var r = new System.Random(1750);
                for (int i = 0; i < 60; i++)
                {
                    var g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    bool ash = i % 3 == 2;
                    g.name = ash ? "ash" : "coal";
                    g.layer = root.gameObject.layer;
                    // The primitive's collider is removed so the coals never block anything.
                    var col = g.GetComponent<Collider>();
                    if (col != null)
                        UnityEngine.Object.DestroyImmediate(col);
                    g.transform.SetParent(bits.transform, false);
                    // Each piece is 3 to 6 cm across, flattened to 0.55 of that in height, and
                    // stretched 0.7 to 1.3 times each way.
                    float side = 0.03f + 0.03f * (float)r.NextDouble();
                    g.transform.localScale = new Vector3(side * (0.7f + 0.6f * (float)r.NextDouble()), side * 0.55f, side * (0.7f + 0.6f * (float)r.NextDouble()));
                    // Spread over 30 cm by 26 cm around the coal mark, 0.8 to 2.3 cm above it.
                    g.transform.localPosition = new Vector3((-0.15f + 0.3f * (float)r.NextDouble()), 0.008f + 0.015f * (float)r.NextDouble(), -0.13f + 0.26f * (float)r.NextDouble());
                    g.transform.localRotation = Quaternion.Euler((float)r.NextDouble() * 40f - 20f, (float)r.NextDouble() * 180f, 0f);
                    var mr = g.GetComponent<MeshRenderer>();
                    mr.sharedMaterial = ash ? ashMat : coalMat;
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    // Only coal renderers are handed over; the ash pieces are left out of the
                    // list.
                    if (!ash)
                        made.Add(mr);
                }
                coalRenders = made.ToArray();
            }

            var item = go.AddComponent<HearthItem>();
            item.kind = k;
            item.pipe = pipe;
            item.cap = cap;
            item.smoke = smoke != null ? smoke.transform : null;
            item.inside = inside;
            item.glow = glow;
            item.insideFull = inside != null ? inside.intensity : 1f;
            item.fuel = fuelTrigger;
            item.grateLight = grateLight;
            item.grateFull = grateLight != null ? grateLight.intensity : 1f;
            item.coals = coalRenders;
            item.coalsFull = coalsFull;
            item.coalMat = coalMat;
            item.ashMat = ashMat;
            item.fire2 = fire2;
            // Without a pipe piece the base height falls back to 1.
            item.pipeBaseY = pipe != null ? pipe.localPosition.y : 1f;
            item.pipeMeshLength = 1f;
            // A save that records this object records the kind's own number, so AfterPopulate's
            // slot in the directory is what it reloads from.
            go.GetComponent<SaveablePrefab>().prefabIndex = k.index;

            Log.LogInfo("Hearth stoves: the " + k.name + " is built from the Aestrin stove - price " + si.value + ", mass " + si.mass
                + ", " + k.Firewood.Value + " logs, 3 places (well, eye, oven); inherited collider children stripped: " + stripped
                + "; other mods' behaviours: " + originBehaviours + "; " + fireBefore
                + "; collider centre " + box.center.ToString("F2") + " size " + box.size.ToString("F2") + ".");
            return go;
        }

        // A piece of the model, parented under the stove in its place with the given material.
        private static Transform Add(Kind k, Transform root, string piece, Material mat)
        {
            var src = Piece(k, piece);
            var mesh = MeshOf(k, piece);
            // Needs both the transform and a mesh filter on it; either missing skips the piece
            // with a warning.
            if (src == null || mesh == null)
            {
                Log.LogWarning("Hearth stoves: piece '" + piece + "' is not in the " + k.name + " model.");
                return null;
            }
            var go = new GameObject(piece) { layer = root.gameObject.layer };
            go.transform.SetParent(root, false);
            // Copies the piece's local placement, so each piece lands where it sits under its
            // parent in the model.
            go.transform.localPosition = src.localPosition;
            go.transform.localRotation = src.localRotation;
            go.transform.localScale = src.localScale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go.transform;
        }

        // The game's AddHeat cooks one place per call; these ranges cook every occupied place.
        public static bool BeforeAddHeat(ShipItemStove __instance, float heat)
        {
            try
            {
                // Other stoves, and any error, go through the game's own AddHeat.
                if (__instance == null || __instance.GetComponent<HearthItem>() == null || __instance.slots == null)
                    return true;
                foreach (var slot in __instance.slots)
                    if (slot != null && slot.currentFood != null)
                        slot.currentFood.Cook(heat * 0.5f, false);
                return false;
            }
            catch (Exception) { return true; }
        }

        // Food on the eye sits centred over it, its lowest point just above the eye's top; on
        // the galley's grate it turns across the bars.
        public static void AfterFoodSeat(CookableFood __instance)
        {
            try
            {
                // Soup and kettle foods keep the game's placement.
                if (__instance == null || __instance is CookableFoodSoup || __instance is CookableFoodKettle)
                    return;
                var trigger = __instance.GetCurrentCookTrigger();
                if (trigger == null)
                    return;
                var slot = trigger.GetComponent<GRSlot>();
                // Only the eye or grate is adjusted; food in the well or oven is left where the
                // game put it.
                if (slot == null || slot.kind != GRSlot.Kind.EyeGrill)
                    return;
                var r = __instance.GetComponent<Renderer>();
                if (r == null)
                    return;
                var hi = trigger.stove != null ? trigger.stove.GetComponent<HearthItem>() : null;
                // The grate's trigger is turned -90 degrees, so food on it is turned back 90
                // degrees from the trigger.
                if (hi != null && hi.kind == Galley)
                    __instance.transform.rotation = trigger.transform.rotation * Quaternion.Euler(0f, 90f, 0f);   // across the grate's bars
                var bounds = r.bounds;
                var at = trigger.transform.position;
                var pos = __instance.transform.position;
                pos.x += at.x - bounds.center.x;
                pos.z += at.z - bounds.center.z;
                // The eye's top is taken as 7.6 cm under the trigger: with the trigger at y = 1.00
                // and the food's lowest point at 0.95, y moves by -0.022 and the lowest point
                // lands at 0.928.
                pos.y += at.y - 0.076f - bounds.min.y + 0.004f;  // 4 mm over the eye's top
                __instance.transform.position = pos;
            }
            catch (Exception)
            {
            }
        }

        // ---- the right place: a copper boiler in the well, food in the oven or on the eye ----
        public static bool BeforeStoveClick(ShipItemStove __instance, PickupableItem heldItem, ref bool __result)
        {
            try
            {
                if (__instance == null || heldItem == null || __instance.GetComponent<HearthItem>() == null)
                    return true;
                // Firewood goes through the game's own click, so stock fuel handling is unchanged.
                if (heldItem.GetComponent<StoveFuel>() != null)
                    return true;
                var food = heldItem.GetComponent<CookableFood>();
                // Anything else that is not food is refused without running the game's click.
                if (food == null)
                { __result = false; return false; }
                // A boiler goes to the well, food the oven accepts goes to the oven, and every
                // other food goes to the eye.
                var slotKind = heldItem.GetComponent<GRBoiler>() != null ? GRSlot.Kind.Boiler
                    : GRSlot.Allows(GRSlot.Kind.Oven, food) ? GRSlot.Kind.Oven
                    : GRSlot.Kind.EyeGrill;
                StoveCookTrigger place = null;
                // The first slot of that kind is taken; each range has one of each.
                foreach (var t in __instance.slots)
                {
                    var slot = t != null ? t.GetComponent<GRSlot>() : null;
                    if (slot != null && slot.kind == slotKind)
                    {
                        place = t;
                        break;
                    }
                }
                var hi = __instance.GetComponent<HearthItem>();
                string eyeName = hi != null && hi.kind == Galley ? "grate" : "eye";
                // When the slot is missing or already holds something the click fails with a
                // message naming the place, grate for the galley and eye for the camboose.
                if (place == null || place.currentFood != null)
                {
                    string why = place == null ? "There is no place for it here."
                        : slotKind == GRSlot.Kind.Oven ? "The oven is full."
                        : slotKind == GRSlot.Kind.Boiler ? "The well is taken."
                        : "The " + eyeName + " is taken.";
                    try { NotificationUi.instance.ShowNotification(why, 1.5f); }
                    catch (Exception) { }
                    __result = false;
                    return false;
                }
                food.InsertIntoCookTrigger(place);
                Log.LogInfo("Hearth stoves: '" + food.name + "' put in the "
                    + (slotKind == GRSlot.Kind.Oven ? "oven" : slotKind == GRSlot.Kind.Boiler ? "well" : eyeName)
                    + " of the " + (hi != null && hi.kind != null ? hi.kind.name : "stove") + ".");
                // A true result with false returned reports the click as handled and skips the
                // game's own click.
                __result = true;
                return false;
            }
            catch (Exception e)
            {
                Log.LogWarning("Hearth stoves (click): " + e.Message);
                return true;
            }
        }

        // Picking up the range while something is in its oven takes that out by hand instead,
        // set back on its own body where it stands. High priority, so it runs ahead of other
        // pickup hooks.
        public static void BeforePickUp(ref PickupableItem item)
        {
            try
            {
                // Only hearth stoves with slots are checked; otherwise the pickup goes ahead as
                // the game does it.
                if (item == null || item.GetComponent<HearthItem>() == null)
                    return;
                var stove = item.GetComponent<ShipItemStove>();
                if (stove == null || stove.slots == null)
                    return;
                StoveCookTrigger occupied = null;
                // Only the oven is checked; food on the eye or in the well does not stop the range
                // being picked up.
                foreach (var t in stove.slots)
                {
                    if (t == null || t.currentFood == null)
                        continue;
                    var slot = t.GetComponent<GRSlot>();
                    if (slot != null && slot.kind == GRSlot.Kind.Oven)
                    {
                        occupied = t;
                        break;
                    }
                }
                if (occupied == null)
                    return;
                var dough = occupied.currentFood;
                var dpu = dough.GetComponent<PickupableItem>();
                // Food that cannot be picked up leaves the pickup of the range as it was.
                if (dpu == null)
                    return;
                dough.TakeOutOfCooker();
                var doughItem = dough.GetComponent<ShipItem>();
                var doughRb = doughItem != null ? doughItem.GetItemRigidbody() : null;
                if (doughRb != null)
                {
                    // On a boat the body goes to the walk collider; ashore it follows the item.
                    if (doughItem.currentActualBoat != null)
                        doughRb.ForceRigidbodyToWalkCol();
                    else
                    {
                        doughRb.transform.position = doughItem.transform.position;
                        doughRb.transform.rotation = doughItem.transform.rotation;
                    }
                }
                Log.LogInfo("Hearth stoves: '" + dough.name + "' taken out of the oven by hand.");
                // Replacing the ref argument makes the game pick up the oven's food in place of
                // the range.
                item = dpu;
            }
            catch (Exception e)
            {
                Log.LogWarning("Hearth stoves (oven): " + e.Message);
            }
        }

        // ---- the fire: logs burn in turn ------------------------------------------------------
        // StoveFuel.Update burns every inserted log at once; these two patches hold back all
        // but the first few in order, and slow the burn to the configured load time. Order is
        // kept in an HLog component, stamped on first sight.
        public static bool BeforeFuelUpdate(StoveFuel __instance, out float __state)
        {
            // -1 tells AfterFuelUpdate to leave this log alone.
            __state = -1f;
            try
            {
                // Logs not yet inserted or without a parent keep the game's behaviour.
                if (__instance == null || !__instance.inserted || __instance.transform.parent == null)
                    return true;
                var hi = __instance.transform.parent.GetComponent<HearthItem>();
                if (hi == null)
                    return true;
                var item = __instance.GetComponent<ShipItem>();
                var mine = __instance.GetComponent<HLog>();
                // Logs are stamped the first time either patch sees them, from one counter shared
                // by every stove, so earlier stamps burn first.
                if (mine == null)
                {
                    mine = __instance.gameObject.AddComponent<HLog>();
                    mine.order = ++_logOrder;
                }
                // Counts earlier-stamped inserted logs in the same stove that still have health
                // left.
                int ahead = 0;
                foreach (var other in __instance.transform.parent.GetComponentsInChildren<StoveFuel>(true))
                {
                    if (other == null || other == __instance || !other.inserted)
                        continue;
                    var ol = other.GetComponent<HLog>();
                    if (ol == null)
                    {
                        ol = other.gameObject.AddComponent<HLog>();
                        ol.order = ++_logOrder;
                    }
                    var oi = other.GetComponent<ShipItem>();
                    if (ol.order < mine.order && oi != null && oi.health > 0f)
                        ahead++;   // a log still burning in front
                }
                // With one log at once and one earlier log still burning, this log is skipped
                // entirely this frame; the game's Update does not run for it.
                if (ahead >= hi.kind.LogsAtOnce.Value)
                    return false;   // its turn is later: nothing burns
                // Its health before the game's burn, so the postfix can see how much was burnt.
                __state = item != null ? item.health : -1f;
                return true;
            }
            catch (Exception) { return true; }
        }

        public static void AfterFuelUpdate(StoveFuel __instance, float __state)
        {
            try
            {
                // Skipped when the prefix held the log back or saw a non-hearth log.
                if (__state < 0f || __instance == null)
                    return;
                var hi = __instance.transform.parent != null ? __instance.transform.parent.GetComponent<HearthItem>() : null;
                if (hi == null)
                    return;
                var item = __instance.GetComponent<ShipItem>();
                if (item == null || item.health <= 0f)
                    return;
                // How much health the game's Update took from this log this frame.
                float burn = __state - item.health;
                if (burn <= 0f)
                    return;
                // Give back part of what the game burnt, so a full load lasts the configured hours.
                float initial = 200f;
                try { initial = Traverse.Create(__instance).Field("initialFuel").GetValue<float>(); }
                catch (Exception) { }
                float total = hi.kind.Firewood.Value * initial / 100f;
                // The share of each frame's burn given back: 12 logs of 200 make 24, and a 48-hour
                // load gives keep = 1 - 24/48 = 0.5, doubling each log's life; when total is at or
                // above the hours nothing is given back.
                float keep = Mathf.Clamp01(1f - total / hi.kind.LoadHours.Value);
                item.health += burn * keep;
            }
            catch (Exception) { }
        }

        // Inserted logs are laid in order: up to four layers, each with a middle and two side
        // places, taking the first free one.
        public static void AfterInsertFuel(StoveFuelTrigger __instance, ShipItem item)
        {
            try
            {
                if (item == null || __instance.transform.parent == null)
                    return;
                var hi = __instance.transform.parent.GetComponent<HearthItem>();
                // Only logs that ended up under the same parent as the fuel trigger are laid out.
                if (hi == null || item.transform.parent != __instance.transform.parent)
                    return;
                var parent = __instance.transform.parent;
                var center = __instance.transform.localPosition;
                float away = hi.kind == Galley ? 0.1f : 0.09f;
                const float up = 0.09f;   // one layer's rise
                var spot = Vector3.zero;
                bool placed = false;
                // Twelve positions: four layers 9 cm apart, each with middle, one side and the
                // other; a position counts as taken when another inserted log is within 4 cm of
                // it.
                foreach (float height in new[] { 0f, up, up * 2f, up * 3f })
                {
                    foreach (float side in new[] { 0f, -away, away })
                    {
                        bool taken = false;
                        foreach (var other in parent.GetComponentsInChildren<StoveFuel>(true))
                            if (other.transform != item.transform && other.inserted)
                                if ((other.transform.localPosition - (center + new Vector3(0f, height, side))).magnitude < 0.04f)
                                    taken = true;
                        if (!taken)
                        {
                            spot = new Vector3(0f, height, side);
                            placed = true;
                            break;
                        }
                    }
                    if (placed)
                        break;
                }
                // Every log the same way round, the second layer turned a little.
                item.transform.localRotation = Quaternion.Euler(0f, spot.y > 0.05f && spot.y < 0.14f ? 25f : 0f, 0f);
                // Camboose logs are shrunk to 85 percent.
                item.transform.localScale = Vector3.one * (hi.kind == Galley ? 1f : 0.85f);
                item.transform.localPosition = center + spot;
            }
            catch (Exception) { }
        }

        // ---- the runtime ----------------------------------------------------------------------
        private static int _logOrder;

        /// <summary>
        /// The two switches are read every frame and reset as soon as they are seen; the shop scan
        /// is held to one every three seconds.
        /// </summary>
        private void Update()
        {
            foreach (var k in Kinds)
            {
                try
                {
                    if (k.MarkSpot.Value)
                    {
                        k.MarkSpot.Value = false;
                        MarkSpot(k);
                        // A cleared spot goes only at the end of this frame, so the scan waits
                        // for the next Update.
                        return;
                    }
                }
                catch (Exception e)
                {
                    Logger.LogWarning("Hearth stoves (mark): " + e.Message);
                }
                try
                {
                    if (k.RemoveSpot.Value)
                    {
                        k.RemoveSpot.Value = false;
                        RemoveSpotHere(k);
                        return;
                    }
                }
                catch (Exception e)
                {
                    Logger.LogWarning("Hearth stoves (remove mark): " + e.Message);
                }
            }
            // ClearSpots sets the time to zero, so the frame after a mark or removal always scans.
            if (Time.time < _nextShopCheck)
                return;
            _nextShopCheck = Time.time + 3f;
            foreach (var k in Kinds)
            {
                // Called for each kind on every scan with its save number and template.
                BetterStovesPlugin.KeepInDirectory(k.index, k.template, "Hearth stoves");
                try
                {
                    if (k.Sell.Value && k.template != null && !k.gaveUp)
                        PlaceAtStoveShops(k);
                }
                catch (Exception e)
                {
                    Logger.LogWarning("Hearth stoves (shop): " + e.Message);
                    // After a scan fails, the next scan is put off to 30 s instead of 3.
                    _nextShopCheck = Time.time + 30f;
                }
            }
        }

        // Where to stand: in a port shop, facing where the front should face. Sets that port's
        // spot and stops - other ports are left alone.
        private void MarkSpot(Kind k)
        {
            var cam = Camera.main;
            if (cam == null)
                return;
            var player = cam.transform.position;
            var facing = cam.transform.forward;
            // Only the horizontal part of the view is kept, so looking up or down does not tilt
            // the facing.
            facing.y = 0f;
            var shop = PortMarks.ShopNear(player, k.stockStoves);
            if (shop == null)
            {
                Note("Stand in a port shop to mark the " + k.itemName + " spot.");
                return;
            }
            // Refuses while the player holds the item from this kind's stove spot or its boiler
            // spots in this shop.
            foreach (Transform child in shop)
                if (child.name == k.spotName || child.name.StartsWith(k.itemName + " boiler (shop spot"))
                    foreach (var held in ((Component)child).GetComponentsInChildren<ShipItem>(true))
                        if (held != null && held.held != null)
                        { Note("Put it down first, then mark the spot."); return; }
            // Height: the floor under the feet, or a little below the eyes if there is none.
            var at = player;
            var floor = BetterStovesPlugin.FloorBelow(player, 6f);
            // The floor within 6 m under the camera sets the height; without one it is 1.6 m under
            // the camera.
            at.y = floor.HasValue ? floor.Value : player.y - 1.6f;
            var local = shop.InverseTransformPoint(at);
            // The front points back at the player: facing north gives a front facing south.
            // Looking straight down leaves no facing, and Vector3.back is used.
            var front = facing.sqrMagnitude > 0.001f ? -facing.normalized : Vector3.back;
            // The yaw is kept relative to the shop, and PlaceAtStoveShops rebuilds the facing as
            // the shop's rotation times this yaw.
            var yaw = Quaternion.LookRotation(shop.InverseTransformDirection(front), Vector3.up).eulerAngles.y;
            var mark = new PortMark { shop = shop.name, x = local.x, y = local.y, z = local.z, yaw = yaw };
            PortMarks.Put(k.Marks, mark);
            // The marks are saved at once, so they survive a crash before the normal save.
            Config.Save();
            Logger.LogInfo("Hearth stoves: the " + k.name + " spot marked at (" + local.x.ToString("0.00") + ", " + local.z.ToString("0.00") + ") in '"
                + shop.name + "', facing " + yaw.ToString("0") + " degrees (" + PortMarks.Read(k.Marks).Count + " port(s) marked).");
            // The shop's current spots are removed so the next scan rebuilds them at the new mark.
            ClearSpots(k, shop);
            Note(k.name + " spot marked here.");
        }

        private void RemoveSpotHere(Kind k)
        {
            var cam = Camera.main;
            if (cam == null)
                return;
            var shop = PortMarks.ShopNear(cam.transform.position, k.stockStoves);
            // Only a shop that has a mark recorded under its name can be cleared.
            if (shop == null || !PortMarks.TryGet(k.Marks, shop.name, out _))
            {
                Note("No " + k.itemName + " spot is marked in this port.");
                return;
            }
            foreach (Transform child in shop)
                if (child.name == k.spotName || child.name.StartsWith(k.itemName + " boiler (shop spot"))
                    foreach (var held in ((Component)child).GetComponentsInChildren<ShipItem>(true))
                        if (held != null && held.held != null)
                        { Note("Put it down first, then remove the spot."); return; }
            PortMarks.Remove(k.Marks, shop.name);
            Config.Save();
            Logger.LogInfo("Hearth stoves: the " + k.name + " mark in '" + shop.name + "' removed (" + PortMarks.Read(k.Marks).Count + " port(s) still marked).");
            // With the mark gone the next scan puts the stove back on the stock row, if the shop
            // sells stock stoves.
            ClearSpots(k, shop);
            Note(k.name + " spot removed here.");
        }

        private void ClearSpots(Kind k, Transform parent)
        {
            // Children are collected first and destroyed afterwards, rather than while iterating
            // the shop's own children.
            var kids = new List<Transform>();
            foreach (Transform child in parent)
                if (child.name == k.spotName || child.name.StartsWith(k.itemName + " boiler (shop spot"))
                    kids.Add(child);
            foreach (var c in kids)
                UnityEngine.Object.Destroy(c.gameObject);
            // The shop is taken off the done list and its refusal log is reset, and the next scan
            // runs on the next frame, so the new mark or the stove's row spot appears without waiting.
            k.shopsDone.Remove(parent);
            _refused.Remove(ShopName(parent) + k.name);
            _nextShopCheck = 0f;
        }

        private static void Note(string s)
        {
            // Any failure to show the notification is ignored.
            try { NotificationUi.instance.ShowNotification(s, 2f); }
            catch (Exception) { }
        }

        // A spot outside every shop area grows the nearest shop box (within 25 m) to take it in,
        // with a metre's margin each way.
        private void GrowShopTo(Vector3 p)
        {
            if (InsideShop(p))
                return;
            BoxCollider nearest = null;
            float dist = float.MaxValue;
            // Only enabled box colliders on shop areas are candidates; the nearest is measured by
            // its closest point to the spot.
            foreach (var shop in UnityEngine.Object.FindObjectsOfType<ShopArea>())
                foreach (var bc in ((Component)shop).GetComponents<BoxCollider>())
                {
                    if (bc == null || !bc.enabled)
                        continue;
                    float d = (bc.ClosestPoint(p) - p).magnitude;
                    if (d < dist)
                    {
                        dist = d;
                        nearest = bc;
                    }
                }
            if (nearest == null || dist > 25f)
            {
                Log.LogWarning("Hearth stoves: the marked spot is not near a shop - the stove there would not be for sale.");
                return;
            }
            var loc = nearest.transform.InverseTransformPoint(p);
            var lo = nearest.center - nearest.size * 0.5f;
            var hi = nearest.center + nearest.size * 0.5f;
            // The metre of margin is divided by the collider's lossy scale so it stays a metre in
            // the world; there is no margin in height.
            var pad = new Vector3(1f / Mathf.Max(0.01f, nearest.transform.lossyScale.x), 0f, 1f / Mathf.Max(0.01f, nearest.transform.lossyScale.z));
            lo = Vector3.Min(lo, loc - pad);
            hi = Vector3.Max(hi, loc + pad);
            nearest.center = (lo + hi) * 0.5f;
            nearest.size = hi - lo;
        }

        // Puts a spot for sale into each shop that sells the stock stoves, or that has a mark:
        // at the mark, or else along the stock stoves' row, and copper boilers beside it.
        private void PlaceAtStoveShops(Kind k)
        {
            // Shops that no longer exist, after a scene change, are dropped from the done list.
            k.shopsDone.RemoveAll(t => t == null);
            var fromSource = new Dictionary<Transform, List<Transform>>();
            // Groups the spawners of this kind's stock stoves by their parent, taken as the shop.
            foreach (var sp in UnityEngine.Object.FindObjectsOfType<ShopItemSpawner>())
            {
                if (sp == null || sp.itemPrefab == null || sp.transform.parent == null)
                    continue;
                var si = sp.itemPrefab.GetComponent<SaveablePrefab>();
                if (si == null || Array.IndexOf(k.stockStoves, si.prefabIndex) < 0)
                    continue;
                List<Transform> kids;
                if (!fromSource.TryGetValue(sp.transform.parent, out kids))
                {
                    kids = new List<Transform>();
                    fromSource[sp.transform.parent] = kids;
                }
                kids.Add(sp.transform);
            }
            // Shops with a mark but no stock stoves of this kind are added with the transforms
            // PortMarks gives for them.
            foreach (var kv in PortMarks.MarkedShopsWithout(k.Marks, fromSource.Keys))
                fromSource[kv.Key] = kv.Value;
            foreach (var kv in fromSource)
            {
                var shop = kv.Key;
                if (k.shopsDone.Contains(shop))
                    continue;
                k.shopsDone.Add(shop);
                bool already = false;
                // A shop that already has this kind's spot stays marked as done and is not touched
                // again.
                foreach (Transform child in shop)
                    if (child.name == k.spotName)
                    {
                        already = true;
                        break;
                    }
                if (already)
                    continue;
                PortMark mark;
                bool marked = PortMarks.TryGet(k.Marks, shop.name, out mark);

                // The row: from the first stock stove towards the second, or its right.
                kv.Value.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
                var source = kv.Value[0];
                var next = kv.Value.Count > 1 ? kv.Value[1] : null;
                // With stoves at x = 0 and x = 2, along is (-1, 0, 0) and across is (0, 0, 1): one
                // end searches from x = -d, the other from x = 2 + d, both away from the row.
                var along = next != null ? source.position - next.position : source.right;
                along.y = 0f;
                if (along.sqrMagnitude < 0.0001f)
                    along = Vector3.right;
                along.Normalize();
                var across = Vector3.Cross(Vector3.up, along);
                // Every other spawner in the shop, existing boiler spots included, counts for the
                // 1.2 m spacing check.
                var others = new List<Vector3>();
                foreach (var o in shop.GetComponentsInChildren<ShopItemSpawner>(true))
                    if (o != null && o.transform != source && o.transform != next)
                        others.Add(o.transform.position);

                var at = Vector3.zero;
                bool placed = false;
                float accepted = 0f;
                var face = source.rotation;
                if (marked)
                {
                    bool withY = mark.KnownY;            // -999 means no height was measured
                    // A mark without a measured height starts at the first stock stove's height.
                    at = shop.TransformPoint(new Vector3(mark.x, withY ? mark.y : 0f, mark.z));
                    if (!withY)
                        at.y = source.position.y;
                    // The floor is probed from 0.3 m above a measured height or 1 m above an
                    // estimated one, 4 m down; the stove then sits 5 mm over it.
                    var floor = BetterStovesPlugin.FloorBelow(at + Vector3.up * (withY ? 0.3f : 1f), 4f);
                    if (floor.HasValue)
                        at.y = floor.Value;
                    at.y += 0.005f;
                    face = shop.rotation * Quaternion.Euler(0f, mark.yaw, 0f);
                    // The mark is trusted as it stands; it skips the spacing and open-ground
                    // checks and only grows the shop to take it in.
                    GrowShopTo(at);
                    placed = true;
                }

                // Otherwise try along the row past either end, first inside the shop only, then
                // also a little outside it; off the row sideways when the row itself is full.
                int crowded = 0, blocked = 0, outside = 0;
                float offRow = 0f;
                var sideSteps = new[] { 0f, 1.5f, -1.5f, 3f, -3f };
                // Up to 2 passes × 5 side steps × 2 ends × 11 distances: the first pass takes only
                // points inside a shop; the second also takes outside points while d plus the side
                // step stays within 9 m.
                for (int pass = 0; pass < 2 && !placed; pass++)
                    foreach (float sideStep in sideSteps)
                    {
                        if (placed)
                            break;
                        for (int end = 0; end < 2 && !placed; end++)
                            for (float d = k.ShopAlong.Value; d <= k.ShopAlong.Value + 5f && !placed; d += 0.5f)
                            {
                                var candidate = end == 0
                                    ? source.position + along * d + across * (k.ShopSide.Value + sideStep)
                                    : (next != null ? next.position : source.position) - along * d + across * (k.ShopSide.Value + sideStep);
                                bool inside = InsideShop(candidate);
                                if (!inside && (pass == 0 || d + Mathf.Abs(sideStep) > 9f))
                                {
                                    outside++;
                                    continue;
                                }
                                bool close = false;
                                foreach (var o in others)
                                {
                                    var diff = o - candidate;
                                    diff.y = 0f;
                                    if (diff.sqrMagnitude < 1.44f)     // 1.2 m between spots
                                    {
                                        close = true;
                                        break;
                                    }
                                }
                                if (close)
                                    crowded++;
                                else if (!OpenGround(candidate, source.rotation, k.half))
                                    blocked++;
                                else
                                {
                                    if (!inside)
                                        GrowShopTo(candidate);
                                    at = candidate;
                                    placed = true;
                                    // Positive for the far end past the first stove, negative for
                                    // the end past the second; only used for the log line.
                                    accepted = end == 0 ? d : -d;
                                    offRow = sideStep;
                                }
                            }
                    }

                string port = ShopName(shop);
                if (!placed)
                {
                    // Taken off the done list, so every later scan tries this shop again; the
                    // warning below is only logged the first time.
                    k.shopsDone.Remove(shop);
                    if (!_refused.Contains(port + k.name))
                    {
                        _refused.Add(port + k.name);
                        Logger.LogWarning("Hearth stoves: no clear place along the stove row at " + port + " for the " + k.name + " yet - trying again ("
                            + outside + " places outside the shop, " + crowded + " too close to another spot, " + blocked
                            + " blocked by something solid; the row starts at " + source.name + " " + source.position.ToString("F1")
                            + "). Change its row settings in F1, or mark a spot, if it never appears.");
                    }
                    continue;
                }
                if (offRow != 0f)
                    Logger.LogInfo("Hearth stoves: the " + k.name + " at " + port + " sits " + offRow.ToString("0.0") + " m off the row (the row itself was full).");

                // Down onto the floor, then onto its feet.
                RaycastHit hit;
                // The ray starts 1.5 m up but a hit more than 0.3 m above the chosen height is not
                // used.
                if (Physics.Raycast(at + Vector3.up * 1.5f, Vector3.down, out hit, 6f, -1, QueryTriggerInteraction.Ignore) && hit.point.y < at.y + 0.3f)
                    at.y = hit.point.y + 0.005f;
                // The boilers take the facing before the camboose is tilted on its feet, so they
                // stand level.
                var boilerFace = face;
                if (k == Camboose)
                    StandOnFeet(k, ref at, ref face);
                else
                {
                    // The galley drops to its lowest corner, probed at 95 percent of its half
                    // size, counting only corners within 12 cm of the centre height, then Bed
                    // lower again.
                    float low = at.y;
                    foreach (var corner in new[] { new Vector2(1f, 1f), new Vector2(-1f, 1f), new Vector2(1f, -1f), new Vector2(-1f, -1f) })
                    {
                        RaycastHit cornerHit;
                        if (Physics.Raycast(at + face * new Vector3(k.half.x * 0.95f * corner.x, 0f, k.half.z * 0.95f * corner.y) + Vector3.up * 1.5f, Vector3.down, out cornerHit, 6f, -1, QueryTriggerInteraction.Ignore)
                            && Mathf.Abs(cornerHit.point.y - at.y) < 0.12f)
                            low = Mathf.Min(low, cornerHit.point.y + 0.002f);
                    }
                    at.y = low - (k == Galley ? Bed : 0f);
                }
                Spot(shop, k.spotName, source, at, face, k.template);

                // Copper boilers beside it, unless the port already sells them.
                int boilers = 0;
                // The loop only runs where the shop has no boiler spots, so it places at most two
                // boilers: a setting of 4 gives 2.
                var boiler = GalleyRangePlugin.BoilerTemplate;
                int boilerSpots = GalleyRangePlugin.BoilerSpotsIn(shop);
                bool sold = boilerSpots > 0 || BrodieSoldIn(shop);
                if (boiler != null && !sold)
                    for (int i = 0; i < Mathf.Min(k.BoilersForSale.Value, 2 - boilerSpots); i++)
                    {
                        // The first boiler stands half the stove's width plus 0.55 m to its side,
                        // 1.1 m for the camboose, and each further one 0.7 m beyond.
                        var boilerAt = at + boilerFace * Vector3.right * (k.BoilerSide.Value == "left" ? -1f : 1f) * (k.half.x + 0.55f + 0.7f * i);
                        RaycastHit boilerHit;
                        // The boiler drops to a floor hit found no more than 0.5 m above its
                        // starting height.
                        if (Physics.Raycast(boilerAt + Vector3.up * 1.5f, Vector3.down, out boilerHit, 6f, -1, QueryTriggerInteraction.Ignore) && boilerHit.point.y < boilerAt.y + 0.5f)
                            boilerAt.y = boilerHit.point.y + 0.005f;
                        GrowShopTo(boilerAt);
                        if (Spot(shop, k.itemName + " boiler (shop spot " + (i + 1) + ")", source, boilerAt, boilerFace, boiler) != null)
                            boilers++;
                    }
                Logger.LogInfo("Hearth stoves: a " + k.name + " spot set inside the shop at " + port + ", "
                    + (marked ? "at the marked spot" : Mathf.Abs(accepted).ToString("0.0") + " m " + (accepted >= 0f ? "past" : "before") + " the stock stoves")
                    + ", " + boilers + " boiler spot(s) beside it" + (sold ? " (boilers already sold here)" : "") + ".");
            }
        }

        // The camboose stands on its four feet: the floor under each corner sets its height and
        // a tilt of up to 5 degrees each way.
        private static void StandOnFeet(Kind k, ref Vector3 at, ref Quaternion face)
        {
            // Corners at 90 percent of the half size: feet 0 and 1 at the front (+z), 2 and 3 at
            // the back, 0 and 2 on the +x side.
            float hx = k.half.x * 0.9f, hz = k.half.z * 0.9f;
            var feet = new float[4];
            var corners = new[] { new Vector2(1f, 1f), new Vector2(-1f, 1f), new Vector2(1f, -1f), new Vector2(-1f, -1f) };
            for (int i = 0; i < 4; i++)
            {
                var floor = BetterStovesPlugin.FloorBelow(at + face * new Vector3(hx * corners[i].x, 0f, hz * corners[i].y) + Vector3.up * 0.3f, 0.6f);
                // A corner with no floor within 0.6 m below a point 0.3 m up keeps the current
                // height.
                feet[i] = floor.HasValue ? floor.Value : at.y;
            }
            float front = (feet[0] + feet[1]) * 0.5f, back = (feet[2] + feet[3]) * 0.5f;
            float right = (feet[0] + feet[2]) * 0.5f, left = (feet[1] + feet[3]) * 0.5f;
            // Example for the camboose, hz = 0.45: front feet 2 cm higher than the back give
            // atan2(0.02, 0.9), about 1.27 degrees, so pitch -1.27; both tilts are capped at 5
            // degrees.
            float pitch = Mathf.Clamp(-Mathf.Atan2(front - back, 2f * hz) * Mathf.Rad2Deg, -5f, 5f);
            float roll = Mathf.Clamp(Mathf.Atan2(right - left, 2f * hx) * Mathf.Rad2Deg, -5f, 5f);
            face = face * Quaternion.Euler(pitch, 0f, roll);
            // The stove stands at the mean of its four feet plus 2 mm.
            at.y = (feet[0] + feet[1] + feet[2] + feet[3]) * 0.25f + 0.002f;
        }

        // Whether the galley range sells its boilers at this port already (the Fort).
        private static bool BrodieSoldIn(Transform anywhereInPort)
        {
            // Climbs from the shop to the first ancestor whose name starts with "island"; without
            // one the answer is no.
            var t = anywhereInPort;
            while (t != null && !t.name.StartsWith("island"))
                t = t.parent;
            if (t == null)
                return false;
            return t.name == "island 15 M (Fort) scenery" && GalleyRangePlugin.SellAtFort != null && GalleyRangePlugin.SellAtFort.Value;
        }

        private static Transform Spot(Transform parent, string name, Transform like, Vector3 at, Quaternion face, GameObject prefab)
        {
            // An invisible spawner: it has a mesh filter and a disabled renderer, the stock
            // spawner's scale and its night availability, and offers the given prefab at the
            // normal price.
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localScale = like.localScale;
            go.transform.position = at;
            go.transform.rotation = face;
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>().enabled = false;
            var sp = go.AddComponent<ShopItemSpawner>();
            sp.itemPrefab = prefab;
            sp.priceMult = 1f;
            var likeSpawner = like.GetComponent<ShopItemSpawner>();
            sp.availableAtNight = likeSpawner != null && likeSpawner.availableAtNight;
            return go.transform;
        }

        // Nothing solid standing higher than 12 cm inside the stove's box.
        private static bool OpenGround(Vector3 at, Quaternion rot, Vector3 half)
        {
            // The box is raised by half its height plus 8 cm, so for the camboose it spans 0.08 to
            // 0.78 m above the spot; triggers are ignored, and a collider whose top is under 12 cm
            // counts as floor.
            foreach (var col in Physics.OverlapBox(at + Vector3.up * (half.y + PotBottom), half, rot, -1, QueryTriggerInteraction.Ignore))
            {
                if (col == null)
                    continue;
                if (col.bounds.max.y < at.y + 0.12f)
                    continue;
                return false;
            }
            return true;
        }

        private static string ShopName(Transform parent)
        {
            // Names the shop by its nearest ancestor starting with "island" or containing
            // "Shipyard", else by its own name; the refusal log and its reset key on this.
            for (Transform t = parent; t != null; t = t.parent)
                if (t.name.StartsWith("island") || t.name.Contains("Shipyard"))
                    return t.name;
            return parent.name;
        }

        // Whether a point lies in any shop area.
        private static bool InsideShop(Vector3 p)
        {
            // A convex or primitive collider counts the point as inside when its closest point is
            // the point itself, within 1 mm.
            foreach (var shop in UnityEngine.Object.FindObjectsOfType<ShopArea>())
                foreach (var col in ((Component)shop).GetComponents<Collider>())
                {
                    if (col == null || !col.enabled)
                        continue;
                    if (col is MeshCollider && !((MeshCollider)(object)col).convex)
                    {
                        if (col.bounds.Contains(p))   // a concave mesh has no closest point: its bounds do
                            return true;
                    }
                    else if ((col.ClosestPoint(p) - p).sqrMagnitude < 0.000001f)
                        return true;
                }
            return false;
        }
    }
}
