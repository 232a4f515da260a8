/*
 * Builds two extra stoves for the game, a camboose and a brick galley range, by copying the stock
 * Aestrin stove prefab. Each copy gets new meshes, colliders, cook places, fire, lights and coals
 * from the bundle's pieces and marks, and goes into the game's prefab directory under its own save
 * number. Awake binds the settings, loads the bundle and installs Harmony patches; the
 * PopulateShipItems postfix then builds each template once and re-runs the game's fill. Further
 * patches change how these copies heat food, take clicks and pickups, burn and stack logs, and
 * seat pots on the eye. Update works the mark switches, sets out shop spots for sale on
 * ShopWatch's timing, puts loose food back in ovens and keeps both numbers in the directory. The
 * static Kind objects carry each stove's settings, template and the shops already tried, shared by
 * all of these paths.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BetterStoves
{
    /// <summary>
    /// Two new stoves, carried in the 'hearthstoves' asset bundle beside the plugin:
    /// a ship's camboose (save number 32705) and a brick galley range (32706).
    /// Each is a copy of the Aestrin stove (105) with its own mesh, firebox, well,
    /// eye and oven, and each is put out for sale beside the stock stoves or at
    /// spots marked by hand.
    /// </summary>
    public class HearthStovesPlugin : MonoBehaviour
    {
        /// <summary>
        /// Owner id of every Harmony patch installed in Awake.
        /// </summary>
        public const string Guid = "com.alsatra.sailwind.betterstoves.hearth";

        /// <summary>
        /// Save numbers written into PrefabsDirectory.directory and into each template's
        /// SaveablePrefab; BeforePopulate grows the directory so both fit.
        /// </summary>
        internal const int CambooseIndex = 32705;
        internal const int GalleyIndex = 32706;
        /// <summary>
        /// Prefab numbers of the game's stock stoves: 105 is the donor copied for both kinds, and
        /// each kind's stockStoves lists the two whose shop rows it joins.
        /// </summary>
        private const int AestrinStove = 105;
        private const int EmeraldStove = 106;
        private const int AlAnkhStove = 107;

        private const string BundleFile = "hearthstoves";
        /// <summary>
        /// Height in metres the eye's cook place is lifted above its mark, and also the gap under
        /// the free-space box in OpenGround.
        /// </summary>
        private const float PotBottom = 0.08f;

        /// <summary>
        /// Set in Awake; Log is what the static patch methods and helpers write to, since they have
        /// no instance.
        /// </summary>
        internal static HearthStovesPlugin Instance;
        internal static ManualLogSource Log;

        /// <summary>
        /// Made in Awake and compared by reference (k == Galley) all through the class, so they
        /// must stay the same objects once built.
        /// </summary>
        internal static Kind Camboose;
        internal static Kind Galley;
        internal static Kind[] Kinds;

        /// <summary>
        /// Textures loaded from the bundle, keyed by file name without extension, such as
        /// 'firebrick' or 'soot_front'.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> _pictures =
            new Dictionary<string, Texture2D>();

        /// <summary>
        /// Inactive, scene-surviving parent of every template copy, made on first use by Holder.
        /// </summary>
        private static Transform _holder;
        /// <summary>
        /// True while AfterPopulate re-invokes PopulateShipItems, so the nested postfix returns at
        /// once instead of recursing.
        /// </summary>
        private static bool _repopulating;
        private static AssetBundle _bundle;
        /// <summary>
        /// One see-through material per face that has a soot picture, filled by MakeMaterials and
        /// read by AddFilm.
        /// </summary>
        private static readonly Dictionary<string, Material> _sootFilm = new Dictionary<string, Material>();
        /// <summary>
        /// Shared materials made once by MakeMaterials; _iron doubles as the flag that they exist.
        /// </summary>
        private static Material _iron, _pipe, _soot, _mortar, _copper, _ghost, _firebrick;
        private static Material[] _brick;

        /// <summary>
        /// Galley-only looks, bound and registered with StoveLooks in Awake.
        /// </summary>
        internal static ConfigEntry<bool> BackSplash;
        internal static ConfigEntry<string> SideSplash;
        internal static ConfigEntry<float> SootOnBricks;
        internal static StoveLooks.Look LookBack, LookSides, LookSoot;

        /// <summary>
        /// Depth in metres the galley sinks into the floor: its collider's bottom is raised by this
        /// in BuildTemplate and its shop spot lowered by it in PlaceAtStoveShops.
        /// </summary>
        private const float Bed = 0.025f;
        /// <summary>
        /// Seconds after a load during which ReseatOvens searches every CookableFood in the scene
        /// rather than only food near an oven.
        /// </summary>
        private const float FullSearchAfterLoad = 60f;
        /// <summary>
        /// Cached quad built by DoorPanel on its first call.
        /// </summary>
        private static Mesh _doorPanel;
        /// <summary>
        /// Running counter handed out to logs as their burn order; one counter shared by all hearth
        /// stoves.
        /// </summary>
        private static int _logOrder;
        /// <summary>
        /// Time.time before which Update skips its three-second jobs.
        /// </summary>
        private float _nextShopCheck;
        /// <summary>
        /// Shop-and-kind keys already warned about in PlaceAtStoveShops, so each no-room warning is
        /// logged once until ClearSpots forgets it.
        /// </summary>
        private readonly HashSet<string> _refused = new HashSet<string>();
        /// <summary>
        /// Times the shop passes: Start and ClearSpots call Now, Update asks Due and pushes the
        /// next pass back with Later.
        /// </summary>
        private readonly ShopWatch _shops = new ShopWatch();

        /// <summary>
        /// Logger and Config come from BetterStovesPlugin, so its Log and Cfg must already be set
        /// when Awake runs.
        /// </summary>
        private ManualLogSource Logger { get { return BetterStovesPlugin.Log; } }
        private ConfigFile Config { get { return BetterStovesPlugin.Cfg; } }

        // ---- pictures and cloth --------------------------------------------

        internal static Texture2D GrimeTexture(int n, int seed, float stain = 1f, bool spots = true)
        {
            // painted-looking grime: soft blobs over a gentle grain,
            // warm-brown shift not a flat desaturation.
            System.Random r = new System.Random(seed);
            // Value noise: a 9 by 9 lattice of random heights over 8 cells, sampled smoothly per
            // pixel.
            const int grid = 8;
            float[,] blob = new float[grid + 1, grid + 1];
            for (int y = 0; y <= grid; y++)
                for (int x = 0; x <= grid; x++)
                    blob[x, y] = (float)r.NextDouble();
            // Copying the first row and column into the last makes the lattice wrap, so the
            // texture tiles without a seam under Repeat.
            for (int i = 0; i <= grid; i++)
            {
                blob[i, grid] = blob[i, 0];
                blob[grid, i] = blob[0, i];
            }
            float[] lum = new float[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Pixel to lattice position: with n = 512, x = 100 gives gx = 1.5625, so cell
                    // 1 at fraction 0.5625.
                    float gx = (float)x * grid / n, gy = (float)y * grid / n;
                    int ix = (int)gx, iy = (int)gy;
                    float fx = gx - ix, fy = gy - iy;
                    // Smoothstep easing, 3f² - 2f³; 0.5625 eases to about 0.593, which hides the
                    // lattice lines that plain linear blending would show.
                    fx = fx * fx * (3f - 2f * fx);
                    fy = fy * fy * (3f - 2f * fy);
                    float top = Mathf.Lerp(blob[ix, iy], blob[ix + 1, iy], fx);
                    float bot = Mathf.Lerp(blob[ix, iy + 1], blob[ix + 1, iy + 1], fx);
                    // Base brightness stays between 0.86 and 1.0, so the grain is faint.
                    lum[y * n + x] = 0.86f + 0.14f * Mathf.Lerp(top, bot, fy);
                }
            // 900 dark spots when spots is on: the first 60 are wide soft stains, the other 840
            // small dense flecks; the seeded Random gives the same picture for the same seed.
            for (int i = 0; spots && i < 900; i++)
            {
                int cx = r.Next(n), cy = r.Next(n);
                // Radius in pixels: 6 to 20 for the stains, 1 to 4 for the flecks.
                float rad = i < 60 ? 6f + 14f * (float)r.NextDouble() : 1f + 3f * (float)r.NextDouble();
                float amt = i < 60 ? 0.12f + 0.12f * (float)r.NextDouble() : 0.25f + 0.35f * (float)r.NextDouble();
                // Stain scales every spot's darkness, capped at 0.9 so no pixel goes fully black;
                // with stain 2.2 a fleck's 0.6 would become 1.32 and is held at 0.9.
                amt = Mathf.Min(0.9f, amt * stain);
                int reach = Mathf.CeilToInt(rad);
                for (int dy = -reach; dy <= reach; dy++)
                    for (int dx = -reach; dx <= reach; dx++)
                    {
                        // Distance from the spot centre as a fraction of its radius; pixels beyond
                        // the rim are left alone.
                        float d = Mathf.Sqrt(dx * dx + dy * dy) / rad;
                        if (d > 1f)
                            continue;
                        // Wraps coordinates so spots cross the edges as the noise does: cx = 2, dx
                        // = -5, n = 512 gives (-3 % 512 + 512) % 512 = 509.
                        int xx = ((cx + dx) % n + n) % n, yy = ((cy + dy) % n + n) % n;
                        // Darkens by amt at the centre, fading with 1 - d² to nothing at the rim;
                        // overlapping spots multiply.
                        lum[yy * n + xx] *= 1f - amt * (1f - d * d);
                    }
            }
            // Mipmapped RGB texture; Apply(true, false) builds the mips and keeps the pixels
            // readable.
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGB24, true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.name = "hearth grime";
            Color[] col = new Color[n * n];
            for (int i = 0; i < n * n; i++)
            {
                float L = lum[i];
                // Green and blue are lowered a little against red, giving the warm brown cast
                // rather than grey.
                col[i] = new Color(L, L * 0.985f, L * 0.96f);
            }
            tex.SetPixels(col);
            tex.Apply(true, false);
            // What comes back is whatever TextureLook.Sig returns for this texture, its recipe
            // name, size and seed.
            return AlveLia.TextureLook.Sig(tex, "GrimeTexture", n, seed);
        }

        // ---- lifecycle -----------------------------------------------------

        private void Awake()
        {
            // Set first so the static patches and helpers can log from here on.
            Instance = this;
            Log = Logger;

            // Camboose: the light iron stove, no coal bed, a small fire and weak lights; it joins
            // the shop rows of the Al'Ankh and Emerald stoves.
            Camboose = new Kind
            {
                name = "Camboose", section = "Camboose", itemName = "camboose",
                modelName = "camboose_pieces", piecePrefix = "camboose_",
                spotName = "camboose (shop spot)", index = CambooseIndex,
                stockStoves = new[] { AlAnkhStove, EmeraldStove },
                mass = 150f,
                half = new Vector3(0.55f, 0.35f, 0.5f),
                fireSize = 0.45f, insideRange = 0.5f, insideIntensity = 0.8f,
                glowRange = 4f, glowIntensity = 0.6f, coals = false,
                fuelScale = new Vector3(0.36f, 0.3f, 0.26f)
            };

            // Brick galley: four times the camboose's mass, a full-size fire, stronger lights and
            // a coal bed; it joins the Aestrin and Emerald rows.
            Galley = new Kind
            {
                name = "Brick Galley", section = "Brick Galley",
                itemName = "brick galley", modelName = "brickgalley_pieces",
                piecePrefix = "galley_", spotName = "brick galley (shop spot)",
                index = GalleyIndex, stockStoves = new[] { AestrinStove, EmeraldStove },
                mass = 600f,
                half = new Vector3(0.66f, 0.5f, 0.52f),
                fireSize = 1.0f, insideRange = 1.6f, insideIntensity = 1.7f,
                glowRange = 8f, glowIntensity = 1.8f, coals = true,
                fuelScale = new Vector3(0.4f, 0.34f, 0.4f)
            };
            // Kinds must be set before LoadBundle, which matches bundle models against each kind's
            // modelName.
            Kinds = new[] { Camboose, Galley };
            // Defaults per kind: price, chimney metres, logs, hours a load burns, and metres past
            // the stock row for the shop spot; the last text goes into the Sell setting's
            // description.
            Bind(Camboose, 4000, 0.8f, 6, 12f, 3.5f,
                "Gold Rock and Dragon Cliffs, beside the stock Al'Ankh and Emerald stoves");
            Bind(Galley, 5000, 1.0f, 12, 24f, 5.5f,
                "the Fort and Dragon Cliffs, beside the stock Aestrin and Emerald stoves");

            // The three galley looks are single global entries; StoveLooks.Add below ties each one
            // to galley stoves.
            BackSplash = Config.Bind("Brick Galley", "Brick back splash", false,
                "A brick wall from the block up to the hood across the back. Changes at "
                + "once: within 2 m of a stove you own, that stove only; anywhere else, "
                + "every stove not set by hand and the ones for sale.");
            SideSplash = Config.Bind("Brick Galley", "Brick side splashes", "none",
                new ConfigDescription(
                "Short brick wings up to the hood at the back corners: none, left, right "
                + "or both (left and right as you face the stove). Changes at once: within "
                + "2 m of a stove you own, that stove only; anywhere else, every stove not "
                + "set by hand and the ones for sale.",
                new AcceptableValueList<string>("none", "left", "right", "both")));
            SootOnBricks = Config.Bind("Brick Galley", "Soot on the bricks", 1f,
                new ConfigDescription(
                "How dark the smoke residue over the arch and on the splashes is: 1 = as "
                + "made, 0 = clean bricks. Changes at once: within 2 m of a stove you own, "
                + "that stove only; anywhere else, every stove not set by hand and the ones "
                + "for sale.",
                new AcceptableValueRange<float>(0f, 1f)));

            // Picks out galley copies among components StoveLooks hands over; the camboose shares
            // the HearthItem type, so the kind must be compared too.
            Func<Component, bool> isGalley = c => c is HearthItem && ((HearthItem)c).kind == Galley;
            LookBack = StoveLooks.Add<bool>(Config, BackSplash, "galley.back",
                "brick galley's back splash", typeof(HearthItem), isGalley, null);
            LookSides = StoveLooks.Add<string>(Config, SideSplash, "galley.sides",
                "brick galley's side splashes", typeof(HearthItem), isGalley, null);
            LookSoot = StoveLooks.Add<float>(Config, SootOnBricks, "galley.soot",
                "brick galley's soot", typeof(HearthItem), isGalley, null);
            // The bundle loads before the patches, so a PopulateShipItems that runs later finds
            // the models and pictures ready.
            LoadBundle();

            try
            {
                // If one Patch call throws, the ones after it are not installed; the catch below
                // logs it and Awake ends.
                var h = new Harmony(Guid);
                // The prefix grows the directory; the postfix fills the two numbers.
                h.Patch(AccessTools.Method(typeof(PrefabsDirectory), "PopulateShipItems"),
                    prefix: new HarmonyMethod(typeof(HearthStovesPlugin), "BeforePopulate"),
                    postfix: new HarmonyMethod(typeof(HearthStovesPlugin), "AfterPopulate"));
                // The AddHeat and OnItemClick prefixes take over cooking and placing food on
                // hearth stoves only; other stoves run the game's code.
                h.Patch(AccessTools.Method(typeof(ShipItemStove), "AddHeat"),
                    prefix: new HarmonyMethod(typeof(HearthStovesPlugin), "BeforeAddHeat"));
                h.Patch(AccessTools.Method(typeof(ShipItemStove), "OnItemClick"),
                    prefix: new HarmonyMethod(typeof(HearthStovesPlugin), "BeforeStoveClick"));
                // Only this stove's own logs are touched.
                h.Patch(AccessTools.Method(typeof(StoveFuel), "Update"),
                    prefix: new HarmonyMethod(typeof(HearthStovesPlugin), "BeforeFuelUpdate"),
                    postfix: new HarmonyMethod(typeof(HearthStovesPlugin), "AfterFuelUpdate"));
                h.Patch(AccessTools.Method(typeof(StoveFuelTrigger), "InsertFuel"),
                    postfix: new HarmonyMethod(typeof(HearthStovesPlugin), "AfterInsertFuel"));
                // Priority.First puts this prefix ahead of other prefixes on PickUpItem, so the
                // item it swaps in is what they see.
                h.Patch(AccessTools.Method(typeof(GoPointer), "PickUpItem"),
                    prefix: new HarmonyMethod(typeof(HearthStovesPlugin), "BeforePickUp")
                        { priority = Priority.First });

                // A postfix, so the game places the food first and this only corrects the eye
                // position.
                h.Patch(AccessTools.Method(typeof(CookableFood), "UpdatePosition"),
                    postfix: new HarmonyMethod(typeof(HearthStovesPlugin), "AfterFoodSeat"));
                Logger.LogInfo("Hearth stoves: armed (save numbers " + CambooseIndex + " camboose, "
                    + GalleyIndex + " brick galley).");
            }
            catch (Exception ex)
            {
                Logger.LogError("Hearth stoves: could not patch the game - " + ex);
            }
        }

        /// <summary>
        /// Binds one kind's settings into its own config section and stores the entries on the
        /// Kind; called once per kind from Awake after Kinds is set.
        /// </summary>
        private void Bind(Kind k, int price, float chimney, int logs, float hours, float along,
                          string where)
        {
            // Read once when the template is built, into the ShipItem's value.
            k.Price = Config.Bind(k.section, "Price", price,
                "Before the local rate (read when the game starts).");
            k.Chimney = Config.Bind(k.section, "Chimney length (m)", chimney,
                new ConfigDescription(
                    "How tall the pipe stands above the trunk. Up to 8 m, so it reaches "
                    + "the deck from the hold or the roof from a ground floor. Changes at "
                    + "once: within 2 m of a stove you own, that stove only; anywhere else, "
                    + "every stove not set by hand and the ones for sale.",
                    new AcceptableValueRange<float>(0.2f, 8f)));
            // Look key from the section name: 'Brick Galley' gives 'brick_galley.chimney',
            // 'Camboose' gives 'camboose.chimney'. The filter matches only HearthItems of this
            // kind.
            k.LookChimney = StoveLooks.Add<float>(Config, k.Chimney,
                k.section.ToLowerInvariant().Replace(' ', '_') + ".chimney",
                k.name.ToLowerInvariant() + "'s chimney", typeof(HearthItem),
                c => c is HearthItem && ((HearthItem)c).kind == k, null);
            // Put into the fuel trigger's maxFuel when the template is built, and used by
            // AfterFuelUpdate to work out how much burn to give back.
            k.Firewood = Config.Bind(k.section, "Firewood it holds", logs,
                new ConfigDescription("Pieces of firewood the firebox takes, read when the game starts.",
                    new AcceptableValueRange<int>(3, 24)));
            // Together with Firewood this sets the share of each burnt amount that AfterFuelUpdate
            // gives back.
            k.LoadHours = Config.Bind(k.section, "Hours a full load burns", hours,
                new ConfigDescription(
                    "How long a full load of logs lasts, in game hours, burnt one after "
                    + "another. The heat on the pots is the same.",
                    new AcceptableValueRange<float>(3f, 48f)));
            // Checked by BeforeFuelUpdate each frame against each log's place in line.
            k.LogsAtOnce = Config.Bind(k.section, "Logs burning at once", 1,
                new ConfigDescription(
                    "How many logs burn at the same time; the rest wait their turn. The pots "
                    + "get a full stock stove's heat either way, so this only sets how fast "
                    + "the wood goes: 1 = a load that lasts longest; 3 = wood burnt as fast "
                    + "as on the game's stoves.",
                    new AcceptableValueRange<int>(1, 3)));
            k.Sell = Config.Bind(k.section, "Sell at the stove sellers", true,
                "Put one out for sale at " + where + ", with copper boilers beside it.");
            // PlaceAtStoveShops further caps this at two, and puts none where boiler spots already
            // exist or BrodieSoldIn is true.
            k.BoilersForSale = Config.Bind(k.section, "Boilers for sale", 1,
                new ConfigDescription(
                    "How many copper boilers stand for sale beside it (none where the "
                    + "galley range, or another stove with a well, already sells them).",
                    new AcceptableValueRange<int>(0, 4)));
            // Only 'left' flips the side; any other value puts the boilers on the right.
            k.BoilerSide = Config.Bind(k.section, "Boilers beside it on the", "right",
                new ConfigDescription(
                    "Which side of the stove its boilers stand on, as you face its doors. "
                    + "Set it so the boilers stand clear of a wall.",
                    new AcceptableValueList<string>("right", "left")));
            // The first distance tried; the search steps on by 0.5 m up to 5 m further.
            k.ShopAlong = Config.Bind(k.section, "Spot along the stove row (m)", along,
                "How far past the end stock stove its spot is, along the same row. Move it "
                + "if it lands in something.");
            k.ShopSide = Config.Bind(k.section, "Spot sideways (m)", 0f,
                "Moves its spot sideways off the row, in metres.");
            // Update turns this back off at once and calls MarkSpot.
            k.MarkSpot = Config.Bind(k.section, "Mark the spot where I stand", false,
                "Switch on while standing in a port shop where it should stand for sale, "
                + "facing the way its front should face. This port's spot moves there at "
                + "once and the switch goes off again; spots marked in other ports stay as "
                + "they are. Any port with a shop will do, not only one that sells stoves.");
            // Update turns this back off at once and calls RemoveSpotHere.
            k.RemoveSpot = Config.Bind(k.section, "Remove the marked spot at this port", false,
                "Switch on in a port where you marked one: that mark and its stove for sale go. "
                + "Where the port sells stock stoves, the stove goes back to its own place along "
                + "their row; elsewhere it is no longer sold there. The switch goes off again.");
            // Default marks, one per port, separated by ';' with '|' between the fields; only the
            // two known kinds get any.
            string defaultMarks =
                k == Camboose
                    ? "island 1 A (gold rock) scenery|1529.661|7.497|-389.201|232.7;"
                      + "island 9 E (dragon cliffs) scenery|-88.399|3.606|-540.607|130.4"
                : k == Galley
                    ? "island 15 M (Fort) scenery|-20.661|-999|63.159|25;"
                      + "island 9 E (dragon cliffs) scenery|-87.289|3.606|-538.766|133.9"
                : "";
            k.Marks = Config.Bind(k.section, "Marked spots", defaultMarks,
                "One for each port it was marked in, kept by the two switches above.");
            // The five old single-mark entries carry a not-browsable attribute, so a settings
            // window that honours it hides them; they are still read from the file.
            var hidden = new System.ComponentModel.BrowsableAttribute(false);
            k.UseMarked = Config.Bind(k.section, "Use the marked spot", false,
                new ConfigDescription("Old single mark, carried into Marked spots.", null, hidden));
            k.MarkedShop = Config.Bind(k.section, "Marked spot shop", "",
                new ConfigDescription("Old single mark.", null, hidden));
            k.SpotX = Config.Bind(k.section, "Marked spot x", 0f,
                new ConfigDescription("Old single mark.", null, hidden));
            k.SpotZ = Config.Bind(k.section, "Marked spot z", 0f,
                new ConfigDescription("Old single mark.", null, hidden));
            k.SpotYaw = Config.Bind(k.section, "Marked spot facing", 0f,
                new ConfigDescription("Old single mark.", null, hidden));
            k.SpotY = Config.Bind(k.section, "Marked spot height", -999f,
                new ConfigDescription("Old single mark.", null, hidden));
            // Hands the old single-mark values to PortMarks.Adopt together with the Marks entry,
            // on every start.
            PortMarks.Adopt(k.Marks, k.UseMarked, k.MarkedShop, k.SpotX.Value, k.SpotY.Value,
                k.SpotZ.Value, k.SpotYaw.Value);
        }

        /// <summary>
        /// Loads the bundle from beside the plugin's assembly and sorts its assets: .png files into
        /// _pictures, .fbx models onto the kind whose modelName the asset path contains. On any
        /// failure it logs and returns with the kinds' pieces left null, so BuildTemplate later
        /// returns null and AfterPopulate puts a plain copy of the donor in their place.
        /// </summary>
        private void LoadBundle()
        {
            // When the assembly location has no directory, the path becomes the bare file name,
            // relative to the working directory.
            string path = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(typeof(HearthStovesPlugin).Assembly.Location) ?? "",
                BundleFile);
            if (!System.IO.File.Exists(path))
            { Logger.LogError("Hearth stoves: NO BUNDLE - the file 'hearthstoves' must sit beside "
                    + "BetterStoves.dll, at " + path + ". Without it the camboose and the brick galley stand in as plain Aestrin stoves."); return; }
            // A throw here is logged and leaves _bundle null, which the next check catches.
            try { _bundle = AssetBundle.LoadFromFile(path); }
            catch (Exception ex) { Logger.LogError("Hearth stoves: bundle would not open - " + ex.Message); }
            if (_bundle == null)
            { Logger.LogError("Hearth stoves: bundle loaded as nothing."); return; }
            // Bundle asset names come back lower-case with their paths, so the suffix tests and
            // the modelName match compare lower case.
            foreach (string asset in _bundle.GetAllAssetNames())
            {
                if (asset.EndsWith(".png"))
                {
                    Texture2D pic = _bundle.LoadAsset<Texture2D>(asset);
                    // Keyed by bare file name: 'assets/x/soot_left.png' becomes 'soot_left'.
                    if (pic != null) _pictures[System.IO.Path.GetFileNameWithoutExtension(asset)] = pic;
                }
                else if (asset.EndsWith(".fbx"))
                {
                    GameObject model = _bundle.LoadAsset<GameObject>(asset);
                    // When two models match a kind the later one wins; one model could serve both
                    // kinds if its path held both names.
                    if (model != null)
                        foreach (Kind k in Kinds)
                            if (asset.ToLowerInvariant().Contains(k.modelName)) k.pieces = model;
                }
            }
            // Logs each kind's model and piece count, so a missing model shows in the log before
            // any build is tried.
            foreach (Kind k in Kinds)
                Logger.LogInfo("Hearth stoves: " + k.name + " model " + (k.pieces != null
                    ? "'" + k.pieces.name + "' with " + k.pieces.transform.childCount + " piece(s)"
                    : "NOT in the bundle") + ".");
            Logger.LogInfo("Hearth stoves: pictures " + (_pictures.Count > 0
                ? string.Join(", ", new List<string>(_pictures.Keys).ToArray()) : "NONE (no firebrick or soot on the galley)") + ".");
        }

        // The model's own piece or mark by name; a missing name is told.
        private static Transform Piece(Kind k, string name)
        {
            // No model: null without a warning, so callers fall back quietly.
            if (k.pieces == null)
                return null;
            // Searches the whole model, inactive children included, and returns the first
            // transform with that exact name.
            foreach (Transform t in k.pieces.GetComponentsInChildren<Transform>(true))
                if (t.name == name)
                    return t;
            Log.LogWarning("Hearth stoves: '" + name + "' is not in the " + k.name
                + " model - its fallback is used.");
            return null;
        }

        /// <summary>
        /// The named piece's shared mesh, or null when the piece or its MeshFilter is absent.
        /// </summary>
        private static Mesh MeshOf(Kind k, string name)
        {
            Transform t = Piece(k, name);
            MeshFilter mf = t != null ? t.GetComponent<MeshFilter>() : null;
            return mf != null ? mf.sharedMesh : null;
        }

        /// <summary>
        /// The same search as Piece but without the warning, used to test for optional pieces.
        /// </summary>
        private static bool Has(Kind k, string name)
        {
            if (k.pieces == null)
                return false;
            foreach (Transform t in k.pieces.GetComponentsInChildren<Transform>(true))
                if (t.name == name)
                    return true;
            return false;
        }

        /// <summary>
        /// The mark's localPosition within its parent in the model, or the fallback when the mark
        /// is absent; callers use it as a position under the stove root.
        /// </summary>
        private static Vector3 Mark(Kind k, string name, Vector3 fallback)
        {
            Transform t = Piece(k, name);
            return t != null ? t.localPosition : fallback;
        }

        /// <summary>
        /// Builds the shared materials once for both kinds; BuildTemplate calls it before any piece
        /// is given a material.
        /// </summary>
        private static void MakeMaterials()
        {
            // _iron is set on the first run, so later calls return at once.
            if (_iron != null)
                return;
            Shader std = Shader.Find("Standard");
            Func<Color, float, float, Material> mk = delegate(Color c, float metal, float gloss)
            {
                Material m = new Material(std);
                m.color = c;
                m.SetFloat("_Metallic", metal);
                m.SetFloat("_Glossiness", gloss);
                return m;
            };
            // Colour channels above 1 brighten the scuff texture they multiply.
            _iron = mk(new Color(1.18f, 1.17f, 1.16f), 0.42f, 0.3f);
            _iron.name = "hearth iron";
            _iron.mainTexture = CabinStovePlugin.ScuffTexture(512, 0.06f, 1f);
            _iron.SetTexture("_BumpMap", CabinStovePlugin.SharedPits());
            _iron.SetFloat("_BumpScale", 0.12f);
            _iron.EnableKeyword("_NORMALMAP");
            _pipe = mk(new Color(0.09f, 0.088f, 0.086f), 0.4f, 0.3f);
            _pipe.name = "hearth pipe";
            AlveLia.TextureLook.TagMat(_pipe, "bs_pipe");
            // Near-black matte soot; also the firebox material when the bundle has no firebrick
            // picture.
            _soot = mk(new Color(0.045f, 0.035f, 0.03f), 0f, 0.02f);
            _soot.name = "hearth soot";
            AlveLia.TextureLook.TagMat(_soot, "bs_soot");
            // One grime texture, seed 1750 with no spots, shared by all four brick tints and the
            // mortar.
            Texture2D grime = GrimeTexture(512, 1750, 1f, false);
            // Three brick tints and a dark one, given to the _a, _b, _c and _s pieces in that
            // order.
            _brick = new Material[]
            {
                mk(new Color(0.55f, 0.30f, 0.21f), 0f, 0.08f),
                mk(new Color(0.50f, 0.27f, 0.19f), 0f, 0.08f),
                mk(new Color(0.60f, 0.34f, 0.24f), 0f, 0.08f),
                mk(new Color(0.33f, 0.21f, 0.16f), 0f, 0.05f)
            };
            for (int b = 0; b < 4; b++)
            {
                _brick[b].name = "hearth brick " + b;
                _brick[b].mainTexture = grime;
                AlveLia.TextureLook.TagMat(_brick[b], "bs_brick_tints");
            }
            _mortar = mk(new Color(0.6f, 0.56f, 0.48f), 0f, 0.05f);
            _mortar.name = "hearth mortar";
            _mortar.mainTexture = grime;
            AlveLia.TextureLook.TagMat(_mortar, "bs_mortar");
            // the galley's shell: a transparent material that draws nothing
            Shader ghostSh = Shader.Find("Sprites/Default");
            if (ghostSh == null) ghostSh = Shader.Find("Unlit/Transparent");
            // If neither see-through shader exists the shell is drawn with Standard, whose opaque
            // mode does not use the zero alpha.
            _ghost = new Material(ghostSh != null ? ghostSh : std);
            _ghost.color = new Color(1f, 1f, 1f, 0f);
            _ghost.name = "hearth outline shell";
            _copper = mk(new Color(0.66f, 0.36f, 0.2f), 0.95f, 0.62f);
            _copper.name = "hearth copper";
            AlveLia.TextureLook.TagMat(_copper, "bs_copper");
            // Copper gets its own grime, seed 1777, spotted and with stain 2.2, so its flecks
            // reach the 0.9 cap.
            _copper.mainTexture = GrimeTexture(512, 1777, 2.2f, true);
            _copper.SetTexture("_BumpMap", CabinStovePlugin.SharedPits());
            _copper.SetFloat("_BumpScale", 0.55f);
            _copper.EnableKeyword("_NORMALMAP");
            // The firebrick, if the bundle has it - else the plain soot.
            if (_pictures.TryGetValue("firebrick", out Texture2D fb))
            {
                // White base colour so the firebrick picture shows in its own colours.
                _firebrick = mk(Color.white, 0f, 0.12f);
                _firebrick.name = "hearth firebrick";
                _firebrick.mainTexture = AlveLia.TextureLook.Sig(fb, "bundle|firebrick");
                // The normal map is used only when 'firebrick_n' is in the bundle too.
                if (_pictures.TryGetValue("firebrick_n", out Texture2D fn))
                {
                    _firebrick.SetTexture("_BumpMap", fn);
                    _firebrick.SetFloat("_BumpScale", 1f);
                    _firebrick.EnableKeyword("_NORMALMAP");
                }
            }
            else
                _firebrick = _soot;
            // the soot films: a see-through material with each face's smoke picture
            Shader filmSh = Shader.Find("Legacy Shaders/Transparent/Diffuse");
            if (filmSh == null)
                filmSh = Shader.Find("Sprites/Default");
            if (filmSh == null)
                filmSh = Shader.Find("Unlit/Transparent");
            // A film material is made only for faces with a 'soot_' picture, and only when some
            // see-through shader was found; AddFilm skips faces without one.
            foreach (string face in new[] { "front", "back", "left", "right" })
                if (filmSh != null && _pictures.TryGetValue("soot_" + face, out Texture2D film))
                {
                    Material fm = new Material(filmSh);
                    fm.name = "hearth soot " + face;
                    fm.mainTexture = film;
                    _sootFilm[face] = fm;
                }
            // Runs after the films exist, setting each one's colour.
            TintSoot();
            Log.LogInfo("Hearth stoves: firebox " + (_firebrick != _soot ? "firebrick" : "plain soot (no picture)")
                + "; soot films " + _sootFilm.Count + " drawn with "
                + (filmSh != null ? filmSh.name : "NO SHADER") + ".");
        }

        /// <summary>
        /// Sets every soot film's colour to white.
        /// </summary>
        private static void TintSoot()
        {
            foreach (Material m in _sootFilm.Values)
                m.color = Color.white;
        }

        /// <summary>
        /// The wire spark screen below the galley's pipe mark.
        /// </summary>
        private static Material _screen;
        /// <summary>
        /// Adds the spark screen 0.18 m below the 'cp_pipe' mark; with no such mark nothing is
        /// added. BuildTemplate calls it for the galley only.
        /// </summary>
        private static void AddScreen(Kind k, Transform root)
        {
            Transform pipe = Piece(k, "cp_pipe");
            if (pipe == null)
                return;
            // The screen material and its wire texture are built once and shared by every screen.
            if (_screen == null)
            {
                _screen = new Material(Shader.Find("Standard"));
                _screen.name = "hearth spark screen";
                _screen.color = Color.white;
                _screen.mainTexture = WireScreenTexture(128);
                _screen.SetFloat("_Metallic", 0.35f);
                _screen.SetFloat("_Glossiness", 0.2f);
            }
            GameObject g = new GameObject("galley_screen");
            g.layer = root.gameObject.layer;
            g.transform.SetParent(root, false);
            g.transform.localPosition = pipe.localPosition + new Vector3(0f, -0.18f, 0f);
            // A fresh disc mesh of radius 0.1245 m with 32 segments for each screen.
            g.AddComponent<MeshFilter>().sharedMesh = ScreenMesh(0.1245f, 32);
            g.AddComponent<MeshRenderer>().sharedMaterial = _screen;
        }

        /// <summary>
        /// Builds a flat disc in the XZ plane as two triangle fans over separate vertices, so each
        /// side has its own normal and winding and both sides draw under back-face culling.
        /// </summary>
        private static Mesh ScreenMesh(float r, int segs)
        {
            // Two discs, one facing down and one facing up.
            List<Vector3> v = new List<Vector3>();
            List<Vector3> nn = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> t = new List<int>();
            for (int pass = 0; pass < 2; pass++)
            {
                int first = v.Count;
                // Pass 0 faces down; pass 1 faces up with the two rim indices swapped, so each fan
                // is front-facing from its normal's side.
                Vector3 n = pass == 0 ? Vector3.down : Vector3.up;
                v.Add(Vector3.zero); nn.Add(n); uv.Add(Vector2.zero);
                for (int i = 0; i < segs; i++)
                {
                    float a = (float)i / segs * Mathf.PI * 2f;
                    Vector3 p = new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                    v.Add(p); nn.Add(n);
                    // UVs are the position in tenths of a metre, so a 0.1245 m radius spans about
                    // 2.5 repeats of the wire texture across.
                    uv.Add(new Vector2(p.x, p.z) / 0.1f);
                }
                for (int i = 0; i < segs; i++)
                {
                    // The modulo closes the fan: the last segment joins back to the first rim
                    // vertex.
                    int rim = first + 1 + i, next = first + 1 + (i + 1) % segs;
                    if (pass == 0) { t.Add(first); t.Add(rim); t.Add(next); }
                    else { t.Add(first); t.Add(next); t.Add(rim); }
                }
            }
            Mesh m = new Mesh();
            m.name = "spark screen";
            m.SetVertices(v);
            m.SetNormals(nn);
            m.SetUVs(0, uv);
            m.SetTriangles(t, 0);
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Draws a woven wire mesh: wires every 16 pixels both ways, 8 each way at n = 128,
        /// brighter toward each wire's middle and dark between them.
        /// </summary>
        private static Texture2D WireScreenTexture(int n)
        {
            Color[] px = new Color[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // distance to the nearest wire, weaving over and under
                    float fx = Mathf.Abs(((x + 0.5f) % 16f) - 8f);
                    // Distance in pixels from the nearest wire centre line: pixel 7 gives |7.5 -
                    // 8| = 0.5, pixel 3 gives 4.5.
                    float fy = Mathf.Abs(((y + 0.5f) % 16f) - 8f);
                    // A pixel is on a wire within 2.2 pixels of its centre line.
                    bool onX = fx < 2.2f, onY = fy < 2.2f;
                    // Background brightness between the wires.
                    float bed = 0.025f;
                    if (onX || onY)
                    {
                        // A checkerboard over the 16-pixel cells decides which wire lies on top at
                        // each crossing; the upper wire's distance sets the shade there.
                        bool over = ((x / 16 + y / 16) & 1) == 0;
                        float d = (onX && onY) ? (over ? fx : fy) : (onX ? fx : fy);
                        // Round wire profile: 1 on the centre line, 0 at 2.2 pixels; d = 1.1 gives
                        // about 0.87.
                        float shadow = Mathf.Sqrt(Mathf.Max(0f, 1f - (d / 2.2f) * (d / 2.2f)));
                        // Wires run from 0.06 at their edges to 0.28 at their centres.
                        bed = 0.06f + 0.22f * shadow;
                    }
                    px[y * n + x] = new Color(bed, bed * 0.96f, bed * 0.92f);
                }
            // Tiled and mipmapped; anisotropic filtering keeps the fine grid readable at a slant.
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGB24, true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.anisoLevel = 4;
            tex.name = "hearth spark screen";
            tex.SetPixels(px);
            tex.Apply(true, false);
            return AlveLia.TextureLook.Sig(tex, "WireScreenTexture");
        }

        // One soot picture onto one of the mesh's faces.
        private static void AddFilm(Kind k, Transform root, string piece, string side)
        {
            // No picture for this face means no film.
            if (!_sootFilm.TryGetValue(side, out Material mat))
                return;
            Transform t = Add(k, root, piece, mat);
            if (t == null)
                return;
            MeshRenderer rr = t.GetComponent<MeshRenderer>();
            // Films cast and take no shadows, so the thin overlay does not shade the bricks under
            // it.
            rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rr.receiveShadows = false;
            Mesh mesh = t.GetComponent<MeshFilter>().sharedMesh;
            // Gives the mesh all-white vertex colours when it has none and its data can be
            // written; being the shared mesh, this changes the bundle's mesh for every copy using
            // it.
            if (mesh.isReadable && mesh.colors.Length == 0)
            {
                Color[] c = new Color[mesh.vertexCount];
                for (int i = 0; i < c.Length; i++) c[i] = Color.white;
                mesh.colors = c;
            }
        }

        // ---- the game's prefabs --------------------------------------------

        public static void BeforePopulate(PrefabsDirectory __instance)
        {
            // Make room for both save numbers before the prefabs are filled in.
            try
            {
                // Grows the array to 32707 entries when it is no longer than 32706, so
                // AfterPopulate can write index 32706; a directory of 200 is lengthened with its
                // existing entries kept.
                if (__instance != null && __instance.directory != null
                    && __instance.directory.Length <= GalleyIndex)
                    Array.Resize(ref __instance.directory, GalleyIndex + 1);
            }
            catch (Exception ex)
            {
                Log.LogWarning("Hearth stoves (resize): " + ex.Message);
            }
        }

        /// <summary>
        /// Writes each kind's template into the directory and, if anything changed, runs the game's
        /// PopulateShipItems again so it takes in the new entries. A kind's template is built at
        /// most once: after a failed build gaveUp stays set and a plain copy of the donor takes its
        /// number instead.
        /// </summary>
        public static void AfterPopulate(PrefabsDirectory __instance)
        {
            // The re-invoke below runs this postfix again; the flag ends that nested call.
            if (_repopulating)
                return;
            try
            {
                bool changed = false;

                foreach (Kind k in Kinds)
                {
                    // Built only when no template exists yet and no build has failed before.
                    if (k.template == null && !k.gaveUp)
                    {
                        try { k.template = BuildTemplate(__instance, k); }
                        catch (Exception ex)
                        { Log.LogError("Hearth stoves: building the " + k.name + " failed - " + ex); k.template = null; }
                        // A thrown build or a null result both mark the kind as given up for the
                        // rest of the session.
                        k.gaveUp = k.template == null;
                    }
                    // No model or a failed build: a copy of the donor holds the number, so saves
                    // holding this kind still load.
                    if (k.template == null)
                        k.template = StandIn(__instance, k);
                    // Neither could be made; the number stays empty.
                    if (k.template == null)
                        continue;
                    // never take a number something else already holds
                    GameObject held = __instance.directory[k.index];
                    // A different prefab already at this number is left in place and the kind is
                    // skipped.
                    if (held != null && held != k.template)
                    { Log.LogError("Hearth stoves: save number " + k.index + " is already held by '" + held.name + "' (another mod) - NOT taking it. Tell Sam."); continue; }
                    // Only a new or replaced entry counts as a change, so later fills that find
                    // the template already in place do not re-run the game's fill.
                    if (held != k.template)
                        changed = true;
                    __instance.directory[k.index] = k.template;
                }

                if (!changed)
                    return;
                // go back through the game's own fill
                _repopulating = true;
                try { AccessTools.Method(typeof(PrefabsDirectory), "PopulateShipItems").Invoke(__instance, null); }
                finally { _repopulating = false; }
                Log.LogInfo("Hearth stoves: the camboose and the brick galley are in the game's prefab list at "
                    + CambooseIndex + " and " + GalleyIndex + ".");
            }
            catch (Exception ex) { Log.LogError("Hearth stoves: " + ex); }
        }

        /// <summary>
        /// One holder for every template and donor copy, reused after the first call.
        /// </summary>
        private static Transform Holder()
        {
            if (_holder != null)
                return _holder;
            // DontDestroyOnLoad keeps the templates across scene loads; the inactive holder keeps
            // its children inactive in the hierarchy, so their components do not start running.
            GameObject holder = new GameObject("HearthStoves templates (switched off)");
            UnityEngine.Object.DontDestroyOnLoad(holder);
            holder.SetActive(false);
            _holder = holder.transform;
            return _holder;
        }

        /// <summary>
        /// Finds the stove to copy: directory slot 105 if it holds a ShipItemStove, else the first
        /// entry named like the small stove that has one, else null.
        /// </summary>
        private static GameObject Donor(PrefabsDirectory dir)
        {
            // The Aestrin stove by its number first.
            GameObject g = AestrinStove < dir.directory.Length ? dir.directory[AestrinStove] : null;
            if (g != null && g.GetComponent<ShipItemStove>() != null)
                return g;
            // else any stove of the plain small size
            foreach (GameObject d in dir.directory)
                if (d != null && d.name.Contains("stove_small_M")
                        && d.GetComponent<ShipItemStove>() != null)
                    return d;
            return null;
        }

        /// <summary>
        /// Copies the donor unchanged under the kind's name and number, used when the real build is
        /// impossible; logs an error so the fallback is seen.
        /// </summary>
        private static GameObject StandIn(PrefabsDirectory dir, Kind k)
        {
            GameObject donor = Donor(dir);
            if (donor == null)
            { Log.LogError("Hearth stoves: no Aestrin stove to stand in for the " + k.name + " either - a save holding one will not load."); return null; }
            // A copy of the prefab, kept off any scene.
            GameObject t = GameObject.Instantiate(donor, Holder(), false);
            t.name = k.itemName + " (stand-in)";
            // SetActive(true) sets only the copy's own flag; under the inactive holder it stays
            // inactive in the hierarchy.
            t.SetActive(true);
            // The save number makes saved items of this kind load as this copy.
            t.GetComponent<SaveablePrefab>().prefabIndex = k.index;
            Log.LogError("Hearth stoves: the " + k.name
                + " could not be built, so a plain Aestrin stove stands in under number "
                + k.index + ".");
            return t;
        }

        /// <summary>
        /// Removes every collider child the donor brought along, except those under the
        /// cook and fuel triggers, and names what went.
        /// </summary>
        private static string StripInheritedColliders(Transform root)
        {
            // Called from BuildTemplate after the extra cook triggers and 'extras' are gone;
            // colliders on the root itself stay.
            List<string> removed = new List<string>();
            // The array is taken once; destroying an object also destroys its children, which is
            // why entries can turn null below.
            foreach (Collider c in root.GetComponentsInChildren<Collider>(true))
            {
                // Null covers entries already destroyed along with an earlier parent.
                if (c == null || c.transform == root)
                    continue;
                // Walks up from the collider to the root; any cook or fuel trigger on the way
                // keeps it, so their click boxes survive.
                bool underTrigger = false;
                for (Transform p = c.transform; p != null && p != root; p = p.parent)
                    if (p.GetComponent<StoveCookTrigger>() != null || p.GetComponent<StoveFuelTrigger>() != null)
                    {
                        underTrigger = true;
                        break;
                    }
                if (underTrigger)
                    continue;
                removed.Add(c.gameObject.name);
                // Destroys the collider's whole GameObject, with everything under it.
                UnityEngine.Object.DestroyImmediate(c.gameObject);
            }
            // Names go into the build log; 'none' when nothing went.
            return removed.Count != 0 ? string.Join(", ", removed.ToArray()) : "none";
        }

        /// <summary>
        /// Builds one kind's template: copies the donor under the holder, gives it the bundle's
        /// meshes and a box collider, keeps one cook trigger and turns it into the well, eye and
        /// oven places, and adds an oven door or clickable panel. It then adds the brick or iron
        /// pieces, pipe, screen, fire, smoke, lights and coals, and finally a HearthItem holding
        /// the parts. Returns null when the kind has no model or no donor is found; other failures
        /// throw to AfterPopulate.
        /// </summary>
        private static GameObject BuildTemplate(PrefabsDirectory dir, Kind k)
        {
            // Without the bundle's model there is nothing to build from.
            if (k.pieces == null) return null;
            GameObject donor = Donor(dir);
            if (donor == null)
            { Log.LogError("Hearth stoves: the game's Aestrin stove (105) was not found."); return null; }
            // Materials must exist before any piece below is given one.
            MakeMaterials();

            // A copy of the stove, kept off any scene.
            GameObject t = GameObject.Instantiate(donor, Holder(), false);
            // Copy made under the inactive holder, so it never enters a scene.
            t.name = k.itemName;
            t.SetActive(true);
            Transform root = t.transform;
            // Reset so every mark and size below is in metres under the root.
            root.localScale = Vector3.one;
            // Other mods' behaviours are stripped from the copy; their names go into the build
            // log.
            string foreignRemoved = BetterStovesPlugin.StripForeignBehaviours(t);

            ShipItemStove stove = t.GetComponent<ShipItemStove>();
            ShipItem sh = stove;
            sh.name = k.itemName;
            // Price is read now, once, which is why the setting applies only at game start.
            sh.value = k.Price.Value;
            sh.mass = k.mass;

            bool galley = k == Galley;
            // The galley's root mesh is its shell with the invisible material and no shadow, its
            // bricks being child pieces; the camboose's root mesh is its iron body.
            t.GetComponent<MeshFilter>().sharedMesh
                = MeshOf(k, galley ? "galley_shell" : "camboose_iron");
            t.GetComponent<MeshRenderer>().sharedMaterials = new[] { galley ? _ghost : _iron };
            if (galley)
                t.GetComponent<MeshRenderer>().shadowCastingMode
                    = UnityEngine.Rendering.ShadowCastingMode.Off;

            // The donor's mesh collider is replaced by a box.
            MeshCollider hull = t.GetComponent<MeshCollider>();
            if (hull != null)
                UnityEngine.Object.DestroyImmediate(hull);
            BoxCollider box = t.GetComponent<BoxCollider>();
            if (box == null) box = t.AddComponent<BoxCollider>();
            // Box from the bounds of the '<prefix>col' mesh, such as 'galley_col'; without it, a
            // 0.9 by 0.8 by 0.9 m box standing on the origin.
            Mesh colMesh = MeshOf(k, k.piecePrefix + "col");
            if (colMesh != null)
            {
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
                // Raises the galley box's bottom by Bed and keeps its top: a box 1.0 m tall
                // centred 0.5 m up becomes 0.975 m tall centred 0.5125 m up, bottom at 0.025.
                // PlaceAtStoveShops lowers the galley by the same Bed, so the box meets the floor
                // while the bricks sink 0.025 m into it.
                box.center += new Vector3(0f, Bed / 2f, 0f);
                box.size -= new Vector3(0f, Bed, 0f);
            }

            // The donor's fuel trigger; its private fields are read through Traverse, here and for
            // the fire and lights further down.
            StoveFuelTrigger fuelTrigger = root.GetComponentInChildren<StoveFuelTrigger>(true);
            var tr = fuelTrigger != null ? Traverse.Create(fuelTrigger) : null;
            // The cook trigger the fuel trigger points at is kept; failing that, the first one
            // found. Everything below assumes one exists.
            StoveCookTrigger firstTrigger = fuelTrigger != null
                ? tr.Field("cookTrigger").GetValue<StoveCookTrigger>() : null;
            if (firstTrigger == null)
                firstTrigger = root.GetComponentInChildren<StoveCookTrigger>(true);
            // One cook trigger is kept; every place is a copy of it.
            foreach (StoveCookTrigger c in root.GetComponentsInChildren<StoveCookTrigger>(true))
                if (c != firstTrigger)
                    UnityEngine.Object.DestroyImmediate(c.gameObject);
            // The donor's 'extras' child is removed whole.
            Transform extras = root.Find("extras");
            if (extras != null)
                UnityEngine.Object.DestroyImmediate(extras.gameObject);
            // Runs after the extra cook triggers and 'extras' are gone, so their colliders are not
            // listed too.
            string collidersRemoved = StripInheritedColliders(root);

            // The kept trigger's box is copied onto every non-well place, so eye and oven take
            // clicks over the same box as the stock places.
            BoxCollider firstBox = firstTrigger.GetComponent<BoxCollider>();
            Vector3 stockCentre = firstBox != null ? firstBox.center : Vector3.zero;
            Vector3 stockSize = firstBox != null ? firstBox.size : Vector3.one;
            var related = new List<StoveCookTrigger>();
            Func<string, string, GRSlot.Kind, Vector3, Vector3, StoveCookTrigger> place =
                delegate(string name, string mark, GRSlot.Kind kind, Vector3 size, Vector3 lift)
            {
                // The well reuses the kept trigger; eye and oven are clones of it, and every place
                // then has its parent, position, rotation and scale set anew.
                StoveCookTrigger cc = name == "well" ? firstTrigger
                    : GameObject.Instantiate(firstTrigger.gameObject, root)
                        .GetComponent<StoveCookTrigger>();
                cc.gameObject.name = "cook place " + name;
                cc.transform.SetParent(root, false);
                // Position is the bundle mark plus the lift; with no mark, the root origin plus
                // the lift.
                cc.transform.localPosition = Mark(k, mark, Vector3.zero) + lift;
                cc.transform.localRotation = Quaternion.identity;
                // Scale is the place's size in metres, so the collider box below is measured in
                // those units.
                cc.transform.localScale = size;
                // The eye is turned a quarter about the vertical; AfterFoodSeat turns galley food
                // back by the same quarter.
                if (kind == GRSlot.Kind.EyeGrill)
                    cc.transform.localRotation = Quaternion.Euler(0f, -90f, 0f);
                cc.stove = stove;
                cc.currentFood = null;
                cc.smoking = false;
                // GRSlot records the place's kind; BeforeStoveClick, BeforeAddHeat and the oven
                // code find places by it.
                if (cc.gameObject.GetComponent<GRSlot>() == null)
                    cc.gameObject.AddComponent<GRSlot>();
                cc.gameObject.GetComponent<GRSlot>().kind = kind;
                if (cc.GetComponent<BoxCollider>() != null)
                {
                    // The well's box is in the place's scaled space: with size 0.44 by 0.06 by
                    // 0.44, centre 3.5 lands 0.21 m above the mark and height 8 becomes 0.48 m,
                    // 0.44 m wide, a tall box over the well.
                    if (kind == GRSlot.Kind.Boiler)
                    { cc.GetComponent<BoxCollider>().center = new Vector3(0f, 3.5f, 0f);
                      cc.GetComponent<BoxCollider>().size = new Vector3(1.0f, 8f, 1.0f); }
                    else
                    { cc.GetComponent<BoxCollider>().center = stockCentre;
                      cc.GetComponent<BoxCollider>().size = stockSize; }
                }
                // Every place goes into 'related' in call order, which becomes the stove's slots.
                related.Add(cc);
                return cc;
            };

            // Order is well, eye, oven; BeforeStoveClick takes the first slot of the wanted kind.
            place("well", "cp_boiler", GRSlot.Kind.Boiler,
                new Vector3(0.44f, 0.06f, 0.44f), Vector3.zero);
            // The eye sits PotBottom, 0.08 m, above its mark.
            place("eye", "cp_eye", GRSlot.Kind.EyeGrill,
                new Vector3(0.34f, 0.06f, 0.34f), new Vector3(0f, PotBottom, 0f));
            // The openable door needs both the mouth mark and the door piece; otherwise the plain
            // panel below is used.
            bool hasOvenDoor = Has(k, "cp_ovenmouth")
                && Has(k, k.piecePrefix + "ovendoor");
            // The oven place sits at the 'cp_smoke' mark, 0.03 m lower when no door is built.
            StoveCookTrigger oven = place("oven", "cp_smoke", GRSlot.Kind.Oven,
                new Vector3(0.30f, 0.30f, 0.30f),
                hasOvenDoor ? Vector3.zero : new Vector3(0f, -0.03f, 0f));
            // With a door the oven place is turned a quarter; the door's build log calls this the
            // handle turned to the back.
            if (hasOvenDoor)
                oven.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
            // Slots are set before the door code, which reads them.
            stove.slots = related.ToArray();

            // A failed door build is only warned about; the stove is still made.
            if (hasOvenDoor)
            {
                try { BuildOvenDoor(k, root, stove, oven, box); }
                catch (Exception ex) { Log.LogWarning("Hearth stoves (opening oven door): " + ex); }
            }
            else try
            {
                // Without a door piece in the model: a plain clickable panel in
                // front of the oven.
                StoveCookTrigger believedOven = null;
                // Finds the oven place among the slots just set.
                foreach (StoveCookTrigger cc in stove.slots)
                {
                    GRSlot g = cc != null ? cc.GetComponent<GRSlot>() : null;
                    if (g != null && g.kind == GRSlot.Kind.Oven)
                    { believedOven = cc; break; }
                }
                if (believedOven != null)
                {
                    // 'inward' is -z, the side the code treats as the front; the distances below
                    // are measured along it.
                    Vector3 ovenMark = Mark(k, "cp_smoke", Vector3.zero);
                    Vector3 glow = Mark(k, "cp_glow", ovenMark + Vector3.back * 0.6f);
                    Vector3 inward = Vector3.back;
                    // How far out from the oven mark the oven's face is: the glow mark's distance
                    // along -z less 0.25, at least 0.05. With the default glow 0.6 m along -z this
                    // is 0.35.
                    float oven_back = Mathf.Max(0.05f, Vector3.Dot(glow - ovenMark, inward) - 0.25f);
                    // the front of the stove's collider
                    float model_back = Vector3.Dot(box.center - ovenMark, inward) + box.size.z / 2f;
                    // The panel stands 0.03 m beyond whichever is further out, the oven face or
                    // the box's front: a 0.9 m deep box centred level with the mark gives
                    // model_back 0.45, so doorOut is 0.48.
                    float doorOut = Mathf.Max(oven_back, model_back) + 0.03f;
                    GameObject panel = new GameObject("oven door");
                    panel.layer = root.gameObject.layer;
                    panel.transform.SetParent(root, false);
                    // Set 0.06 m above the oven mark, facing out along -z.
                    panel.transform.localPosition = ovenMark + inward * doorOut
                        + Vector3.up * 0.06f;
                    panel.transform.localRotation
                        = Quaternion.LookRotation(inward, Vector3.up);
                    Log.LogInfo("Hearth stoves: " + k.name + " oven door target at "
                        + panel.transform.localPosition.ToString("0.00")
                        + " (oven mark " + ovenMark.ToString("0.00")
                        + ", face " + oven_back.ToString("0.00") + " out, stove box "
                        + model_back.ToString("0.00") + " out, door " + doorOut.ToString("0.00")
                        + " out, front " + inward.ToString("0") + ").");
                    // An invisible quad that throws no shadow; its trigger box takes the clicks.
                    panel.AddComponent<MeshFilter>().sharedMesh = DoorPanel(0.34f, 0.34f);
                    MeshRenderer rr = panel.AddComponent<MeshRenderer>();
                    rr.sharedMaterial = UnseenMat();
                    rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    // The trigger reaches from 0.01 m outside the panel back past the oven face by
                    // 0.09 m: with doorOut 0.48 and oven face 0.35, depth is 0.23 and the centre
                    // sits 0.105 m behind the panel.
                    float depth = doorOut - oven_back + 0.1f;
                    BoxCollider bc = panel.AddComponent<BoxCollider>();
                    bc.size = new Vector3(0.34f, 0.34f, depth);
                    bc.center = new Vector3(0f, 0f, 0.01f - depth / 2f);
                    bc.isTrigger = true;
                    // The trigger gets a kinematic body through StillBody.
                    StillBody(panel);
                    // HearthOvenDoor gets the stove, the oven place and its box.
                    HearthOvenDoor mouth = panel.AddComponent<HearthOvenDoor>();
                    mouth.stove = stove;
                    mouth.oven = believedOven;
                    mouth.description = "oven door";
                    mouth.box = bc;
                }
            }
            catch (Exception ex) { Log.LogWarning("Hearth stoves (oven door): " + ex.Message); }

            // The camboose only: a thin disc just under its well mark.
            if (!galley)
            {
                // a floor under the camboose's well
                try
                {
                    Vector3 well = Mark(k, "cp_boiler", Vector3.zero);
                    GameObject floor = new GameObject("well floor");
                    floor.layer = root.gameObject.layer;
                    floor.transform.SetParent(root, false);
                    // 0.008 m under the mark, radius 0.225 m with 28 segments, throwing no shadow.
                    floor.transform.localPosition = well + Vector3.down * 0.008f;
                    floor.AddComponent<MeshFilter>().sharedMesh = Disc(0.225f, 28);
                    MeshRenderer rr = floor.AddComponent<MeshRenderer>();
                    // Iron material, or failing that the first child renderer's material.
                    rr.sharedMaterial = _iron != null ? _iron
                        : (root.GetComponentInChildren<MeshRenderer>() != null
                            ? root.GetComponentInChildren<MeshRenderer>().sharedMaterial : null);
                    rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
                catch (Exception ex) { Log.LogWarning("Hearth stoves (well floor): " + ex.Message); }
            }

            // The galley's visible body: brick tints, mortar, iron, firebox, the front soot film,
            // then each splash's pieces and film, then the spark screen. Absent pieces are only
            // warned about by Add.
            if (galley)
            {
                Add(k, root, "brick_a", _brick[0]);
                Add(k, root, "brick_b", _brick[1]);
                Add(k, root, "brick_c", _brick[2]);
                Add(k, root, "brick_s", _brick[3]);
                Add(k, root, "brick_mortar", _mortar);
                Add(k, root, "galley_iron", _iron);
                // 'galley_dark' is the firebox, in firebrick when the bundle has its picture, else
                // plain soot.
                Add(k, root, "galley_dark", _firebrick);
                AddFilm(k, root, "galley_soot_front", "front");
                // All three splashes are built into every galley template.
                foreach (string side in new[] { "back", "left", "right" })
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

            // Pipe and cap share the dark pipe material; Add returns null when a piece is absent,
            // and both results go to the HearthItem.
            Transform pipe = Add(k, root, k.piecePrefix + "pipe", _pipe);
            // The draught cap on the chimney, when the bundle has the piece.
            Transform cap = Add(k, root, k.piecePrefix + "cap", _pipe);
            Light mainLight = null;
            ParticleSystem fire = null, smoke = null;
            // Fire mark, default 0.3 m above the origin; fuel trigger, fire particles, lights and
            // coals are all placed from it.
            Vector3 firePt = Mark(k, "cp_fire", new Vector3(0f, 0.3f, 0f));
            string fireWas = "";
            if (fuelTrigger != null)
            {
                // Private fields of the game's fuel trigger, read by name; a missing field would
                // throw and fail the build.
                mainLight = (Light)tr.Field("light").GetValue();
                fire = (ParticleSystem)tr.Field("fireParticles").GetValue();
                smoke = (ParticleSystem)tr.Field("smokeParticles").GetValue();
                // maxFuel takes the configured log count; a failure here is swallowed and the
                // donor's own count stays.
                try { tr.Field("maxFuel").SetValue(k.Firewood.Value); } catch (Exception) { }
                Transform sp = fuelTrigger.transform;
                sp.localPosition = firePt;
                // Turned -90 degrees about x, the trigger's local +z points up, so its box below,
                // centred at z 0.5 with size 1, rises from the fire mark by fuelScale.z: 0.26 m
                // for the camboose, 0.4 m for the galley, fuelScale.x wide and fuelScale.y deep.
                sp.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                sp.localScale = k.fuelScale;
                BoxCollider bcFuel = fuelTrigger.GetComponent<BoxCollider>();
                if (bcFuel != null)
                {
                    bcFuel.center = new Vector3(0f, 0f, 0.5f);
                    bcFuel.size = Vector3.one;
                }
            }
            if (fire != null)
            {
                // Parented straight to the root, so the fuel trigger's new scale does not act on
                // it, then reset to unit scale 0.02 m under the fire mark.
                fire.transform.SetParent(root, true);
                fire.transform.localScale = Vector3.one;
                fire.transform.localPosition = firePt + new Vector3(0f, -0.02f, 0f);
                var fmain = fire.main;
                var fshape = fire.shape;
                fireWas = "fire was size " + fmain.startSizeMultiplier.ToString("0.###")
                    + ", radius " + fshape.radius.ToString("0.###");
                // Flames scaled by kind: the camboose's to 0.45 of their size, the galley's left
                // as they were; both get slower, shorter-lived particles from a shape of 0.45
                // times the radius.
                fmain.startSizeMultiplier *= k.fireSize;
                fmain.startSpeedMultiplier *= 0.8f;
                fmain.startLifetimeMultiplier *= 0.9f;
                fshape.radius *= 0.45f;
                var foverlt = fire.colorOverLifetime;
                // The colour-over-lifetime gradient, when used, goes through
                // CabinStovePlugin.TrimTail.
                if (foverlt.enabled)
                    foverlt.color = CabinStovePlugin.TrimTail(foverlt.color);
            }
            if (smoke != null)
            {
                // Reparented without keeping its world pose, then rotation and scale reset.
                smoke.transform.SetParent(root, false);
                smoke.transform.localRotation = Quaternion.identity;
                smoke.transform.localScale = Vector3.one;
                var smain = smoke.main;
                var semit = smoke.emission;
                smain.startSizeMultiplier *= 1.6f;
                smain.startLifetimeMultiplier *= 1.4f;
                // Twice the emission, with bigger and longer-lived puffs.
                semit.rateOverTime = semit.rateOverTime.constant * 2f;
                // World simulation leaves puffs where they were emitted when the stove moves with
                // its boat.
                smain.simulationSpace = ParticleSystemSimulationSpace.World;
            }

            Light second = null;
            Light thirdLight = null;
            if (mainLight != null)
            {
                // Warm orange for all of the stove's lights.
                Color tint = new Color(1f, 0.58f, 0.26f);
                mainLight.color = tint;
                mainLight.range = k.insideRange;
                mainLight.intensity = k.insideIntensity;
                // The inside light casts no shadows; the glow light below casts hard ones.
                mainLight.shadows = LightShadows.None;
                // light up the brickwork
                GameObject gobj = new GameObject("hearth glow");
                gobj.transform.SetParent(root, false);
                // Glow at 'cp_glow', else 0.1 m above and 0.4 m toward -z from the fire mark.
                gobj.transform.localPosition = Mark(k, "cp_glow", firePt + new Vector3(0f, 0.1f, -0.4f));
                second = gobj.AddComponent<Light>();
                second.type = LightType.Point;
                second.color = tint;
                second.range = k.glowRange;
                second.intensity = k.glowIntensity;
                second.shadows = LightShadows.Hard;
                // A third light for the galley, 0.16 m under the eye mark; it starts switched off
                // and its full intensity goes to the HearthItem.
                if (k == Galley)
                {
                    GameObject g2 = new GameObject("grate firelight");
                    g2.transform.SetParent(root, false);
                    g2.transform.localPosition = Mark(k, "cp_eye", new Vector3(0f, 1f, 0f))
                        + new Vector3(0f, -0.16f, 0f);
                    thirdLight = g2.AddComponent<Light>();
                    thirdLight.type = LightType.Point;
                    thirdLight.color = tint;
                    thirdLight.range = 2.6f;
                    thirdLight.intensity = 1.4f;
                    thirdLight.shadows = LightShadows.Hard;
                    thirdLight.shadowStrength = 0.9f;
                    thirdLight.enabled = false;
                }
            }

            MeshRenderer[] coals = null;
            Color coalsFull = Color.black;
            Material coalMat = null;
            Material ashMat = null;
            // Only the galley has coals.
            if (k.coals)
            {
                coalMat = new Material(Shader.Find("Standard"));
                coalMat.color = new Color(0.07f, 0.02f, 0.01f);
                coalMat.SetFloat("_Metallic", 0f);
                coalMat.SetFloat("_Glossiness", 0.1f);
                coalMat.EnableKeyword("_EMISSION");
                // Coals glow with an emissive orange of 1.6 times (1, 0.42, 0.14); that colour is
                // kept as coalsFull.
                coalMat.SetColor("_EmissionColor", new Color(1f, 0.42f, 0.14f) * 1.6f);
                coalMat.name = "hearth coals";
                coalsFull = coalMat.GetColor("_EmissionColor");
                ashMat = new Material(Shader.Find("Standard"));
                ashMat.color = new Color(0.46f, 0.44f, 0.41f);
                ashMat.SetFloat("_Metallic", 0f);
                ashMat.SetFloat("_Glossiness", 0.02f);
                ashMat.name = "hearth ash";
                GameObject bed = new GameObject("coals");
                bed.layer = root.gameObject.layer;
                bed.transform.SetParent(root, false);
                bed.transform.localPosition = Mark(k, "cp_coals", firePt + new Vector3(0f, -0.11f, 0f));
                var list = new List<MeshRenderer>();
                // Fixed seed, so every build lays the same bed.
                System.Random pieces = new System.Random(1750);
                // 60 pieces: indices 2, 5, 8 and so on are ash, 20 in all, and the other 40 are
                // coal.
                for (int i = 0; i < 60; i++)
                {
                    GameObject p = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    bool ash = i % 3 == 2;
                    p.name = ash ? "ash" : "coal";
                    p.layer = root.gameObject.layer;
                    // The sphere's collider is removed so the pieces take no part in collisions or
                    // raycasts.
                    Collider c = p.GetComponent<Collider>();
                    if (c != null)
                        UnityEngine.Object.DestroyImmediate(c);
                    p.transform.SetParent(bed.transform, false);
                    // Flattened lumps 0.03 to 0.06 m across, about half as tall, scattered over
                    // 0.3 by 0.26 m just above the bed's mark.
                    float s = 0.03f + 0.03f * (float)pieces.NextDouble();
                    p.transform.localScale = new Vector3(
                        s * (0.7f + 0.6f * (float)pieces.NextDouble()),
                        s * 0.55f,
                        s * (0.7f + 0.6f * (float)pieces.NextDouble()));
                    p.transform.localPosition = new Vector3(
                        -0.15f + 0.3f * (float)pieces.NextDouble(),
                        0.008f + 0.015f * (float)pieces.NextDouble(),
                        -0.13f + 0.26f * (float)pieces.NextDouble());
                    p.transform.localRotation = Quaternion.Euler(
                        (float)pieces.NextDouble() * 40f - 20f,
                        (float)pieces.NextDouble() * 180f, 0f);
                    MeshRenderer rr = p.GetComponent<MeshRenderer>();
                    rr.sharedMaterial = ash ? ashMat : coalMat;
                    rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    // Only coal renderers are handed on; the ash keeps its material.
                    if (!ash)
                        list.Add(rr);
                }
                coals = list.ToArray();
            }

            // StoveGuard is added, then HearthItem is given the parts made above.
            t.AddComponent<StoveGuard>();
            var marker = t.AddComponent<HearthItem>();
            marker.kind = k;
            marker.pipe = pipe;
            marker.cap = cap;
            marker.smoke = smoke != null ? smoke.transform : null;
            marker.inside = mainLight;
            marker.glow = second;
            marker.insideFull = mainLight != null ? mainLight.intensity : 1f;
            marker.fuel = fuelTrigger;
            marker.grateLight = thirdLight;
            marker.grateFull = thirdLight != null ? thirdLight.intensity : 1f;
            marker.coals = coals;
            marker.coalsFull = coalsFull;
            marker.coalMat = coalMat;
            marker.ashMat = ashMat;
            marker.fire2 = null;
            // The pipe's starting height, 1 when there is no pipe; the pipe mesh length is
            // recorded as 1.
            marker.pipeBaseY = pipe != null ? pipe.localPosition.y : 1f;
            marker.pipeMeshLength = 1f;
            // The template carries the kind's save number, as the donor copy does.
            t.GetComponent<SaveablePrefab>().prefabIndex = k.index;

            Log.LogInfo("Hearth stoves: the " + k.name + " is built from the Aestrin stove - price "
                + sh.value + ", mass " + sh.mass + ", " + k.Firewood.Value
                + " logs, 3 places (well, eye, oven); inherited collider children stripped: " + collidersRemoved
                + "; other mods' behaviours: " + foreignRemoved + "; " + fireWas + "; collider centre "
                + box.center.ToString("F2") + " size " + box.size.ToString("F2") + ".");
            return t;
        }

        /// <summary>
        /// Copies one named piece from the model as a new child of root, with the piece's local
        /// position, rotation and scale, its shared mesh and the given material; returns null and
        /// warns when the piece or its mesh is absent.
        /// </summary>
        private static Transform Add(Kind k, Transform root, string piece, Material mat)
        {
            Transform found = Piece(k, piece);
            Mesh mesh = MeshOf(k, piece);
            if (found == null || mesh == null)
            { Log.LogWarning("Hearth stoves: piece '" + piece + "' is not in the " + k.name + " model."); return null; }
            GameObject g = new GameObject(piece);
            g.layer = root.gameObject.layer;
            g.transform.SetParent(root, false);
            g.transform.localPosition = found.localPosition;
            g.transform.localRotation = found.localRotation;
            g.transform.localScale = found.localScale;
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            g.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return g.transform;
        }

        /// <summary>
        /// The model's oven door piece made to open: an unseen clickable panel on the
        /// leaf that swings it 100 degrees, and an unseen mouth in front of the oven.
        /// </summary>
        private static void BuildOvenDoor(Kind k, Transform root, ShipItemStove stove,
                                          StoveCookTrigger oven, BoxCollider bc)
        {
            // The leaf is the door piece added as an iron child of the root; without it there is
            // no door.
            Transform leaf = Add(k, root, k.piecePrefix + "ovendoor", _iron);
            if (leaf == null)
                return;
            Mesh lm = leaf.GetComponent<MeshFilter>().sharedMesh;
            // Mesh bounds are in the leaf mesh's own space; the loop carries their eight corners
            // through the leaf's scale, rotation and position into root space.
            Bounds b = lm.bounds;
            // the leaf's extents in the stove's space, across the eight corners
            Vector3 min = Vector3.one * 1e9f, max = -Vector3.one * 1e9f;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the sign on x, y and z, covering all eight corners.
                Vector3 c = b.center + Vector3.Scale(b.extents, new Vector3(
                    (i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                Vector3 p = leaf.localPosition + leaf.localRotation
                    * Vector3.Scale(leaf.localScale, c);
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            Vector3 front = Vector3.back;
            // The door's width and height in root space.
            float doorW = max.x - min.x, doorH = max.y - min.y;
            // which way it swings depends on which side of its pivot the leaf lies
            Vector3 centre = (min + max) / 2f;
            // The leaf's pivot is taken as its hinge: hingeMark points flat from the pivot to the
            // door's centre.
            Vector3 hingeMark = centre - leaf.localPosition;
            hingeMark.y = 0f;
            // Sign of the swing, from whether turning hingeMark 30 degrees about up lowers its z.
            // A leaf to the +x of its hinge, (0.2, 0, 0), turns to z -0.1, so special is 1 and the
            // door opens +100 degrees, its free edge swinging toward -z, the front.
            float special = (Quaternion.AngleAxis(30f, Vector3.up) * hingeMark).z
                < hingeMark.z ? 1f : -1f;
            // Front face of the stove's box, on its -z side.
            float stoveFront = bc.center.z - bc.size.z / 2f;
            // Whichever is further out: 0.01 m before the door's front or 0.03 m before the box's
            // front.
            float outward = Mathf.Min(min.z - 0.01f, stoveFront - 0.03f);
            GameObject panel = new GameObject("oven door");
            panel.layer = root.gameObject.layer;
            // The click panel is a child of the leaf, so it swings with the door.
            panel.transform.SetParent(leaf, false);
            // It uses the leaf's own mesh, drawn with the unseen material, so its outline matches
            // the door.
            panel.AddComponent<MeshFilter>().sharedMesh = lm;
            MeshRenderer rr = panel.AddComponent<MeshRenderer>();
            rr.sharedMaterial = UnseenMat();
            rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rr.receiveShadows = false;
            // The trigger spans from 0.01 m beyond 'outward' to 0.02 m behind the door's front
            // face: with min.z -0.46 and box front -0.45, outward is -0.48, backZ -0.49 and frontZ
            // -0.44.
            float backZ = outward - 0.01f;
            float frontZ = min.z + 0.02f;
            // The centre is built in root space and carried into the leaf's local space.
            Vector3 dLocal = leaf.InverseTransformPoint(root.TransformPoint(
                new Vector3(centre.x, centre.y, (backZ + frontZ) / 2f)));
            // Root-space lengths become leaf-local ones through the ratio of the two world scales;
            // a leaf scaled 2 on x under an unscaled root gets half the width in its own units.
            Vector3 ls = leaf.lossyScale, rs = root.lossyScale;
            BoxCollider dc = panel.AddComponent<BoxCollider>();
            dc.isTrigger = true;
            dc.center = dLocal;
            dc.size = new Vector3(doorW * Mathf.Abs(rs.x / ls.x),
                doorH * Mathf.Abs(rs.y / ls.y), (frontZ - backZ) * Mathf.Abs(rs.z / ls.z));
            StillBody(panel);
            HearthDoorLeaf door = panel.AddComponent<HearthDoorLeaf>();
            door.stove = stove;
            door.oven = oven;
            door.leaf = leaf;
            door.box = dc;
            door.description = "oven door";
            // The door turns between its shut pose and that pose turned 100 degrees one way or the
            // other about up.
            door.shutRot = leaf.localRotation;
            door.openRot = Quaternion.AngleAxis(special * 100f, Vector3.up) * leaf.localRotation;
            // the mouth: an unseen trigger in front of the oven's opening
            Vector3 mouth = Mark(k, "cp_ovenmouth", new Vector3(centre.x, centre.y, min.z));
            // The mouth's plane is 0.005 m in front of the mouth mark, or 0.03 m in front of the
            // box's front if that is further out.
            float plane = Mathf.Min(mouth.z - 0.005f, stoveFront - 0.03f);
            GameObject pn = new GameObject("oven mouth");
            pn.layer = root.gameObject.layer;
            pn.transform.SetParent(root, false);
            pn.transform.localPosition = new Vector3(mouth.x, mouth.y, plane);
            // Faces -z, so the mouth's local +z points out from the stove and negative local z
            // goes in.
            pn.transform.localRotation = Quaternion.LookRotation(front, Vector3.up);
            // Fixed opening sizes for the two kinds; any other kind would take the door's size
            // less 0.04 m.
            float boxW = k == Galley ? 0.39f : k == Camboose ? 0.4f
                : Mathf.Max(0.2f, doorW - 0.04f);
            float boxH = k == Galley ? 0.315f : k == Camboose ? 0.159f
                : Mathf.Max(0.1f, doorH - 0.04f);
            // The face of the oven's opening, 0.014 m in front of the mark for both kinds.
            float portFace = mouth.z - (k == Galley ? 0.014f : k == Camboose ? 0.014f : 0f);
            // The quad is set back from the trigger to just before that face: with mouth.z -0.40
            // and box front -0.45, plane is -0.48 and portFace -0.414, so the quad sits 0.063 m
            // in, at z -0.417.
            pn.AddComponent<MeshFilter>().sharedMesh = PanelMesh(boxW, boxH,
                -Mathf.Max(0f, portFace - 0.003f - plane));
            MeshRenderer mrr = pn.AddComponent<MeshRenderer>();
            mrr.sharedMaterial = UnseenMat();
            mrr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Renderer and trigger both start switched off; the door leaf is handed this mouth
            // below.
            mrr.enabled = false;
            // The trigger runs from 0.01 m outside the plane to 0.05 m behind the mouth mark; in
            // the example above the sleeve is 0.14 m.
            float sleeve = mouth.z - plane + 0.06f;
            BoxCollider pc = pn.AddComponent<BoxCollider>();
            pc.size = new Vector3(boxW, boxH, sleeve);
            pc.center = new Vector3(0f, 0f, 0.01f - sleeve / 2f);
            pc.isTrigger = true;
            pc.enabled = false;
            StillBody(pn);
            HearthOvenMouth port = pn.AddComponent<HearthOvenMouth>();
            port.stove = stove;
            port.oven = oven;
            port.door = door;
            port.box = pc;
            port.panel = mrr;
            port.description = "oven";
            // The door and the mouth refer to each other.
            door.mouth = port;
            Log.LogInfo("Hearth stoves: " + k.name + " oven door opens: hinge at "
                + leaf.localPosition.ToString("0.000") + ", door " + doorW.ToString("0.00") + " x "
                + doorH.ToString("0.00") + " m, swings " + (special * 100f).ToString("0")
                + " degrees; outline = the door's own mesh '" + lm.name + "'; mouth at "
                + pn.transform.localPosition.ToString("0.000") + ", its outline " + boxW.ToString("0.000")
                + " x " + boxH.ToString("0.000") + " m at z " + (portFace - 0.003f).ToString("0.000")
                + "; oven place " + oven.transform.localPosition.ToString("0.000")
                + " turned handle to the back.");
        }

        // Kinematic and without gravity, so a still panel never falls.
        private static void StillBody(GameObject g)
        {
            // Each click panel and mouth gets this body, without interpolation.
            Rigidbody rb = g.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;
            rb.interpolation = RigidbodyInterpolation.None;
        }

        /// <summary>
        /// A flat quad of the given size, at depth z.
        /// </summary>
        private static Mesh PanelMesh(float w, float h, float z = 0f)
        {
            // A new mesh each call; its name records its size.
            Mesh m = new Mesh();
            m.name = "oven panel " + w.ToString("0.00") + "x" + h.ToString("0.00");
            // Centred on its own origin in the XY plane at the given depth, with normals along +z.
            m.vertices = new[]{ new Vector3(-w / 2f, -h / 2f, z), new Vector3(w / 2f, -h / 2f, z),
                new Vector3(w / 2f, h / 2f, z), new Vector3(-w / 2f, h / 2f, z) };
            m.normals = new[]{ Vector3.forward, Vector3.forward, Vector3.forward, Vector3.forward };
            m.uv = new[]{ new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            m.triangles = new[]{ 0, 1, 2, 0, 2, 3 };
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// A flat disc of n segments in the XZ plane, with UVs mapping the rim onto a circle of
        /// radius 0.5 around (0.5, 0.5).
        /// </summary>
        private static Mesh Disc(float r, int n)
        {
            Mesh m = new Mesh();
            m.name = "well floor";
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> t = new List<int>();
            v.Add(Vector3.zero);
            uv.Add(new Vector2(0.5f, 0.5f));
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                v.Add(new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r));
                uv.Add(new Vector2(0.5f + Mathf.Cos(a) * 0.5f, 0.5f + Mathf.Sin(a) * 0.5f));
            }
            // both faces
            for (int i = 0; i < n; i++)
            {
                // Each segment is added with both windings over the same vertices, so it draws
                // from above and below.
                int rim = 1 + i, next = 1 + (i + 1) % n;
                t.Add(0); t.Add(next); t.Add(rim);
                t.Add(0); t.Add(rim); t.Add(next);
            }
            m.SetVertices(v);
            m.SetUVs(0, uv);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Made on the first call and returned on every later one whatever size is asked;
        /// BuildTemplate calls it with 0.34 by 0.34.
        /// </summary>
        private static Mesh DoorPanel(float w, float h)
        {
            if (_doorPanel != null)
                return _doorPanel;
            Mesh m = new Mesh();
            m.name = "oven door panel";
            m.vertices = new[]{ new Vector3(-w / 2f, -h / 2f, 0f), new Vector3(w / 2f, -h / 2f, 0f),
                new Vector3(w / 2f, h / 2f, 0f), new Vector3(-w / 2f, h / 2f, 0f) };
            m.normals = new[]{ Vector3.forward, Vector3.forward, Vector3.forward, Vector3.forward };
            m.uv = new[]{ new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            m.triangles = new[]{ 0, 1, 2, 0, 2, 3 };
            m.RecalculateBounds();
            _doorPanel = m;
            return _doorPanel;
        }

        private static Material _unseen;
        /// <summary>
        /// One material shared by every unseen panel, made on first use.
        /// </summary>
        private static Material UnseenMat()
        {
            if (_unseen != null)
                return _unseen;
            // Standard in fade mode, fully transparent, no depth write: nothing drawn
            Material m = new Material(Shader.Find("Standard"));
            m.name = "hearth unseen";
            m.color = new Color(0f, 0f, 0f, 0f);
            m.SetFloat("_Mode", 2f); // fade render mode
            m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            m.SetInt("_ZWrite", 0);
            m.DisableKeyword("_ALPHATEST_ON");
            m.EnableKeyword("_ALPHABLEND_ON");
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            // 3000 is the transparent render queue.
            m.renderQueue = 3000;
            _unseen = m;
            return _unseen;
        }

        /// <summary>
        /// Takes the food out of the oven by hand and hands back its pickupable.
        /// </summary>
        internal static PickupableItem TakeOut(StoveCookTrigger oven)
        {
            // An oven with no food, or food with no PickupableItem, gives null and nothing is
            // taken out.
            CookableFood f = oven != null ? oven.currentFood : null;
            if (f == null)
                return null;
            PickupableItem pu = f.GetComponent<PickupableItem>();
            if (pu == null)
                return null;
            // The food leaves the cook place first; then its item rigidbody is put back with it.
            f.TakeOutOfCooker();
            ShipItem si = f.GetComponent<ShipItem>();
            ItemRigidbody irb = si != null ? si.GetItemRigidbody() : null;
            if (irb != null)
            {
                // On a boat the rigidbody is forced to the walk collider; off a boat it is moved
                // to the item's own pose.
                if (si.currentActualBoat != null)
                    irb.ForceRigidbodyToWalkCol();
                else
                {
                    irb.transform.position = si.transform.position;
                    irb.transform.rotation = si.transform.rotation;
                }
            }
            Log.LogDebug("Hearth stoves: '" + f.name + "' taken out of the oven by hand.");
            return pu;
        }

        /// <summary>
        /// Replaces the game's AddHeat on hearth stoves: each slot with food cooks at half the heat
        /// passed in, except food in an oven whose door leaf is open. Other stoves, and hearth
        /// stoves without slots, run the game's method; any exception also lets it run.
        /// </summary>
        public static bool BeforeAddHeat(ShipItemStove __instance, float heat, bool __runOriginal)
        {
            try
            {
                // Another prefix has already skipped the game's method, so this one does not cook
                // either.
                if (!__runOriginal)
                    return false;
                if (__instance == null
                    || __instance.GetComponent<HearthItem>() == null
                    || __instance.slots == null)
                    return true;
                // The door is looked up once per call, and only when an oven holds food.
                HearthDoorLeaf door = null;
                bool looked = false;
                foreach (StoveCookTrigger cc in __instance.slots)
                {
                    if (cc == null || cc.currentFood == null)
                        continue;
                    // food in the oven cooks only while its door is shut
                    GRSlot s = cc.GetComponent<GRSlot>();
                    if (s != null && s.kind == GRSlot.Kind.Oven)
                    {
                        if (!looked)
                        {
                            door = __instance.GetComponentInChildren<HearthDoorLeaf>(true);
                            looked = true;
                        }
                        // Stoves without a door leaf, such as those with the plain panel, find no
                        // door and their oven always cooks.
                        if (door != null && door.open)
                            continue;
                    }
                    // The whole heat is passed at half, with false as Cook's second argument.
                    cc.currentFood.Cook(heat * 0.5f, false);
                }
                // False skips the game's AddHeat for this stove.
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>Seats food on the eye with its bottom on the eye's mark, centred over it,
        /// and turns it a quarter further on the galley.</summary>
        public static void AfterFoodSeat(CookableFood __instance)
        {
            try
            {
                // Soups and kettles are left where the game seats them; so is food in any slot
                // that is not an eye.
                if (__instance == null || __instance is CookableFoodSoup || __instance is CookableFoodKettle)
                    return;
                StoveCookTrigger t = __instance.GetCurrentCookTrigger();
                if (t == null)
                    return;
                GRSlot g = t.GetComponent<GRSlot>();
                if (g == null || g.kind != GRSlot.Kind.EyeGrill)
                    return;
                Renderer rend = __instance.GetComponent<Renderer>();
                if (rend == null)
                    return;
                HearthItem host = t.stove != null ? t.stove.GetComponent<HearthItem>() : null;
                // The eye trigger is turned -90 degrees about up; adding 90 back gives galley food
                // the stove's own facing.
                if (host != null && host.kind == Galley)
                    __instance.transform.rotation = t.transform.rotation
                        * Quaternion.Euler(0f, 90f, 0f);
                // Moves the food so its renderer's bounds centre over the trigger and its bottom
                // sits 0.072 m below it: the eye is lifted PotBottom 0.08 above its mark, so the
                // bottom lands 0.008 m above the mark.
                Bounds rb = rend.bounds;
                Vector3 at = t.transform.position;
                Vector3 p = __instance.transform.position;
                p.x += at.x - rb.center.x;
                p.z += at.z - rb.center.z;
                p.y += at.y - 0.076f + 0.004f - rb.min.y;
                __instance.transform.position = p;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Replaces the stove click on hearth stoves: logs follow the game's fuel rule, a held item
        /// that is not food is refused, and food goes to the first slot of its kind, the well for
        /// boilers, the oven when allowed, else the eye, with a notice when that place is missing
        /// or full.
        /// </summary>
        public static bool BeforeStoveClick(ShipItemStove __instance, PickupableItem heldItem,
                                            ref bool __result, bool __runOriginal)
        {
            try
            {
                // Another prefix has already skipped the original; this one leaves __result alone.
                if (!__runOriginal)
                    return false;
                if (__instance == null || heldItem == null
                    || __instance.GetComponent<HearthItem>() == null)
                    return true;
                if (heldItem.GetComponent<StoveFuel>() != null)
                    return true; // a log: the stock fuel rule
                CookableFood f = heldItem.GetComponent<CookableFood>();
                // Neither food nor a log: the click does nothing.
                if (f == null)
                { __result = false; return false; }
                GRSlot.Kind target = heldItem.GetComponent<GRBoiler>() != null
                    ? GRSlot.Kind.Boiler
                    : GRSlot.Allows(GRSlot.Kind.Oven, f) ? GRSlot.Kind.Oven : GRSlot.Kind.EyeGrill;
                // Only stoves built with an openable door leaf take this branch; HearthOvenMouth's
                // static Stove and Frame record the last mouth click.
                if (__instance.GetComponentInChildren<HearthDoorLeaf>(true) != null)
                {
                    // a click on the oven's mouth this frame sends the food into the oven;
                    // any other click keeps it out of the oven
                    if (HearthOvenMouth.Stove == __instance
                        && HearthOvenMouth.Frame == Time.frameCount)
                    {
                        // Boilers and anything the oven does not allow are refused at the mouth.
                        if (target == GRSlot.Kind.Boiler || !GRSlot.Allows(GRSlot.Kind.Oven, f))
                        {
                            try { NotificationUi.instance.ShowNotification("That does not go in the oven.", 1.5f); } catch (Exception) { }
                            __result = false;
                            return false;
                        }
                        target = GRSlot.Kind.Oven;
                    }
                    else if (target == GRSlot.Kind.Oven)
                        target = GRSlot.Kind.EyeGrill;
                }
                // The first slot of the wanted kind; with the build order this is the well, eye or
                // oven.
                StoveCookTrigger slot = null;
                foreach (StoveCookTrigger c in __instance.slots)
                {
                    GRSlot g = c != null ? c.GetComponent<GRSlot>() : null;
                    if (g != null && g.kind == target)
                    {
                        slot = c;
                        break;
                    }
                }
                HearthItem stand = __instance.GetComponent<HearthItem>();
                // The galley's eye is called the grate in notices.
                string name = stand != null && stand.kind == Galley ? "grate" : "eye";
                if (slot == null || slot.currentFood != null)
                {
                    string m = slot == null
                        ? "There is no place for it here."
                        : target == GRSlot.Kind.Boiler ? "The well is taken."
                        : target == GRSlot.Kind.Oven ? "The oven is full."
                        : "The " + name + " is taken.";
                    try { NotificationUi.instance.ShowNotification(m, 1.5f); } catch (Exception) { }
                    __result = false;
                    return false;
                }

                // __result true and false returned: the game's click code is skipped.
                f.InsertIntoCookTrigger(slot);
                Log.LogDebug("Hearth stoves: '" + f.name + "' put in the "
                    + (target == GRSlot.Kind.Oven ? "oven" : target == GRSlot.Kind.Boiler ? "well" : name)
                    + " of the " + (stand != null && stand.kind != null ? stand.kind.name : "stove") + ".");
                __result = true;
                return false;
            }
            catch (Exception ex)
            {
                Log.LogWarning("Hearth stoves (click): " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Picking up a stove with food in its oven takes the food out instead, as
        /// long as the oven door is open.
        /// </summary>
        public static bool BeforePickUp(ref PickupableItem item)
        {
            try
            {
                // Items that are not hearth stoves, and hearth stoves without slots, are picked up
                // as usual.
                if (item == null || item.GetComponent<HearthItem>() == null)
                    return true;
                ShipItemStove s = item.GetComponent<ShipItemStove>();
                if (s == null || s.slots == null)
                    return true;
                HearthDoorLeaf door = s.GetComponentInChildren<HearthDoorLeaf>(true);
                // A shut door with food behind it blocks the pickup; returning false skips the
                // game's PickUpItem.
                if (door != null && !door.open && door.oven != null && door.oven.currentFood != null)
                {
                    try { NotificationUi.instance.ShowNotification("Open the oven door to take it out.", 1.5f); } catch (Exception) { }
                    return false;
                }
                // The first oven place holding food.
                StoveCookTrigger oven = null;
                foreach (StoveCookTrigger cc in s.slots)
                {
                    if (cc == null || cc.currentFood == null)
                        continue;
                    GRSlot g = cc.GetComponent<GRSlot>();
                    if (g != null && g.kind == GRSlot.Kind.Oven)
                    { oven = cc; break; }
                }
                if (oven == null)
                    return true;
                PickupableItem f = TakeOut(oven);
                // With the food taken out, the pickup goes on with the food as the item, so the
                // stove stays where it is.
                if (f != null)
                    item = f;
            }
            catch (Exception ex) { Log.LogWarning("Hearth stoves (oven): " + ex.Message); }
            // Every other case, an exception included, lets the pickup run on the item as it now
            // stands.
            return true;
        }

        /// <summary>
        /// Shared buffers: the sphere test fills at most 128 colliders and the food list is reused,
        /// so FoodNear's result holds only until its next call.
        /// </summary>
        private static readonly UnityEngine.Collider[] _near = new UnityEngine.Collider[128];
        private static readonly System.Collections.Generic.List<CookableFood> _nearFood
            = new System.Collections.Generic.List<CookableFood>();
        private static System.Collections.Generic.IEnumerable<CookableFood> FoodNear(
            StoveCookTrigger ct)
        {
            _nearFood.Clear();
            // Every layer, triggers included, 0.5 m around the cook place.
            int n = Physics.OverlapSphereNonAlloc(
                ct.transform.position, 0.5f, _near, ~0, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                Collider c = _near[i];
                if (c == null)
                    continue;
                CookableFood f = c.GetComponentInParent<CookableFood>();
                // Several colliders of one food give one entry.
                if (f != null && !_nearFood.Contains(f))
                    _nearFood.Add(f);
            }
            return _nearFood;
        }

        /// <summary>
        /// Food found loose inside an empty oven of a bought stove is put back in the
        /// oven. Shortly after a load every food is searched; afterwards only food
        /// near the oven.
        /// </summary>
        private static void ReseatOvens()
        {
            // Within 60 s of StoveLooks.LoadedAt, when that is set, the search covers every food
            // in the scene.
            bool afterLoad = StoveLooks.LoadedAt >= 0f && Time.time - StoveLooks.LoadedAt < FullSearchAfterLoad;
            CookableFood[] all = null;
            foreach (HearthItem h in HearthItem.All)
            {
                ShipItemStove s = h != null ? h.GetComponent<ShipItemStove>() : null;
                if (s == null || s.slots == null)
                    continue;
                ShipItem si = s.GetComponent<ShipItem>();
                // Only bought stoves that nobody is holding.
                if (si == null || !si.sold || si.held != null)
                    continue;
                foreach (StoveCookTrigger ct in s.slots)
                {
                    GRSlot g = ct != null ? ct.GetComponent<GRSlot>() : null;
                    // Only empty oven places.
                    if (g == null || g.kind != GRSlot.Kind.Oven || ct.currentFood != null)
                        continue;
                    IEnumerable<CookableFood> candidates;
                    if (afterLoad)
                    {
                        // Found once per call and shared by every oven.
                        if (all == null)
                            all = UnityEngine.Object.FindObjectsOfType<CookableFood>();
                        candidates = all;
                    }
                    else
                        candidates = FoodNear(ct);
                    foreach (CookableFood f in candidates)
                    {
                        if (f == null || f.isInTrigger())
                            continue;
                        ShipItem fi = f.GetComponent<ShipItem>();
                        // The food must be loose, bought, not held, within 0.25 m of the oven
                        // place and allowed in an oven.
                        if (fi == null || !fi.sold || fi.held != null
                            || Vector3.Distance(fi.transform.position, ct.transform.position) > 0.25f
                            || !GRSlot.Allows(GRSlot.Kind.Oven, f))
                            continue;
                        f.InsertIntoCookTrigger(ct);
                        Log.LogInfo("Hearth stoves: '" + f.name + "' found loose inside the "
                            + (h.kind != null ? h.kind.name : "stove") + " and put back in its oven.");
                        // One food per oven per call.
                        break;
                    }
                }
            }
        }

        // ---- firewood ------------------------------------------------------

        /// <summary>
        /// Only so many of this stove's logs burn at once; the rest wait their turn.
        /// </summary>
        public static bool BeforeFuelUpdate(StoveFuel __instance, out float __state)
        {
            // -1 tells AfterFuelUpdate not to adjust this log.
            __state = -1f;
            try
            {
                // Logs not inserted, or without a parent, burn as the game has them.
                if (__instance == null || !__instance.inserted || __instance.transform.parent == null)
                    return true;
                // A log inside a hearth stove has that stove's root as its parent.
                HearthItem h = __instance.transform.parent.GetComponent<HearthItem>();
                if (h == null)
                    return true;
                ShipItem si = __instance.GetComponent<ShipItem>();
                // The set of this stove's logs, from StoveLogs.Of with the shared counter passed
                // by ref.
                StoveLogs.Set logs = StoveLogs.Of<HLog>(__instance.transform.parent, ref _logOrder);
                HLog log = __instance.GetComponent<HLog>();
                // A log seen for the first time takes the next number, so earlier-seen logs come
                // first in line.
                if (log == null)
                {
                    log = __instance.gameObject.AddComponent<HLog>();
                    log.order = ++_logOrder;
                }
                // When StoveLogs.Ahead counts as many logs ahead as may burn at once, this log's
                // Update is skipped this frame; with LogsAtOnce 1, a log with one ahead waits.
                if (StoveLogs.Ahead(logs, __instance, log.order) >= h.kind.LogsAtOnce.Value)
                    return false;
                // Health before the game's Update, for the postfix to compare.
                __state = si != null ? si.health : -1f;
                return true;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Gives back part of what a burning log lost, so a full load lasts the
        /// configured hours.
        /// </summary>
        public static void AfterFuelUpdate(StoveFuel __instance, float __state)
        {
            try
            {
                // Skipped logs and logs not in a hearth stove are left as burnt.
                if (__state < 0f || __instance == null)
                    return;
                HearthItem h = __instance.transform.parent != null
                    ? __instance.transform.parent.GetComponent<HearthItem>() : null;
                if (h == null)
                    return;
                ShipItem si = __instance.GetComponent<ShipItem>();
                // A spent log is not given health back.
                if (si == null || si.health <= 0f)
                    return;
                // The amount burnt this frame.
                float burnt = __state - si.health;
                if (burnt <= 0f)
                    return;
                // 200 is used when StoveLogs.InitialFuel throws.
                float initial = 200f;
                try { initial = StoveLogs.InitialFuel(__instance); } catch (Exception) { }
                // Full-load figure at the game's rate: the galley's 12 logs × 200 / 100 gives 24,
                // the camboose's 6 gives 12, which match their default LoadHours, so by default
                // nothing is given back.
                float stockHours = h.kind.Firewood.Value * initial / 100f;
                // Fraction given back: LoadHours 48 on the galley gives 1 - 24/48 = 0.5, so each
                // log lasts twice as long; LoadHours at or under stockHours gives 0, so a load
                // never burns faster than the game's rate.
                float keep = Mathf.Clamp01(1f - stockHours / h.kind.LoadHours.Value);
                // Adds back that share of this frame's burn.
                si.health += burnt * keep;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Lays an inserted log in the first free place of the firebox: rows of
        /// three, stacked upward.
        /// </summary>
        public static void AfterInsertFuel(StoveFuelTrigger __instance, ShipItem item)
        {
            try
            {
                if (item == null || __instance.transform.parent == null)
                    return;
                HearthItem h = __instance.transform.parent.GetComponent<HearthItem>();
                // Only logs now parented to the same stove root as the trigger are laid out.
                if (h == null || item.transform.parent != __instance.transform.parent)
                    return;
                Transform stoveRoot = __instance.transform.parent;
                // The trigger sits at the fire mark in the same parent space as the log, so
                // offsets from it are positions in the firebox.
                Vector3 mouth = __instance.transform.localPosition;
                // Spacing across the firebox: 0.1 m on the galley, 0.09 m on the camboose; rows
                // 0.09 m apart.
                float across = h.kind == Galley ? 0.1f : 0.09f;
                float up = 0.09f;
                Vector3 offset = Vector3.zero;
                bool found = false;
                // Twelve places: four rows of middle, one side, the other side. The first place
                // with no other inserted log within 0.04 m is taken.
                foreach (float y in new[] { 0f, up, up * 2f, up * 3f })
                {
                    foreach (float z in new[] { 0f, -across, across })
                    {
                        bool taken = false;
                        foreach (StoveFuel other in stoveRoot.GetComponentsInChildren<StoveFuel>(true))
                            if (other.transform != item.transform && other.inserted
                                && (other.transform.localPosition - (mouth + new Vector3(0f, y, z))).magnitude < 0.04f)
                                taken = true;
                        if (!taken)
                        {
                            offset = new Vector3(0f, y, z);
                            found = true;
                            break;
                        }
                    }
                    if (found)
                        break;
                }
                // The second row is turned 25 degrees; when all twelve places are taken the log
                // goes to the middle of the bottom row.
                item.transform.localRotation = Quaternion.Euler(0f, offset.y > 0.05f && offset.y < 0.14f ? 25f : 0f, 0f);
                // Camboose logs are shrunk to 0.85.
                item.transform.localScale = Vector3.one * (h.kind == Galley ? 1f : 0.85f);
                item.transform.localPosition = mouth + offset;
            }
            catch (Exception) { }
        }

        // ---- shops ---------------------------------------------------------

        private void Start()
        {
            foreach (Kind k in Kinds)
            {
                Kind kk = k;
                try
                {
                    // Switching selling on asks ShopWatch for a shop pass at once.
                    kk.Sell.SettingChanged += delegate
                    {
                        if (kk.Sell.Value)
                            _shops.Now();
                    };
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Each frame: works the mark and remove switches, runs the shop pass when ShopWatch says
        /// it is due, and every 3 s reseats loose oven food and keeps both save numbers in the
        /// directory.
        /// </summary>
        private void Update()
        {
            foreach (Kind k in Kinds)
            {
                try
                {
                    if (k.MarkSpot.Value)
                    {
                        // Turned off before acting, so a failure does not repeat every frame.
                        k.MarkSpot.Value = false;
                        MarkSpot(k);
                    }
                }
                catch (Exception ex) { Logger.LogWarning("Hearth stoves (mark): " + ex.Message); }
                try
                {
                    if (k.RemoveSpot.Value)
                    {
                        k.RemoveSpot.Value = false;
                        RemoveSpotHere(k);
                    }
                }
                catch (Exception ex) { Logger.LogWarning("Hearth stoves (remove mark): " + ex.Message); }
            }
            if (_shops.Due())
            {
                foreach (Kind k in Kinds)
                {
                    try
                    {
                        // Only kinds selling with a built template; when a shop had no room,
                        // another pass is asked for in 5 s.
                        if (k.Sell.Value && k.template != null && !k.gaveUp && PlaceAtStoveShops(k))
                            _shops.Later(5f);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning("Hearth stoves (shop): " + ex.Message);
                        // After a failure the next pass waits 30 s.
                        _shops.Later(30f);
                    }
                }
            }
            if (Time.time < _nextShopCheck)
                return;
            // The 3 s jobs below run only from here on.
            _nextShopCheck = Time.time + 3f;
            try { ReseatOvens(); }
            catch (Exception ex) { Logger.LogWarning("Hearth stoves (ovens): " + ex.Message); }
            foreach (Kind k in Kinds)
                BetterStovesPlugin.KeepInDirectory(k.index, k.template, "Hearth stoves");
        }

        /// <summary>
        /// Saves the player's standing point in the nearest port shop as this kind's mark there,
        /// then clears the shop's existing spots so the next shop pass sets the stove at the mark.
        /// </summary>
        private void MarkSpot(Kind k)
        {
            Camera cam = Camera.main;
            if (cam == null)
                return;
            Vector3 eye = cam.transform.position;
            Vector3 look = cam.transform.forward;
            // Only the horizontal look counts for the facing.
            look.y = 0f;
            Transform shop = PortMarks.ShopNear(eye, k.stockStoves);
            if (shop == null)
            {
                Note("Stand in a port shop to mark the " + k.itemName + " spot.");
                return;
            }
            // Refused while the player holds this kind's stove or one of its boilers from this
            // shop.
            foreach (Transform child in shop)
            {
                if (child.name != k.spotName && !child.name.StartsWith(k.itemName + " boiler (shop spot"))
                    continue;
                foreach (ShipItem si in child.GetComponentsInChildren<ShipItem>(true))
                    if (si != null && si.held != null)
                    {
                        Note("Put it down first, then mark the spot.");
                        return;
                    }
            }
            Vector3 feet = eye;
            // Feet height is the floor found within 6 m below the eye, else 1.6 m under it.
            float? floor = BetterStovesPlugin.FloorBelow(eye, 6f);
            feet.y = floor.HasValue ? floor.Value : eye.y - 1.6f;
            Vector3 local = shop.InverseTransformPoint(feet);
            // The stove's front is its -z side, so turning its +z to the reverse of the look makes
            // the front face where the player looks; a straight-down look gives the default.
            Vector3 facing = look.sqrMagnitude > 0.001f ? -look.normalized : Vector3.back;
            // Yaw is kept in the shop's own space, as the position is.
            float yaw = Quaternion.LookRotation(shop.InverseTransformDirection(facing), Vector3.up).eulerAngles.y;
            PortMark mark = new PortMark();
            mark.shop = shop.name;
            mark.x = local.x;
            mark.y = local.y;
            mark.z = local.z;
            mark.yaw = yaw;
            // Replaces any earlier mark in this shop and saves the file at once.
            PortMarks.Put(k.Marks, mark);
            Config.Save();
            Logger.LogInfo("Hearth stoves: the " + k.name + " spot marked at (" + local.x.ToString("0.00")
                + ", " + local.z.ToString("0.00") + ") in '" + shop.name + "', facing " + yaw.ToString("0")
                + " degrees (" + PortMarks.Read(k.Marks).Count + " port(s) marked).");
            ClearSpots(k, shop);
            Note(k.name + " spot marked here.");
        }

        /// <summary>
        /// Removes this shop's mark for the kind, with the same holding check as MarkSpot, then
        /// clears the shop's spots so the next pass puts the stove back on the stock row or sells
        /// none.
        /// </summary>
        private void RemoveSpotHere(Kind k)
        {
            Camera cam = Camera.main;
            if (cam == null)
                return;
            Transform shop = PortMarks.ShopNear(cam.transform.position, k.stockStoves);
            PortMark mark;
            // No shop near, or no mark for this kind in it: nothing to remove.
            if (shop == null || !PortMarks.TryGet(k.Marks, shop.name, out mark))
            {
                Note("No " + k.itemName + " spot is marked in this port.");
                return;
            }
            foreach (Transform child in shop)
            {
                if (child.name != k.spotName && !child.name.StartsWith(k.itemName + " boiler (shop spot"))
                    continue;
                foreach (ShipItem si in child.GetComponentsInChildren<ShipItem>(true))
                    if (si != null && si.held != null)
                    {
                        Note("Put it down first, then remove the spot.");
                        return;
                    }
            }
            PortMarks.Remove(k.Marks, shop.name);
            Config.Save();
            Logger.LogInfo("Hearth stoves: the " + k.name + " mark in '" + shop.name + "' removed ("
                + PortMarks.Read(k.Marks).Count + " port(s) still marked).");
            ClearSpots(k, shop);
            Note(k.name + " spot removed here.");
        }

        private void ClearSpots(Kind k, Transform parent)
        {
            // Gathered first, since destroying children while iterating the parent would change
            // it.
            List<Transform> spots = new List<Transform>();
            foreach (Transform child in parent)
                if (child.name == k.spotName || child.name.StartsWith(k.itemName + " boiler (shop spot"))
                    spots.Add(child);
            // Destroy takes effect at the end of the frame.
            foreach (Transform s in spots)
                UnityEngine.Object.Destroy(s.gameObject);
            // Forgetting the shop and its warning lets the next pass try it afresh.
            k.shopsDone.Remove(parent);
            _refused.Remove(ShopName(parent) + k.name);
            _shops.Now();
        }

        /// <summary>
        /// Shows a two-second notice; errors from the notice UI are ignored.
        /// </summary>
        private static void Note(string s)
        {
            try { NotificationUi.instance.ShowNotification(s, 2f); } catch (Exception) { }
        }

        // Widens the nearest shop area just enough to hold the point.
        private void GrowShopTo(Vector3 p)
        {
            // Nothing is changed when the point is already in a shop.
            if (InsideShop(p))
                return;
            BoxCollider nearest = null;
            float best = float.MaxValue;
            // The nearest enabled box on any ShopArea, by distance to its surface.
            foreach (ShopArea area in UnityEngine.Object.FindObjectsOfType<ShopArea>())
                foreach (BoxCollider b in area.GetComponents<BoxCollider>())
                {
                    if (b == null || !b.enabled)
                        continue;
                    float d = (b.ClosestPoint(p) - p).magnitude;
                    if (d < best)
                    {
                        best = d;
                        nearest = b;
                    }
                }
            // More than 25 m from every shop area: only warned about.
            if (nearest == null || best > 25f)
            {
                Logger.LogWarning("Hearth stoves: the marked spot is not near a shop - the stove there would not be for sale.");
                return;
            }
            Vector3 local = nearest.transform.InverseTransformPoint(p);
            Vector3 lo = nearest.center - nearest.size * 0.5f;
            Vector3 hi = nearest.center + nearest.size * 0.5f;
            // A 1 m margin in world terms on x and z, turned into the box's local units: a lossy
            // scale of 2 gives 0.5. The y range grows just enough to reach the point.
            Vector3 margin = new Vector3(1f / Mathf.Max(0.01f, nearest.transform.lossyScale.x), 0f,
                1f / Mathf.Max(0.01f, nearest.transform.lossyScale.z));
            lo = Vector3.Min(lo, local - margin);
            hi = Vector3.Max(hi, local + margin);
            // The box only grows; its old range stays inside the new one.
            nearest.center = (lo + hi) * 0.5f;
            nearest.size = hi - lo;
        }

        /// <summary>
        /// Sets out a spot for sale in every shop selling the kind's stock stoves and
        /// every marked shop; true when a shop had no room yet and should be tried again.
        /// </summary>
        private bool PlaceAtStoveShops(Kind k)
        {
            bool retry = false;
            // Shops unloaded since the last pass leave null entries, dropped here.
            k.shopsDone.RemoveAll(t => t == null);
            var rows = new Dictionary<Transform, List<Transform>>();
            // Groups the shop spawners selling this kind's stock stoves by their parent, one row
            // per shop.
            foreach (ShopItemSpawner sp in UnityEngine.Object.FindObjectsOfType<ShopItemSpawner>())
            {
                if (sp == null || sp.itemPrefab == null || sp.transform.parent == null)
                    continue;
                SaveablePrefab sv = sp.itemPrefab.GetComponent<SaveablePrefab>();
                if (sv == null || Array.IndexOf(k.stockStoves, sv.prefabIndex) < 0)
                    continue;
                List<Transform> list;
                if (!rows.TryGetValue(sp.transform.parent, out list))
                {
                    list = new List<Transform>();
                    rows[sp.transform.parent] = list;
                }
                list.Add(sp.transform);
            }
            // Marked shops that sell no stock stoves are added with the rows PortMarks gives for
            // them.
            foreach (KeyValuePair<Transform, List<Transform>> marked in PortMarks.MarkedShopsWithout(k.Marks, rows.Keys))
                rows[marked.Key] = marked.Value;

            foreach (KeyValuePair<Transform, List<Transform>> pair in rows)
            {
                Transform shop = pair.Key;
                // A shop counts as done once tried; on failure it is taken off again further down
                // so the next pass retries it.
                if (k.shopsDone.Contains(shop))
                    continue;
                k.shopsDone.Add(shop);
                bool has = false;
                // A spot already present is left alone.
                foreach (Transform child in shop)
                    if (child.name == k.spotName)
                    {
                        has = true;
                        break;
                    }
                if (has)
                    continue;

                PortMark mark;
                bool isMarked = PortMarks.TryGet(k.Marks, shop.name, out mark);
                // Sorted by name, so first and second are stable between passes.
                pair.Value.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
                Transform first = pair.Value[0];
                Transform second = pair.Value.Count > 1 ? pair.Value[1] : null;
                // 'along' points flat from the second spawner past the first; with one spawner it
                // is the first's right. 'side' is along turned a quarter about up.
                Vector3 along = second != null ? first.position - second.position : first.right;
                along.y = 0f;
                if (along.sqrMagnitude < 0.0001f)
                    along = Vector3.right;
                along.Normalize();
                Vector3 side = Vector3.Cross(Vector3.up, along);
                var others = new List<Vector3>();
                // The shop's other spawners, which new spots keep 1.2 m from.
                foreach (ShopItemSpawner other in shop.GetComponentsInChildren<ShopItemSpawner>(true))
                    if (other != null && other.transform != first && other.transform != second)
                        others.Add(other.transform.position);

                Vector3 at = Vector3.zero;
                bool found = false;
                float offset = 0f;
                Quaternion face = first.rotation;
                // A marked shop uses its mark and skips the row search.
                if (isMarked)
                {
                    bool knownY = mark.KnownY;
                    at = shop.TransformPoint(new Vector3(mark.x, knownY ? mark.y : 0f, mark.z));
                    if (!knownY)
                        at.y = first.position.y;
                    // Floor searched from 0.3 m above a known height, or 1 m above the row's
                    // height, 4 m down; 0.005 m is added on top.
                    float? floor = BetterStovesPlugin.FloorBelow(at + Vector3.up * (knownY ? 0.3f : 1f), 4f);
                    if (floor.HasValue)
                        at.y = floor.Value;
                    at.y += 0.005f;
                    // Mark yaw is in shop space.
                    face = shop.rotation * Quaternion.Euler(0f, mark.yaw, 0f);
                    GrowShopTo(at);
                    found = true;
                }

                int crowded = 0, blocked = 0, outside = 0;
                float sideways = 0f;
                // Sideways offsets tried in this order: on the row, then 1.5 m and 3 m to either
                // side.
                float[] sides = { 0f, 1.5f, -1.5f, 3f, -3f };
                // Pass 0 takes only points inside the shop; pass 1 also takes points outside whose
                // along and sideways distances add to at most 9 m, and grows the shop to hold
                // them. Each pass tries 5 offsets, 2 ends and 11 distances from ShopAlong to
                // ShopAlong + 5 in 0.5 m steps.
                for (int pass = 0; pass < 2 && !found; pass++)
                    foreach (float off in sides)
                    {
                        if (found)
                            break;
                        for (int end = 0; end < 2 && !found; end++)
                            for (float d = k.ShopAlong.Value; d <= k.ShopAlong.Value + 5f && !found; d += 0.5f)
                            {
                                // End 0 goes on past the first spawner; end 1 goes back before the
                                // second, or the first when it is alone.
                                Vector3 p = end == 0
                                    ? first.position + along * d + side * (k.ShopSide.Value + off)
                                    : (second != null ? second.position : first.position) - along * d
                                        + side * (k.ShopSide.Value + off);
                                bool inside = InsideShop(p);
                                if (!inside && (pass == 0 || d + Mathf.Abs(off) > 9f))
                                {
                                    outside++;
                                    continue;
                                }
                                bool near = false;
                                foreach (Vector3 o in others)
                                {
                                    Vector3 gap = o - p;
                                    gap.y = 0f;
                                    // 1.44 is 1.2 m squared.
                                    if (gap.sqrMagnitude < 1.44f)
                                    {
                                        near = true;
                                        break;
                                    }
                                }
                                if (near)
                                    crowded++;
                                else if (!OpenGround(p, first.rotation, k.half))
                                    blocked++;
                                else
                                {
                                    if (!inside)
                                        GrowShopTo(p);
                                    at = p;
                                    found = true;
                                    // Negative offsets are logged as before the stock stoves.
                                    offset = end == 0 ? d : -d;
                                    sideways = off;
                                }
                            }
                    }

                string shopName = ShopName(shop);
                if (!found)
                {
                    // No place: the shop is retried on a later pass and the warning is logged
                    // once.
                    k.shopsDone.Remove(shop);
                    retry = true;
                    if (!_refused.Contains(shopName + k.name))
                    {
                        _refused.Add(shopName + k.name);
                        Logger.LogWarning("Hearth stoves: no clear place along the stove row at " + shopName
                            + " for the " + k.name + " yet - trying again (" + outside + " places outside the shop, "
                            + crowded + " too close to another spot, " + blocked
                            + " blocked by something solid; the row starts at " + first.name + " "
                            + first.position.ToString("F1") + "). Change its row settings in F1, or mark a spot, if it never appears.");
                    }
                    continue;
                }

                if (sideways != 0f)
                    Logger.LogInfo("Hearth stoves: the " + k.name + " at " + shopName + " sits "
                        + sideways.ToString("0.0") + " m off the row (the row itself was full).");
                RaycastHit hit;
                // Snaps the spot to the first solid surface below a point 1.5 m up, when that
                // surface is less than 0.3 m above the spot.
                if (Physics.Raycast(at + Vector3.up * 1.5f, Vector3.down, out hit, 6f, ~0, QueryTriggerInteraction.Ignore)
                    && hit.point.y < at.y + 0.3f)
                    at.y = hit.point.y + 0.005f;
                // Boilers keep the untilted facing.
                Quaternion boilerFace = face;
                // The camboose is tilted onto its feet; the galley is lowered to its lowest nearby
                // corner.
                if (k == Camboose)
                    StandOnFeet(k, ref at, ref face);
                else
                {
                    // the lowest of the corners near the floor
                    float lowest = at.y;
                    foreach (Vector2 corner in new[] { new Vector2(1f, 1f), new Vector2(-1f, 1f),
                                                       new Vector2(1f, -1f), new Vector2(-1f, -1f) })
                    {
                        RaycastHit ch;
                        // Corners at 95% of the half size; floors more than 0.12 m off the spot
                        // are ignored.
                        if (Physics.Raycast(at + face * new Vector3(k.half.x * 0.95f * corner.x, 0f, k.half.z * 0.95f * corner.y)
                                + Vector3.up * 1.5f, Vector3.down, out ch, 6f, ~0, QueryTriggerInteraction.Ignore)
                            && Mathf.Abs(ch.point.y - at.y) < 0.12f)
                            lowest = Mathf.Min(lowest, ch.point.y + 0.002f);
                    }
                    // The galley goes Bed lower, matching the raised bottom of its box.
                    at.y = lowest - (k == Galley ? Bed : 0f);
                }
                // The spot is made under the shop, modelled on the row's first spawner.
                Spot(shop, k.spotName, first, at, face, k.template);

                int boilers = 0;
                GameObject boiler = GalleyRangePlugin.BoilerTemplate;
                int already = GalleyRangePlugin.BoilerSpotsIn(shop);
                // Boilers are not added where boiler spots exist in the shop or BrodieSoldIn is
                // true.
                bool soldHere = already > 0 || BrodieSoldIn(shop);
                if (boiler != null && !soldHere)
                {
                    // With no boiler spots present, already is 0, so at most two boilers:
                    // BoilersForSale 4 gives 2.
                    for (int i = 0; i < Mathf.Min(k.BoilersForSale.Value, 2 - already); i++)
                    {
                        // Spaced from the stove's centre by its half width plus 0.55 m, then 0.7 m
                        // apart: 1.1 m and 1.8 m for the camboose.
                        Vector3 bp = at + boilerFace * Vector3.right * (k.BoilerSide.Value == "left" ? -1f : 1f)
                            * (k.half.x + 0.55f + 0.7f * i);
                        RaycastHit bh;
                        if (Physics.Raycast(bp + Vector3.up * 1.5f, Vector3.down, out bh, 6f, ~0, QueryTriggerInteraction.Ignore)
                            && bh.point.y < bp.y + 0.5f)
                            bp.y = bh.point.y + 0.005f;
                        // The shop is grown to hold each boiler spot.
                        GrowShopTo(bp);
                        if (Spot(shop, k.itemName + " boiler (shop spot " + (i + 1) + ")", first, bp, boilerFace, boiler) != null)
                            boilers++;
                    }
                }
                Logger.LogInfo("Hearth stoves: a " + k.name + " spot set inside the shop at " + shopName + ", "
                    + (isMarked ? "at the marked spot"
                        : Mathf.Abs(offset).ToString("0.0") + " m " + (offset >= 0f ? "past" : "before") + " the stock stoves")
                    + ", " + boilers + " boiler spot(s) beside it" + (soldHere ? " (boilers already sold here)" : "") + ".");
            }
            // True when some shop found no room this pass.
            return retry;
        }

        // Sets the camboose on its four feet, tilted at most 5 degrees to follow the floor.
        private static void StandOnFeet(Kind k, ref Vector3 at, ref Quaternion face)
        {
            // Corners at 90% of the half size.
            float hx = k.half.x * 0.9f;
            float hz = k.half.z * 0.9f;
            float[] floor = new float[4];
            Vector2[] corners = { new Vector2(1f, 1f), new Vector2(-1f, 1f), new Vector2(1f, -1f), new Vector2(-1f, -1f) };
            for (int i = 0; i < 4; i++)
            {
                // Floor within 0.6 m below a point 0.3 m above each corner; a miss counts as the
                // spot's own height.
                float? y = BetterStovesPlugin.FloorBelow(at + face * new Vector3(hx * corners[i].x, 0f, hz * corners[i].y)
                    + Vector3.up * 0.3f, 0.6f);
                floor[i] = y.HasValue ? y.Value : at.y;
            }
            // Corners 0 and 1 are the +z back, 2 and 3 the -z front; 0 and 2 are the +x right, 1
            // and 3 the left.
            float back = (floor[0] + floor[1]) * 0.5f;
            float frontY = (floor[2] + floor[3]) * 0.5f;
            float right = (floor[0] + floor[2]) * 0.5f;
            float left = (floor[1] + floor[3]) * 0.5f;
            // Pitch from the back-to-front rise over the depth: the camboose's hz is 0.45, so a
            // back 0.05 m higher gives atan2(0.05, 0.9) ≈ 3.2 degrees, pitch -3.2. Both angles are
            // clamped to ±5 degrees.
            float pitch = Mathf.Clamp(-Mathf.Atan2(back - frontY, 2f * hz) * Mathf.Rad2Deg, -5f, 5f);
            float roll = Mathf.Clamp(Mathf.Atan2(right - left, 2f * hx) * Mathf.Rad2Deg, -5f, 5f);
            // The tilt is about the stove's own axes, after its yaw.
            face = face * Quaternion.Euler(pitch, 0f, roll);
            // Height is the mean of the four floors plus 0.002 m.
            at.y = (floor[0] + floor[1] + floor[2] + floor[3]) * 0.25f + 0.002f;
        }

        // Whether the galley range already sells boilers in this port.
        private static bool BrodieSoldIn(Transform anywhereInPort)
        {
            // Climbs to the first ancestor whose name starts with 'island'.
            Transform t = anywhereInPort;
            while (t != null && !t.name.StartsWith("island"))
                t = t.parent;
            if (t == null)
                return false;
            // True only for the Fort's island object, by exact name, and only when
            // GalleyRangePlugin sells at the Fort.
            return t.name == "island 15 M (Fort) scenery"
                && GalleyRangePlugin.SellAtFort != null && GalleyRangePlugin.SellAtFort.Value;
        }

        /// <summary>
        /// Creates a shop spot with the given name under parent: a hidden renderer and a
        /// ShopItemSpawner for the prefab at price multiplier 1 with the model spawner's night
        /// setting, placed at the given world pose with scale copied from like.
        /// </summary>
        private static Transform Spot(Transform parent, string name, Transform like, Vector3 at,
                                      Quaternion face, GameObject prefab)
        {
            GameObject g = new GameObject(name);
            g.transform.SetParent(parent, false);
            // Local scale is set before the world pose.
            g.transform.localScale = like.localScale;
            g.transform.position = at;
            g.transform.rotation = face;
            g.AddComponent<MeshFilter>();
            // An empty MeshFilter and a switched-off renderer.
            g.AddComponent<MeshRenderer>().enabled = false;
            ShopItemSpawner sp = g.AddComponent<ShopItemSpawner>();
            sp.itemPrefab = prefab;
            sp.priceMult = 1f;
            ShopItemSpawner model = like.GetComponent<ShopItemSpawner>();
            // A row transform without a ShopItemSpawner gives false.
            sp.availableAtNight = model != null && model.availableAtNight;
            return g.transform;
        }

        // Nothing solid stands in the stove's box above the floor.
        private static bool OpenGround(Vector3 at, Quaternion rot, Vector3 half)
        {
            // The stove's box, half-size half, rotated with the row, from PotBottom above the
            // floor to PotBottom + 2·half.y: 0.08 to 0.78 m for the camboose. Triggers are
            // ignored.
            foreach (Collider c in Physics.OverlapBox(at + Vector3.up * (half.y + PotBottom), half, rot, ~0,
                         QueryTriggerInteraction.Ignore))
            {
                if (c == null)
                    continue;
                // Only something whose top reaches 0.12 m or more above the floor blocks, so low
                // things the box just dips into do not.
                if (c.bounds.max.y >= at.y + 0.12f)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Names the shop for logs and warning keys by its nearest island or shipyard ancestor,
        /// else its own name.
        /// </summary>
        private static string ShopName(Transform parent)
        {
            for (Transform t = parent; t != null; t = t.parent)
                if (t.name.StartsWith("island") || t.name.Contains("Shipyard"))
                    return t.name;
            return parent.name;
        }

        /// <summary>
        /// True when p lies in any enabled ShopArea collider.
        /// </summary>
        private static bool InsideShop(Vector3 p)
        {
            foreach (ShopArea area in UnityEngine.Object.FindObjectsOfType<ShopArea>())
                foreach (Collider c in area.GetComponents<Collider>())
                {
                    if (c == null || !c.enabled)
                        continue;
                    // ClosestPoint works only on convex mesh colliders, so non-convex ones are
                    // tested by their bounds box, which can be larger than the mesh.
                    if (c is MeshCollider && !((MeshCollider)c).convex)
                    {
                        if (c.bounds.Contains(p))
                            return true;
                    }
                    else if ((c.ClosestPoint(p) - p).sqrMagnitude < 1e-06f)
                        return true;
                }
            return false;
        }

        /// <summary>
        /// One stove kind's fixed shape and light values, its config entries, the built template
        /// and the shops it has been tried in.
        /// </summary>
        public class Kind
        {
            public string name;
            public string section;
            public string itemName;
            public string modelName;
            public string piecePrefix;
            public string spotName;
            public int index;
            /// <summary>
            /// Prefab numbers of the stock stoves whose shop rows this kind joins.
            /// </summary>
            public int[] stockStoves;
            public float mass;
            /// <summary>
            /// Half size of the stove's box in metres, used by OpenGround, the floor corner tests
            /// and boiler spacing.
            /// </summary>
            public Vector3 half;
            public float fireSize;
            public float insideRange;
            public float insideIntensity;
            public float glowRange;
            public float glowIntensity;
            public bool coals;
            /// <summary>
            /// Local scale of the fuel trigger, which sets the firebox's box.
            /// </summary>
            public Vector3 fuelScale;
            public ConfigEntry<int> Price;
            public ConfigEntry<int> Firewood;
            public ConfigEntry<int> LogsAtOnce;
            public ConfigEntry<int> BoilersForSale;
            public ConfigEntry<float> Chimney;
            public ConfigEntry<float> LoadHours;
            public ConfigEntry<float> ShopAlong;
            public ConfigEntry<float> ShopSide;
            public ConfigEntry<float> SpotX;
            public ConfigEntry<float> SpotZ;
            public ConfigEntry<float> SpotYaw;
            public ConfigEntry<float> SpotY;
            public ConfigEntry<bool> Sell;
            public ConfigEntry<bool> MarkSpot;
            public ConfigEntry<bool> UseMarked;
            public ConfigEntry<bool> RemoveSpot;
            public ConfigEntry<string> MarkedShop;
            public ConfigEntry<string> BoilerSide;
            public ConfigEntry<string> Marks;
            internal StoveLooks.Look LookChimney;
            /// <summary>
            /// Made once in AfterPopulate, or a donor copy after a failed build.
            /// </summary>
            public GameObject template;
            public GameObject pieces;
            /// <summary>
            /// Set after a failed build; the shop pass skips the kind from then on.
            /// </summary>
            public bool gaveUp;
            /// <summary>
            /// Shops already tried by the shop pass; ClearSpots takes a shop off to have it tried
            /// again.
            /// </summary>
            public readonly List<Transform> shopsDone = new List<Transform>();
        }
    }
}
