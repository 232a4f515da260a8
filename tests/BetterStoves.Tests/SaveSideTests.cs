/*
 * Runs a tiny-stove plugin's save-side hooks against the game's save manager and checks the
 * results. The save hooks drop null or destroyed entries from the prefab list before saving, and a
 * save that throws part way is logged with how far it got. Items inside a destroyed item are
 * unregistered with it, and each stove's own looks go into the save's modData and come back on
 * load. Many tests note `Host.Log.Length` before acting and read only the log text written after
 * that point.
 */
using System.Collections.Generic;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace BetterStoves.Tests
{
    public class SaveSideTests
    {
        /// <summary>
        /// modData key that holds every stove look. Each line is `instanceId|name=value`, for
        /// example `id|tiny.chimney=1.5`.
        /// </summary>
        private const string Key = "BetterStoves.looks";

        private static SaveLoadManager Saves { get { return SaveLoadManager.instance; } }

        /// <summary>
        /// Clears `lastSave` first, so a null result means no save finished. The save completes
        /// only after engine frames run, so four frames are pumped before the container is read.
        /// </summary>
        private static SaveContainer Save()
        {
            Saves.lastSave = null;
            Saves.SaveGame();
            EngineLoop.Run(4);
            return Saves.lastSave;
        }

        private static ShipItem Stove(Vector3 at)
        {
            // Instantiates directory entry 32701. The look tests read `TinyStoveItem` from what it
            // returns.
            ShipItem stove = Object.Instantiate(PrefabsDirectory.instance.directory[32701]).GetComponent<ShipItem>();
            stove.transform.position = at;
            return stove;
        }

        [Fact]
        public void SaveClearsDeadEntriesFirst()
        {
            Host.Start();
            List<SaveablePrefab> prefabs = Saves.GetCurrentPrefabs();
            // Stale nulls are removed first, so the log can report exactly one of each kind.
            prefabs.RemoveAll(p => p == null);
            GameObject dead = new GameObject("dead"), live = new GameObject("live");
            dead.AddComponent<SaveablePrefab>();
            SaveablePrefab kept = live.AddComponent<SaveablePrefab>();
            try
            {
                // Destroying `dead` leaves a destroyed-object entry in the list, while the added
                // `null` is a plain null. The save hook must count these separately and take both
                // out.
                Object.DestroyImmediate(dead);
                prefabs.Add(null);
                int mark = Host.Log.Length;
                SaveContainer save = Save();
                Assert.Contains("Save watch: 1 plain null and 1 destroyed entries taken out", Host.LogSince(mark));
                Assert.DoesNotContain(prefabs, p => p == null);
                Assert.Contains(save.savedPrefabs, d => d.instanceId == kept.instanceId);
            }
            finally { Object.DestroyImmediate(live); }
        }

        [Fact]
        public void DyingSaveIsLoggedWithItsStageAndStillEnds()
        {
            Host.Start();
            int mark = Host.Log.Length;
            Saves.lastSave = null;
            Saves.SaveGame();
            // One frame starts the save. The null inserted after it is met part way through, so
            // the save throws instead of being cleaned up beforehand.
            EngineLoop.Step();
            Saves.GetCurrentPrefabs().Insert(0, null);
            EngineLoop.Run(3);
            // Takes the injected null out again, so later saves in other tests are not broken by
            // it.
            Saves.GetCurrentPrefabs().RemoveAll(p => p == null);
            string log = Host.LogSince(mark);
            Assert.Null(Saves.lastSave);
            Assert.Contains("THE SAVE DIED - NullReferenceException", log);
            // The death log lists each container field as a count or as NOT SET. This shows the
            // save got past the boat and object lists but never reached `savedMissions` or
            // `modData`.
            Assert.Contains("marketsSupply set, traderBoatData 0, npcBoatData 0, savedObjects 0, savedPrefabs 0, savedMissions NOT SET", log);
            Assert.Contains("modData NOT SET", log);
            Assert.Contains("System.NullReferenceException", log);
        }

        [Fact]
        public void DestroyedItemUnregistersTheItemsInsideIt()
        {
            Host.Start();
            ShipItem stove = Object.Instantiate(PrefabsDirectory.instance.directory[105]).GetComponent<ShipItem>();
            ShipItem log = Object.Instantiate(PrefabsDirectory.instance.directory[PrefabsDirectory.Log]).GetComponent<ShipItem>();
            try
            {
                // Putting a fuel log into the stove registers the log as a saveable prefab.
                // `DestroyItem` on the stove must unregister the log along with the stove.
                stove.GetComponentInChildren<StoveFuelTrigger>().InsertFuel(log);
                Assert.Contains(log.GetComponent<SaveablePrefab>(), Saves.GetCurrentPrefabs());
                stove.DestroyItem();
                Assert.DoesNotContain(log.GetComponent<SaveablePrefab>(), Saves.GetCurrentPrefabs());
                Assert.DoesNotContain(stove.GetComponent<SaveablePrefab>(), Saves.GetCurrentPrefabs());
            }
            finally { Object.DestroyImmediate(stove.gameObject); Object.DestroyImmediate(log.gameObject); }
        }

        [Fact]
        public void OwnLooksGoIntoTheSavesModDataAndComeBack()
        {
            Host.Start();
            float chimney = TinyStovePlugin.ChimneyDefault.Value;
            bool playing = GameState.playing;
            Dictionary<string, string> modData = GameState.modData;
            ShipItem kept = Stove(new Vector3(50f, 0f, 0f)), gone = Stove(new Vector3(60f, 0f, 0f)), loaded = null;
            // The eye decides which stove a `ChimneyDefault` change is stored against. Here it
            // starts at `kept`, so 1.5 becomes `kept`'s own look, and 2 later goes to `gone`.
            GameObject eye = Host.Eye(kept.transform.position).gameObject;
            try
            {
                TinyStovePlugin.ChimneyDefault.Value = 1.5f;
                eye.transform.position = gone.transform.position;
                TinyStovePlugin.ChimneyDefault.Value = 2f;
                gone.DestroyItem();
                int id = kept.GetComponent<SaveablePrefab>().instanceId;
                // `gone` was destroyed before saving, so only `kept`'s entry is written, to both
                // the container and `GameState.modData`.
                Assert.Equal(id + "|tiny.chimney=1.5", Save().modData[Key]);
                Assert.Equal(id + "|tiny.chimney=1.5", GameState.modData[Key]);

                int mark = Host.Log.Length;
                SaveContainer back = new SaveContainer();
                back.savedPrefabs = new List<SavePrefabData> { new SavePrefabData { prefabIndex = 32701, instanceId = 900001, sold = true } };
                // Only the first line is well formed. The others have no bar, a non-numeric id, or
                // an empty id, and the log expects them skipped, leaving one stove. The trailing
                // `;rail`, which has no `=`, does not stop 2.5 from applying.
                back.modData = new Dictionary<string, string> { { Key, "900001|tiny.chimney=2.5;rail\nno bar\n12x|tiny.chimney=3\n|tiny.chimney=4" } };
                Saves.LoadGame(back);
                loaded = System.Array.Find(Object.FindObjectsOfType<TinyStoveItem>(), t => t.GetComponent<SaveablePrefab>().instanceId == 900001).GetComponent<ShipItem>();
                // Looks are applied only after frames run, so two frames are pumped before
                // checking lengths.
                EngineLoop.Run(2);
                Assert.Contains("Better Stoves: 1 stove(s) in this save have looks of their own.", Host.LogSince(mark));
                Assert.Equal(2.5f, loaded.GetComponent<TinyStoveItem>().length, 4);
                // `kept` has no entry in the loaded data, so its length is back to the
                // `ChimneyDefault` value from when the test began.
                Assert.Equal(chimney, kept.GetComponent<TinyStoveItem>().length, 4);

                loaded.DestroyItem();
                kept.DestroyItem();
                // With no stove holding a look of its own, saving must delete the key, including a
                // stale value already in `GameState.modData`.
                GameState.modData[Key] = "old";
                Assert.False(Save().modData.ContainsKey(Key));
                Assert.False(GameState.modData.ContainsKey(Key));
            }
            finally
            {
                Object.DestroyImmediate(eye);
                foreach (ShipItem s in new[] { kept, gone, loaded }) if (s != null) Object.DestroyImmediate(s.gameObject);
                TinyStovePlugin.ChimneyDefault.Value = chimney;
                GameState.playing = playing;
                GameState.modData = modData;
            }
        }

        [Fact]
        public void OpeningTheF1WindowShowsTheNearestStovesOwnLook()
        {
            Host.Start();
            float chimney = TinyStovePlugin.ChimneyDefault.Value;
            var window = (ConfigurationManager.ConfigurationManagerPlugin)Chainloader.PluginInfos["com.bepis.bepinex.configurationmanager"].Instance;
            ShipItem stove = Stove(new Vector3(80f, 0f, 0f));
            GameObject eye = Host.Eye(stove.transform.position).gameObject;
            try
            {
                TinyStovePlugin.ChimneyDefault.Value = 1.5f;
                // The eye is 20 units from the stove, too far for it to count as nearest. Opening
                // the window therefore shows the plain default, not the stove's 1.5.
                eye.transform.position = new Vector3(100f, 0f, 0f);
                window.DisplayingWindow = true;
                EngineLoop.Step();
                Assert.Equal(StoveLooks.Default<float>(TinyStovePlugin.LookChimney), TinyStovePlugin.ChimneyDefault.Value);
                window.DisplayingWindow = false;
                EngineLoop.Step();
                eye.transform.position = stove.transform.position;
                window.DisplayingWindow = true;
                EngineLoop.Step();
                Assert.Equal(1.5f, TinyStovePlugin.ChimneyDefault.Value);
                // While the window is open, edits go to the nearest stove. After three frames its
                // `length` follows the new value.
                TinyStovePlugin.ChimneyDefault.Value = 2f;
                EngineLoop.Run(3);
                Assert.Equal(2f, TinyStovePlugin.ChimneyDefault.Value);
                Assert.Equal(2f, stove.GetComponent<TinyStoveItem>().length, 4);
            }
            finally
            {
                window.DisplayingWindow = false;
                // One frame lets the window's close be handled before the stove it points at is
                // destroyed.
                EngineLoop.Step();
                Object.DestroyImmediate(eye);
                Object.DestroyImmediate(stove.gameObject);
                TinyStovePlugin.ChimneyDefault.Value = chimney;
            }
        }
    }
}
