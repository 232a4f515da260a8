/*
 * Drives the stove plugin inside a hosted game. Host.Start boots it, the template stove is read
 * from PrefabsDirectory at save index 32704, and EngineLoop.Run advances frames so the plugin's
 * per-frame work takes effect: shop placement, spot marking, burning, looks and shape reports.
 * Config entries imported from CabinStovePlugin are shared by every test, so each test saves or
 * resets the ones it changes in a finally block and destroys what it made with Clean. Log checks
 * take a mark of Host.Log's length first and read only what was written after it.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static BetterStoves.CabinStovePlugin;

namespace BetterStoves.Tests
{
    public class CabinStoveTests
    {
        /// <summary>
        /// This is the live prefab array, not a copy. A write to it changes what Template returns
        /// until it is put back.
        /// </summary>
        private static GameObject[] Dir { get { return PrefabsDirectory.instance.directory; } }
        /// <summary>
        /// Reads index 32704 on every call, so it gives whatever currently sits there rather than a
        /// cached stove.
        /// </summary>
        private static GameObject Template { get { return Dir[32704]; } }

        /// <summary>
        /// Each test places its copies at its own x (700 to 910) so stoves from different tests
        /// stay apart. The looks test relies on 700 and 710 being 10 m apart, with the eye at 700.
        /// </summary>
        private static GameObject Stove(float x)
        {
            GameObject s = Object.Instantiate(Template);
            s.transform.position = new Vector3(x, 0f, 0f);
            return s;
        }

        /// <summary>
        /// includeInactive is true, so the fuel trigger is found even when its object is inactive.
        /// </summary>
        private static StoveFuelTrigger Box(GameObject stove) { return stove.GetComponentInChildren<StoveFuelTrigger>(true); }

        /// <summary>
        /// Each call makes a fresh copy of prefab 150 and passes it to InsertFuel. The returned
        /// item lets tests watch its health and its place in the firebox.
        /// </summary>
        private static ShipItem Feed(StoveFuelTrigger box)
        {
            ShipItem log = Object.Instantiate(Dir[150]).GetComponent<ShipItem>();
            box.InsertFuel(log);
            return log;
        }

        /// <summary>
        /// Find gives null for a missing part, so a stove without it fails here with a null
        /// reference rather than an assertion.
        /// </summary>
        private static MeshRenderer Pane(GameObject stove) { return stove.transform.Find("cabin_glass").GetComponent<MeshRenderer>(); }
        private static bool Rail(GameObject stove) { return stove.transform.Find("cabin_rail").gameObject.activeSelf; }

        /// <summary>
        /// A Component is mapped to its GameObject, so passing a Camera removes its whole object.
        /// Null entries are skipped, such as loud when the test fails before it is made.
        /// </summary>
        private static void Clean(params Object[] made) { foreach (Object o in made) if (o != null) Object.DestroyImmediate(o is Component c ? c.gameObject : o); }

        // A port: a floor (the root) and a stove seller's area (a width x 3 x 6 m trigger volume) holding two Al'Ankh spots
        // 1.2 m apart along its x and a firewood spot 1.4 m past the first.
        private static GameObject Shop(string area, float x, float z, float yaw, out Transform seller, float width = 10f)
        {
            // The root's name starts with "island 77 ", and the narrow-shop log message checked
            // later echoes it.
            GameObject root = new GameObject("island 77 " + area), a = new GameObject(area);
            root.transform.SetPositionAndRotation(new Vector3(x, 0f, z), Quaternion.Euler(0f, yaw, 0f));
            root.AddComponent<BoxCollider>().size = new Vector3(40f, 0f, 40f);
            // worldPositionStays is false, so the area sits at the root's origin with the root's
            // yaw, and the seller's local axes match the root's.
            a.transform.SetParent(root.transform, false);
            a.AddComponent<ShopArea>();
            BoxCollider box = a.AddComponent<BoxCollider>();
            box.isTrigger = true;
            // Raising the centre by 1.5 m makes the 3 m tall volume span y 0 to 3 above the floor.
            box.center = new Vector3(0f, 1.5f, 0f);
            box.size = new Vector3(width, 3f, 6f);
            // Local x of spot 1, spot 2 and the firewood spot. The placement test's bounds are
            // built from these numbers.
            float[] xs = { 0f, -1.2f, 1.4f };
            for (int i = 0; i < 3; i++)
            {
                GameObject s = new GameObject("spot " + (i + 1));
                s.transform.SetParent(a.transform, false);
                s.transform.localPosition = new Vector3(xs[i], 0f, 0f);
                // Spots 1 and 2 get prefab 107. Spot 3 gets PrefabsDirectory.Log.
                s.AddComponent<ShopItemSpawner>().itemPrefab = Dir[i < 2 ? 107 : PrefabsDirectory.Log];
            }
            seller = a.transform;
            return root;
        }

        /// <summary>
        /// Cast over a Transform enumerates its direct children only, so only spots parented
        /// straight under the seller count, picked by name.
        /// </summary>
        private static Transform[] Spots(Transform seller) { return seller.Cast<Transform>().Where(c => c.name == "cabin stove (shop spot)").ToArray(); }

        [Fact]
        public void BuiltFromTheAlAnkhIntoSaveNumber32704()
        {
            Host.Start();
            GameObject t = Template;
            ShipItemStove stove = t.GetComponent<ShipItemStove>();
            // Read after Host.Start, so slot scale is checked against the current StoveSize.
            float s = StoveSize.Value;
            Assert.Equal("cabin stove", t.name);
            Assert.Equal(32704, t.GetComponent<SaveablePrefab>().prefabIndex);
            Assert.Same(stove, PrefabsDirectory.instance.shipItems[32704]);
            Assert.Equal(4200, stove.value);
            Assert.NotNull(t.GetComponent<StoveGuard>());
            Assert.Equal("cabin_iron", t.GetComponent<MeshFilter>().sharedMesh.name);
            foreach (string p in new[] { "brass", "wood", "glass", "firebox", "grate", "rail", "pipe", "cap" }) Assert.NotNull(t.transform.Find("cabin_" + p));
            Assert.Equal(new[] { "cook place eye a", "cook place eye b" }, stove.slots.Select(c => c.name).ToArray());
            // Each cook slot is scaled by 0.3 times StoveSize: 0.3 at size 1, 0.6 at size 2.
            Assert.All(stove.slots, c => { Assert.Same(stove, c.stove); Assert.Equal(0.3f * s, c.transform.localScale.x, 4); });
            Traverse box = Traverse.Create(Box(t));
            // maxFuel is a private field, so Traverse reads it. It must equal the Firewood
            // setting.
            Assert.Equal(Firewood.Value, box.Field("maxFuel").GetValue<int>());
            // The Al'Ankh stove has no smoke: the Aestrin's is copied onto the chimney.
            ParticleSystem smoke = box.Field("smokeParticles").GetValue<ParticleSystem>();
            Assert.Equal("chimney smoke", smoke.name);
            Assert.Same(smoke.transform, t.GetComponent<CabinStoveItem>().smoke);
            Assert.Contains("smoke borrowed from the Aestrin stove", Host.Log);
        }

        [Fact]
        public void AnotherModsSlotIsNotTaken()
        {
            Host.Start();
            GameObject ours = Template, other = new GameObject("someone's barrel");
            try
            {
                int mark = Host.Log.Length;
                // A foreign object is put at 32704 and PopulateShipItems is rerun. The plugin must
                // leave it in place and log the clash.
                Dir[32704] = other;
                PrefabsDirectory.instance.PopulateShipItems();
                Assert.Same(other, Template);
                Assert.Contains("save number 32704 is already held by 'someone's barrel'", Host.LogSince(mark));
            }
            finally
            {
                // ours was captured before the overwrite. Putting it back and repopulating lets
                // later tests see the cabin stove again.
                Dir[32704] = ours;
                PrefabsDirectory.instance.PopulateShipItems();
                Clean(other);
            }
        }

        [Fact]
        public void ForSaleAlongTheRowInsideTheShopClearOfOtherSpots_NoneWhenOff_NoneWithNoClearPlaceInside()
        {
            Host.Start();
            // The wide volume is 10 m across. The narrow one is 3 m, spanning local x -1.5 to 1.5,
            // so neither clear position (x at least 2.5, or x at most -2.4) fits inside it.
            GameObject wide = Shop("cabin seller wide", 500f, 500f, 0f, out Transform seller);
            GameObject narrow = Shop("cabin seller narrow", 540f, 500f, 0f, out Transform tight, 3f);
            try
            {
                // Switched off before the scene loads, so nothing is added during the 150 frames.
                SellAtStoveShops.Value = false;
                SceneManager.LoadScene("port");
                EngineLoop.Run(150);
                Assert.Empty(Spots(seller));
                int mark = Host.Log.Length;
                SellAtStoveShops.Value = true;
                // Switching back on adds spots within a few frames, with no reload.
                EngineLoop.Run(3);
                Assert.Empty(Spots(tight));
                Assert.Contains("Cabin Stove: no clear place along the stove row at island 77 cabin seller narrow", Host.LogSince(mark));
                Transform spot = Assert.Single(Spots(seller));
                Assert.Same(Template, spot.GetComponent<ShopItemSpawner>().itemPrefab);
                // Checked in the seller's frame: z of 0 puts the spot on the line of the row.
                Vector3 local = seller.InverseTransformPoint(spot.position);
                Assert.Equal(0f, local.z, 3);
                // Past the first stove and clear of the firewood, or (other mods' spots there) before the second.
                Assert.True(local.x >= 2.5f || local.x <= -2.399f, local.x.ToString());
                // Unity's ClosestPoint returns the point itself only when it lies in or on the
                // box, so this proves the spot is inside the trigger volume.
                Assert.Equal(spot.position, seller.GetComponent<BoxCollider>().ClosestPoint(spot.position));
                foreach (ShopItemSpawner o in seller.GetComponentsInChildren<ShopItemSpawner>())
                    if (o.name != "spot 1" && o.name != "spot 2" && o.transform != spot)
                        Assert.True(Vector3.Scale(o.transform.position - spot.position, new Vector3(1f, 0f, 1f)).magnitude >= 1.1f, o.name);
                EngineLoop.Run(1);
                // The stove spawned at the new spot is not marked sold, so it is on sale.
                Assert.False(spot.GetComponentInChildren<CabinStoveItem>().GetComponent<ShipItem>().sold);
            }
            finally
            {
                // Always left on afterwards, whatever it was before.
                SellAtStoveShops.Value = true;
                Clean(wide, narrow);
            }
        }

        /// <summary>
        /// Resets every marking setting to off or empty, so later tests go back to placing spots
        /// along the row.
        /// </summary>
        private static void Unmark()
        {
            UseMarked.Value = MarkSpot.Value = false;
            MarkedShop.Value = "";
            SpotX.Value = SpotZ.Value = SpotYaw.Value = 0f;
        }

        [Fact]
        public void MarkingWhereIStandMovesTheSpotThereAndSwitchesOff()
        {
            Host.Start();
            // A 90° yaw makes local and world axes differ, so the stored values show they are
            // relative to the seller.
            GameObject root = Shop("cabin seller turned", -500f, 500f, 90f, out Transform seller);
            Camera eye = null;
            try
            {
                SceneManager.LoadScene("port");
                EngineLoop.Run(150);
                Vector3 was = Assert.Single(Spots(seller)).position;
                // The eye stands at seller-local (-3, 1.6, 1.5) and faces the opposite way to the
                // seller. The stored values are expected to be -3, 1.5 and 180: local x and z with
                // height dropped, and yaw relative to the seller.
                eye = Host.Eye(seller.TransformPoint(new Vector3(-3f, 1.6f, 1.5f)), seller.rotation * Quaternion.Euler(0f, 180f, 0f));
                MarkSpot.Value = true;
                EngineLoop.Run(3);
                // The request switches itself off once done, and UseMarked takes over.
                Assert.False(MarkSpot.Value);
                Assert.True(UseMarked.Value);
                Assert.Equal("cabin seller turned", MarkedShop.Value);
                Assert.Equal(new[] { -3f, 1.5f, 180f }, new[] { SpotX.Value, SpotZ.Value, SpotYaw.Value }.Select(v => (float)System.Math.Round(v, 2)));
                // Checks that the mark is written to the config file on disk, not only held in
                // memory.
                Assert.Contains("Marked spot shop = cabin seller turned", File.ReadAllText(Path.Combine(Host.Folder, "BepInEx", "config", "com.alsatra.sailwind.betterstoves.cfg")));
                Assert.Equal("Cabin stove spot marked here.", NotificationUi.instance.text);
                Transform spot = Assert.Single(Spots(seller));
                Assert.NotEqual(was, spot.position);
                // The spot is expected on the floor under the eye, 0.005 m up: eye height 1.6 less
                // 1.6, plus 0.005.
                Assert.True((spot.position - eye.transform.position - new Vector3(0f, 0.005f - 1.6f, 0f)).magnitude < 0.001f);
                Assert.True(Vector3.Angle(spot.forward, eye.transform.forward) < 0.1f);
            }
            finally
            {
                Unmark();
                Clean(eye, root);
            }
        }

        [Fact]
        public void Mark_RefusedAwayFromASellerAndWhileItsStoveIsHeld_AMarkJustOutsideStretchesTheShop()
        {
            Host.Start();
            GameObject root = Shop("cabin seller marks", -500f, -500f, 0f, out Transform seller), hand = new GameObject("hand");
            // 5000 m out, far from every seller, so the first mark request is refused.
            Camera eye = Host.Eye(new Vector3(5000f, 1.6f, 5000f), Quaternion.identity);
            try
            {
                MarkSpot.Value = true;
                EngineLoop.Run(2);
                Assert.Equal("Stand near the stove seller to mark the spot.", NotificationUi.instance.text);
                // The refused request is still cleared, and nothing is marked.
                Assert.False(MarkSpot.Value || UseMarked.Value);

                SceneManager.LoadScene("port");
                EngineLoop.Run(150);
                GoPointer pointer = hand.AddComponent<GoPointer>();
                // Holds the stove spawned at the spot, so the next request meets a held stove.
                pointer.PickUpItem(Assert.Single(Spots(seller)).GetComponentInChildren<ShipItem>());
                // Local z of 4 is 1 m past the volume's 3 m half-depth (it is 6 m deep), so the
                // eye is just outside.
                eye.transform.position = seller.TransformPoint(new Vector3(0f, 1.6f, 4f));
                MarkSpot.Value = true;
                EngineLoop.Run(2);
                Assert.Equal("Put the stove down first, then mark the spot.", NotificationUi.instance.text);
                Assert.False(UseMarked.Value);

                pointer.DropItem();
                int mark = Host.Log.Length;
                MarkSpot.Value = true;
                EngineLoop.Run(3);
                Assert.Contains("the shop volume stretched", Host.LogSince(mark));
                Transform spot = Assert.Single(Spots(seller));
                // The spot keeps the marked z of 4, and the next line shows the volume now
                // contains it.
                Assert.Equal(4f, seller.InverseTransformPoint(spot.position).z, 3);
                Assert.Equal(spot.position, seller.GetComponent<BoxCollider>().ClosestPoint(spot.position));
            }
            finally
            {
                Unmark();
                Clean(hand, eye, root);
            }
        }

        [Fact]
        public void NineLogPlaces_LogsBurnOneAtATimeInTheOrderPutIn_AFullLoadLastsTheSetHours()
        {
            Host.Start();
            GameObject stove = Stove(800f);
            float hours = LoadHours.Value;
            try
            {
                LoadHours.Value = 24f;
                // With this timescale, the checks below take 50 frames as one game hour.
                Sun.sun.timescale = 3600f;
                StoveFuelTrigger box = Box(stove);
                // What "Firewood it holds" 9 gives the firebox at the start.
                Traverse.Create(box).Field("maxFuel").SetValue(9);
                ShipItem[] logs = Enumerable.Range(0, 9).Select(i => Feed(box)).ToArray();
                Vector3 at = box.transform.localPosition;
                // All nine logs take distinct places.
                Assert.Equal(9, logs.Select(l => l.transform.localPosition).Distinct().Count());
                Assert.Equal(at, logs[0].transform.localPosition);
                // The ninth place is 0.26 m above the first, scaled by StoveSize.
                Assert.Equal(at + new Vector3(0f, 0.26f, 0f) * StoveSize.Value, logs[8].transform.localPosition);
                EngineLoop.Run(50);
                // 6 logs over 24 game hours: 50 health an hour, not the game's 100.
                Assert.Equal(150f, logs[0].health, 0.5f);
                // After 175 more frames, 4.5 hours have passed in all. Log 0 burned its 200 in 4 h
                // and is destroyed. Log 1 has burned half an hour, 200 - 25 = 175, within the
                // checked range.
                EngineLoop.Run(175);
                // Unity's overloaded == is true for a destroyed object, so this checks the log is
                // gone.
                Assert.True(logs[0] == null);
                Assert.InRange(logs[1].health, 100f, 199f);
                // Only one log burns at a time, so the rest stay untouched at 200.
                Assert.All(logs.Skip(2), l => Assert.Equal(200f, l.health));
                // The burnt log's place is the first free one again.
                Assert.Equal(at, Feed(box).transform.localPosition);
            }
            finally
            {
                Sun.sun.timescale = 60f;
                LoadHours.Value = hours;
                Clean(stove);
            }
        }

        [Theory]
        [InlineData(1, 6f, 100f)]
        [InlineData(2, 48f, 25f)]
        public void Burning_LogsAtOnceBurnTogether_AShortLoadKeepsTheGamesRate_OtherStovesUntouched(int atOnce, float load, float perHour)
        {
            Host.Start();
            GameObject stove = Stove(810f), stock = Object.Instantiate(Dir[107]);
            int logs = LogsAtOnce.Value;
            float hours = LoadHours.Value;
            try
            {
                LogsAtOnce.Value = atOnce;
                LoadHours.Value = load;
                Sun.sun.timescale = 3600f;
                ShipItem[] ours = Enumerable.Range(0, 3).Select(i => Feed(Box(stove))).ToArray();
                ShipItem[] theirs = Enumerable.Range(0, 2).Select(i => Feed(Box(stock))).ToArray();
                // 25 frames are half an hour. The first atOnce logs lose perHour / 2: 50 with one
                // at 100 an hour, 12.5 each with two at 25. Later logs stay at 200.
                EngineLoop.Run(25);
                for (int i = 0; i < 3; i++) Assert.Equal(i < atOnce ? 200f - perHour / 2f : 200f, ours[i].health, 0.5f);
                // The stock stove keeps the game's 100 an hour and burns both its logs together:
                // 200 - 50 = 150.
                Assert.All(theirs, l => Assert.Equal(150f, l.health, 0.5f));
            }
            finally
            {
                Sun.sun.timescale = 60f;
                LogsAtOnce.Value = logs;
                LoadHours.Value = hours;
                Clean(stove, stock);
            }
        }

        [Fact]
        public void LooksSetBesideAStoveSetThatStoveOnly_ElsewhereTheDefault()
        {
            Host.Start();
            GameObject near = Stove(700f), far = Stove(710f);
            CabinStoveItem n = near.GetComponent<CabinStoveItem>(), f = far.GetComponent<CabinStoveItem>();
            float chimney = ChimneyDefault.Value;
            // The eye is 0.5 m from near and about 10 m from far, so the changes below are taken
            // as near's own.
            Camera eye = Host.Eye(new Vector3(700f, 1.5f, 0.5f), Quaternion.identity);
            try
            {
                EngineLoop.Run(2);
                ChimneyDefault.Value = 2.5f;
                GlassMode.Value = "none";
                PotRail.Value = false;
                EngineLoop.Run(2);
                // The pipe's y-scale over its mesh length gives the chimney length of 2.5. The cap
                // sits on top of it, at pipeBaseY + 2.5.
                Assert.Equal(2.5f, n.pipe.localScale.y / n.pipeMeshLength, 4);
                Assert.Equal(n.pipeBaseY + 2.5f, n.cap.localPosition.y, 4);
                Assert.Equal(chimney, f.length);
                Assert.False(Pane(near).enabled);
                Assert.True(Pane(far).enabled);
                Assert.False(Rail(near));
                Assert.True(Rail(far));

                // 1000 m up, away from every stove, so the next changes set the defaults.
                eye.transform.position = new Vector3(0f, 1000f, 0f);
                ChimneyDefault.Value = 1.5f;
                GlassMode.Value = "game";
                PotRail.Value = true;
                // Toggling on then off leaves the default at false.
                PotRail.Value = false;
                EngineLoop.Run(2);
                // near keeps the 2.5 set beside it. far follows the new default of 1.5.
                Assert.Equal(new[] { 2.5f, 1.5f }, new[] { n.length, f.length });
                foreach (GameObject g in new[] { far, Template })
                {
                    Assert.StartsWith("Cabin Stove glass (the game's", Pane(g).sharedMaterial.name);
                    Assert.False(Rail(g));
                }
            }
            finally
            {
                // Removed before the restores, so they are not made with the eye beside a stove.
                Clean(eye);
                ChimneyDefault.Value = chimney;
                GlassMode.Value = "crinkled";
                PotRail.Value = true;
                Clean(near, far);
            }
        }

        [Fact]
        public void ShapeReportsOnlyWhenSwitchedOn_AfterAppearingAndAfterADrop()
        {
            Host.Start();
            GameObject quiet = Stove(900f), loud = null, hand = new GameObject("hand");
            try
            {
                int mark = Host.Log.Length;
                EngineLoop.Run(160);
                // quiet was made while reporting was off, so it never reports.
                Assert.DoesNotContain("3 s after appearing", Host.LogSince(mark));

                ReportShapes.Value = true;
                loud = Stove(910f);
                EngineLoop.Run(160);
                // Only the stove made after switching on reports.
                Assert.Contains("Cabin Stove: 'cabin stove(Clone)' 3 s after appearing, sold", Host.LogSince(mark));

                GoPointer pointer = hand.AddComponent<GoPointer>();
                pointer.PickUpItem(loud.GetComponent<ShipItem>());
                // Picking up and dropping again is expected to give the reports at 1 s and 3 s
                // after being put down.
                pointer.DropItem();
                EngineLoop.Run(160);
                Assert.Contains("1 s after being put down", Host.LogSince(mark));
                Assert.Contains("3 s after being put down", Host.LogSince(mark));
            }
            finally
            {
                ReportShapes.Value = false;
                Clean(hand, quiet, loud);
            }
        }
    }
}
