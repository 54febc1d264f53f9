// Stands in for the game's boats: their parts, anchor and mooring, damage, horizon, mass, cargo cache and the rescue.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PurchasableBoat : MonoBehaviour
{
    public int price;
    public bool isHouse;
    private GameObject purchaseUI;

    internal void Init(int price, GameObject purchaseUI) { this.price = price; this.purchaseUI = purchaseUI; }

    // An owned boat shows no purchase sign.
    internal void SetOwned(bool owned) { if (purchaseUI) purchaseUI.SetActive(!owned); }
}

public class BoatRefs : MonoBehaviour
{
    public Transform boatModel;
    public Mast[] masts;
    public Transform walkCol;
}

// The items a boat carries, packed into a cache while the player is away and spawned again when the player comes near.
public class BoatLocalItems : MonoBehaviour
{
    public const float LoadDistance = 150f;
    private bool itemsLoaded = true;
    private readonly List<SavePrefabData> cachedItems = new List<SavePrefabData>();

    private int Index
    {
        get { var s = GetComponent<SaveableObject>(); return s ? s.sceneIndex : 0; }
    }

    public List<SavePrefabData> GetCachedItems() => cachedItems;
    public bool HasLocalItems() => cachedItems.Count > 0;
    public void SetItemsLoaded(bool loaded) { itemsLoaded = loaded; }

    public void AddCachedItemFromSaveData(SavePrefabData data)
    {
        cachedItems.Add(data);
        itemsLoaded = false;
    }

    private void Update()
    {
        if (itemsLoaded || GameState.currentlyLoading || !Refs.observerMirror) return;
        if (Vector3.Distance(transform.position, Refs.observerMirror.transform.position) < LoadDistance) SpawnCachedItems();
    }

    // Packs the items lying on this boat into the cache and takes them out of the world.
    private void CacheItemsOnOutOfRange()
    {
        int index = Index;
        var manager = SaveLoadManager.instance;
        if (index <= 0 || !manager) return;
        foreach (var p in manager.GetCurrentPrefabs().ToArray())
        {
            if (!p || p.GetParentObject() != index) continue;
            cachedItems.Add(p.PrepareSaveData());
            manager.GetCurrentPrefabs().Remove(p);
            Destroy(p.gameObject);
        }
        itemsLoaded = false;
    }

    // Puts the cached items back into the world, on this boat; items that stood in a crate go back in two frames later.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnCachedItems()
    {
        GameState.loadingBoatLocalItems = true;
        var offset = FloatingOriginManager.instance ? FloatingOriginManager.instance.outCurrentOffset : Vector3.zero;
        var spawned = new List<SaveablePrefab>();
        foreach (var d in cachedItems)
        {
            if (d == null) continue;
            d.parentObject = Index;
            var p = SaveablePrefab.Spawn(d, offset);
            if (p) spawned.Add(p);
        }
        cachedItems.Clear();
        itemsLoaded = true;
        GameState.loadingBoatLocalItems = false;
        if (spawned.Count > 0 && isActiveAndEnabled) StartCoroutine(IntoCrates(spawned));
    }

    private IEnumerator IntoCrates(List<SaveablePrefab> spawned)
    {
        yield return null;
        yield return null;
        foreach (var p in spawned) if (p) CrateInventory.PutBack(p, SaveLoadManager.instance.GetCurrentPrefabs());
    }
}

public class BoatMooringRopes : MonoBehaviour
{
    public Anchor anchor;
    public Transform mooringFront, mooringBack;
    public PickupableBoatMooringRope[] ropes;
    private RopeControllerAnchor anchorController;

    internal void Init(Anchor anchor, PickupableBoatMooringRope[] ropes, RopeControllerAnchor controller)
    {
        this.anchor = anchor; this.ropes = ropes; anchorController = controller;
    }

    public RopeControllerAnchor GetAnchorController() => anchorController;

    public void UnmoorAllRopes()
    {
        if (ropes != null) foreach (var r in ropes) if (r) r.Unmoor();
    }
}

public class PickupableBoatMooringRope : MonoBehaviour
{
    public Transform mooredTo;
    public bool IsMoored() => mooredTo;
    internal void Unmoor() { mooredTo = null; }
}

public class GPButtonDockMooring : GoPointerButton { }

public class Anchor : MonoBehaviour
{
    private bool set;
    private float ropeLength = 10f;

    public bool IsSet() => set;
    public float GetRopeLength() => ropeLength;
    internal void Load(bool isSet, float length) { set = isSet; ropeLength = length; }

    private void ReleaseAnchor()
    {
        set = false;
        var body = GetComponent<Rigidbody>();
        if (body) body.isKinematic = false;
    }
}

public class RopeControllerAnchor : MonoBehaviour
{
    public float currentLength;
    public void ResetAnchor() { currentLength = 0f; }
}

public class BoatDamage : MonoBehaviour
{
    public float waterLevel, hullDamage, oakum;
    public bool sunk;
    public Quaternion GetSinkRotation() => sunk ? Quaternion.Euler(0f, 0f, 30f) : Quaternion.identity;
}

public class BilgePump : MonoBehaviour
{
    public BoatDamage damage;
}

public class BoatEmbarkCollider : MonoBehaviour
{
    public Transform walkCollider;
}

// A boat's horizon: how far the player is; a boat past its fully sunk distance is switched off.
public class BoatHorizon : MonoBehaviour
{
    public float distanceToPlayer;
    public float fullySunkDistance = 3000f;
    private float updateCooldown;

    internal void Tick(float dt)
    {
        updateCooldown -= dt;
        if (updateCooldown > 0f) return;
        updateCooldown = 1f;
        DistanceCheck();
    }

    private void DistanceCheck()
    {
        if (!Refs.observerMirror || !transform.parent) return;
        distanceToPlayer = Vector3.Distance(transform.position, Refs.observerMirror.transform.position);
        bool near = distanceToPlayer < fullySunkDistance;
        var boat = transform.parent.gameObject;
        if (boat.activeSelf != near) boat.SetActive(near);
    }
}

// Runs the horizons' checks from outside the boats, so a switched-off boat comes back when the player nears it.
public class BoatHorizonPerformanceSwitcher : MonoBehaviour
{
    public BoatHorizon[] horizons = new BoatHorizon[0];

    private void Update()
    {
        foreach (var h in horizons) if (h) h.Tick(Time.deltaTime);
    }
}

public class BoatMass : MonoBehaviour
{
    private float selfMass;
    private float partsMass;

    internal void Init(float self) { selfMass = self; }

    private float GetSailMass(Sail sail) => sail ? sail.mass : 0f;
}

public class BoatCustomParts : MonoBehaviour
{
    public List<BoatPart> availableParts = new List<BoatPart>();
}

// A customisable part with its options; one option is active.
public class BoatPart : MonoBehaviour
{
    public BoatPartOption[] partOptions = new BoatPartOption[0];
    public int activeOption;

    public BoatPartOption GetActiveOption() => activeOption >= 0 && activeOption < partOptions.Length ? partOptions[activeOption] : null;

    internal void Select(int option)
    {
        activeOption = option;
        for (int i = 0; i < partOptions.Length; i++) if (partOptions[i]) partOptions[i].gameObject.SetActive(i == option);
    }
}

public class BoatPartOption : MonoBehaviour
{
    public float mass;
}

public class Mast : MonoBehaviour
{
    public GameObject[] sails = new GameObject[0];
}

public class Sail : MonoBehaviour
{
    public float mass = 40f;
}

public class JibAngleMaster : MonoBehaviour
{
    public Quaternion restingRot;
    public void ResetHingeRestingRot() { restingRot = transform.localRotation; }
}

[Serializable]
public class BoatCustomizationData
{
    public int[] partOptions;
}

// A boat's chosen parts, saved with it.
public class SaveableBoatCustomization : MonoBehaviour
{
    public BoatCustomizationData GetData()
    {
        var parts = GetComponent<BoatCustomParts>();
        var data = new BoatCustomizationData { partOptions = new int[parts ? parts.availableParts.Count : 0] };
        for (int i = 0; i < data.partOptions.Length; i++) data.partOptions[i] = parts.availableParts[i] ? parts.availableParts[i].activeOption : 0;
        return data;
    }

    public void LoadData(BoatCustomizationData data)
    {
        var parts = GetComponent<BoatCustomParts>();
        if (!parts || data?.partOptions == null) return;
        for (int i = 0; i < data.partOptions.Length && i < parts.availableParts.Count; i++)
            if (parts.availableParts[i]) parts.availableParts[i].Select(data.partOptions[i]);
    }
}

public class BoatCustomColors : MonoBehaviour
{
    public Material paintedHull;
    public Material paintedTrim;
}

// A boat's body as the floating origin shifts it: the momentum it had is kept while shifting.
public class ShiftingRigidbody : MonoBehaviour
{
    private bool shifting;
    private Vector3 keptVelocity;

    public bool IsShifting() => shifting;

    public void RestoreMomentum()
    {
        shifting = false;
        var body = GetComponent<Rigidbody>();
        if (body && !body.isKinematic) body.velocity = keptVelocity;
    }
}

namespace Crest
{
    public class BoatProbes : MonoBehaviour
    {
        public bool dontUpdateVelocity;
    }
}

public class BoatCamera : MonoBehaviour
{
    public static BoatCamera instance;
    private Transform[] splashAnimSets = new Transform[0];
    public bool on;

    private void Awake() { instance = this; }
    public void SwitchOff() { on = false; }
    internal void SwitchOn() { on = true; }
}

public class InteriorEffectsTrigger : MonoBehaviour { }

// The rescue: the player is brought to the closest boat of theirs, else to the nearest port.
public class Recovery : MonoBehaviour
{
    public static Recovery instance;
    private static bool boatRecovered;

    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RecoverPlayer()
    {
        GameState.recovering = true;
        boatRecovered = false;
        var player = Refs.observerMirror ? Refs.observerMirror.transform : null;
        var boat = FindClosestBoat();
        if (player && boat)
        {
            player.position = boat.position + Vector3.up * 3f;
            NotificationUi.Show("You were rescued\nto your boat.");
        }
        else if (player)
        {
            Port nearest = null;
            foreach (var p in Port.ports ?? new Port[0])
                if (p && p.portIndex != 7 && (!nearest || Vector3.Distance(p.transform.position, player.position) < Vector3.Distance(nearest.transform.position, player.position))) nearest = p;
            if (nearest) player.position = nearest.transform.position + Vector3.up * 2f;
            NotificationUi.Show(boatRecovered ? "You were rescued\nwithout a boat." : "You were rescued\nto the nearest port.");
        }
        GameState.recovering = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Transform FindClosestBoat()
    {
        var last = GameState.lastOwnedBoat;
        if (last) return last;
        Transform best = null;
        float bestDistance = float.MaxValue;
        var all = SaveLoadManager.instance ? SaveLoadManager.instance.GetCurrentObjects() : null;
        if (all == null || !Refs.observerMirror) return null;
        foreach (var s in all)
        {
            if (!s || !s.extraSetting || !s.GetComponent<BoatRefs>()) continue;
            float d = Vector3.Distance(s.transform.position, Refs.observerMirror.transform.position);
            if (d < bestDistance) { bestDistance = d; best = s.transform; }
        }
        return best;
    }
}
