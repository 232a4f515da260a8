// Stand-in for the game's own types (Assembly-CSharp): pointers, buttons, items and their physics bodies, hooks and shops.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GoPointerButton : MonoBehaviour
{
    public string description;
    public string lookText;
    public bool unclickable;

    public virtual void OnActivate(GoPointer activatingPointer) { }

    public virtual bool OnItemClick(PickupableItem heldItem) { return false; }
}

public class PickupableItem : GoPointerButton
{
    public GoPointer held;

    public virtual bool AllowOnItemClick(GoPointerButton lookedAtButton) { return true; }
}

// The player's hand: what it holds, and its clicks: with an empty hand a button is activated; with an item, the
// item is clicked on the button (if the item allows it) and let go when the button takes it.
public class GoPointer : MonoBehaviour
{
    private PickupableItem heldItem;

    public PickupableItem GetHeldItem() { return heldItem; }

    public void Click(GoPointerButton button)
    {
        if (button == null || button.unclickable) return;
        if (heldItem == null) { button.OnActivate(this); return; }
        if (!heldItem.AllowOnItemClick(button) || !button.OnItemClick(heldItem)) return;
        heldItem.held = null;
        heldItem = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PickUpItem(PickupableItem item)
    {
        if (item == null || heldItem != null) return;
        CookableFood food = item.GetComponent<CookableFood>();
        if (food != null && food.isInTrigger()) food.TakeOutOfCooker();
        heldItem = item;
        item.held = this;
    }

    public void DropItem()
    {
        PickupableItem item = heldItem;
        if (item == null) return;
        heldItem = null;
        item.held = null;
        ShipItem ship = item as ShipItem;
        if (ship != null) ship.OnDrop();
    }
}

public class ShipItem : PickupableItem
{
    public bool sold = true;
    public bool nailed;
    public bool big;
    public Transform currentActualBoat;
    public float health;
    public float amount;
    public int value;
    public float mass = 1f;
    public float holdDistance = 1f;
    public float furniturePlaceHeight;
    public ItemRigidbody itemRigidbodyC;

    // Every item gets its physics body beside it, under the same parent.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        GameObject body = new GameObject(name + " (body)");
        body.transform.SetParent(transform.parent, false);
        body.transform.SetPositionAndRotation(transform.position, transform.rotation);
        body.AddComponent<Rigidbody>().mass = mass;
        itemRigidbodyC = body.AddComponent<ItemRigidbody>();
        itemRigidbodyC.item = this;
        UpdateLookText();
    }

    private void OnDestroy()
    {
        if (itemRigidbodyC != null) Destroy(itemRigidbodyC.gameObject);
    }

    public ItemRigidbody GetItemRigidbody() { return itemRigidbodyC; }

    public virtual void UpdateLookText() { description = name; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDrop()
    {
        if (itemRigidbodyC != null) itemRigidbodyC.ForceRigidbodyToWalkCol();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyItem()
    {
        SaveablePrefab saveable = GetComponent<SaveablePrefab>();
        if (saveable != null) saveable.Unregister();
        Destroy(gameObject);
    }
}

// The body that carries an item's physics, kept apart from the item.
public class ItemRigidbody : MonoBehaviour
{
    internal ShipItem item;
    public bool inStove;
    public bool debugForceKinematic;
    public Transform inventorySlot;

    public Rigidbody GetBody() { return GetComponent<Rigidbody>(); }

    public Transform GetCurrentInventorySlot() { return inventorySlot; }

    private void Update()
    {
        Rigidbody body = GetBody();
        if (body != null) body.isKinematic = debugForceKinematic || inStove || (item != null && item.held != null);
    }

    // Brings the body back onto the item.
    public void ForceRigidbodyToWalkCol()
    {
        if (item == null) return;
        transform.SetPositionAndRotation(item.transform.position, item.transform.rotation);
        Rigidbody body = GetBody();
        if (body == null) return;
        body.position = item.transform.position;
        body.rotation = item.transform.rotation;
        body.velocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;
    }

    // The item's own mass and what it holds, a unit of liquid at a tenth.
    public void UpdateMass()
    {
        Rigidbody body = GetBody();
        if (body == null || item == null) return;
        ShipItemSoup soup = item as ShipItemSoup;
        float liquid = soup != null ? soup.currentWater : item is ShipItemBottle ? item.health : 0f;
        body.mass = item.mass + liquid * 0.1f;
    }
}

// An item that hangs from a hook, held at the hook every frame.
public class HangableItem : MonoBehaviour
{
    private Collider currentHook;

    public void Hang(Collider hook) { currentHook = hook; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (currentHook == null) return;
        transform.SetPositionAndRotation(currentHook.transform.position, currentHook.transform.rotation);
    }
}

// A shop spot: puts an unsold copy of its item out, under itself.
public class ShopItemSpawner : MonoBehaviour
{
    public GameObject itemPrefab;
    public float priceMult = 1f;
    public bool availableAtNight;

    private void Start()
    {
        if (itemPrefab == null) return;
        GameObject copy = Instantiate(itemPrefab, transform);
        copy.transform.SetPositionAndRotation(transform.position, transform.rotation);
        ShipItem item = copy.GetComponent<ShipItem>();
        if (item == null) return;
        item.sold = false;
        if (item.itemRigidbodyC != null) item.itemRigidbodyC.ForceRigidbodyToWalkCol();
    }
}

// A shop's trigger volume (its box colliders).
public class ShopArea : MonoBehaviour { }
