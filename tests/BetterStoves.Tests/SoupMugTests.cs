/*
 * Tests soup in a mug inside the hosted game: filling a mug by clicking a soup pot, the refusal
 * notes, when the stock click still runs, the liquid lookups for soup, drinking, look text,
 * pouring between bottles, save data, and cooling and spoiling over game time. Each test starts
 * the shared host, builds pots and mugs from the prefab directory with the helpers, and drives
 * them through a GoPointer hand and EngineLoop frames. The SoupMug component on a mug carries the
 * per-unit food, vitamins, protein, heat and spoil, and the tests read these fields directly.
 * Every test destroys what it made in a finally block through Drop, so no instance outlives its
 * test.
 */
using System.Reflection;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BetterStoves.Tests
{
    public class SoupMugTests
    {
        /// <summary>
        /// Builds a soup pot whose vitamins and protein follow from its water: Pot(10, 20) has 5
        /// vitamins and 3 protein. Heat goes on the pot's CookableFood component, not on the pot
        /// itself.
        /// </summary>
        private static ShipItemSoup Pot(float water, float energy, float spoiled = 0f, float heat = 0f)
        {
            ShipItemSoup pot = Object.Instantiate(PrefabsDirectory.instance.directory[PrefabsDirectory.SoupPot]).GetComponent<ShipItemSoup>();
            pot.currentWater = water;
            pot.currentEnergy = energy;
            pot.currentVitamins = water / 2f;
            pot.currentProtein = water * 0.3f;
            pot.currentSpoiled = spoiled;
            pot.GetComponent<CookableFood>().currentHeat = heat;
            return pot;
        }

        /// <summary>
        /// A mug's health is the number of units it holds, and amount is the liquid kind:
        /// SoupMug.Liquid for soup, 0 for water. UpdateLookText runs last so that description
        /// already matches the values set here.
        /// </summary>
        private static ShipItemBottle Mug(float health = 0f, float liquid = 0f)
        {
            ShipItemBottle mug = Object.Instantiate(PrefabsDirectory.instance.directory[PrefabsDirectory.Mug]).GetComponent<ShipItemBottle>();
            mug.health = health;
            mug.amount = liquid;
            mug.UpdateLookText();
            return mug;
        }

        /// <summary>
        /// Passing null gives an empty hand that a test fills later with PickUpItem.
        /// </summary>
        private static GoPointer Hand(PickupableItem held)
        {
            GoPointer hand = new GameObject("hand").AddComponent<GoPointer>();
            if (held != null) hand.PickUpItem(held);
            return hand;
        }

        /// <summary>
        /// Null entries are skipped because some tests pass locals that were never assigned.
        /// Unregister runs before DestroyImmediate, while the component still exists, and one
        /// engine frame runs after everything is gone.
        /// </summary>
        private static void Drop(params Component[] made)
        {
            foreach (Component c in made)
            {
                if (c == null) continue;
                SaveablePrefab sp = c.GetComponent<SaveablePrefab>();
                if (sp != null) sp.Unregister();
                Object.DestroyImmediate(c.gameObject);
            }
            EngineLoop.Step();
        }

        [Fact]
        public void SoldMugDippedInSoldPotTakesWholeUnitsAndThePotGoesDownByThatShare()
        {
            Host.Start();
            // The first pot is hot (heat 1) and holds 1 spoiled in 10 water. The cold pot has the
            // same soup with no heat and no spoil, so the second dip can show how heat is mixed.
            ShipItemSoup pot = Pot(10f, 20f, 1f, 1f), cold = Pot(10f, 20f);
            ShipItemBottle mug = Mug();
            GoPointer hand = Hand(mug);
            try
            {
                hand.Click(pot);
                Assert.Same(mug, hand.GetHeldItem());
                Assert.Equal(SoupMug.Liquid, mug.amount);
                // Two whole units go in, which takes 2 of the pot's 10 water. That is a fifth of
                // the pot, so every pot stat below drops by a fifth: spoiled 1 to 0.8, energy 20
                // to 16, vitamins 5 to 4, protein 3 to 2.4.
                Assert.Equal(2f, mug.health);
                SoupMug keep = mug.GetComponent<SoupMug>();
                // Per-unit values come from the pot's ratios to water. Food is 20 / 10 = 2, times
                // 1.5, times 1.25, giving 3.75. Vitamins are 5 / 10 = 0.5, protein 3 / 10 = 0.3
                // and spoil 1 / 10 = 0.1. Heat is copied as 1.
                Assert.Equal(20f / 10f * 1.5f * 1.25f, keep.foodPerUnit, 4);
                Assert.Equal(0.5f, keep.vitPerUnit, 4);
                Assert.Equal(0.3f, keep.protPerUnit, 4);
                Assert.Equal(1f, keep.heat, 4);
                Assert.Equal(0.1f, keep.spoil, 4);
                Assert.Equal(8f, pot.currentWater, 4);
                Assert.Equal(0.8f, pot.currentSpoiled, 4);
                Assert.Equal(16f, pot.currentEnergy, 4);
                Assert.Equal(4f, pot.currentVitamins, 4);
                Assert.Equal(2.4f, pot.currentProtein, 4);
                Assert.Contains("2 units of hot soup", mug.description);

                // Half a unit drunk: only one whole unit more goes in, mixed by amount with the cold pot's soup.
                mug.health = 0.5f;
                // Adding to 0.5 units leaves room for only one whole unit before the mug is full
                // at 2. The cold pot goes from 10 to 9 water, and heat mixes by amount: (0.5 × 1 +
                // 1 × 0) / 1.5 = 1/3.
                hand.Click(cold);
                Assert.Equal(1.5f, mug.health, 4);
                Assert.Equal(9f, cold.currentWater, 4);
                Assert.Equal(0.5f / 1.5f, keep.heat, 4);
            }
            finally { Drop(hand, mug, pot, cold); }
        }

        /// <summary>
        /// The three rows are a pot with 9.5 spoiled in 10 water, a pot with only half a unit, and
        /// a mug already holding 2 units of soup. Each one must show its note and move nothing.
        /// </summary>
        [Theory]
        [InlineData(10f, 9.5f, 0f, 0f, "That soup is rotten.")]
        [InlineData(0.5f, 0f, 0f, 0f, "The pot is empty.")]
        [InlineData(10f, 0f, 2f, SoupMug.Liquid, "That is full.")]
        public void RottenPotEmptyPotOrFullMugGivesTheNote(float water, float spoiled, float inMug, float liquid, string note)
        {
            Host.Start();
            ShipItemSoup pot = Pot(water, 5f, spoiled);
            ShipItemBottle mug = Mug(inMug, liquid);
            GoPointer hand = Hand(mug);
            try
            {
                // The note is cleared first, so the assertion only sees what this click wrote.
                NotificationUi.instance.text = null;
                hand.Click(pot);
                Assert.Equal(note, NotificationUi.instance.text);
                Assert.Equal(water, pot.currentWater);
                Assert.Equal(inMug, mug.health);
            }
            finally { Drop(hand, mug, pot); }
        }

        [Fact]
        public void StockClickRunsForVittlesAnotherLiquidABigVesselOrAnUnsoldPot()
        {
            Host.Start();
            ShipItemSoup pot = Pot(5f, 10f), unsold = Pot(5f, 10f);
            // An unsold pot is one still in a shop. Dipping into it must fall through to the
            // game's own click.
            unsold.sold = false;
            ShipItemBottle empty = Mug(), water = Mug(1f, 0f), big = Mug();
            // The private capacity field is set to 12 through reflection, which makes this mug
            // count as a big vessel that soup must not go into.
            typeof(ShipItemBottle).GetField("capacity", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(big, 12f);
            GoPointer hand = Hand(null);
            try
            {
                // VittlesHasIt is static. While it is true the soup feature stands aside, so the
                // empty mug stays empty even over a sold pot.
                SoupMug.VittlesHasIt = true;
                hand.PickUpItem(empty);
                hand.Click(pot);
                Assert.Equal(0f, empty.health);
                SoupMug.VittlesHasIt = false;
                hand.Click(unsold);
                Assert.Equal(0f, empty.health);
                hand.DropItem();
                hand.PickUpItem(big);
                hand.Click(pot);
                Assert.Equal(0f, big.health);
                hand.DropItem();
                // None of the three refused clicks took anything from the pot.
                Assert.Equal(5f, pot.currentWater);
                hand.PickUpItem(water);
                // A mug of water keeps the stock behaviour: it pours into the pot (water 5 to 6),
                // ends empty, and never gains a SoupMug.
                hand.Click(pot);
                Assert.Equal(6f, pot.currentWater);
                Assert.Equal(0f, water.health);
                Assert.Null(water.GetComponent<SoupMug>());
            }
            finally { SoupMug.VittlesHasIt = false; Drop(hand, empty, water, big, pot, unsold); }
        }

        /// <summary>
        /// Rows 16 and 15.6 both read as soup, with hydration 8. Rum, water and 17 (unknown) must
        /// give the same answers as before soup existed.
        /// </summary>
        [Theory]
        [InlineData(16f, "soup", 8, 0)]
        [InlineData(15.6f, "soup", 8, 0)]
        [InlineData(1f, "rum", 2, 8)]
        [InlineData(0f, "water", 10, 0)]
        [InlineData(17f, "unknown liquid", 0, 0)]
        public void LiquidSixteenIsSoupOthersKeepTheGamesAnswers(float liquid, string name, int hydration, int alcohol)
        {
            Host.Start();
            Assert.Equal(name, Liquids.GetLiquidName(liquid));
            Assert.Equal(hydration, Liquids.GetLiquidHydration(liquid));
            Assert.Equal(alcohol, Liquids.GetLiquidAlcohol(liquid));
        }

        [Fact]
        public void DrinkingFeedsPerUnitRottenSickensAndEmptiedTheMugForgets()
        {
            // The mug holds 3 units. Each Drink takes one unit, so three drinks empty it.
            Host.Start();
            ShipItemBottle mug = Mug(3f, SoupMug.Liquid);
            try
            {
                SoupMug keep = mug.gameObject.AddComponent<SoupMug>();
                keep.foodPerUnit = 4f; keep.vitPerUnit = 1f; keep.protPerUnit = 0.5f; keep.spoil = 0.5f;
                float food = PlayerNeeds.food, vit = PlayerNeeds.vitamins, prot = PlayerNeeds.protein, water = PlayerNeeds.water;
                // A fresh drink adds one unit's food, vitamins and protein, plus 8 water, which
                // matches soup's hydration of 8.
                mug.Drink();
                Assert.Equal(food + 4f, PlayerNeeds.food, 3);
                Assert.Equal(vit + 1f, PlayerNeeds.vitamins, 3);
                Assert.Equal(prot + 0.5f, PlayerNeeds.protein, 3);
                Assert.Equal(water + 8f, PlayerNeeds.water, 3);

                // At spoil 0.95 the soup is rotten. Food becomes 4 - 8 = -4 and vitamins are
                // halved to +0.5.
                keep.spoil = 0.95f;
                food = PlayerNeeds.food; vit = PlayerNeeds.vitamins;
                mug.Drink();
                Assert.Equal(food + (4f - 16f * 0.5f), PlayerNeeds.food, 3);
                Assert.Equal(vit + 0.5f, PlayerNeeds.vitamins, 3);
                // At spoil 1 the penalty grows to 16, so food changes by 4 - 16 = -12.
                keep.spoil = 1f;
                food = PlayerNeeds.food;
                mug.Drink();
                Assert.Equal(food - 12f, PlayerNeeds.food, 3);
                Assert.Equal(0f, mug.health);
                // The SoupMug is only gone after a frame has run on the emptied mug.
                EngineLoop.Step();
                Assert.Null(mug.GetComponent<SoupMug>());
            }
            finally { Drop(mug); }
        }

        [Fact]
        public void LookTextSaysHotColdOrRottenSoup()
        {
            Host.Start();
            ShipItemBottle mug = Mug(2f, SoupMug.Liquid);
            try
            {
                // With no SoupMug component, soup liquid is described as plain soup.
                Assert.Contains("2 units of soup", mug.description);
                SoupMug keep = mug.gameObject.AddComponent<SoupMug>();
                // A freshly added SoupMug reads as hot. Each change is followed by UpdateLookText
                // before description is checked.
                mug.UpdateLookText();
                Assert.Contains("of hot soup", mug.description);
                keep.heat = 0.2f;
                mug.UpdateLookText();
                Assert.Contains("of cold soup", mug.description);
                // Spoil 0.95 makes the soup read as rotten even though heat is back at 1, so
                // rotten is chosen over hot.
                keep.heat = 1f; keep.spoil = 0.95f;
                mug.UpdateLookText();
                Assert.Contains("of rotten soup", mug.description);
            }
            finally { Drop(mug); }
        }

        [Fact]
        public void PouringBottleToBottleCarriesWhatTheOtherKnewOrAPlainColdSoup()
        {
            Host.Start();
            ShipItemBottle from = Mug(2f, SoupMug.Liquid), to = Mug(), bare = Mug(1f, SoupMug.Liquid), third = Mug();
            GoPointer hand = Hand(from);
            try
            {
                SoupMug of = from.gameObject.AddComponent<SoupMug>();
                of.foodPerUnit = 5f; of.vitPerUnit = 0.7f; of.protPerUnit = 0.2f; of.heat = 0.8f; of.spoil = 0.1f;
                // Clicking the held mug on the empty one pours all 2 units, and every per-unit
                // field is copied across as it was.
                hand.Click(to);
                SoupMug got = to.GetComponent<SoupMug>();
                Assert.Equal(2f, to.health);
                Assert.Equal(new[] { 5f, 0.7f, 0.2f, 0.8f, 0.1f }, new[] { got.foodPerUnit, got.vitPerUnit, got.protPerUnit, got.heat, got.spoil });
                Assert.Contains("of hot soup", to.description);
                hand.DropItem();

                hand.PickUpItem(bare);
                // A source with soup liquid but no SoupMug gives a plain soup: food 3 per unit and
                // heat 0, which reads as cold.
                hand.Click(third);
                SoupMug plain = third.GetComponent<SoupMug>();
                Assert.Equal(3f, plain.foodPerUnit);
                Assert.Equal(0f, plain.heat);
                Assert.Contains("of cold soup", third.description);
            }
            finally { Drop(hand, from, to, bare, third); }
        }

        [Fact]
        public void SoupIsWrittenIntoTheSaveDataAndReadBackOnLoad()
        {
            Host.Start();
            ShipItemBottle mug = Mug(2f, SoupMug.Liquid), water = Mug(1f, 0f), loaded = null, plain = null;
            try
            {
                SoupMug keep = mug.gameObject.AddComponent<SoupMug>();
                keep.foodPerUnit = 4f; keep.vitPerUnit = 0.6f; keep.protPerUnit = 0.3f; keep.heat = 0.25f; keep.spoil = 0.4f;
                SavePrefabData data = mug.GetComponent<SaveablePrefab>().PrepareSaveData();
                // The five soup values go into extraValue0 to extraValue4 in the same order as the
                // fields.
                Assert.Equal(new[] { 4f, 0.6f, 0.3f, 0.25f, 0.4f }, new[] { data.extraValue0, data.extraValue1, data.extraValue2, data.extraValue3, data.extraValue4 });
                SavePrefabData waterData = water.GetComponent<SaveablePrefab>().PrepareSaveData();
                // A mug of water writes 0 into the first slot.
                Assert.Equal(0f, waterData.extraValue0);

                // A spoil of 3 is written into the data so that loading must clamp it to 1, which
                // then reads as rotten.
                data.extraValue4 = 3f;
                loaded = Mug();
                loaded.GetComponent<SaveablePrefab>().Load(data);
                SoupMug back = loaded.GetComponent<SoupMug>();
                Assert.Equal(new[] { 4f, 0.6f, 0.3f, 0.25f, 1f }, new[] { back.foodPerUnit, back.vitPerUnit, back.protPerUnit, back.heat, back.spoil });
                Assert.Contains("2 units of rotten soup", loaded.description);
                plain = Mug();
                plain.GetComponent<SaveablePrefab>().Load(waterData);
                // Loading the water mug's data adds no SoupMug.
                Assert.Null(plain.GetComponent<SoupMug>());
            }
            finally { Drop(mug, water, loaded, plain); }
        }

        [Fact]
        public void OverGameTimeItCoolsInTenMinutesSpoilsAsItCoolsAndSteamsWhileHot()
        {
            Host.Start();
            ShipItemBottle mug = Mug(2f, SoupMug.Liquid);
            // The timescale is global, so it is saved here and restored in finally.
            float scale = Sun.sun.timescale;
            try
            {
                SoupMug keep = mug.gameObject.AddComponent<SoupMug>();
                mug.UpdateLookText();
                Sun.sun.timescale = 60f;
                // At timescale 60, five one-second steps are five game minutes. Heat falls from 1
                // to 0.5, which is a tenth per game minute, and a "soup steam" child emits 3.5 per
                // second at that heat.
                EngineLoop.Run(5, 1f);
                Assert.Equal(0.5f, keep.heat, 3);
                Transform steam = mug.transform.Find("soup steam");
                Assert.NotNull(steam);
                Assert.Equal(3.5f, steam.GetComponent<ParticleSystem>().emission.rateOverTime.constant, 3);
                Assert.Contains("of hot soup", mug.description);
                EngineLoop.Run(5, 1f);
                Assert.Equal(0f, keep.heat);
                // After ten game minutes the heat is 0 and spoil has reached 5.5 / 180, while the
                // steam rate drops to 0.
                Assert.Equal(5.5f / 180f, keep.spoil, 3);
                Assert.Equal(0f, steam.GetComponent<ParticleSystem>().emission.rateOverTime.constant);
                Assert.Contains("of cold soup", mug.description);
                Sun.sun.timescale = 600f;
                // At timescale 600, 17 steps are another 170 game minutes, which takes spoil past
                // 0.9 and makes the soup rotten.
                EngineLoop.Run(17, 1f);
                Assert.True(keep.spoil > 0.9f);
                Assert.Contains("of rotten soup", mug.description);
                mug.health = 0f;
                // Emptying the mug and running one frame removes both the SoupMug and its steam
                // child.
                EngineLoop.Step();
                Assert.Null(mug.GetComponent<SoupMug>());
                Assert.Null(mug.transform.Find("soup steam"));
            }
            finally { Sun.sun.timescale = scale; Drop(mug); }
        }
    }
}
