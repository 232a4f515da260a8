/*
 * Tests for the camboose and galley hearth stoves, each described by a HearthStovesPlugin.Kind
 * that holds its save index, template, pieces and settings. Objects made through Buy, Make or Shop
 * are recorded in _made, and Clean destroys them and runs one frame in each test's finally block.
 * Config entries on the kinds, GRSlot.OvenTakes, the directory instance and GameState are static,
 * so each test saves what it changes and puts it back. Shop builds a port shop volume with a floor
 * and stock spawners, so spot placement and marking can be checked against it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace BetterStoves.Tests
{
    public class HearthStovesTests
    {
        /// <summary>
        /// These read the plugin's static kinds on every use, so they follow any change a test
        /// makes to those kinds.
        /// </summary>
        private static HearthStovesPlugin.Kind Cam { get { return HearthStovesPlugin.Camboose; } }
        private static HearthStovesPlugin.Kind Gal { get { return HearthStovesPlugin.Galley; } }
        /// <summary>
        /// xUnit builds a new class instance for each test, so this list holds only the current
        /// test's objects.
        /// </summary>
        private readonly List<GameObject> _made = new List<GameObject>();

        private GameObject Buy(int index, float x)
        {
            // Stoves are bought at distinct x positions, tens of metres apart, so the 2 m
            // camera-reach checks can single one out.
            GameObject g = Object.Instantiate(PrefabsDirectory.instance.directory[index]);
            g.transform.position = new Vector3(x, 0f, 0f);
            _made.Add(g);
            return g;
        }

        private T Make<T>(string name, Vector3 at = default(Vector3), bool collider = false) where T : Component
        {
            GameObject g = new GameObject(name);
            g.transform.position = at;
            _made.Add(g);
            if (collider) g.AddComponent<BoxCollider>().size = Vector3.one * 0.1f;
            // A ShipItem is added before the CookableFood so the food can be held and clicked by a
            // hand.
            if (typeof(T) == typeof(CookableFood)) g.AddComponent<ShipItem>();
            return g.AddComponent<T>();
        }

        private static StoveCookTrigger Place(GameObject stove, GRSlot.Kind kind)
        {
            // Takes the first slot of the kind and throws if the stove has none.
            return stove.GetComponent<ShipItemStove>().slots.First(s => s.GetComponent<GRSlot>().kind == kind);
        }

        // A port shop: its volume, a floor, and spawners selling the given prefabs along -x.
        private Transform Shop(string name, float x, params int[] stock)
        {
            // The volume is 30 by 4 by 30 m, centred 2 m up, so it spans 15 m either side of x.
            // The floor's top face lies at y 0.
            BoxCollider area = Make<BoxCollider>(name, new Vector3(x, 0f, 0f));
            area.isTrigger = true;
            area.center = new Vector3(0f, 2f, 0f);
            area.size = new Vector3(30f, 4f, 30f);
            area.gameObject.AddComponent<ShopArea>();
            BoxCollider floor = new GameObject("floor").AddComponent<BoxCollider>();
            floor.transform.SetParent(area.transform, false);
            floor.center = new Vector3(0f, -0.5f, 0f);
            floor.size = new Vector3(40f, 1f, 40f);
            for (int i = 0; i < stock.Length; i++)
            {
                GameObject sp = new GameObject("stock " + i);
                sp.transform.SetParent(area.transform, false);
                // Spawners step 1.2 m along -x. A negative stock entry sells the galley range's
                // boiler template instead of a directory prefab.
                sp.transform.localPosition = new Vector3(-1.2f * i, 0f, 0f);
                sp.AddComponent<ShopItemSpawner>().itemPrefab = stock[i] < 0 ? GalleyRangePlugin.BoilerTemplate : PrefabsDirectory.instance.directory[stock[i]];
            }
            return area.transform;
        }

        private void Clean()
        {
            // Children such as floors and spawners go with their root, and the frame after lets
            // the plugin run once with them gone.
            foreach (GameObject g in _made) if (g != null) Object.DestroyImmediate(g);
            EngineLoop.Step();
        }

        /// <summary>
        /// Checks to within 1 cm; the message shows both vectors.
        /// </summary>
        private static void Near(Vector3 want, Vector3 got) { Assert.True((want - got).magnitude < 0.01f, want + " != " + got); }

        [Fact]
        public void BothStovesBuiltFromTheAestrinStoveWithOvenAndDoor()
        {
            Host.Start();
            // For each kind, the directory entry at its index must be its template, be mirrored in
            // shipItems, carry that save index, point back to the kind, and have slots ordered
            // boiler, eye-grill, oven.
            foreach (HearthStovesPlugin.Kind k in HearthStovesPlugin.Kinds)
            {
                GameObject t = PrefabsDirectory.instance.directory[k.index];
                Assert.Same(k.template, t);
                Assert.Same(t.GetComponent<ShipItem>(), PrefabsDirectory.instance.shipItems[k.index]);
                Assert.Equal(k.index, t.GetComponent<SaveablePrefab>().prefabIndex);
                Assert.Same(k, t.GetComponent<HearthItem>().kind);
                Assert.NotNull(t.GetComponent<StoveGuard>());
                Assert.Equal(new[] { GRSlot.Kind.Boiler, GRSlot.Kind.EyeGrill, GRSlot.Kind.Oven },
                    t.GetComponent<ShipItemStove>().slots.Select(s => s.GetComponent<GRSlot>().kind));
                HearthDoorLeaf door = t.GetComponentInChildren<HearthDoorLeaf>(true);
                // The door leaf is the kind's own ovendoor piece, its oven is the stove's Oven
                // slot, and the mouth refers back to the door.
                Assert.Equal(k.piecePrefix + "ovendoor", door.leaf.name);
                Assert.Same(Place(t, GRSlot.Kind.Oven), door.oven);
                Assert.Same(door, door.mouth.door);
            }
            // The galley's brick and soot parts must carry their own textures.
            Assert.Equal("firebrick", Gal.template.transform.Find("galley_dark").GetComponent<MeshRenderer>().sharedMaterial.mainTexture.name);
            Assert.Equal("soot_left", Gal.template.transform.Find("splash_left_soot").GetComponent<MeshRenderer>().sharedMaterial.mainTexture.name);
        }

        [Fact]
        public void AnotherModsSlotIsLeftWithoutAModelAPlainStandInWithoutADoorPieceAPlainOvenDoor()
        {
            Host.Start();
            PrefabsDirectory game = PrefabsDirectory.instance;
            // The pieces and template are saved because the test clears and replaces them, and the
            // finally block puts them back.
            GameObject pieces = Cam.pieces, template = Cam.template, other = Make<MeshFilter>("other mod's thing").gameObject;
            Func<CookableFood, bool> takes = GRSlot.OvenTakes;
            try
            {
                game.directory[Gal.index] = null;                       // emptied by another mod: put back
                // Within 160 frames, the galley slot emptied by another mod is filled again with
                // the galley template.
                EngineLoop.Run(160);
                Assert.Same(Gal.template, game.directory[Gal.index]);

                // A second directory is made, and the parent of its entry 105 is added to _made so
                // it is cleaned up. Its camboose slot, save number 32705, is given to a foreign
                // object before populating.
                PrefabsDirectory second = Make<PrefabsDirectory>("second game");
                _made.Add(second.directory[105].transform.parent.gameObject);
                second.directory[Cam.index] = other;
                int mark = Host.Log.Length;
                second.PopulateShipItems();
                // The foreign object keeps the slot and the log names it, while the empty galley
                // slot is still filled.
                Assert.Same(other, second.directory[Cam.index]);
                Assert.Same(Gal.template, second.directory[Gal.index]);
                Assert.Contains("save number 32705 is already held by 'other mod's thing'", Host.LogSince(mark));

                // With no pieces and no template the slot still gets a plain object with the right
                // save index but no HearthItem.
                Cam.pieces = null; Cam.template = null;
                second.directory[Cam.index] = null;
                second.PopulateShipItems();
                GameObject plain = second.directory[Cam.index];
                _made.Add(plain);
                Assert.Equal("camboose (stand-in)", plain.name);
                Assert.Equal(Cam.index, plain.GetComponent<SaveablePrefab>().prefabIndex);
                Assert.Null(plain.GetComponent<HearthItem>());

                // A model copy without the ovendoor piece is given as the pieces. gaveUp is reset
                // so the template is built again from it.
                GameObject model = Object.Instantiate(pieces);
                _made.Add(model);
                Object.DestroyImmediate(model.transform.Find("camboose_ovendoor").gameObject);
                Cam.pieces = model; Cam.template = null; Cam.gaveUp = false;
                second.directory[Cam.index] = null;
                second.PopulateShipItems();
                _made.Add(Cam.template);
                // The stove must come from the second directory's rebuilt entry, as the door-less
                // check below shows. The instance is then set back to the original game directory.
                GameObject stove = Buy(Cam.index, 1700f);
                PrefabsDirectory.instance = game;
                Assert.Null(stove.GetComponentInChildren<HearthDoorLeaf>(true));
                HearthOvenDoor door = stove.GetComponentInChildren<HearthOvenDoor>();
                GRSlot.OvenTakes = f => f.name.StartsWith("loaf");
                GoPointer hand = Make<GoPointer>("hand");
                ShipItem loaf = Make<CookableFood>("loaf").GetComponent<ShipItem>();
                // A plain oven door shows "empty", and its click box stays off until a fitting
                // item is held.
                EngineLoop.Run(25);
                Assert.Equal("oven door - empty", door.description);
                Assert.False(door.box.enabled);
                hand.PickUpItem(loaf);
                EngineLoop.Run(260);                                     // the hands are looked for every 5 s
                Assert.True(door.box.enabled);
                // Clicking with the loaf puts it in the oven and the description names it. A
                // second click with an empty hand takes it out.
                hand.Click(door);
                Assert.Same(door.oven, loaf.GetComponent<CookableFood>().GetCurrentCookTrigger());
                EngineLoop.Run(25);
                Assert.Equal("in the oven: loaf", door.description);
                hand.Click(door);
                Assert.Same(loaf, hand.GetHeldItem());
            }
            finally
            {
                GRSlot.OvenTakes = takes;
                Cam.pieces = pieces; Cam.template = template; Cam.gaveUp = false;
                PrefabsDirectory.instance = game;
                Clean();
            }
        }

        [Fact]
        public void ForSaleBesideTheStockStovesAndAtMarksWithBoilersAndNoneWhenSwitchedOff()
        {
            Host.Start();
            string marks = Cam.Marks.Value;
            try
            {
                // The shop stocks prefabs 106 and 107 beside each other. The market sells only a
                // log, and the third shop also sells the boiler template.
                Transform shop = Shop("hearth test shop", 500f, 106, 107), market = Shop("hearth test market", 550f, PrefabsDirectory.Log);
                Transform sold = Shop("hearth test boiler shop", 600f, 107, -1);
                // A mark reads name|x|y|z|yaw, relative to the shop. Here x 2 and z 1 from the
                // market at 550 give (552, 0, 1) facing 90, and y -999 puts the spot on the floor.
                Cam.Marks.Value = marks + ";hearth test market|2|-999|1|90";
                // Boilers go on the left side, and three are asked for.
                Cam.BoilerSide.Value = "left"; Cam.BoilersForSale.Value = 3;
                SceneManager.LoadScene("hearth test port");
                EngineLoop.Run(110);
                Transform cam = shop.Find(Cam.spotName), gal = shop.Find(Gal.spotName);
                Assert.Same(Cam.template, cam.GetComponent<ShopItemSpawner>().itemPrefab);
                Assert.Same(Gal.template, gal.GetComponent<ShopItemSpawner>().itemPrefab);
                Assert.False(gal.GetComponentInChildren<ShipItem>().sold);
                // The galley is set 0.023 m below the floor.
                Assert.Equal(-0.023f, gal.position.y, 3);                  // the galley sinks into the floor
                Assert.Same(GalleyRangePlugin.BoilerTemplate, shop.Find("camboose boiler (shop spot 1)").GetComponent<ShopItemSpawner>().itemPrefab);
                // Boiler spot 2 is 1.8 m along -x from the camboose. Though three boilers were
                // asked for, there is no spot 3, so the count is capped at two.
                Assert.Equal(cam.position.x - 1.8f, shop.Find("camboose boiler (shop spot 2)").position.x, 2);
                Assert.Null(shop.Find("camboose boiler (shop spot 3)"));

                Transform spot = market.Find(Cam.spotName);
                Near(new Vector3(552f, 0f, 1f), spot.position);
                Assert.Equal(90f, spot.eulerAngles.y, 1);
                // At the marked spot facing 90, the left-side boiler lands 1.1 m along +z.
                Assert.Equal(spot.position.z + 1.1f, market.Find("camboose boiler (shop spot 1)").position.z, 2);
                Assert.Null(market.Find(Gal.spotName));
                // A shop already selling the boiler template gets the camboose but no extra boiler
                // spot.
                Assert.NotNull(sold.Find(Cam.spotName));
                Assert.Null(sold.Find("camboose boiler (shop spot 1)"));

                // With both Sell switches off, a shop loaded in a new scene gets neither stove.
                Cam.Sell.Value = false; Gal.Sell.Value = false;
                Transform closed = Shop("hearth test closed shop", 650f, 106, 107);
                SceneManager.LoadScene("hearth test port 2");
                EngineLoop.Run(110);
                Assert.Null(closed.Find(Cam.spotName));
                Assert.Null(closed.Find(Gal.spotName));
            }
            finally
            {
                Clean();
                Cam.Sell.Value = true; Gal.Sell.Value = true;
                // BoilerSide "right" and one boiler for sale are the values restored as defaults.
                Cam.BoilerSide.Value = "right"; Cam.BoilersForSale.Value = 1; Cam.Marks.Value = marks;
            }
        }

        [Fact]
        public void MarkAndRemoveASpotPerKindKeptInMarkedSpotsAndTheirRefusals()
        {
            Host.Start();
            string marks = Cam.Marks.Value, galMarks = Gal.Marks.Value;
            try
            {
                // The eye starts at x 5000, away from every shop, so marking is refused.
                GameObject eye = Host.Eye(new Vector3(5000f, 1.6f, 0f)).gameObject;
                _made.Add(eye);
                Cam.MarkSpot.Value = true;
                EngineLoop.Step();
                Assert.Equal("Stand in a port shop to mark the camboose spot.", NotificationUi.instance.text);
                Transform shop = Shop("hearth test mark shop", 700f, 107);
                // Standing at (705, 6) inside the shop at 700, with nothing marked there yet,
                // removing is refused.
                eye.transform.position = new Vector3(705f, 1.6f, 6f);
                Cam.RemoveSpot.Value = true;
                EngineLoop.Step();
                Assert.Equal("No camboose spot is marked in this port.", NotificationUi.instance.text);
                SceneManager.LoadScene("hearth test mark port");
                EngineLoop.Run(110);
                // Unmarked, the camboose stands at x 703.5, 3.5 m along +x from the stock spawner
                // at 700.
                Assert.Equal(703.5f, shop.Find(Cam.spotName).position.x, 2);

                GoPointer hand = eye.AddComponent<GoPointer>();
                // Holding the spot's item blocks marking until it is put down.
                hand.PickUpItem(shop.Find(Cam.spotName).GetComponentInChildren<ShipItem>());
                Cam.MarkSpot.Value = true;
                EngineLoop.Step();
                Assert.Equal("Put it down first, then mark the spot.", NotificationUi.instance.text);
                hand.DropItem();
                Cam.MarkSpot.Value = true;
                EngineLoop.Run(5);
                Assert.False(Cam.MarkSpot.Value);
                Assert.Equal("Camboose spot marked here.", NotificationUi.instance.text);
                // The mark is stored relative to the shop, as offsets 5, 0, 6 with yaw 180. The
                // galley's marks are untouched, and the value is written to the config file on
                // disk.
                Assert.Contains("hearth test mark shop|5|0|6|180", Cam.Marks.Value);
                Assert.Equal(galMarks, Gal.Marks.Value);
                Assert.Contains("hearth test mark shop|5|0|6|180", System.IO.File.ReadAllText(
                    System.IO.Path.Combine(Host.Folder, "BepInEx", "config", "com.alsatra.sailwind.betterstoves.cfg")));
                Near(new Vector3(705f, 0f, 6f), shop.Find(Cam.spotName).position);

                // Removing drops this shop's entry and returns the spot to its unmarked x of
                // 703.5.
                Cam.RemoveSpot.Value = true;
                EngineLoop.Run(5);
                Assert.Equal("Camboose spot removed here.", NotificationUi.instance.text);
                Assert.DoesNotContain("hearth test mark shop", Cam.Marks.Value);
                Assert.Equal(703.5f, shop.Find(Cam.spotName).position.x, 2);

                // an old single mark, read from the hidden lines as the start does, is carried over once
                Cam.UseMarked.Value = true; Cam.MarkedShop.Value = "old port";
                // Adopt clears UseMarked and appends the old mark after a ";" separator.
                PortMarks.Adopt(Cam.Marks, Cam.UseMarked, Cam.MarkedShop, 1f, -999f, 2f, 90f);
                Assert.False(Cam.UseMarked.Value);
                Assert.EndsWith(";old port|1|-999|2|90", Cam.Marks.Value);
            }
            finally
            {
                Cam.Marks.Value = marks; Cam.MarkedShop.Value = "";
                Clean();
            }
        }

        [Fact]
        public void LogsBurnInTheOrderPutInForTheSetHoursLaidInTheirPlaces()
        {
            Host.Start();
            float scale = Sun.sun.timescale;
            try
            {
                // Buys 13 logs and inserts each into the stove's fuel trigger. All of them are
                // returned in order, including those refused for lack of room.
                Func<GameObject, List<ShipItem>> fill = stove => Enumerable.Range(0, 13).Select(i =>
                {
                    ShipItem log = Buy(PrefabsDirectory.Log, 0f).GetComponent<ShipItem>();
                    stove.GetComponentInChildren<StoveFuelTrigger>().InsertFuel(log);
                    return log;
                }).ToList();
                List<ShipItem> cam = fill(Buy(Cam.index, 800f)), gal = fill(Buy(Gal.index, 810f));
                Vector3 mouth = cam[0].transform.parent.GetComponentInChildren<StoveFuelTrigger>().transform.localPosition;
                // The first four bunks are the mouth, 9 cm to either side along z, and 9 cm up.
                // The fourth log is turned 25 degrees, and camboose logs are scaled to 0.85.
                Assert.Equal(new[] { mouth, mouth + new Vector3(0f, 0f, -0.09f), mouth + new Vector3(0f, 0f, 0.09f), mouth + new Vector3(0f, 0.09f, 0f) },
                    cam.Take(4).Select(l => l.transform.localPosition));
                Assert.Equal(25f, cam[3].transform.localRotation.eulerAngles.y, 2);
                Assert.Equal(0.85f, cam[0].transform.localScale.x, 3);
                // The camboose holds six logs, so the seventh is not inserted. The galley holds
                // twelve at full scale, its twelfth at mouth plus (0, 0.27, 0.1).
                Assert.False(cam[6].GetComponent<StoveFuel>().inserted);      // six logs
                Assert.Equal(1f, gal[0].transform.localScale.x, 3);
                Assert.Equal(mouth + new Vector3(0f, 0.27f, 0.1f), gal[11].transform.localPosition);
                Assert.False(gal[12].GetComponent<StoveFuel>().inserted);

                // With timescale set so that one 0.02 s frame is a game hour, a 24-hour load of
                // six logs burns one log per 4 hours, 50 health an hour. The galley's 3-hour
                // setting is shorter than stock, so it burns at the stock rate.
                Cam.LoadHours.Value = 24f;
                Gal.LogsAtOnce.Value = 2; Gal.LoadHours.Value = 3f;           // shorter than stock: stock rate
                Sun.sun.timescale = 3600f / 0.02f;                             // a game hour a frame
                EngineLoop.Step();
                // After one hour the camboose's first log is at 150 and the rest untouched. The
                // galley burns two at once, each losing 100.
                Assert.Equal(new[] { 150f, 200f, 200f }, cam.Take(3).Select(l => l.health));
                Assert.Equal(new[] { 100f, 100f, 200f }, gal.Take(3).Select(l => l.health));
                // The stove's inside part is switched on while a log burns.
                Assert.True(cam[0].GetComponentInParent<HearthItem>().inside.enabled);
                // At 12 hours for six logs, each log lasts 2 hours, 100 an hour. The log at 150 is
                // gone within two frames, the next is burning and the third is untouched.
                Cam.LoadHours.Value = 12f;
                EngineLoop.Run(2);
                Assert.True(cam[0] == null);
                Assert.True(cam[1].health < 200f);
                Assert.Equal(200f, cam[2].health);
            }
            finally
            {
                Sun.sun.timescale = scale;
                // These are the defaults the other tests assume.
                Cam.LoadHours.Value = 12f; Gal.LogsAtOnce.Value = 1; Gal.LoadHours.Value = 24f;
                Clean();
            }
        }

        [Fact]
        public void ChimneyPerKindAndBrickLooksPerStoveWithin2mElseTheDefault()
        {
            Host.Start();
            try
            {
                // Two galleys 50 m apart and a camboose, with no camera near any of them.
                GameObject a = Buy(Gal.index, 900f), b = Buy(Gal.index, 950f), c = Buy(Cam.index, 1000f);
                EngineLoop.Run(2);
                // The back splash is off by default.
                Assert.False(a.transform.Find("splash_back_a").gameObject.activeSelf);
                // With nothing near, a new galley chimney value goes to the default. Both galleys'
                // pipes scale to 2 and the cap rises to y 3, while the camboose keeps 0.8.
                Gal.Chimney.Value = 2f;
                EngineLoop.Run(2);
                Assert.Equal(2f, a.transform.Find("galley_pipe").localScale.y, 3);
                Assert.Equal(3f, b.transform.Find("galley_cap").localPosition.y, 3);
                Assert.Equal(0.8f, c.transform.Find("camboose_pipe").localScale.y, 3);

                // The eye at (900, 1, -1) is within 2 m of galley a only.
                GameObject eye = Host.Eye(new Vector3(900f, 1f, -1f)).gameObject;
                Cam.Chimney.Value = 1.5f;                                      // no camboose near: its default
                Gal.Chimney.Value = 3f;
                HearthStovesPlugin.SideSplash.Value = "left";
                HearthStovesPlugin.SootOnBricks.Value = 0f;
                // Near a, the galley settings apply to a alone: pipe 3, left splash only, and no
                // front soot at soot 0. b keeps pipe 2 and its soot. The camboose, with none near,
                // takes 1.5 as its default.
                EngineLoop.Run(2);
                Assert.Equal(3f, a.transform.Find("galley_pipe").localScale.y, 3);
                Assert.Equal(2f, b.transform.Find("galley_pipe").localScale.y, 3);
                Assert.Equal(1.5f, c.transform.Find("camboose_pipe").localScale.y, 3);
                Assert.True(a.transform.Find("splash_left_b").gameObject.activeSelf);
                Assert.False(a.transform.Find("splash_right_b").gameObject.activeSelf);
                Assert.False(b.transform.Find("splash_left_b").gameObject.activeSelf);
                Assert.False(a.transform.Find("galley_soot_front").GetComponent<MeshRenderer>().enabled);
                Assert.True(b.transform.Find("galley_soot_front").GetComponent<MeshRenderer>().enabled);

                Object.DestroyImmediate(eye);
                // With the eye gone, the back splash goes to the default and so shows on both
                // galleys.
                HearthStovesPlugin.BackSplash.Value = true;
                EngineLoop.Run(2);
                Assert.True(a.transform.Find("splash_back_a").gameObject.activeSelf);
                Assert.True(b.transform.Find("splash_back_a").gameObject.activeSelf);
            }
            finally
            {
                Clean();
                Gal.Chimney.Value = 1f; Cam.Chimney.Value = 0.8f;
                HearthStovesPlugin.SideSplash.Value = "none";
                HearthStovesPlugin.SootOnBricks.Value = 1f;
                HearthStovesPlugin.BackSplash.Value = false;
            }
        }

        [Fact]
        public void TheOvenDoorSwingsTheMouthTakesOvenFoodItBakesOnlyShutAndHoldsTheStove()
        {
            Host.Start();
            Func<CookableFood, bool> takes = GRSlot.OvenTakes;
            try
            {
                GRSlot.OvenTakes = f => f.name.StartsWith("loaf");      // the oven's pans, as another mod names them
                GameObject stove = Buy(Gal.index, 1300f);
                // The test drives the stove's slots, the door leaf and its mouth through two
                // hands, with a loaf that fits the oven and meat that does not.
                ShipItemStove st = stove.GetComponent<ShipItemStove>();
                HearthDoorLeaf door = stove.GetComponentInChildren<HearthDoorLeaf>();
                GoPointer hand = Make<GoPointer>("hand"), other = Make<GoPointer>("other hand");
                CookableFood loaf = Make<CookableFood>("loaf a"), meat = Make<CookableFood>("meat");
                ShipItem l = loaf.GetComponent<ShipItem>();

                hand.PickUpItem(l);
                // Clicking the stove body puts food on the eye-grill.
                hand.Click(st);                                          // a stove click: the grate
                Assert.Same(Place(stove, GRSlot.Kind.EyeGrill), loaf.GetCurrentCookTrigger());
                hand.PickUpItem(l);
                hand.Click(door.mouth);                                  // the door is shut
                Assert.Same(l, hand.GetHeldItem());
                hand.DropItem();
                hand.Click(door);
                // The first click starts the swing. After 5 frames it is still moving, and the 30
                // more bring it fully open with the mouth's box on.
                EngineLoop.Run(5);
                hand.Click(door);                                        // mid-swing: ignored
                Assert.NotEqual(door.openRot, door.leaf.localRotation);
                EngineLoop.Run(30);
                Assert.Equal(door.openRot, door.leaf.localRotation);
                Assert.True(door.open && door.mouth.box.enabled);

                // OvenTakes refuses the meat at the mouth.
                hand.PickUpItem(meat.GetComponent<ShipItem>());
                hand.Click(door.mouth);
                Assert.Equal("That does not go in the oven.", NotificationUi.instance.text);
                // The meat goes onto the grate, so the loaf's stove click is refused and the loaf
                // goes in by the mouth instead.
                hand.Click(st);
                hand.PickUpItem(l);
                hand.Click(st);
                Assert.Equal("The grate is taken.", NotificationUi.instance.text);
                hand.Click(door.mouth);
                Assert.Same(door.oven, loaf.GetCurrentCookTrigger());
                // Heat cooks the grate's meat but not the oven while the door is open, and the
                // description says so.
                st.AddHeat(1f);
                Assert.True(meat.amountCooked > 0f);
                Assert.Equal(0f, loaf.amountCooked);
                EngineLoop.Run(20);
                Assert.EndsWith("in the oven: loaf a\n(not baking while the door is open)", door.description);

                // Picking up the stove while the door is open hands the food out instead, leaving
                // the oven empty and the stove not held.
                hand.PickUpItem(st);                                     // open: the food comes out instead
                Assert.Same(l, hand.GetHeldItem());
                Assert.Null(door.oven.currentFood);
                Assert.Null(st.held);
                hand.Click(door.mouth);
                hand.Click(door.mouth);                                  // empty hand: taken out again
                hand.Click(door.mouth);                                  // the click that took it out puts nothing in
                Assert.Same(l, hand.GetHeldItem());
                hand.DropItem();
                // While another hand holds the stove, the mouth's box turns off, but the door
                // itself still opens and shuts.
                other.PickUpItem(st);
                EngineLoop.Run(20);
                Assert.False(door.mouth.box.enabled);
                hand.Click(door);
                Assert.True(door.open);
                other.DropItem();

                EngineLoop.Run(20);
                // The loaf is put in and the door shut. Then heat bakes it, and lifting the stove
                // is refused with a note.
                hand.PickUpItem(l);
                hand.Click(door.mouth);
                hand.Click(door);
                EngineLoop.Run(30);
                Assert.Equal(door.shutRot, door.leaf.localRotation);
                st.AddHeat(1f);
                Assert.True(loaf.amountCooked > 0f);
                Assert.Equal("oven door - open it\nin the oven: loaf a", door.description);
                hand.PickUpItem(st);
                Assert.Null(hand.GetHeldItem());
                Assert.Equal("Open the oven door to take it out.", NotificationUi.instance.text);

                hand.Click(door);                                        // a swing cut short: the door stowed and back
                EngineLoop.Run(5);
                // Deactivating the door mid-swing resets it to shut, and the next click opens it
                // fully.
                door.gameObject.SetActive(false);
                door.gameObject.SetActive(true);
                Assert.False(door.open);
                Assert.Equal(door.shutRot, door.leaf.localRotation);
                hand.Click(door);
                EngineLoop.Run(30);
                Assert.Equal(door.openRot, door.leaf.localRotation);
            }
            finally
            {
                GRSlot.OvenTakes = takes;
                Clean();
            }
        }

        [Fact]
        public void LooseFoodInAnEmptyOvenIsPutBackAllFoodAfterALoadThenOnlyNearFood()
        {
            Host.Start();
            Func<CookableFood, bool> takes = GRSlot.OvenTakes;
            // GameState fields are static and the load below changes them, so they are saved here
            // and restored in finally.
            bool playing = GameState.playing;
            var modData = GameState.modData;
            try
            {
                GRSlot.OvenTakes = f => f.name.StartsWith("loaf");
                // A galley and a camboose are sold, plus a third stove that is unsold, for sale in
                // a shop.
                GameObject a = Buy(Gal.index, 1200f), b = Buy(Cam.index, 1210f), forSale = Buy(Cam.index, 1220f);
                forSale.GetComponent<ShipItem>().sold = false;
                StoveCookTrigger ovenA = Place(a, GRSlot.Kind.Oven), ovenB = Place(b, GRSlot.Kind.Oven);
                // Just after loading a save, a loaf placed loose at an empty oven is put back into
                // it within 160 frames.
                SaveLoadManager.instance.LoadGame(new SaveContainer { savedPrefabs = new List<SavePrefabData>() });
                CookableFood unseen = Make<CookableFood>("loaf unseen", ovenA.transform.position);
                EngineLoop.Run(160);
                Assert.Same(ovenA, unseen.GetCurrentCookTrigger());

                EngineLoop.Run(60, 1f);
                // Once the load time has passed, a loaf taken out stays out.
                unseen.TakeOutOfCooker();
                Vector3 at = ovenB.transform.position;
                // Only oven food near the oven goes in: the loaf 0.2 m away does, while the meat,
                // the loaf 0.3 m away and the loaf in the unsold stove's oven stay out.
                CookableFood meat = Make<CookableFood>("meat", at, true), far = Make<CookableFood>("loaf far", at + Vector3.right * 0.3f, true);
                CookableFood near = Make<CookableFood>("loaf near", at - Vector3.right * 0.2f, true);
                CookableFood shop = Make<CookableFood>("loaf in shop", Place(forSale, GRSlot.Kind.Oven).transform.position, true);
                EngineLoop.Run(160);
                Assert.False(unseen.isInTrigger());
                Assert.Same(ovenB, near.GetCurrentCookTrigger());
                Assert.False(meat.isInTrigger() || far.isInTrigger() || shop.isInTrigger());
            }
            finally
            {
                GRSlot.OvenTakes = takes;
                GameState.playing = playing;
                GameState.modData = modData;
                Clean();
            }
        }
    }
}
