// Stand-in for the game's own types (Assembly-CSharp): the game's state flags, saveable prefabs and the save and load of a game.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class GameState
{
    public static bool playing;
    public static bool recovering;
    public static Dictionary<string, string> modData = new Dictionary<string, string>();
}

// What a save keeps of one prefab.
public class SavePrefabData
{
    public int prefabIndex;
    public int instanceId;
    public Vector3 position;
    public Quaternion rotation;
    public bool sold;
    public float health;
    public float amount;
    public float extraValue0, extraValue1, extraValue2, extraValue3, extraValue4;
}

// A saved game. The world's parts that are not stood in here (markets, boats, missions) are saved empty.
public class SaveContainer
{
    public object marketsSupply;
    public object[] traderBoatData;
    public object[] npcBoatData;
    public List<object> savedObjects;
    public List<SavePrefabData> savedPrefabs;
    public object savedMissions;
    public object portDemands;
    public object loggedMissions;
    public object[] currencyDayLogs;
    public Dictionary<string, string> modData;
}

// An object the save keeps: its directory number, and an id of its own once it is in the world (a loaded one
// takes its saved id back).
public class SaveablePrefab : MonoBehaviour
{
    private static int lastId;
    public int prefabIndex;
    public int instanceId;

    private void Awake()
    {
        instanceId = ++lastId;
        SaveLoadManager manager = SaveLoadManager.instance;
        if (manager != null && !manager.GetCurrentPrefabs().Contains(this)) manager.GetCurrentPrefabs().Add(this);
    }

    public void Unregister()
    {
        if (SaveLoadManager.instance != null) SaveLoadManager.instance.GetCurrentPrefabs().Remove(this);
    }

    // A soup pot's extra values are its water, cooked and uncooked food, spoilage and salt.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public SavePrefabData PrepareSaveData()
    {
        SavePrefabData data = new SavePrefabData();
        data.prefabIndex = prefabIndex;
        data.instanceId = instanceId;
        data.position = transform.position;
        data.rotation = transform.rotation;
        ShipItem item = GetComponent<ShipItem>();
        if (item != null)
        {
            data.sold = item.sold;
            data.health = item.health;
            data.amount = item.amount;
        }
        ShipItemSoup soup = item as ShipItemSoup;
        if (soup != null)
        {
            data.extraValue0 = soup.currentWater;
            data.extraValue1 = soup.currentEnergy;
            data.extraValue2 = soup.currentUncookedEnergy;
            data.extraValue3 = soup.currentSpoiled;
            data.extraValue4 = soup.currentSalted;
        }
        return data;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(SavePrefabData data)
    {
        instanceId = data.instanceId;
        if (lastId < instanceId) lastId = instanceId;
        transform.SetPositionAndRotation(data.position, data.rotation);
        ShipItem item = GetComponent<ShipItem>();
        if (item == null) return;
        item.sold = data.sold;
        item.health = data.health;
        item.amount = data.amount;
        ShipItemSoup soup = item as ShipItemSoup;
        if (soup != null)
        {
            soup.currentWater = data.extraValue0;
            soup.currentEnergy = data.extraValue1;
            soup.currentUncookedEnergy = data.extraValue2;
            soup.currentSpoiled = data.extraValue3;
            soup.currentSalted = data.extraValue4;
        }
        if (item.itemRigidbodyC != null) item.itemRigidbodyC.ForceRigidbodyToWalkCol();
        item.UpdateLookText();
    }
}

// Saves the game into lastSave over a few frames (SaveGame), and loads one back (LoadGame).
public class SaveLoadManager : MonoBehaviour
{
    public static SaveLoadManager instance;
    public SaveContainer lastSave;
    private readonly List<SaveablePrefab> currentPrefabs = new List<SaveablePrefab>();

    private void Awake() { instance = this; }

    public List<SaveablePrefab> GetCurrentPrefabs() { return currentPrefabs; }

    public void SaveGame() { StartCoroutine(DoSaveGame()); }

    private IEnumerator DoSaveGame()
    {
        SaveContainer container = new SaveContainer();
        yield return new WaitForEndOfFrame();
        container.marketsSupply = new object[0];
        container.traderBoatData = new object[0];
        container.npcBoatData = new object[0];
        container.savedObjects = new List<object>();
        yield return null;
        container.savedPrefabs = new List<SavePrefabData>();
        foreach (SaveablePrefab prefab in currentPrefabs) container.savedPrefabs.Add(prefab.PrepareSaveData());
        container.savedMissions = new object[0];
        container.portDemands = new object[0];
        container.loggedMissions = new object[0];
        container.currencyDayLogs = new object[] { new object[0] };
        SaveModData(container);
        lastSave = container;
        Debug.Log("Game saved: " + container.savedPrefabs.Count + " prefab(s).");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SaveModData(SaveContainer container)
    {
        container.modData = new Dictionary<string, string>(GameState.modData ?? new Dictionary<string, string>());
    }

    // Each saved prefab is made again from the directory and given its saved values.
    public void LoadGame(SaveContainer save)
    {
        foreach (SavePrefabData data in save.savedPrefabs)
        {
            GameObject copy = Instantiate(PrefabsDirectory.instance.directory[data.prefabIndex]);
            copy.GetComponent<SaveablePrefab>().Load(data);
        }
        LoadModData(save);
        GameState.playing = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LoadModData(SaveContainer save)
    {
        GameState.modData = save.modData != null ? new Dictionary<string, string>(save.modData) : new Dictionary<string, string>();
    }
}
