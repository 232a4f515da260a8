// Stand-in for the game's own types (Assembly-CSharp): stoves, their cook and fuel triggers, firewood and cooking food.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShipItemStove : ShipItem
{
    internal AudioSource audio;
    internal StoveFuelTrigger fuelTrigger;
    public StoveCookTrigger[] slots;

    // Each burning log adds its heat; the food on the cook places gets half of it, and the stove sizzles while it cooks.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddHeat(float heat)
    {
        bool cooking = false;
        if (slots != null)
            foreach (StoveCookTrigger slot in slots)
            {
                if (slot == null || slot.currentFood == null) continue;
                slot.currentFood.Cook(heat * 0.5f, slot.smoking);
                cooking = true;
            }
        if (audio != null) audio.volume = cooking ? 1f : 0f;
    }

    // Firewood goes into the firebox, food onto the first free cook place.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool OnItemClick(PickupableItem heldItem)
    {
        if (heldItem == null) return false;
        StoveFuel fuel = heldItem.GetComponent<StoveFuel>();
        if (fuel != null)
        {
            if (fuelTrigger == null) return false;
            fuelTrigger.InsertFuel(heldItem.GetComponent<ShipItem>());
            return fuel.inserted;
        }
        CookableFood food = heldItem.GetComponent<CookableFood>();
        if (food == null || slots == null) return false;
        foreach (StoveCookTrigger slot in slots)
            if (slot != null && slot.currentFood == null)
            {
                food.InsertIntoCookTrigger(slot);
                return true;
            }
        return false;
    }
}

// A cook place: food that enters it is put on it.
public class StoveCookTrigger : MonoBehaviour
{
    public ShipItemStove stove;
    public CookableFood currentFood;
    public bool smoking;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter(Collider other)
    {
        CookableFood food = other != null ? other.GetComponent<CookableFood>() : null;
        if (food == null || currentFood != null || food.isInTrigger()) return;
        food.InsertIntoCookTrigger(this);
    }
}

// The firebox: takes up to maxFuel logs; the fire, smoke and light show while any is in.
public class StoveFuelTrigger : MonoBehaviour
{
    internal StoveCookTrigger cookTrigger;
    internal ParticleSystem fireParticles;
    internal ParticleSystem smokeParticles;
    internal Light light;
    internal int currentFuel;
    internal int maxFuel = 3;
    internal ShipItemStove stove;
    private float fireRate, smokeRate, lightFull;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        stove = GetComponentInParent<ShipItemStove>();
        if (fireParticles != null) fireRate = fireParticles.emission.rateOverTime.constant;
        if (smokeParticles != null) smokeRate = smokeParticles.emission.rateOverTime.constant;
        if (light != null) lightFull = light.intensity;
    }

    private void Update()
    {
        bool lit = currentFuel > 0;
        SetRate(fireParticles, lit ? fireRate : 0f);
        SetRate(smokeParticles, lit ? smokeRate : 0f);
        if (light != null) light.intensity = lit ? lightFull : 0f;
    }

    private static void SetRate(ParticleSystem p, float rate)
    {
        if (p == null) return;
        ParticleSystem.EmissionModule em = p.emission;
        em.rateOverTime = rate;
    }

    // The log goes under the stove, at the firebox mouth.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InsertFuel(ShipItem item)
    {
        StoveFuel fuel = item != null ? item.GetComponent<StoveFuel>() : null;
        if (fuel == null || fuel.inserted || currentFuel >= maxFuel) return;
        if (stove == null) stove = GetComponentInParent<ShipItemStove>();
        fuel.inserted = true;
        fuel.trigger = this;
        currentFuel++;
        item.transform.SetParent(transform.parent, false);
        item.transform.localPosition = transform.localPosition;
        item.transform.localRotation = transform.localRotation;
        if (item.itemRigidbodyC != null) item.itemRigidbodyC.inStove = true;
    }
}

// Firewood: burns 100 health a game hour while in a firebox, heating the stove; burnt out, it is gone.
public class StoveFuel : MonoBehaviour
{
    public bool inserted;
    private float initialFuel = 200f;
    internal StoveFuelTrigger trigger;

    private void Awake()
    {
        ShipItem item = GetComponent<ShipItem>();
        if (item != null && item.health <= 0f) item.health = initialFuel;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!inserted) return;
        ShipItem item = GetComponent<ShipItem>();
        if (item == null) return;
        float hours = Time.deltaTime * Sun.sun.timescale / 3600f;
        item.health -= 100f * hours;
        if (trigger != null && trigger.stove != null) trigger.stove.AddHeat(hours);
        if (item.health > 0f) return;
        item.health = 0f;
        inserted = false;
        if (trigger != null) trigger.currentFuel--;
        item.DestroyItem();
    }
}

// Food that cooks on a cook place: it sits on the place, and heat cooks (and on a smoking place, smokes) it.
public class CookableFood : MonoBehaviour
{
    public float amountCooked;
    public float amountSmoked;
    public float currentHeat;
    private StoveCookTrigger currentCookTrigger;

    public StoveCookTrigger GetCurrentCookTrigger() { return currentCookTrigger; }

    public bool isInTrigger() { return currentCookTrigger != null; }

    public float GetCurrentHeat() { return currentHeat; }

    public virtual void Cook(float heat, bool smoked)
    {
        amountCooked += heat;
        if (smoked) amountSmoked += heat;
        if (heat > 0f) currentHeat = 1f;
    }

    public void InsertIntoCookTrigger(StoveCookTrigger trigger)
    {
        if (trigger == null || trigger.currentFood != null) return;
        if (currentCookTrigger != null) TakeOutOfCooker();
        currentCookTrigger = trigger;
        trigger.currentFood = this;
        transform.SetParent(trigger.stove != null ? trigger.stove.transform : trigger.transform, true);
        ShipItem item = GetComponent<ShipItem>();
        if (item != null && item.itemRigidbodyC != null) item.itemRigidbodyC.inStove = true;
        UpdatePosition();
    }

    public void TakeOutOfCooker()
    {
        if (currentCookTrigger == null) return;
        StoveCookTrigger trigger = currentCookTrigger;
        currentCookTrigger = null;
        if (trigger.currentFood == this) trigger.currentFood = null;
        Transform stove = trigger.stove != null ? trigger.stove.transform : trigger.transform;
        transform.SetParent(stove.parent, true);
        ShipItem item = GetComponent<ShipItem>();
        if (item != null && item.itemRigidbodyC != null) item.itemRigidbodyC.inStove = false;
    }

    // Seated on its place, facing the way the place faces.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void UpdatePosition()
    {
        if (currentCookTrigger == null) return;
        transform.SetPositionAndRotation(currentCookTrigger.transform.position, currentCookTrigger.transform.rotation);
    }

    // Cools over ten game minutes; follows its place while on one.
    private void Update()
    {
        currentHeat = Mathf.Max(0f, currentHeat - Time.deltaTime * Sun.sun.timescale / 600f);
        if (currentCookTrigger != null) UpdatePosition();
    }
}

// A soup pot's cooking: heat turns its uncooked food into soup.
public class CookableFoodSoup : CookableFood
{
    public override void Cook(float heat, bool smoked)
    {
        base.Cook(heat, smoked);
        ShipItemSoup soup = GetComponent<ShipItemSoup>();
        if (soup == null || soup.currentWater <= 0f) return;
        float done = Mathf.Min(soup.currentUncookedEnergy, heat * 20f);
        soup.currentUncookedEnergy -= done;
        soup.currentEnergy += done;
    }

    // A pot sits upright on its place, turned only about the vertical.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdatePosition()
    {
        StoveCookTrigger place = GetCurrentCookTrigger();
        if (place == null) return;
        transform.SetPositionAndRotation(place.transform.position, Quaternion.Euler(0f, place.transform.eulerAngles.y, 0f));
    }
}

public class CookableFoodKettle : CookableFood { }
