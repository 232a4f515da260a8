/*
 * Tests for the galley range and copper boiler, run against a simulated host. Each test starts
 * with Host.Start, builds objects from the live prefab directory, advances frames with EngineLoop,
 * and uses a GoPointer as the player's hand. GalleyRangePlugin settings are static and shared by
 * every test, so each test saves or knows the default of what it changes and restores it in a
 * finally block. The helpers find a range's cook triggers by GRSlot kind and build a Fort with a
 * shop volume and two stock spawners, so shop-spot placement can be checked in the Fort's own
 * frame.
 */
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using HooksHangMore;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using G = BetterStoves.GalleyRangePlugin;
using Kind = BetterStoves.GRSlot.Kind;

namespace BetterStoves.Tests
{
    public class GalleyRangeTests
    {
        /// <summary>
        /// This is the live directory array, so writing an entry, as the first test does, changes
        /// what every later lookup in the run sees.
        /// </summary>
        private static GameObject[] Dir { get { return PrefabsDirectory.instance.directory; } }
        /// <summary>
        /// Holds the last text shown by the notification UI, so a check must follow the action
        /// directly or a later message will have replaced it.
        /// </summary>
        private static string Note { get { return NotificationUi.instance.text; } }

        /// <summary>
        /// Instantiates a copy of the directory entry at the index and returns its T component. The
        /// copy belongs to the caller, which is why every test passes it to Kill.
        /// </summary>
        private static T Owned<T>(int index) where T : Component { return Object.Instantiate(Dir[index]).GetComponent<T>(); }

        /// <summary>
        /// Returns the n-th cook trigger, counting from zero in slot order, among the range's slots
        /// of the given kind. ElementAt throws if there are fewer, for example when asking for a
        /// third boiler well on a range that has two.
        /// </summary>
        private static StoveCookTrigger Place(Component range, Kind kind, int n = 0)
        {
            return range.GetComponent<ShipItemStove>().slots.Where(s => s.GetComponent<GRSlot>().kind == kind).ElementAt(n);
        }

        private static CookableFood Meat()
        {
            // Builds a bare food with a collider and ShipItem so it can be dropped into triggers
            // and held by a hand; it has no prefab index.
            GameObject g = new GameObject("salt pork");
            g.AddComponent<BoxCollider>();
            g.AddComponent<ShipItem>();
            return g.AddComponent<CookableFood>();
        }

        private static void Kill(params Component[] roots)
        {
            // Unity's overloaded null check is also false for destroyed objects, so items the code
            // under test already destroyed, such as a burnt-out log, are skipped instead of
            // destroyed twice.
            foreach (Component c in roots) if (c != null) Object.DestroyImmediate(c.gameObject);
        }

        private static void Near(Vector3 want, Vector3 got, float within = 0.01f)
        {
            // Compares by distance, within 1 cm by default, because transform math leaves float
            // error; on failure the message shows both vectors.
            Assert.True((want - got).magnitude < within, "want " + want + ", got " + got);
        }

        // A Fort with its shop volume and the two stock Aestrin spots, in the Fort's own frame.
        private static Transform Fort(Vector3 at, float yaw)
        {
            Transform fort = new GameObject("island 15 M (Fort) scenery").transform;
            // The position and yaw are parameters so a test can move and turn the Fort and prove
            // that spots follow its frame rather than world axes.
            fort.SetPositionAndRotation(at, Quaternion.Euler(0f, yaw, 0f));
            GameObject shop = new GameObject("shop");
            shop.transform.SetParent(fort, false);
            shop.AddComponent<ShopArea>();
            BoxCollider box = shop.AddComponent<BoxCollider>();
            box.isTrigger = true;
            // In the Fort frame the box spans x -32 to -16, y -1 to 3 and z 62 to 74. The marking
            // test stands at (-20, 62), (-17, 64) and (-15, 64), all inside, and at a world point
            // 900 m out, which is outside.
            box.center = new Vector3(-24f, 1f, 68f);
            box.size = new Vector3(16f, 4f, 12f);
            for (int i = 0; i < 2; i++)
            {
                // The two stock spawners sit at local x -22 and -20, z 66. With marks off, the
                // range is expected at -24.6, which is 2.6 m further along -x than the first stock
                // spawner.
                GameObject s = new GameObject("shop item (" + (98 + i) + ")");
                s.transform.SetParent(fort, false);
                s.transform.localPosition = new Vector3(-22f + 2f * i, 0f, 66f);
                s.AddComponent<ShopItemSpawner>().itemPrefab = Dir[105];
            }
            return fort;
        }

        private static Transform[] Spots(Transform fort, string name)
        {
            // Searches inactive children too and matches by name prefix, so "copper boiler (shop
            // spot" finds every numbered boiler spot.
            return fort.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith(name)).ToArray();
        }

        /// <summary>
        /// Single throws when there is no range spot or more than one, so each use also checks that
        /// a reload did not add a second range spot.
        /// </summary>
        private static Transform RangeSpot(Transform fort) { return Spots(fort, "galley range (shop spot)").Single(); }

        [Fact]
        public void RangeAndBoilerStandInTheDirectoryAndAnotherModsSlotIsLeftAlone()
        {
            // Checks that the range and boiler hold save numbers 32702 and 32703 with their
            // meshes, and that prices, fuel size and capacity come from the config.
            Host.Start();
            GameObject range = Dir[32702];
            ShipItemStove stove = range.GetComponent<ShipItemStove>();
            ShipItemSoup boiler = Dir[32703].GetComponent<ShipItemSoup>();
            Assert.Equal(new[] { 32702, 32703 }, new ShipItem[] { stove, boiler }.Select(i => i.GetComponent<SaveablePrefab>().prefabIndex));
            Assert.Equal(new[] { "range_iron", "pot_copper" }, new ShipItem[] { stove, boiler }.Select(i => i.GetComponent<MeshFilter>().sharedMesh.name));
            Assert.Equal(G.Price.Value, stove.value);
            // maxFuel is not public on the fuel trigger, so Harmony's Traverse reads it. It must
            // equal the Firewood setting.
            Assert.Equal(G.Firewood.Value, Traverse.Create(range.GetComponent<GRRange>().fuel).Field("maxFuel").GetValue<int>());
            Kind[] kinds = stove.slots.Select(s => s.GetComponent<GRSlot>().kind).ToArray();
            // The counts follow the kinds in the order listed: two boiler wells, two eyes, three
            // spit places, one grill and five smoking hooks.
            Assert.Equal(new[] { 2, 2, 3, 1, 5 }, new[] { Kind.Boiler, Kind.Eye, Kind.Spit, Kind.Grill, Kind.Smoke }.Select(k => kinds.Count(x => x == k)));
            // Transform.Find looks along a direct path, so each of these parts must be an
            // immediate child of the range root.
            Assert.All(new[] { "range_pipe", "range_cowl", "range_spit", "range_grill", "range_hook_5" }, p => Assert.NotNull(range.transform.Find(p)));
            Assert.NotNull(boiler.GetComponent<GRBoiler>());
            Assert.Equal(G.BoilerCapacity.Value, boiler.GetCapacity());
            Assert.Equal(G.BoilerPrice.Value, boiler.value);

            GameObject other = new GameObject("another mod's stove");
            // The log length is noted first so that LogSince returns only the lines written by the
            // repopulate below.
            int mark = Host.Log.Length;
            try
            {
                // A foreign object already in slot 32702 must survive a repopulate untouched, and
                // the log must name who holds the number.
                Dir[32702] = other;
                PrefabsDirectory.instance.PopulateShipItems();
                Assert.Same(other, Dir[32702]);
                Assert.Contains("save number 32702 is already held by 'another mod's stove'", Host.LogSince(mark));
            }
            finally
            {
                // Puts the real range back and repopulates again even if an assert failed, so
                // later tests see the normal directory.
                Dir[32702] = range;
                PrefabsDirectory.instance.PopulateShipItems();
                Object.DestroyImmediate(other);
            }
        }

        [Fact]
        public void TheFortSellsTheRangeAndAtMostTwoBoilersAtTheMarkOrAlongTheRow()
        {
            Host.Start();
            int forSale = G.BoilersForSale.Value;
            Transform fort = Fort(Vector3.zero, 0f);
            try
            {
                // Four boilers are asked for but only two spots appear, which shows that the count
                // is capped at two.
                G.BoilersForSale.Value = 4;
                SceneManager.LoadScene("island 15");
                EngineLoop.Run(120);
                // The Fort stands at the origin unrotated, so the configured SpotX and SpotZ are
                // world coordinates here, on the ground at y 0.
                Near(new Vector3(G.SpotX.Value, 0f, G.SpotZ.Value), RangeSpot(fort).position);
                Assert.Same(Dir[32702], RangeSpot(fort).GetComponent<ShopItemSpawner>().itemPrefab);
                // The spawned range is not marked sold, which is how it is offered for sale.
                Assert.False(RangeSpot(fort).GetComponentInChildren<ShipItem>().sold);
                Transform[] boilers = Spots(fort, "copper boiler (shop spot");
                Assert.Equal(2, boilers.Length);
                Near(new Vector3(G.BoilerSpotX.Value, 0f, G.BoilerSpotZ.Value), boilers[0].position);
                Assert.All(boilers, b => Assert.NotNull(b.GetComponentInChildren<GRBoiler>()));

                // A fresh Fort is built for each pass, because the spots from the earlier pass are
                // its children and would be counted again.
                Object.DestroyImmediate(fort.gameObject);
                fort = Fort(Vector3.zero, 0f);
                G.UseMarked.Value = false;
                SceneManager.LoadScene("island 15");
                EngineLoop.Run(120);
                // With UseMarked off, the spots follow the stock row along -x: range at -24.6,
                // then boiler 1 a further 1.5 m on at -26.1, all at z 66 like the stock spawners.
                Near(new Vector3(-24.6f, 0f, 66f), RangeSpot(fort).position);
                Near(new Vector3(-26.1f, 0f, 66f), Spots(fort, "copper boiler (shop spot 1)").Single().position);

                Object.DestroyImmediate(fort.gameObject);
                fort = Fort(Vector3.zero, 0f);
                // With SellAtFort off, neither the range nor any boiler spot is made.
                G.SellAtFort.Value = false;
                SceneManager.LoadScene("island 15");
                EngineLoop.Run(120);
                Assert.Empty(Spots(fort, "galley range (shop spot)"));
                Assert.Empty(Spots(fort, "copper boiler (shop spot"));
            }
            finally
            {
                // UseMarked and SellAtFort are set back to true, the state the other tests assume.
                Kill(fort);
                G.BoilersForSale.Value = forSale;
                G.UseMarked.Value = true;
                G.SellAtFort.Value = true;
            }
        }

        [Fact]
        public void MarksSetTheSpotsInTheFortsFrameAndAwayTheNoteSaysSo()
        {
            Host.Start();
            // All six spot entries are saved because marking writes them.
            var spot = new[] { G.SpotX, G.SpotZ, G.SpotYaw, G.BoilerSpotX, G.BoilerSpotZ, G.BoilerSpotYaw };
            float[] was = spot.Select(e => e.Value).ToArray();
            // The Fort is moved to (100, 0, 50) and turned 30 degrees, so stored values can only
            // match if they are kept in the Fort's local frame.
            Transform fort = Fort(new Vector3(100f, 0f, 50f), 30f);
            // The camera stands at local (-20, 1.6, 62) and looks along the Fort's local +x, which
            // is a local yaw of 90.
            Camera cam = Host.Eye(fort.TransformPoint(new Vector3(-20f, 1.6f, 62f)), fort.rotation * Quaternion.Euler(0f, 90f, 0f));
            GoPointer hand = cam.gameObject.AddComponent<GoPointer>();
            try
            {
                // MarkRange acts like a button: within three frames it is set back to false, the
                // note confirms, and SpotX, SpotZ and SpotYaw hold -20, 62 and 90 in the Fort
                // frame, rounded to two places.
                G.MarkRange.Value = true;
                EngineLoop.Run(3);
                Assert.False(G.MarkRange.Value);
                Assert.Equal("Galley range spot marked here.", Note);
                Assert.Equal(new[] { -20f, 62f, 90f }, spot.Take(3).Select(e => (float)System.Math.Round(e.Value, 2)));
                // The spot moves at once to the camera's ground point, y 0, and faces the way the
                // camera looks.
                Near(fort.TransformPoint(new Vector3(-20f, 0f, 62f)), RangeSpot(fort).position);
                Near(cam.transform.forward, RangeSpot(fort).forward);

                // Marking boilers from local (-17, 64) must move boiler spot 1 there and leave the
                // range spot where it was.
                cam.transform.position = fort.TransformPoint(new Vector3(-17f, 1.6f, 64f));
                G.MarkBoilers.Value = true;
                EngineLoop.Run(3);
                Assert.Equal("Galley range boiler spot marked here.", Note);
                Near(fort.TransformPoint(new Vector3(-17f, 0f, 64f)), Spots(fort, "copper boiler (shop spot 1)").Single().position);
                Near(fort.TransformPoint(new Vector3(-20f, 0f, 62f)), RangeSpot(fort).position);

                // An item held from a spot must be put down first.
                cam.transform.position = fort.TransformPoint(new Vector3(-15f, 1.6f, 64f));
                hand.PickUpItem(RangeSpot(fort).GetComponentInChildren<ShipItem>());
                G.MarkBoilers.Value = true;
                EngineLoop.Step();
                Assert.Contains("down first, then mark the spot.", Note);
                // After the refusal, the boiler mark still holds the earlier -17.
                Assert.Equal(-17f, G.BoilerSpotX.Value, 2);
                hand.DropItem();

                // This world point lies far outside the Fort's shop box, so the mark is refused
                // and SpotX keeps -20.
                cam.transform.position = new Vector3(900f, 1.6f, 900f);
                G.MarkRange.Value = true;
                EngineLoop.Step();
                Assert.Equal("Stand at the Fort to mark a spot there.", Note);
                Assert.Equal(-20f, G.SpotX.Value, 2);
            }
            finally
            {
                Kill(cam, fort);
                // Each spot entry gets back the value saved before the test.
                for (int i = 0; i < spot.Length; i++) spot[i].Value = was[i];
            }
        }

        [Fact]
        public void LogsBurnAsManyAtOnceAsSetInTheOrderPutInLaidInTheirPlaces()
        {
            Host.Start();
            // Two logs burn at a time for this test; the finally block sets it back to 1.
            G.LogsAtOnce.Value = 2;
            GRRange range = Owned<GRRange>(32702);
            // A firebox built with the largest Firewood setting, 24.
            Traverse.Create(range.fuel).Field("maxFuel").SetValue(24);
            // There are 25 logs: 24 fill the firebox, and the 25th checks that a later insert
            // reuses the bunk a burnt log frees.
            ShipItem[] logs = Enumerable.Range(0, 25).Select(i => Owned<ShipItem>(150)).ToArray();
            try
            {
                foreach (ShipItem log in logs.Take(24)) range.fuel.InsertFuel(log);
                // The first three logs lie in a row along the range's x at offsets -0.42, 0 and
                // +0.42 m from the fuel trigger, 0.02 m up. They are parented to the range itself,
                // not to the trigger.
                for (int i = 0; i < 3; i++)
                {
                    Assert.Same(range.transform, logs[i].transform.parent);
                    Near(range.fuel.transform.localPosition + new Vector3((i - 1) * 0.42f, 0.02f, 0f), logs[i].transform.localPosition, 0.001f);
                }
                // Each of the 24 lies in a bunk of its own.
                for (int i = 0; i < 24; i++)
                    for (int j = i + 1; j < 24; j++)
                        Assert.True((logs[i].transform.localPosition - logs[j].transform.localPosition).magnitude >= 0.08f, "logs " + i + " and " + j);
                // Logs start at health 200. After 50 frames only the first two, taken in the order
                // they were put in, have burnt below 199.
                EngineLoop.Run(50);
                Assert.True(logs[0].health < 199f && logs[1].health < 199f);
                Assert.Equal(200f, logs[2].health);

                Vector3 bunk = logs[0].transform.localPosition;
                // Nearly spending log 0 lets it burn out. Once it is destroyed, log 2 starts
                // burning, so two still burn at once.
                logs[0].health = 0.01f;
                EngineLoop.Run(50);
                Assert.True(logs[0] == null);
                Assert.True(logs[2].health < 199f);
                // The 25th log goes into log 0's freed bunk, not to a new place.
                range.fuel.InsertFuel(logs[24]);
                Near(bunk, logs[24].transform.localPosition, 0.001f);
            }
            finally
            {
                G.LogsAtOnce.Value = 1;
                Kill(logs);
                Kill(range);
            }
        }

        [Fact]
        public void ChimneyAndCowlFollowTheStoveWithin2mElseTheDefault()
        {
            Host.Start();
            // Range a stands at the origin, about 1.8 m from the camera below. Range b stands 10 m
            // away, outside the 2 m reach.
            GRRange a = Owned<GRRange>(32702), b = Owned<GRRange>(32702);
            b.transform.position = new Vector3(10f, 0f, 0f);
            Camera cam = Host.Eye(new Vector3(0f, 1.5f, 1f), Quaternion.identity);
            try
            {
                G.ChimneyLength.Value = 3f;
                EngineLoop.Step();
                // The pipe's y scale is the length divided by 0.44. A setting of 3 gives about
                // 6.818 on a; b keeps the default 1.2, about 2.727.
                Assert.Equal(3f / 0.44f, a.pipe.localScale.y, 3);
                Assert.Equal(1.2f / 0.44f, b.pipe.localScale.y, 3);

                // With the camera 50 m away no range is within 2 m, so new values go to the
                // default. a keeps 3, while b, which follows the default, takes 2 and turns its
                // cowl over the 300 frames.
                cam.transform.position = new Vector3(0f, 1.5f, 50f);
                G.ChimneyLength.Value = 2f;
                G.CowlFacing.Value = 90f;
                EngineLoop.Run(300);
                Assert.Equal(3f / 0.44f, a.pipe.localScale.y, 3);
                Assert.Equal(2f / 0.44f, b.pipe.localScale.y, 3);
                Near(new Vector3(-1f, 0f, 0f), b.cowl.forward, 0.05f);

                // With a wind vector along +z and CowlFromWind on, both cowls end facing -z
                // whatever their own facing settings are.
                Wind.currentWind = new Vector3(0f, 0f, 6f);
                G.CowlFromWind.Value = true;
                EngineLoop.Run(300);
                Near(Vector3.back, b.cowl.forward, 0.05f);
                Near(Vector3.back, a.cowl.forward, 0.05f);
            }
            finally
            {
                Kill(cam, a, b);
                // The wind is a static field, so it is zeroed here or later tests would see it.
                Wind.currentWind = Vector3.zero;
                G.ChimneyLength.Value = 1.2f;
                G.CowlFacing.Value = 0f;
                G.CowlFromWind.Value = false;
            }
        }

        [Fact]
        public void EachPlaceTakesWhatItsKindAllowsByTriggerStoveClickOrPartClick()
        {
            Host.Start();
            // Prefab 156 is used as a pot that fits an eye and 157 as one too big for the eyes.
            // Three boilers let a test fill both wells and then be refused a third.
            ShipItemStove range = Owned<ShipItemStove>(32702);
            ShipItemSoup pot = Owned<ShipItemSoup>(156), big = Owned<ShipItemSoup>(157);
            ShipItemSoup[] boilers = Enumerable.Range(0, 3).Select(i => Owned<ShipItemSoup>(32703)).ToArray();
            CookableFood[] meat = Enumerable.Range(0, 4).Select(i => Meat()).ToArray();
            GoPointer hand = new GameObject("hand").AddComponent<GoPointer>();
            GRPart spit = range.GetComponent<GRRange>().parts.Single(p => p.kind == Kind.Spit);
            try
            {
                // Each of these four pairs puts an item in a place its kind does not allow: a pot
                // in a boiler well, a pot on the spit, the big pot on an eye and a boiler on an
                // eye. All must leave the place empty.
                Place(range, Kind.Boiler).OnTriggerEnter(pot.GetComponent<Collider>());
                Place(range, Kind.Spit).OnTriggerEnter(pot.GetComponent<Collider>());
                Place(range, Kind.Eye, 1).OnTriggerEnter(big.GetComponent<Collider>());
                Place(range, Kind.Eye).OnTriggerEnter(boilers[0].GetComponent<Collider>());
                Assert.All(new[] { Place(range, Kind.Boiler), Place(range, Kind.Spit), Place(range, Kind.Eye, 1), Place(range, Kind.Eye) },
                    p => Assert.Null(p.currentFood));
                // The same items are accepted where they fit: the pot on an eye and a boiler in a
                // well.
                Place(range, Kind.Eye).OnTriggerEnter(pot.GetComponent<Collider>());
                Place(range, Kind.Boiler).OnTriggerEnter(boilers[0].GetComponent<Collider>());
                Assert.Same(pot.GetComponent<CookableFood>(), Place(range, Kind.Eye).currentFood);
                Assert.Same(boilers[0].GetComponent<CookableFood>(), Place(range, Kind.Boiler).currentFood);

                // Clicking the range with a misfit leaves it in the hand and explains why.
                hand.PickUpItem(big);
                hand.Click(range);
                Assert.Same(big, hand.GetHeldItem());
                Assert.Contains("too big for the Brodie's eyes", Note);
                hand.DropItem();
                // Well 0 is already taken, so the click puts the second boiler in well 1.
                hand.PickUpItem(boilers[1]);
                hand.Click(range);
                Assert.Same(boilers[1].GetComponent<CookableFood>(), Place(range, Kind.Boiler, 1).currentFood);
                hand.PickUpItem(boilers[2]);
                hand.Click(range);
                Assert.Equal("Both wells are taken.", Note);
                hand.DropItem();

                // The spit's click boxes are on only while a fitting item is in hand (the pointers are looked up every 5 s).
                hand.PickUpItem(meat[0].GetComponent<ShipItem>());
                // At 0.02 s a frame, 260 frames is 5.2 s, just past one lookup of the pointers.
                EngineLoop.Run(260);
                Assert.All(spit.boxes, b => Assert.True(b.enabled));
                hand.DropItem();
                hand.PickUpItem(big);
                // Turning the boxes off takes only one frame once a misfit is held, and a direct
                // click with it is refused as well.
                EngineLoop.Step();
                Assert.All(spit.boxes, b => Assert.False(b.enabled));
                Assert.False(spit.OnItemClick(big));
                hand.DropItem();
                // Four pieces of meat are clicked onto the spit. The first three take the places
                // in order, and the fourth stays in the hand with the note.
                for (int i = 0; i < 4; i++)
                {
                    hand.PickUpItem(meat[i].GetComponent<ShipItem>());
                    hand.Click(spit);
                }
                Assert.Equal(meat.Take(3), spit.places.Select(p => p.currentFood));
                Assert.Same(meat[3].GetComponent<ShipItem>(), hand.GetHeldItem());
                Assert.Equal("The spit is full - it takes three.", Note);
            }
            finally { Kill(hand, pot, big, range); Kill(boilers); Kill(meat); }
        }

        [Fact]
        public void OnTheRangeMisfitsAreLiftedHeatIsSharedTheSpitTurnsAPanSitsRaisedAndNailedItStays()
        {
            Host.Start();
            ShipItemStove range = Owned<ShipItemStove>(32702);
            // A ship's heading is almost never 0.
            range.transform.SetPositionAndRotation(new Vector3(3f, 0f, 0f), Quaternion.Euler(0f, 90f, 0f));
            // Both are copies of the same pot prefab; one is used as a pan on the grill.
            ShipItemSoup pot = Owned<ShipItemSoup>(156), pan = Owned<ShipItemSoup>(156);
            CookableFood meat = Meat(), fish = Meat();
            ShipItem log = Owned<ShipItem>(150);
            Transform spit = range.GetComponent<GRRange>().spit, boat = new GameObject("boat").transform;
            try
            {
                StoveCookTrigger grill = Place(range, Kind.Grill);
                pan.GetComponent<CookableFood>().InsertIntoCookTrigger(grill);
                // A pan on the grill sits 0.066 m above the trigger along its up axis.
                Near(grill.transform.position + grill.transform.up * 0.066f, pan.transform.position, 0.001f);

                // The pot on a spit place is a misfit, while the meat on spit place 0 and the fish
                // on hook 2 fit. One unit of heat is then added.
                pot.GetComponent<CookableFood>().InsertIntoCookTrigger(Place(range, Kind.Spit, 1));
                meat.InsertIntoCookTrigger(Place(range, Kind.Spit));
                fish.InsertIntoCookTrigger(Place(range, Kind.Smoke, 2));
                range.AddHeat(1f);
                // Full heat counts the one log burning as the stock three: 1.5 to a place, 0.48 (smoked) to a hook.
                Assert.Equal(new[] { 1.5f, 0f, 0.48f, 0.48f },
                    new[] { meat.amountCooked, meat.amountSmoked, fish.amountCooked, fish.amountSmoked }.Select(v => (float)System.Math.Round(v, 4)));

                // The spit's rotation is recorded with no fuel burning. After 25 frames the misfit
                // pot has been lifted to range-local (0, 1.75, 0.1) and the spit has not turned.
                Quaternion still = spit.rotation;
                EngineLoop.Run(25);
                Assert.False(pot.GetComponent<CookableFood>().isInTrigger());
                Near(range.transform.TransformPoint(new Vector3(0f, 1.75f, 0.1f)), pot.transform.position, 0.001f);
                Assert.Equal(still, spit.rotation);

                // With one log burning, the spit turns between 20 and 50 degrees in 50 frames.
                range.GetComponent<GRRange>().fuel.InsertFuel(log);
                EngineLoop.Run(50);
                Assert.InRange(Quaternion.Angle(still, spit.rotation), 20f, 50f);
                // It turns about the range's own rod, the range's x axis.
                Near(range.transform.right, spit.rotation * Quaternion.Inverse(still) * range.transform.right, 0.001f);
                // With SpitTurns off, the spit holds still although fuel is still burning.
                G.SpitTurns.Value = false;
                still = spit.rotation;
                EngineLoop.Run(25);
                Assert.Equal(still, spit.rotation);

                // Once nailed to a boat, a 3 cm nudge is kept, a 0.5 m jump is undone back to (3,
                // 0, 0), and moving the boat 10 m carries the range with it to (13, 0, 0).
                range.nailed = true;
                range.currentActualBoat = boat;
                EngineLoop.Step();
                range.transform.position += new Vector3(0.03f, 0f, 0f);
                EngineLoop.Step();
                Near(new Vector3(3.03f, 0f, 0f), range.transform.position, 0.001f);
                range.transform.position += new Vector3(0.5f, 0f, 0f);
                EngineLoop.Step();
                Near(new Vector3(3f, 0f, 0f), range.transform.position, 0.001f);
                boat.position = new Vector3(10f, 0f, 0f);
                EngineLoop.Step();
                Near(new Vector3(13f, 0f, 0f), range.transform.position, 0.001f);
            }
            finally
            {
                G.SpitTurns.Value = true;
                Kill(pot, pan, meat, fish, log, range, boat);
            }
        }

        [Fact]
        public void ABoilerIsTrimmedToItsCapacityAndASoldPotLadlesWholeUnitsOut()
        {
            Host.Start();
            ShipItemSoup[] b = Enumerable.Range(0, 3).Select(i => Owned<ShipItemSoup>(32703)).ToArray();
            ShipItemSoup pot = Owned<ShipItemSoup>(156);
            GoPointer hand = new GameObject("hand").AddComponent<GoPointer>();
            try
            {
                // All three boilers are overfilled the same way: water 45, energy 90, uncooked 15
                // and salted 300.
                foreach (ShipItemSoup s in b) { s.currentWater = 45f; s.currentEnergy = 90f; s.currentUncookedEnergy = 15f; s.currentSalted = 300f; }
                // Boiler 1 gets a larger salted value and boiler 2 is made unsold, to show which
                // values and which boilers the trim leaves alone.
                b[1].currentSalted = 8000f;
                b[2].sold = false;
                // One frame trims sold boiler 0 by two thirds: 45 to 30, 90 to 60, 15 to 10 and
                // 300 to 200. Boiler 1's salted 8000 is not scaled, and unsold boiler 2 keeps
                // water 45.
                EngineLoop.Step();
                Assert.Equal(new[] { 30f, 60f, 10f, 200f, 8000f, 45f }, new[] { b[0].currentWater, b[0].currentEnergy,
                    b[0].currentUncookedEnergy, b[0].currentSalted, b[1].currentSalted, b[2].currentWater }.Select(v => (float)System.Math.Round(v, 3)));

                b[1].currentSalted = 9000f;
                pot.currentWater = 3.5f;
                hand.PickUpItem(pot);
                hand.Click(b[1]);
                Assert.Same(pot, hand.GetHeldItem());
                // The pot holding 3.5 water gets 6 whole units, leaving the boiler at 24. Energy
                // moves in the same share, 12 of 60, and the salted value is carried over whole as
                // 9000. The pot stays in the hand.
                Assert.Equal(new[] { 9.5f, 24f, 12f, 48f, 9000f }, new[] { pot.currentWater, b[1].currentWater, pot.currentEnergy, b[1].currentEnergy, pot.currentSalted });
                // A second ladle finds no room in the pot and changes nothing.
                hand.Click(b[1]);
                Assert.Equal("That pot is full.", Note);
                // Half a unit is less than one whole unit, so the boiler counts as empty and the
                // pot gets nothing.
                pot.currentWater = 0f;
                b[1].currentWater = 0.5f;
                hand.Click(b[1]);
                Assert.Equal("The boiler is empty.", Note);
                Assert.Equal(0f, pot.currentWater);
                // The alt-held action also leaves the half unit in the boiler.
                b[1].OnAltHeld();
                Assert.Equal(0.5f, b[1].currentWater);
            }
            finally { Kill(hand, pot); Kill(b); }
        }

        [Fact]
        public void ABoilerOnAHookHangsByItsLidTiltedTowardTheWall()
        {
            Host.Start();
            // The offset table must hold both the prefab name and the "(Clone)" name that
            // instantiated copies carry.
            Assert.True(HHM_Plugin.Offsets.ContainsKey("copper boiler") && HHM_Plugin.Offsets.ContainsKey("copper boiler(Clone)"));
            HangableItem boiler = Owned<HangableItem>(32703);
            Transform hook = new GameObject("hook").transform;
            try
            {
                // The bundle's placeholder mesh is empty; a boiler's own is about 0.5 m across and 0.45 m tall.
                Mesh shape = new Mesh { vertices = new[] { new Vector3(-0.25f, 0f, -0.25f), new Vector3(0.25f, 0.45f, 0.25f) } };
                shape.RecalculateBounds();
                boiler.GetComponent<MeshFilter>().sharedMesh = shape;
                // The hook stands 2 m up and turned 30 degrees, so the check covers a hook not
                // aligned with world axes.
                hook.SetPositionAndRotation(new Vector3(0f, 2f, 0f), Quaternion.Euler(0f, 30f, 0f));
                boiler.Hang(hook.gameObject.AddComponent<BoxCollider>());
                EngineLoop.Step();
                // The boiler's point at local height 0.44 hangs 0.128 m behind the hook along its
                // forward, and its up axis leans toward that forward, with a dot product above
                // 0.3.
                Near(hook.position - hook.forward * 0.128f, boiler.transform.TransformPoint(new Vector3(0f, 0.44f, 0f)), 0.001f);
                Assert.True(Vector3.Dot(boiler.transform.up, hook.forward) > 0.3f);

                var hhm = Chainloader.PluginInfos[BoilerHook.HhmGuid];
                int mark = Host.Log.Length;
                // The hook plugin's entry is removed from the loaded plugins only around Arm, and
                // restored in finally, so Arm logs its warning without affecting later tests.
                Chainloader.PluginInfos.Remove(BoilerHook.HhmGuid);
                try { BoilerHook.Arm(new Harmony("galley range tests"), "copper boiler"); }
                finally { Chainloader.PluginInfos[BoilerHook.HhmGuid] = hhm; }
                Assert.Contains("HooksHangMore is not loaded - the copper boiler hangs on no hook.", Host.LogSince(mark));
            }
            finally { Kill(boiler, hook); }
        }
    }
}
