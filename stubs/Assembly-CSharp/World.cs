// Stand-in for the game's own types (Assembly-CSharp): the prefab directory with the stock prefabs the code copies,
// game time, wind, notifications and UI sounds.
using System.Runtime.CompilerServices;
using UnityEngine;

// Game time: timescale game seconds pass in each real second.
public class Sun
{
    public static Sun sun = new Sun();
    public float timescale = 60f;
}

public static class Wind
{
    /// <summary>
    /// Never assigned here, so the wind stays a zero vector unless a caller sets it, whereas in the
    /// game it changes as play goes on.
    /// </summary>
    public static Vector3 currentWind;
}

public class NotificationUi
{
    public static NotificationUi instance = new NotificationUi();
    public string text;
    public float hideAt;

    /// <summary>
    /// This only keeps the text and the time it would hide, and logs the text; nothing appears on
    /// screen, unlike the game, which shows the notification to the player.
    /// </summary>
    public void ShowNotification(string text, float time)
    {
        this.text = text;
        hideAt = Time.time + time;
        Debug.Log("Notification: " + text);
    }
}

public class UISoundPlayer
{
    public static UISoundPlayer instance = new UISoundPlayer();

    // No sound is played here.
    public void PlayLiquidPourSound() { }
}

// The game's list of prefabs by save number. The game's start adds it: its Awake makes the stock prefabs
// (under a switched-off holder) and runs PopulateShipItems.
public class PrefabsDirectory : MonoBehaviour
{
    public const int Log = 150, SoupPot = 156, BigPot = 157, Mug = 160;
    public static PrefabsDirectory instance;
    public GameObject[] directory;
    public ShipItem[] shipItems;

    private void Awake()
    {
        instance = this;
        GameObject holder = new GameObject("stock prefabs (switched off)");
        DontDestroyOnLoad(holder);
        holder.SetActive(false);
        Transform h = holder.transform;
        // Only slots 105 to 107, 150, 156, 157 and 160 are filled, with boxes built in code; every
        // other slot stays null, whereas the game's directory holds its whole set of modelled
        // prefabs.
        directory = new GameObject[Mug + 1];
        directory[105] = Stove(h, 105, "stove_small_M", new Vector3(0.5f, 0.6f, 0.45f), 2600, 60f);
        directory[106] = Stove(h, 106, "stove_small_E", new Vector3(0.55f, 0.65f, 0.5f), 3400, 70f);
        directory[107] = Stove(h, 107, "stove_small_A", new Vector3(0.6f, 0.7f, 0.5f), 4200, 80f);
        directory[Log] = Firewood(h);
        directory[SoupPot] = Pot(h, SoupPot, "pot", 0.28f, 10f, 60);
        directory[BigPot] = Pot(h, BigPot, "pot big", 0.4f, 20f, 250);
        // The game's crinkled window glass, loaded with its windows.
        new Material(Shader.Find("Legacy Shaders/Transparent/Diffuse")) { name = "glass window transparent cleaner" };
        directory[Mug] = MugPrefab(h);
        PopulateShipItems();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PopulateShipItems()
    {
        shipItems = new ShipItem[directory.Length];
        for (int i = 0; i < directory.Length; i++)
            shipItems[i] = directory[i] != null ? directory[i].GetComponent<ShipItem>() : null;
    }

    // A stove: body with a mesh collider, a tagged sub-collider, extras, two cook places, and the firebox
    // with its fire and light; the smoke rises from the top (the Al'Ankh stove, 107, has none).
    private static GameObject Stove(Transform holder, int index, string name, Vector3 size, int value, float mass)
    {
        GameObject go = Solid(name, holder, Vector3.zero, new Vector3(0f, size.y / 2f, 0f), size);
        go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh;
        go.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.05f, new Renderer[] { go.GetComponent<MeshRenderer>() }) });
        ShipItemStove stove = go.AddComponent<ShipItemStove>();
        stove.value = value;
        stove.mass = mass;
        stove.audio = go.AddComponent<AudioSource>();
        go.AddComponent<SaveablePrefab>().prefabIndex = index;
        GameObject sub = Part("sub collider", go.transform, new Vector3(0f, size.y / 2f, 0f));
        sub.tag = "ItemSubcollider";
        sub.AddComponent<BoxCollider>().size = size;
        Solid("extras", go.transform, new Vector3(size.x / 2f + 0.1f, size.y * 0.8f, 0f), Vector3.zero, new Vector3(0.2f, 0.02f, 0.3f));
        StoveCookTrigger[] cooks = new StoveCookTrigger[2];
        for (int i = 0; i < 2; i++)
        {
            GameObject place = Part("cook trigger " + (i + 1), go.transform, new Vector3((i - 0.5f) * size.x / 2f, size.y + 0.05f, 0f));
            place.transform.localScale = new Vector3(0.25f, 0.05f, 0.25f);
            place.AddComponent<BoxCollider>().isTrigger = true;
            cooks[i] = place.AddComponent<StoveCookTrigger>();
            cooks[i].stove = stove;
        }
        GameObject box = Part("fuel trigger", go.transform, new Vector3(0f, size.y * 0.3f, -size.z * 0.3f));
        box.AddComponent<BoxCollider>().isTrigger = true;
        StoveFuelTrigger fuel = box.AddComponent<StoveFuelTrigger>();
        fuel.cookTrigger = cooks[0];
        fuel.fireParticles = Particles("fire", box.transform, Vector3.zero, 20f);
        if (index != 107) fuel.smokeParticles = Particles("smoke", go.transform, new Vector3(0f, size.y + 0.4f, 0f), 6f);
        fuel.light = Part("fire light", box.transform, Vector3.zero).AddComponent<Light>();
        fuel.light.type = LightType.Point;
        fuel.light.color = new Color(1f, 0.55f, 0.2f);
        fuel.light.intensity = 1.5f;
        fuel.light.range = 2f;
        stove.fuelTrigger = fuel;
        stove.slots = cooks;
        return go;
    }

    private static GameObject Pot(Transform holder, int index, string name, float width, float capacity, int value)
    {
        float height = width * 0.85f;
        GameObject go = Solid(name, holder, Vector3.zero, new Vector3(0f, height / 2f, 0f), new Vector3(width, height, width));
        MeshCollider hull = go.AddComponent<MeshCollider>();
        hull.sharedMesh = go.GetComponent<MeshFilter>().sharedMesh;
        hull.convex = true;
        ShipItemSoup soup = go.AddComponent<ShipItemSoup>();
        soup.value = value;
        soup.mass = capacity / 5f;
        soup.big = capacity > 10f;
        soup.capacity = capacity;
        go.AddComponent<CookableFoodSoup>();
        go.AddComponent<HangableItem>();
        SoupSpill spill = go.AddComponent<SoupSpill>();
        spill.liquidHeight = height * 0.9f;
        spill.liquidMesh = Solid("liquid mesh", go.transform, new Vector3(0f, spill.liquidHeight, 0f), Vector3.zero, new Vector3(width * 0.9f, 0.01f, width * 0.9f)).transform;
        spill.spillParticles = Particles("spill", go.transform, new Vector3(0f, height, 0f), 30f);
        go.AddComponent<SaveablePrefab>().prefabIndex = index;
        return go;
    }

    private static GameObject Firewood(Transform holder)
    {
        GameObject go = Solid("firewood", holder, Vector3.zero, Vector3.zero, new Vector3(0.08f, 0.08f, 0.4f));
        go.AddComponent<BoxCollider>().size = new Vector3(0.08f, 0.08f, 0.4f);
        ShipItem log = go.AddComponent<ShipItem>();
        log.value = 5;
        log.mass = 2f;
        go.AddComponent<StoveFuel>();
        go.AddComponent<SaveablePrefab>().prefabIndex = Log;
        return go;
    }

    private static GameObject MugPrefab(Transform holder)
    {
        GameObject go = Solid("mug", holder, Vector3.zero, new Vector3(0f, 0.05f, 0f), new Vector3(0.08f, 0.1f, 0.08f));
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 0.05f, 0f);
        box.size = new Vector3(0.08f, 0.1f, 0.08f);
        ShipItemBottle mug = go.AddComponent<ShipItemBottle>();
        mug.value = 8;
        mug.mass = 0.3f;
        mug.capacity = 2f;
        go.AddComponent<SaveablePrefab>().prefabIndex = Mug;
        return go;
    }

    private static GameObject Part(string name, Transform parent, Vector3 at)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        return go;
    }

    private static GameObject Solid(string name, Transform parent, Vector3 at, Vector3 centre, Vector3 size)
    {
        GameObject go = Part(name, parent, at);
        go.AddComponent<MeshFilter>().sharedMesh = Box(name, centre, size);
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
        return go;
    }

    private static ParticleSystem Particles(string name, Transform parent, Vector3 at, float rate)
    {
        ParticleSystem p = Part(name, parent, at).AddComponent<ParticleSystem>();
        ParticleSystem.EmissionModule em = p.emission;
        em.rateOverTime = rate;
        return p;
    }

    private static Mesh Box(string name, Vector3 centre, Vector3 size)
    {
        Vector3[] corners = new Vector3[8];
        for (int i = 0; i < 8; i++)
            corners[i] = centre + Vector3.Scale(size / 2f, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
        Mesh mesh = new Mesh();
        mesh.name = name;
        mesh.vertices = corners;
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }
}
