/*
 * Checks the rules the plugin lays over stock game stoves and soup pots. It covers heat per cook
 * call scaled by `LogsAtOnce`, refusal of the big pot on the two small stove prefabs, and spoilage
 * scaled by the water left. It also checks the quiet first frame of a new stove, and a guard that
 * snaps a moved resting stove back and later freezes it. Each test saves any setting it changes
 * and restores it, and destroys what it made, in a `finally` block.
 */
using UnityEngine;
using Xunit;

namespace BetterStoves.Tests
{
    public class SharedRulesTests
    {
        private static GameObject Make(int index, Transform parent = null)
        {
            GameObject dir = PrefabsDirectory.instance.directory[index];
            // With a parent, the copy is made under that transform. The guard test uses this to
            // place a stove ashore under a plain object.
            return parent == null ? Object.Instantiate(dir) : Object.Instantiate(dir, parent);
        }

        private static CookableFood PotOn(ShipItemStove stove)
        {
            CookableFood pot = Make(PrefabsDirectory.SoupPot).GetComponent<CookableFood>();
            // Uses the stove's first cook slot.
            pot.InsertIntoCookTrigger(stove.slots[0]);
            return pot;
        }

        [Fact]
        public void FullHeatScalesOurStovesByStockOverLogs()
        {
            Host.Start();
            int logs = TinyStovePlugin.LogsAtOnce.Value;
            ShipItemStove tiny = Make(32701).GetComponent<ShipItemStove>(), stock = Make(105).GetComponent<ShipItemStove>();
            CookableFood onTiny = PotOn(tiny), onStock = PotOn(stock);
            try
            {
                TinyStovePlugin.LogsAtOnce.Value = 1;
                tiny.AddHeat(1f);
                stock.AddHeat(1f);
                // One `AddHeat(1)` call cooks 0.5 on stock and 1.5 on the tiny stove at one log.
                // That is the stock 0.5 times 3 divided by `LogsAtOnce`: 0.5 × 3 / 1 = 1.5.
                Assert.Equal(1.5f, onTiny.amountCooked, 4);
                Assert.Equal(0.5f, onStock.amountCooked, 4);
                TinyStovePlugin.LogsAtOnce.Value = 3;
                tiny.AddHeat(1f);
                // At three logs the same call adds 0.5 × 3 / 3 = 0.5, so the total goes from 1.5
                // to 2.
                Assert.Equal(2f, onTiny.amountCooked, 4);
            }
            finally
            {
                TinyStovePlugin.LogsAtOnce.Value = logs;
                foreach (Component c in new Component[] { tiny, stock, onTiny, onStock }) Object.DestroyImmediate(c.gameObject);
            }
        }

        [Fact]
        public void SmallStovesRefuseTheBigPotByClickAndTrigger()
        {
            Host.Start();
            GameObject hand = new GameObject("hand");
            GoPointer pointer = hand.AddComponent<GoPointer>();
            ShipItemStove tiny = Make(32701).GetComponent<ShipItemStove>(), cabin = Make(32704).GetComponent<ShipItemStove>();
            ShipItemStove stock = Make(105).GetComponent<ShipItemStove>();
            ShipItemSoup big = Make(PrefabsDirectory.BigPot).GetComponent<ShipItemSoup>(), pot = Make(PrefabsDirectory.SoupPot).GetComponent<ShipItemSoup>();
            try
            {
                // Both small prefabs must refuse two ways. A click leaves the pot in hand and
                // posts a "too big" note, and the trigger route never seats the pot.
                foreach (ShipItemStove small in new[] { tiny, cabin })
                {
                    NotificationUi.instance.text = null;
                    pointer.PickUpItem(big);
                    pointer.Click(small);
                    Assert.Same(big, pointer.GetHeldItem());
                    Assert.Contains("too big", NotificationUi.instance.text);
                    pointer.DropItem();
                    StoveCookTrigger place = small.GetComponentInChildren<StoveCookTrigger>();
                    place.OnTriggerEnter(big.GetComponent<Collider>());
                    Assert.False(big.GetComponent<CookableFood>().isInTrigger());
                }
                NotificationUi note = NotificationUi.instance;
                // With no notification UI, the click must still refuse without throwing. The
                // instance is put back in `finally` whatever happens.
                NotificationUi.instance = null;
                pointer.PickUpItem(big);
                try { pointer.Click(tiny); }
                finally { NotificationUi.instance = note; }
                Assert.Same(big, pointer.GetHeldItem());
                pointer.DropItem();
                // The ordinary soup pot is accepted, so the refusal depends on pot size and not on
                // every pot.
                pointer.PickUpItem(pot);
                pointer.Click(tiny);
                Assert.Null(pointer.GetHeldItem());
                Assert.True(pot.GetComponent<CookableFood>().isInTrigger());
                NotificationUi.instance.text = null;
                pointer.PickUpItem(big);
                // The stock stove takes the big pot silently and becomes its cook trigger's stove.
                pointer.Click(stock);
                Assert.Null(pointer.GetHeldItem());
                Assert.Null(NotificationUi.instance.text);
                Assert.Same(stock, big.GetComponent<CookableFood>().GetCurrentCookTrigger().stove);
            }
            finally
            {
                foreach (Component c in new Component[] { pointer, tiny, cabin, stock, big, pot }) Object.DestroyImmediate(c.gameObject);
            }
        }

        [Fact]
        public void SoupSpoilageFollowsTheWaterLeft()
        {
            Host.Start();
            ShipItemSoup pot = Make(PrefabsDirectory.SoupPot).GetComponent<ShipItemSoup>();
            try
            {
                EngineLoop.Step(0.5f);
                pot.currentWater = 4f;
                pot.currentEnergy = 2f;
                pot.currentSpoiled = 0.5f;
                // The spill takes water from 4 to 3, and spoiled is scaled by the water left: 0.5
                // × 3 / 4 = 0.375.
                pot.DrinkOrSpill();
                Assert.Equal(3f, pot.currentWater, 4);
                Assert.Equal(0.375f, pot.currentSpoiled, 4);
                pot.currentSpoiled = 0f;
                pot.DrinkOrSpill();
                // Zero spoilage stays zero.
                Assert.Equal(0f, pot.currentSpoiled);
                pot.currentWater = 0f;
                pot.currentSpoiled = 0.5f;
                // With no water, spoilage is left at 0.5 and not scaled.
                pot.DrinkOrSpill();
                Assert.Equal(0.5f, pot.currentSpoiled);
            }
            finally { Object.DestroyImmediate(pot.gameObject); }
        }

        [Fact]
        public void NewStoveIsQuietUntilItsFuelTriggerStarts()
        {
            Host.Start();
            GameObject go = Make(105);
            try
            {
                StoveFuelTrigger fuel = go.GetComponentInChildren<StoveFuelTrigger>(true);
                ParticleSystem[] emitters = go.GetComponentsInChildren<ParticleSystem>(true);
                Light light = fuel.GetComponentInChildren<Light>(true);
                // Before any frame, sound, light and particle emission are all off.
                Assert.Equal(0f, go.GetComponent<AudioSource>().volume);
                Assert.False(light.enabled);
                Assert.All(emitters, e => Assert.False(e.emission.enabled));
                // After one frame the fuel trigger has started. The light and emitters are
                // switched on, but at zero intensity and zero rate.
                EngineLoop.Step();
                Assert.True(light.enabled);
                Assert.Equal(0f, light.intensity);
                Assert.All(emitters, e => Assert.True(e.emission.enabled && e.emission.rateOverTime.constant == 0f));
            }
            finally { Object.DestroyImmediate(go); }
        }

        [Fact]
        public void GuardPutsBackAThrownStoveAshoreAndHoldsItAtRest()
        {
            Host.Start();
            bool playing = GameState.playing;
            GameObject shore = new GameObject("shore"), hand = new GameObject("hand");
            GoPointer pointer = hand.AddComponent<GoPointer>();
            ShipItem stove = Make(32701, shore.transform).GetComponent<ShipItem>();
            Transform body = stove.GetItemRigidbody().transform;
            try
            {
                GameState.playing = true;
                // Two frames let the stove settle ashore before its resting spot is read.
                EngineLoop.Run(2);
                Vector3 at = body.position;
                // Moving the body 3 units while the stove is loose is undone on the next frame,
                // for both the rigidbody and the item.
                body.position = at + new Vector3(3f, 0f, 0f);
                EngineLoop.Step();
                Assert.Equal(at, body.position);
                Assert.Equal(at, stove.transform.position);
                Assert.False(stove.GetItemRigidbody().debugForceKinematic);
                // After 20 frames of 0.1 s at rest, the guard forces the body kinematic.
                EngineLoop.Run(20, 0.1f);
                Assert.True(stove.GetItemRigidbody().debugForceKinematic);
                // Picking the stove up releases the hold, and a moved stove held in hand is not
                // put back.
                pointer.PickUpItem(stove);
                EngineLoop.Step();
                Assert.False(stove.GetItemRigidbody().debugForceKinematic);
                body.position = at + new Vector3(3f, 0f, 0f);
                EngineLoop.Step();
                Assert.Equal(at + new Vector3(3f, 0f, 0f), body.position);
            }
            finally
            {
                GameState.playing = playing;
                // Destroying `shore` also destroys the stove made under it.
                Object.DestroyImmediate(shore);
                Object.DestroyImmediate(hand);
            }
        }
    }
}
