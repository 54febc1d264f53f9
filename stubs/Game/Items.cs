// Stands in for the game's items: ship items and their kinds, goods, crates with their inventories.
using System.Collections.Generic;
using UnityEngine;

public class ShipItem : MonoBehaviour
{
    public float amount, health = 1f, mass = 1f;
    public int value;
    public bool sold;
    public float holdDistance = 1.5f, inventoryScale = 1f;
    private int inventorySlot = -1;
    private Transform currentlyStayedEmbarkCol;
    private ItemRigidbody itemRigidbody;

    public int GetCurrentInventorySlot() => inventorySlot;

    public ItemRigidbody GetItemRigidbody()
    {
        if (!itemRigidbody) itemRigidbody = GetComponent<ItemRigidbody>();
        return itemRigidbody;
    }

    // The item steps off the boat it lay on.
    private void ExitBoat()
    {
        currentlyStayedEmbarkCol = null;
    }

    public void DestroyItem()
    {
        var saveable = GetComponent<SaveablePrefab>();
        if (saveable && SaveLoadManager.instance) SaveLoadManager.instance.GetCurrentPrefabs().Remove(saveable);
        Destroy(gameObject);
    }
}

// A crate of goods: so many of its contained prefab; a crate's inventory (CrateInventory) holds items put into it.
public class ShipItemCrate : ShipItem
{
    public bool smokedFood;
    private GameObject containedPrefab;

    internal void Fill(GameObject prefab) { containedPrefab = prefab; }
    public GameObject GetContainedPrefab() => containedPrefab;
}

public class ShipItemBottle : MonoBehaviour { }
public class ShipItemSalt : MonoBehaviour { }
public class ShipItemTea : MonoBehaviour { }

public class ShipItemSoup : MonoBehaviour
{
    public float currentEnergy, currentUncookedEnergy, currentWater;
}

public class ItemRigidbody : MonoBehaviour
{
    public bool attached, disableCol, inStove;
}

// A trade good; it may be spoken for by a mission.
public class Good : MonoBehaviour
{
    public object assignedMission;
    public object GetAssignedMission() => assignedMission;
}

// The items standing in a crate: put in, they leave the world and ride in the crate; taken out, they lie beside it.
public class CrateInventory : MonoBehaviour
{
    public readonly List<ShipItem> items = new List<ShipItem>();

    public void InsertItem(ShipItem item)
    {
        if (!item || items.Contains(item)) return;
        var crate = GetComponent<SaveablePrefab>();
        var saveable = item.GetComponent<SaveablePrefab>();
        if (crate && saveable)
        {
            saveable.currentCrateId = crate.instanceId;
            saveable.SetParentObject(crate.GetParentObject());
        }
        items.Add(item);
        item.transform.SetParent(transform, true);
        item.gameObject.SetActive(false);
    }

    public void WithdrawItem(ShipItem item)
    {
        if (!item || !items.Remove(item)) return;
        var saveable = item.GetComponent<SaveablePrefab>();
        if (saveable)
        {
            saveable.currentCrateId = 0;
            saveable.SetParentObject(GetComponent<SaveablePrefab>() ? GetComponent<SaveablePrefab>().GetParentObject() : 0);
        }
        item.transform.position = transform.position + Vector3.up;
        item.gameObject.SetActive(true);
    }

    // An item spawned with a crate id goes back into that crate when it is in the world.
    internal static void PutBack(SaveablePrefab p, List<SaveablePrefab> all)
    {
        if (!p || p.currentCrateId == 0 || p.currentCrateId == p.instanceId) return;
        foreach (var c in all)
        {
            if (!c || c.instanceId != p.currentCrateId) continue;
            var inventory = c.GetComponent<CrateInventory>();
            var item = p.GetComponent<ShipItem>();
            if (inventory && item && !inventory.items.Contains(item)) inventory.InsertItem(item);
            return;
        }
    }
}

public class CrateInventoryUI : MonoBehaviour
{
    public static CrateInventoryUI instance;
    private Transform localPosTracker;

    private void Awake()
    {
        instance = this;
        localPosTracker = new GameObject("crate UI position tracker").transform;
    }
}
