/*
 * Tests the tiny cast iron stove part. It covers the stove's prefab and how its save number is
 * guarded, a start without bundles in a separate process, where shop spawners are added (at the
 * Fort's mark or along a row), marking and removing a spot where the player stands, burning logs
 * in the fuel box, look settings that apply near one stove or to the rest, and shape log lines.
 * The helpers build shops as GameObjects with a trigger BoxCollider and ShopItemSpawner children.
 * Wait turns seconds into 0.02 s frames. T aliases TinyStovePlugin, whose static config entries
 * the tests flip and restore in finally so no test disturbs another.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;
using T = BetterStoves.TinyStovePlugin;

namespace BetterStoves.Tests
{
    public class TinyStoveTests
    {
        static GameObject[] Dir { get { return PrefabsDirectory.instance.directory; } }

        /// <summary>
        /// The box is a trigger centred and sized as given. Each spawner becomes a child named
        /// "spot" plus its index.
        /// </summary>
        static GameObject Shop(string name, Vector3 centre, Vector3 size, params (Vector3 at, int item)[] spawners)
        {
            var shop = new GameObject(name);
            shop.AddComponent<ShopArea>();
            var box = shop.AddComponent<BoxCollider>();
            box.isTrigger = true; box.center = centre; box.size = size;
            for (int i = 0; i < spawners.Length; i++) Spawner(shop, "spot " + i, spawners[i].at, spawners[i].item);
            return shop;
        }

        static void Spawner(GameObject shop, string name, Vector3 at, int item)
        {
            var sp = new GameObject(name);
            // Parenting with worldPositionStays false and then setting the world position puts the
            // spawner exactly at the given point.
            sp.transform.SetParent(shop.transform, false);
            sp.transform.position = at;
            sp.AddComponent<ShopItemSpawner>().itemPrefab = Dir[item];
        }

        // Two Aestrin spawners, the first sorted at x 1, the next at x 0; the shop box from lo to hi along x.
        static GameObject Row(string name, float lo, float hi)
        {
            // For example, Row(name, -2.2, 5) centres the box at x 1.4 with width 7.2, so it spans
            // -2.2 to 5 along x, 3 high and 6 deep around z 0. The spawners sit at x 1 and x 0.
            return Shop(name, new Vector3((lo + hi) / 2f, 1f, 0f), new Vector3(hi - lo, 3f, 6f), (Vector3.right, 105), (Vector3.zero, 105));
        }

        /// <summary>
        /// The spawner the part adds is found by its fixed child name.
        /// </summary>
        static Transform Spot(GameObject shop) { return shop.transform.Find("tiny cast iron stove (shop spot)"); }
        /// <summary>
        /// At 0.02 s per frame, Wait(3.1) runs 155 frames.
        /// </summary>
        static void Wait(float seconds) { EngineLoop.Run(Mathf.RoundToInt(seconds / 0.02f)); }
        static void Gone(params Object[] roots) { foreach (var r in roots) if (r != null) Object.DestroyImmediate(r); }
        /// <summary>
        /// Positions match within 1 cm.
        /// </summary>
        static void Near(Vector3 want, Vector3 got) { Assert.True((want - got).magnitude < 0.01f, want + " != " + got); }

        /// <summary>
        /// A fresh copy counts as sold, that is owned. Tests that need one for sale clear sold
        /// themselves.
        /// </summary>
        static GameObject Owned(Vector3 at)
        {
            var go = Object.Instantiate(Dir[T.StoveIndex]);
            go.transform.position = at;
            return go;
        }

        [Fact]
        public void InTheDirectoryPutBackAndNeverOverAnotherMods()
        {
            Host.Start();
            var dir = PrefabsDirectory.instance;
            var t = Dir[32701];
            Assert.Equal("cast iron stove", t.name);
            Assert.Equal(32701, t.GetComponent<SaveablePrefab>().prefabIndex);
            Assert.True(t.GetComponent<TinyStoveItem>() != null && t.GetComponent<StoveGuard>() != null);
            Assert.Single(t.GetComponent<ShipItemStove>().slots);
            Assert.Equal("stove_iron", t.GetComponent<MeshFilter>().sharedMesh.name);
            foreach (var p in new[] { "brass", "wood", "glass", "firebox", "rail", "pipe", "cap" }) Assert.NotNull(t.transform.Find("stove_" + p));
            Assert.Same(t.GetComponent<ShipItem>(), dir.shipItems[32701]);
            var list = dir.directory;
            var other = new GameObject("other mod's stove");
            try
            {
                int mark = Host.Log.Length;
                // A 200-entry list has no slot 32701. Reading Dir[32701] afterwards only works
                // because the part has lengthened the list and put its stove back.
                dir.directory = list.Take(200).ToArray(); // another mod's list, too short for ours
                Wait(3.1f);
                Assert.Same(t, Dir[32701]);
                Assert.Contains("Tiny Stove: save number 32701 had gone empty", Host.LogSince(mark));
                dir.directory = list;
                // Another object now holds 32701, and after the next check the part must leave it
                // there and log why.
                Dir[32701] = other;
                mark = Host.Log.Length;
                dir.PopulateShipItems();
                Wait(3.1f);
                Assert.Same(other, Dir[32701]);
                Assert.Contains("save number 32701 is already held by 'other mod's stove' (another mod) - NOT taking it", Host.LogSince(mark));
            }
            finally
            {
                // The real list, entry and ship items are restored even if an assertion failed.
                dir.directory = list;
                Dir[32701] = t;
                dir.PopulateShipItems();
                Gone(other);
            }
        }

        // A start of its own (the example, in a copy of the output folder) without the bundles and with an old single mark.
        [Fact]
        public void StartWithoutTheBundleAndWithAnOldSingleMark()
        {
            Host.Start();
            string run = Path.Combine(Host.Folder, "start-" + Guid.NewGuid().ToString("N"));
            string cfg = Path.Combine(run, "BepInEx", "config", "com.alsatra.sailwind.betterstoves.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(cfg));
            try
            {
                // Copies every output file except the four bundle files, so each part starts
                // without its bundle.
                foreach (var f in Directory.GetFiles(AppContext.BaseDirectory))
                    if (Array.IndexOf(new[] { "tinystove", "cabinstove", "galleyrange", "hearthstoves" }, Path.GetFileName(f)) < 0)
                        File.Copy(f, Path.Combine(run, Path.GetFileName(f)));
                // An old single-mark config: a shop name, x, z and facing, with the switch on.
                File.WriteAllText(cfg, "[Tiny Stove]\nUse the marked spot = true\nMarked spot shop = island 7 old port\n"
                    + "Marked spot x = 1.5\nMarked spot z = -2\nMarked spot facing = 30\n");
                // DOTNET_HOST_PATH is used when it is set, otherwise plain "dotnet".
                var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", "example.dll 5")
                { WorkingDirectory = run, RedirectStandardOutput = true, UseShellExecute = false };
                string output;
                using (var p = Process.Start(start)) { output = p.StandardOutput.ReadToEnd(); p.WaitForExit(); }
                Assert.Contains("a plain Aestrin stove stands in under number 32701", output);
                Assert.Contains("prefab list: 32701 tiny cast iron stove (stand-in)", output);
                // The other parts stand in the same way without their bundles.
                Assert.Contains("a plain Al'Ankh stove stands in under number 32704", output);
                foreach (string line in new[] { "32702 galley range", "32703 copper boiler", "32704 cabin stove", "32705 camboose", "32706 brick galley" })
                    Assert.Contains("prefab list: " + line + " (stand-in)", output);
                string text = File.ReadAllText(cfg);
                // The old mark comes back in the marks list's pipe-separated form, with y written
                // as -999, and the old switch is turned off.
                Assert.Contains(";island 7 old port|1.5|-999|-2|30\n", text);
                Assert.Contains("Use the marked spot = false", text);
            }
            finally { Directory.Delete(run, true); }
        }

        [Fact]
        public void TheFortGetsOurSpawnerAtItsMarkAfterTheSettlingChecks()
        {
            Host.Start();
            // the shop box stops 3 m short of the Fort's default mark (-25.632, 68.053, facing 57)
            var fort = Shop("island 15 M (Fort) scenery", new Vector3(-20f, 1f, 66f), new Vector3(6f, 3f, 6f),
                (new Vector3(-20f, 0.5f, 66f), 105), (new Vector3(-19f, 0.5f, 66f), 105));
            GameObject late = null;
            try
            {
                SceneManager.LoadScene("fort");
                // At 1.9 s after the scene load no spot exists yet. By 2.1 s the first check has
                // added one.
                Wait(1.9f);
                Assert.Null(Spot(fort));
                Wait(0.2f);
                var spot = Spot(fort);
                Assert.Same(Dir[32701], spot.GetComponent<ShopItemSpawner>().itemPrefab);
                // The spot lands on the mark's x and z at the existing spawners' height of 0.5,
                // facing 57 degrees.
                Near(new Vector3(-25.632f, 0.5f, 68.053f), spot.position);
                Assert.Equal(57f, spot.eulerAngles.y, 1);
                // The box stopped short of the mark, so this containment shows the box was
                // stretched to reach the spot.
                Assert.True(fort.GetComponent<BoxCollider>().bounds.Contains(spot.position));
                Wait(0.1f);
                // A tenth of a second later the spawned stove is for sale.
                Assert.False(spot.GetComponentInChildren<ShipItem>().sold);
                // a shop that appears after the first check waits for the second, 8 s later
                late = Row("island 3 late shop", -2f, 5f);
                // The late shop is still bare at 7.5 s and gets a spot by 8.1 s.
                Wait(7.5f);
                Assert.Null(Spot(late));
                Wait(0.6f);
                Assert.NotNull(Spot(late));
            }
            finally { Gone(fort, late); }
        }

        /// <summary>
        /// The Row spawners sit at x 1 (the end stove) and x 0. The new spot goes 1 m past the end
        /// at x 2. A log spawner at x 2 pushes it on to 3. A box ending at 1.8 puts it before the
        /// first stove at -1. A box from -0.5 to 1.5 has no room, so there is no spot.
        /// </summary>
        [Theory]
        [InlineData(-2.2f, 5f, false, true, 2f)]    // 1 m past the end stove
        [InlineData(-2.2f, 5f, true, true, 3f)]     // clear of another spawner at 2 m
        [InlineData(-2.2f, 1.8f, false, true, -1f)] // the shop ends: before the first
        [InlineData(-0.5f, 1.5f, false, true, float.NaN)] // no room inside: not sold
        [InlineData(-2.2f, 5f, false, false, float.NaN)]  // "Sell at the Fort" off
        public void AShopWithNoMarkGetsASpotAlongTheRowInsideItClearOfOthers(float lo, float hi, bool blocked, bool sell, float x)
        {
            Host.Start();
            var shop = Row("island 3 test shop", lo, hi);
            // The blocking spawner sells logs at x 2.
            if (blocked) Spawner(shop, "goods", new Vector3(2f, 0f, 0f), PrefabsDirectory.Log);
            try
            {
                T.SellAtStoveShops.Value = sell;
                SceneManager.LoadScene("port");
                Wait(2.1f);
                if (float.IsNaN(x)) Assert.Null(Spot(shop));
                else Near(new Vector3(x, 0f, 0f), Spot(shop).position);
            }
            finally { T.SellAtStoveShops.Value = true; Gone(shop); }
        }

        [Fact]
        public void MarkAndRemoveTheSpotWhereIStand()
        {
            Host.Start();
            string marks = T.Marks.Value;
            string cfg = Path.Combine(Host.Folder, "BepInEx", "config", "com.alsatra.sailwind.betterstoves.cfg");
            // This box spans -4 to 6 along x, so the eye at x 4 stands inside it.
            var shop = Row("island 4 test port", -4f, 6f);
            // a general goods shop, no stock stove: sold there only while marked
            var goods = Shop("island 5 goods shop", new Vector3(200f, 0f, 0f), new Vector3(10f, 4f, 10f), (new Vector3(202f, 0f, 0f), PrefabsDirectory.Log));
            // The eye stands at (4, 1.6, 2) turned 90 degrees, which sets where and which way a
            // mark faces.
            var eye = Host.Eye(new Vector3(4f, 1.6f, 2f));
            eye.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            // The settings act as one-shot triggers. Setting one true must see it reset to false
            // within three frames and show the given note.
            Action<ConfigEntry<bool>, string> flip = (e, note) =>
            {
                e.Value = true;
                Wait(0.06f);
                Assert.False(e.Value);
                Assert.Equal(note, NotificationUi.instance.text);
            };
            try
            {
                SceneManager.LoadScene("port");
                Wait(2.1f);
                Near(new Vector3(2f, 0f, 0f), Spot(shop).position);
                flip(T.MarkSpot, "Cast iron stove spot marked here.");
                // The mark is stored as the shop name, then x 4, y 0 (the ground, not the eye's
                // 1.6), z 2 and facing 90.
                Assert.Contains("island 4 test port|4|0|2|90", File.ReadAllText(cfg));
                Near(new Vector3(4f, 0f, 2f), Spot(shop).position);
                Assert.Equal(90f, Spot(shop).eulerAngles.y, 1);
                flip(T.RemoveSpot, "Cast iron stove spot removed here.");
                Assert.DoesNotContain("island 4 test port", File.ReadAllText(cfg));
                // Removing the mark puts the spot back at the row default, x 2.
                Near(new Vector3(2f, 0f, 0f), Spot(shop).position);
                var hand = eye.gameObject.AddComponent<GoPointer>();
                hand.PickUpItem(Spot(shop).GetComponentInChildren<ShipItem>());
                // Marking is refused while the hand holds the shop's stove.
                flip(T.MarkSpot, "Put the stove down first, then mark the spot.");
                hand.DropItem();
                eye.transform.position = new Vector3(500f, 1.6f, 500f);
                flip(T.MarkSpot, "Stand in a port shop to mark the spot.");
                flip(T.RemoveSpot, "No cast iron stove spot is marked in this port.");
                // Only refusals happened since the last removal, so the marks string is unchanged.
                Assert.Equal(marks, T.Marks.Value);
                // A goods shop with no stock stove gets a spot only while it is marked, and loses
                // it again when the mark is removed.
                Assert.Null(Spot(goods));
                eye.transform.position = new Vector3(199f, 1.6f, 1f);
                flip(T.MarkSpot, "Cast iron stove spot marked here.");
                Near(new Vector3(199f, 0f, 1f), Spot(goods).position);
                flip(T.RemoveSpot, "Cast iron stove spot removed here.");
                Assert.Null(Spot(goods));
            }
            finally
            {
                T.MarkSpot.Value = T.RemoveSpot.Value = false;
                T.Marks.Value = marks;
                Gone(shop, goods, eye.gameObject);
            }
        }

        [Fact]
        public void LogsBurnOneAtATimeInTheirOrderInTheirBunksForTheLoadHours()
        {
            Host.Start();
            float timescale = Sun.sun.timescale;
            var stove = Owned(new Vector3(400f, 0f, 0f));
            var stock = Object.Instantiate(Dir[105]);
            var logs = new ShipItem[5];
            try
            {
                Sun.sun.timescale = 3600f; // a game hour a second
                // One frame runs so that the new timescale and the stove are in place before the
                // logs go in.
                EngineLoop.Step();
                var box = stove.GetComponentInChildren<StoveFuelTrigger>();
                for (int i = 0; i < 5; i++)
                {
                    logs[i] = Object.Instantiate(Dir[PrefabsDirectory.Log]).GetComponent<ShipItem>();
                    (i < 3 ? box : stock.GetComponentInChildren<StoveFuelTrigger>()).InsertFuel(logs[i]);
                }
                for (int i = 0; i < 3; i++)
                {
                    // The logs are laid in bunks at 0, -0.085 and +0.085 along x from the box,
                    // turned 90 degrees, and scaled to 0.7 × 0.85 / 0.65.
                    Assert.Equal(box.transform.localPosition.x + new[] { 0f, -0.085f, 0.085f }[i], logs[i].transform.localPosition.x, 4);
                    Assert.Equal(90f, logs[i].transform.localRotation.eulerAngles.y, 1);
                    Assert.Equal(0.7f * 0.85f / 0.65f, logs[i].transform.localScale.x, 4);
                }
                Wait(1f);
                // the first burns at 6/8 of the stock rate, the others wait; a stock stove's logs all burn at the stock rate
                Assert.Equal(new[] { 125f, 200f, 200f, 100f, 100f }, logs.Select(l => (float)Math.Round(l.health, 1)));
                Wait(2f);
                // At 75 an hour the first log lasts about 2.67 hours, so by hour 3 it is gone and
                // the second is burning.
                Assert.True(logs[0] == null);
                Assert.InRange(logs[1].health, 100f, 199f);
                Assert.Equal(200f, logs[2].health);
                int frames = 150;
                // Counting starts at 150 frames because 3 seconds, that is 3 game hours, have
                // already passed. Three logs at 2.67 hours each come to about 8.
                while (logs[2] != null && frames < 500) { EngineLoop.Step(); frames++; }
                Assert.InRange(frames * 0.02f, 7.9f, 8.05f); // 8 h, less a frame or so per log
            }
            finally
            {
                Sun.sun.timescale = timescale;
                Gone(stove, stock);
                foreach (var l in logs) if (l != null) Gone(l.gameObject);
            }
        }

        [Fact]
        public void LooksSetNearAStoveForItOnlyElseForTheRestAndTheOneForSale()
        {
            Host.Start();
            float chimney = T.ChimneyDefault.Value;
            string pane = T.GlassMode.Value;
            bool rail = T.PotRail.Value;
            // The prefab's stored default length is what untouched stoves must keep.
            float was = StoveLooks.Default<float>(T.LookChimney);
            // The eye at x 300.5 is nearest to a (about 1.12 m away), while sale is 1.5 m away and
            // b is far off, so the first changes reach a only.
            GameObject a = Owned(new Vector3(300f, 0f, 0f)), b = Owned(new Vector3(310f, 0f, 0f)), sale = Owned(new Vector3(300f, 0f, 1f));
            sale.GetComponent<ShipItem>().sold = false;
            var eye = Host.Eye(new Vector3(300.5f, 1f, 0f));
            Func<GameObject, string, Transform> piece = (s, n) => s.transform.Find("stove_" + n);
            Func<GameObject, MeshRenderer> glass = s => piece(s, "glass").GetComponent<MeshRenderer>();
            // b's pane a quad facing forward, to see the crinkled pane's tiling (one repeat per 0.4)
            var quad = new Mesh { name = "quad", vertices = new[] { Vector3.zero, new Vector3(0.4f, 0f, 0f), new Vector3(0f, 0.2f, 0f) } };
            quad.normals = new[] { Vector3.forward, Vector3.forward, Vector3.forward };
            piece(b, "glass").GetComponent<MeshFilter>().sharedMesh = quad;
            try
            {
                EngineLoop.Step();
                T.ChimneyDefault.Value = 2f;
                T.GlassMode.Value = "none";
                T.PotRail.Value = false;
                EngineLoop.Step();
                var ta = a.GetComponent<TinyStoveItem>();
                // The pipe is scaled by chimney / 0.85. The cap sits the chimney length above
                // pipeBaseY, and the smoke sits 0.06 above the cap.
                Assert.Equal(2f / 0.85f, ta.pipe.localScale.y, 4);
                Assert.Equal(ta.pipeBaseY + 2f, ta.cap.localPosition.y, 4);
                Assert.Equal(ta.pipeBaseY + 2.06f, ta.smoke.localPosition.y, 4);
                Assert.False(glass(a).enabled || piece(a, "rail").gameObject.activeSelf);
                foreach (var s in new[] { b, sale, Dir[32701] })
                    Assert.True(glass(s).enabled && piece(s, "rail").gameObject.activeSelf);
                Assert.True(b.GetComponent<TinyStoveItem>().length == was && sale.GetComponent<TinyStoveItem>().length == was);
                // With no stove near the eye, changes go to every stove that has no settings of
                // its own: b, the one for sale, and the prefab.
                eye.transform.position = new Vector3(600f, 1f, 0f);
                T.ChimneyDefault.Value = 1.5f;
                T.GlassMode.Value = "clear";
                T.PotRail.Value = true;
                // The rail is set on and off within one frame, so only its final value is checked.
                T.PotRail.Value = false;
                EngineLoop.Step();
                // Stove a keeps the settings it was given while the eye stood by it.
                Assert.True(ta.length == 2f && !glass(a).enabled);
                foreach (var s in new[] { b, sale })
                    Assert.Equal(1.5f / 0.85f, s.GetComponent<TinyStoveItem>().pipe.localScale.y, 4);
                foreach (var s in new[] { b, sale, Dir[32701] })
                    Assert.True(glass(s).enabled && glass(s).sharedMaterial.name == "Tiny Stove glass" && !piece(s, "rail").gameObject.activeSelf);
                T.GlassMode.Value = "game";
                EngineLoop.Step();
                Assert.StartsWith("Tiny Stove glass (the game's ", glass(b).sharedMaterial.name);
                // The game-glass material is shared with the prefab rather than copied for each
                // stove.
                Assert.Same(glass(b).sharedMaterial, glass(Dir[32701]).sharedMaterial);
                T.GlassMode.Value = "crinkled";
                EngineLoop.Step();
                Assert.Equal("Tiny Stove glass (the game's crinkled window glass)", glass(b).sharedMaterial.name);
                Assert.Same(glass(b).sharedMaterial, glass(Dir[32701]).sharedMaterial);
                var tiled = piece(b, "glass").GetComponent<MeshFilter>().sharedMesh;
                Assert.Equal("quad (crinkled)", tiled.name);
                // The crinkled pane gets its own mesh copy with UVs of position / 0.4: (0.4, 0)
                // maps to u 1 and (0, 0.2) to v 0.5.
                Assert.Equal(new[] { Vector2.zero, new Vector2(1f, 0f), new Vector2(0f, 0.5f) }, tiled.uv);
                Assert.False(glass(a).enabled);
            }
            finally
            {
                eye.transform.position = new Vector3(600f, 1f, 0f);
                T.ChimneyDefault.Value = chimney;
                T.GlassMode.Value = pane;
                T.PotRail.Value = rail;
                Gone(a, b, sale, eye.gameObject);
            }
        }

        [Fact]
        public void ShapeLinesThreeSecondsAfterAppearingAndAfterADrop()
        {
            Host.Start();
            // The quiet stove exists before reporting is turned on, and it must never appear in
            // the log.
            var quiet = Owned(new Vector3(700f, 0f, 0f));
            quiet.name = "quiet stove";
            GameObject stove = null;
            var hand = new GameObject("hand").AddComponent<GoPointer>();
            try
            {
                EngineLoop.Step();
                T.ReportShapes.Value = true;
                int mark = Host.Log.Length;
                stove = Owned(new Vector3(705f, 0f, 0f));
                // No line appears at 2.9 s, and one appears by 3.1 s after the stove is placed.
                Wait(2.9f);
                Assert.DoesNotContain("after appearing", Host.LogSince(mark));
                Wait(0.2f);
                string log = Host.LogSince(mark);
                Assert.Contains("Tiny Stove: 'cast iron stove(Clone)' 3 s after appearing, sold, layer 0, picture centre", log);
                Assert.DoesNotContain("quiet stove", log);
                mark = Host.Log.Length;
                hand.PickUpItem(stove.GetComponent<ShipItem>());
                // Picking the stove up and putting it down brings lines at 1 s and at 3 s after
                // the drop.
                hand.DropItem();
                Wait(3.1f);
                log = Host.LogSince(mark);
                Assert.Contains("'cast iron stove(Clone)' 1 s after being put down", log);
                Assert.Contains("'cast iron stove(Clone)' 3 s after being put down", log);
            }
            finally
            {
                T.ReportShapes.Value = false;
                Gone(quiet, stove, hand.gameObject);
            }
        }
    }
}
