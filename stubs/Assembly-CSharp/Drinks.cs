// Stand-in for the game's own types (Assembly-CSharp): soup pots, bottles and mugs, the liquids and the player's needs.
using System.Runtime.CompilerServices;
using UnityEngine;

public static class PlayerNeeds
{
    public static float food, water, vitamins, protein, alcohol;
}

// A liquid is kept as its index in a bottle's amount.
public static class Liquids
{
    private static readonly string[] names = { "water", "rum", "wine", "beer" };
    private static readonly int[] hydration = { 10, 2, 4, 6 };
    private static readonly int[] alcohol = { 0, 8, 3, 2 };

    private static int Index(float amount)
    {
        int i = Mathf.RoundToInt(amount);
        return i >= 0 && i < names.Length ? i : -1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GetLiquidName(float liquidIndexAsAmount)
    {
        int i = Index(liquidIndexAsAmount);
        return i < 0 ? "unknown liquid" : names[i];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int GetLiquidHydration(float liquidIndexAsAmount)
    {
        int i = Index(liquidIndexAsAmount);
        return i < 0 ? 0 : hydration[i];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int GetLiquidAlcohol(float liquidIndexAsAmount)
    {
        int i = Index(liquidIndexAsAmount);
        return i < 0 ? 0 : alcohol[i];
    }
}

// A pot of soup: its water and what is cooked (or not yet) in it, measured per pot.
public class ShipItemSoup : ShipItem
{
    public float currentWater;
    public float currentEnergy;
    public float currentUncookedEnergy;
    public float currentSpoiled;
    public float currentVitamins;
    public float currentProtein;
    public float currentSalted;
    internal float capacity = 10f;

    public float GetCapacity() { return capacity; }

    public float GetSpoiledPercentage() { return currentWater > 0f ? Mathf.Clamp01(currentSpoiled / currentWater) : 0f; }

    public float GetCurrentCookedPercentage()
    {
        float all = currentEnergy + currentUncookedEnergy;
        return all > 0f ? currentEnergy / all : 0f;
    }

    public override void UpdateLookText()
    {
        description = name + "\n" + (currentWater <= 0f ? "empty"
            : currentWater.ToString("0.#") + " units of " + (currentEnergy + currentUncookedEnergy > 0f ? "soup" : "water"));
    }

    // Two units a second go, with their share of everything in the pot but the spoilage; held, it is drunk.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrinkOrSpill()
    {
        if (currentWater <= 0f) return;
        float taken = Mathf.Min(currentWater, 2f * Time.deltaTime);
        float share = taken / currentWater;
        float energy = currentEnergy * share, vitamins = currentVitamins * share, protein = currentProtein * share;
        currentEnergy -= energy;
        currentUncookedEnergy -= currentUncookedEnergy * share;
        currentVitamins -= vitamins;
        currentProtein -= protein;
        currentSalted -= currentSalted * share;
        currentWater -= taken;
        if (held != null)
        {
            PlayerNeeds.food += energy;
            PlayerNeeds.vitamins += vitamins;
            PlayerNeeds.protein += protein;
            PlayerNeeds.water += taken * Liquids.GetLiquidHydration(0f);
        }
        UpdateLookText();
        if (itemRigidbodyC != null) itemRigidbodyC.UpdateMass();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAltHeld() { DrinkOrSpill(); }

    // Held, a pot may only be set on a stove.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool AllowOnItemClick(GoPointerButton lookedAtButton) { return lookedAtButton is ShipItemStove; }

    // A bottle of water clicked on the pot is poured in, as much as fits.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool OnItemClick(PickupableItem heldItem)
    {
        ShipItemBottle bottle = heldItem != null ? heldItem.GetComponent<ShipItemBottle>() : null;
        if (bottle == null || bottle.health <= 0f || Mathf.RoundToInt(bottle.amount) != 0) return false;
        float poured = Mathf.Min(bottle.health, capacity - currentWater);
        if (poured <= 0f) return false;
        currentWater += poured;
        bottle.health -= poured;
        UpdateLookText();
        bottle.UpdateLookText();
        if (itemRigidbodyC != null) itemRigidbodyC.UpdateMass();
        if (bottle.itemRigidbodyC != null) bottle.itemRigidbodyC.UpdateMass();
        UISoundPlayer.instance.PlayLiquidPourSound();
        return true;
    }
}

// A pot's liquid surface, at its level, and the spill when the pot is tipped.
public class SoupSpill : MonoBehaviour
{
    public Transform liquidMesh;
    public float liquidHeight;
    public ParticleSystem spillParticles;

    private void Update()
    {
        ShipItemSoup soup = GetComponent<ShipItemSoup>();
        if (soup == null) return;
        bool tipped = Vector3.Angle(transform.up, Vector3.up) > 60f && soup.currentWater > 0f;
        if (tipped) soup.DrinkOrSpill();
        if (liquidMesh != null)
        {
            liquidMesh.gameObject.SetActive(soup.currentWater > 0f);
            liquidMesh.localPosition = new Vector3(0f, liquidHeight * Mathf.Clamp01(soup.currentWater / soup.GetCapacity()), 0f);
        }
        if (spillParticles != null)
        {
            ParticleSystem.EmissionModule em = spillParticles.emission;
            em.enabled = tipped;
        }
    }
}

// A bottle or mug: amount is the liquid's index, health how much of it there is.
public class ShipItemBottle : ShipItem
{
    internal float capacity = 1f;

    public float GetCapacity() { return capacity; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateLookText()
    {
        description = name + "\n" + (health <= 0f ? "empty" : health.ToString("0.#") + " units of " + Liquids.GetLiquidName(amount));
    }

    // One unit drunk at a time.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Drink()
    {
        if (health <= 0f) return;
        float sip = Mathf.Min(health, 1f);
        health -= sip;
        PlayerNeeds.water += Liquids.GetLiquidHydration(amount) * sip;
        PlayerNeeds.alcohol += Liquids.GetLiquidAlcohol(amount) * sip;
        UpdateLookText();
        if (itemRigidbodyC != null) itemRigidbodyC.UpdateMass();
    }

    // The bottle in hand is poured into this one, as much as fits, when this one is empty or holds the same.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool OnItemClick(PickupableItem heldItem)
    {
        ShipItemBottle from = heldItem != null ? heldItem.GetComponent<ShipItemBottle>() : null;
        if (from == null || from == this || from.health <= 0f) return false;
        if (health > 0f && Mathf.RoundToInt(amount) != Mathf.RoundToInt(from.amount)) return false;
        float poured = Mathf.Min(from.health, capacity - health);
        if (poured <= 0f) return false;
        amount = from.amount;
        health += poured;
        from.health -= poured;
        UpdateLookText();
        from.UpdateLookText();
        if (itemRigidbodyC != null) itemRigidbodyC.UpdateMass();
        if (from.itemRigidbodyC != null) from.itemRigidbodyC.UpdateMass();
        UISoundPlayer.instance.PlayLiquidPourSound();
        return true;
    }
}
