// Stands in for the game's saving and loading: the save manager's registry, the save file, game state and the start menu.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;
using UnityEngine.SceneManagement;

[Serializable]
public struct SerializableVector3
{
    public float x, y, z;
    public SerializableVector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static implicit operator Vector3(SerializableVector3 v) => new Vector3(v.x, v.y, v.z);
    public static implicit operator SerializableVector3(Vector3 v) => new SerializableVector3(v.x, v.y, v.z);
}

[Serializable]
public struct SerializableQuaternion
{
    public float x, y, z, w;
    public SerializableQuaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static implicit operator Quaternion(SerializableQuaternion q) =>
        q.x == 0f && q.y == 0f && q.z == 0f && q.w == 0f ? Quaternion.identity : new Quaternion(q.x, q.y, q.z, q.w);
    public static implicit operator SerializableQuaternion(Quaternion q) => new SerializableQuaternion(q.x, q.y, q.z, q.w);
}

// One registered object's saved state.
[Serializable]
public class SaveObjectData
{
    public SerializableVector3 position;
    public SerializableQuaternion rotation, sinkRotation;
    public int sceneIndex;
    public bool extraSetting;
    public float extraValue, extraValue1, extraValue2;
    public byte[] texture;
    public BoatCustomizationData customization;

    public SaveObjectData(Vector3 position, Quaternion rotation, Quaternion sinkRotation, int sceneIndex, bool extraSetting,
        float extraValue, float extraValue1, float extraValue2, byte[] texture, BoatCustomizationData customization)
    {
        this.position = position; this.rotation = rotation; this.sinkRotation = sinkRotation; this.sceneIndex = sceneIndex;
        this.extraSetting = extraSetting; this.extraValue = extraValue; this.extraValue1 = extraValue1; this.extraValue2 = extraValue2;
        this.texture = texture; this.customization = customization;
    }
}

// One item's saved state: position local to its parent object (world, less the origin offset, without one), rotation in the world.
[Serializable]
public class SavePrefabData
{
    public int prefabIndex, instanceId, parentObject, crateId;
    public SerializableVector3 position;
    public SerializableQuaternion rotation;
    public float itemAmount, itemHealth;
    public bool sold;
}

// What the save file holds.
[Serializable]
public class SaveFileData
{
    public SaveObjectData[] objects;
    public SavePrefabData[] prefabs;
    public Dictionary<int, SavePrefabData[]> cachedItems = new Dictionary<int, SavePrefabData[]>();
    public Dictionary<string, string> modData;
    public int day, nextInstanceId;
    public float globalTime;
    public int[] currency;
}

public static class GameState
{
    public static Dictionary<string, string> modData = new Dictionary<string, string>();
    public static bool playing, currentlyLoading, justStarted, recovering, sleeping, waitingForShift;
    public static bool inPortMissionList, inCursorMenu, loadingBoatLocalItems;
    public static int day;
    public static Shipyard currentShipyard;
    public static Transform currentBoat, lastBoat, lastOwnedBoat;
}

public class SaveLoadManager : MonoBehaviour
{
    public static SaveLoadManager instance;
    // Where the save is written; set by the world's builder.
    public static string savePath = Path.Combine("saves", "slot0.save");

    private SaveableObject[] currentObjects;
    private List<SaveablePrefab> currentPrefabs = new List<SaveablePrefab>();
    private bool busy;
    private int nextInstanceId = 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        currentObjects = new SaveableObject[1000];
        foreach (var s in Resources.FindObjectsOfTypeAll<SaveableObject>())
            if (s && s.gameObject.scene == gameObject.scene && s.gameObject.activeInHierarchy) Register(s);
    }

    internal void Register(SaveableObject s)
    {
        if (s.sceneIndex > 0 && s.sceneIndex < currentObjects.Length) currentObjects[s.sceneIndex] = s;
    }

    public SaveableObject[] GetCurrentObjects() => currentObjects;
    public List<SaveablePrefab> GetCurrentPrefabs() => currentPrefabs;
    public SaveableObject GetObject(int index) => index >= 0 && index < currentObjects.Length ? currentObjects[index] : null;
    internal int NewInstanceId() => nextInstanceId++;
    public bool IsBusy => busy;

    public void SaveGame()
    {
        if (!busy && !GameState.currentlyLoading) StartCoroutine(DoSaveGame());
    }

    private IEnumerator DoSaveGame()
    {
        busy = true;
        yield return null;
        if (GameState.modData == null) GameState.modData = new Dictionary<string, string>();
        SaveModData();
        var offset = FloatingOriginManager.instance ? FloatingOriginManager.instance.outCurrentOffset : Vector3.zero;
        var file = new SaveFileData
        {
            modData = new Dictionary<string, string>(GameState.modData),
            day = GameState.day, globalTime = Sun.sun ? Sun.sun.globalTime : 0f,
            currency = (int[])PlayerGold.currency.Clone(), nextInstanceId = nextInstanceId,
        };
        var objects = new List<SaveObjectData>();
        foreach (var s in currentObjects)
        {
            if (!s) continue;
            objects.Add(s.Capture(offset));
            if (s.localItems && s.localItems.HasLocalItems()) file.cachedItems[s.sceneIndex] = s.localItems.GetCachedItems().ToArray();
        }
        var prefabs = new List<SavePrefabData>();
        foreach (var p in currentPrefabs) if (p) prefabs.Add(p.PrepareSaveData());
        file.objects = objects.ToArray();
        file.prefabs = prefabs.ToArray();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(savePath)));
        using (var stream = File.Create(savePath)) new BinaryFormatter().Serialize(stream, file);
        Debug.Log("Game saved: " + objects.Count + " objects, " + prefabs.Count + " items.");
        yield return null;
        busy = false;
    }

    // Other mods write their entries into GameState.modData here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SaveModData() { }

    // Other mods read their entries from GameState.modData here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LoadModData() { }

    // Loads the save file (a fresh game when there is none): the scene is loaded anew, then the saved state is applied.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGame()
    {
        SaveFileData file = null;
        if (File.Exists(savePath))
            using (var stream = File.OpenRead(savePath)) file = (SaveFileData)new BinaryFormatter().Deserialize(stream);
        GameState.currentlyLoading = true;
        GameState.playing = false;
        World.LoadScene();
        instance.StartCoroutine(instance.ApplySave(file));
    }

    private IEnumerator ApplySave(SaveFileData file)
    {
        yield return null; // the scene's Start calls (the prefab directory) run first
        GameState.modData = file?.modData ?? new Dictionary<string, string>();
        if (file != null)
        {
            var offset = FloatingOriginManager.instance ? FloatingOriginManager.instance.outCurrentOffset : Vector3.zero;
            GameState.day = file.day;
            if (Sun.sun) Sun.sun.globalTime = file.globalTime;
            PlayerGold.currency = (int[])file.currency.Clone();
            nextInstanceId = Math.Max(nextInstanceId, file.nextInstanceId);
            foreach (var d in file.objects)
            {
                var s = GetObject(d.sceneIndex);
                if (s) s.Load(d);
            }
            foreach (var pair in file.cachedItems)
            {
                var s = GetObject(pair.Key);
                if (s && s.localItems) foreach (var d in pair.Value) s.localItems.AddCachedItemFromSaveData(d);
            }
            foreach (var p in currentPrefabs.ToArray()) if (p) Destroy(p.gameObject);
            currentPrefabs.Clear();
            var spawned = new List<SaveablePrefab>();
            foreach (var d in file.prefabs)
            {
                var p = SaveablePrefab.Spawn(d, offset);
                if (p) spawned.Add(p);
            }
            foreach (var p in spawned) CrateInventory.PutBack(p, currentPrefabs);
            Debug.Log("Game loaded: " + file.objects.Length + " objects, " + spawned.Count + " items.");
        }
        LoadModData();
        GameState.currentlyLoading = false;
        GameState.playing = true;
        GameState.justStarted = true;
        yield return EndStart();
    }

    // The game counts as just started for its first moments of play.
    internal IEnumerator EndStart()
    {
        yield return new WaitForSeconds(0.5f);
        GameState.justStarted = false;
    }
}

// A saved object of the scene (a ship, an anchor), known by its scene index.
public class SaveableObject : MonoBehaviour
{
    public int sceneIndex;
    public bool extraSetting;
    public float extraValue, extraValue1, extraValue2;
    public Texture2D extraTexture;
    public Anchor anchor;
    public BoatDamage damage;
    public SaveableBoatCustomization customization;
    public BoatLocalItems localItems;

    private void Awake()
    {
        if (SaveLoadManager.instance) SaveLoadManager.instance.Register(this);
    }

    internal SaveObjectData Capture(Vector3 offset)
    {
        var sink = Quaternion.identity;
        if (damage)
        {
            extraValue = damage.waterLevel; extraValue1 = damage.hullDamage; extraValue2 = damage.oakum;
            sink = damage.GetSinkRotation();
        }
        if (anchor) { extraSetting = anchor.IsSet(); extraValue = anchor.GetRopeLength(); }
        return new SaveObjectData(transform.position - offset, transform.rotation, sink, sceneIndex, extraSetting,
            extraValue, extraValue1, extraValue2, extraTexture ? ImageConversion.EncodeToPNG(extraTexture) : null,
            customization ? customization.GetData() : null);
    }

    public void Load(SaveObjectData data)
    {
        var offset = FloatingOriginManager.instance ? FloatingOriginManager.instance.outCurrentOffset : Vector3.zero;
        transform.SetPositionAndRotation((Vector3)data.position + offset, data.rotation);
        var body = GetComponent<Rigidbody>();
        if (body) { body.position = transform.position; body.rotation = transform.rotation; }
        extraSetting = data.extraSetting;
        extraValue = data.extraValue; extraValue1 = data.extraValue1; extraValue2 = data.extraValue2;
        if (damage) { damage.waterLevel = extraValue; damage.hullDamage = extraValue1; damage.oakum = extraValue2; }
        if (anchor) anchor.Load(extraSetting, extraValue);
        if (customization && data.customization != null) customization.LoadData(data.customization);
        var boat = GetComponent<PurchasableBoat>();
        if (boat) boat.SetOwned(extraSetting);
    }
}

// An item of the world that is saved: its prefab, its own instance id, the object it lies on and the crate it stands in.
public class SaveablePrefab : MonoBehaviour
{
    public int prefabIndex;
    public int instanceId;
    public int currentCrateId;
    private int parentObject;

    public int GetParentObject() => parentObject;

    // The item lies on a saved object (a ship): it rides along with it; 0 or -1 is the world.
    public void SetParentObject(int index)
    {
        parentObject = index;
        var owner = index > 0 && SaveLoadManager.instance ? SaveLoadManager.instance.GetObject(index) : null;
        transform.SetParent(owner ? owner.transform : (Refs.shiftingWorld ? Refs.shiftingWorld : null), true);
    }

    public void RegisterToSave()
    {
        var manager = SaveLoadManager.instance;
        instanceId = manager.NewInstanceId();
        if (!manager.GetCurrentPrefabs().Contains(this)) manager.GetCurrentPrefabs().Add(this);
    }

    private void OnDestroy()
    {
        if (SaveLoadManager.instance) SaveLoadManager.instance.GetCurrentPrefabs().Remove(this);
    }

    public SavePrefabData PrepareSaveData()
    {
        var item = GetComponent<ShipItem>();
        var owner = parentObject > 0 && SaveLoadManager.instance ? SaveLoadManager.instance.GetObject(parentObject) : null;
        var offset = FloatingOriginManager.instance ? FloatingOriginManager.instance.outCurrentOffset : Vector3.zero;
        return new SavePrefabData
        {
            prefabIndex = prefabIndex, instanceId = instanceId, parentObject = parentObject, crateId = currentCrateId,
            position = owner ? owner.transform.InverseTransformPoint(transform.position) : transform.position - offset,
            rotation = transform.rotation,
            itemAmount = item ? item.amount : 0f, itemHealth = item ? item.health : 0f, sold = item && item.sold,
        };
    }

    // Spawns a saved item from the prefab directory with its id, parent and crate, registered to save.
    internal static SaveablePrefab Spawn(SavePrefabData d, Vector3 offset)
    {
        var dir = PrefabsDirectory.instance;
        var prefab = dir && d.prefabIndex >= 0 && d.prefabIndex < dir.directory.Length ? dir.directory[d.prefabIndex] : null;
        if (!prefab) { Debug.LogWarning("No prefab " + d.prefabIndex + " for item " + d.instanceId); return null; }
        var owner = d.parentObject > 0 ? SaveLoadManager.instance.GetObject(d.parentObject) : null;
        var position = owner ? owner.transform.TransformPoint(d.position) : (Vector3)d.position + offset;
        var go = Instantiate(prefab, position, d.rotation);
        go.name = prefab.name;
        var p = go.GetComponent<SaveablePrefab>();
        p.prefabIndex = d.prefabIndex;
        p.instanceId = d.instanceId;
        p.currentCrateId = d.crateId;
        p.SetParentObject(d.parentObject);
        var item = go.GetComponent<ShipItem>();
        if (item) { item.amount = d.itemAmount; item.health = d.itemHealth; item.sold = d.sold; }
        go.SetActive(true);
        SaveLoadManager.instance.GetCurrentPrefabs().Add(p);
        return p;
    }
}

// The game's prefabs by index; its Start registers each prefab's index.
public class PrefabsDirectory : MonoBehaviour
{
    public static PrefabsDirectory instance;
    public GameObject[] directory = new GameObject[0];

    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        for (int i = 0; i < directory.Length; i++)
        {
            var p = directory[i] ? directory[i].GetComponent<SaveablePrefab>() : null;
            if (p) p.prefabIndex = i;
        }
    }
}

// The start and pause menu: a new game, and Escape opening the pause menu.
public class StartMenu : MonoBehaviour
{
    public static StartMenu instance;
    public bool paused;

    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (!GameState.playing || !GameInput.GetKeyDown(KeyCode.Escape)) return;
        paused = !paused;
        if (paused && MissionListUI.instance) MissionListUI.instance.DisablePortMissionUI();
        Debug.Log(paused ? "[pause menu open]" : "[pause menu closed]");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartNewGame()
    {
        GameState.currentlyLoading = true;
        GameState.playing = false;
        GameState.modData = new Dictionary<string, string>();
        GameState.day = 0;
        World.LoadScene();
        GameState.currentlyLoading = false;
        GameState.playing = true;
        GameState.justStarted = true;
        SaveLoadManager.instance.StartCoroutine(SaveLoadManager.instance.EndStart());
    }
}
