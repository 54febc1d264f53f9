// Stands in for the game's scene: lays out what it holds for these jobs, and plays the player's part (walk, click, sail, save, load, sleep).
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

public static class World
{
    // name, port index, world x and z, region (currency), local map
    private static readonly (string name, int index, float x, float z, int region, LocalMap map)[] PortTable =
    {
        ("Gold Rock City", 0, 0f, 0f, 0, LocalMap.Alankh),
        ("Fort Aestrin", 1, 24404f, -93527f, 2, LocalMap.Medi),
        ("Dragon Cliffs", 2, -59317f, -63120f, 1, LocalMap.Emerald),
        ("Kicia Bay", 3, -68138f, -30657f, 1, LocalMap.Emerald),
        ("Chronos", 4, -125875f, -220713f, 2, LocalMap.None),
        ("Oasis", 5, 11939f, -8946f, 0, LocalMap.Alankh),
        ("Serpent Isle", 6, -54126f, -63547f, 1, LocalMap.Emerald),
        ("Development Port", 7, 30000f, 30000f, 0, LocalMap.None),
        ("Firefly Grotto", 8, 24711f, -95822f, 2, LocalMap.Medi),
    };
    private static readonly string[] ShipyardPorts = { "Gold Rock City", "Fort Aestrin", "Dragon Cliffs", "Kicia Bay", "Chronos" };
    // hull, type, price, length, owned, port it lies at ("" = at sea, off Gold Rock City)
    private static readonly (int hull, string type, int price, float length, bool owned, string port)[] Ships =
    {
        (10, "Dhow", 300, 12f, true, "Gold Rock City"),
        (20, "Sanbuq", 800, 18f, true, ""),
        (30, "Baghlah", 2500, 27.8f, false, "Gold Rock City"),
        (40, "Cog", 1500, 22f, false, "Fort Aestrin"),
        (50, "Brig", 4000, 30f, false, "Fort Aestrin"),
        (70, "Jong", 2200, 26f, false, "Kicia Bay"),
        (80, "Junk", 5000, 35f, false, "Dragon Cliffs"),
        (90, "Kakam", 600, 15f, false, "Dragon Cliffs"),
    };
    // name, value, mass
    private static readonly (string name, int value, float mass)[] Goods =
        { ("logs", 6, 10f), ("lumber", 12, 8f), ("nails", 30, 5f), ("wool", 18, 4f), ("copper", 40, 12f), ("iron", 35, 15f) };
    public static readonly int[] StartingPurse = { 50000, 200000, 300000, 5000000 };

    // Where the save file is written.
    public static string SaveFile { get => SaveLoadManager.savePath; set => SaveLoadManager.savePath = value; }
    public static Transform Player => Refs.observerMirror ? Refs.observerMirror.transform : null;

    private static Material standard, lit, medium, dark;
    private static Font font;

    // ---- the player's part ----

    // Starts the game as a loaded save would (a fresh one when there is no save file).
    public static void Start()
    {
        if (!SaveLoadManager.instance) Build();
        Load();
    }

    public static void Save()
    {
        SaveLoadManager.instance.SaveGame();
        RunWhile(() => SaveLoadManager.instance && SaveLoadManager.instance.IsBusy);
    }

    public static void Load()
    {
        SaveLoadManager.instance.LoadGame();
        RunWhile(() => GameState.currentlyLoading);
    }

    public static void NewGame()
    {
        StartMenu.instance.StartNewGame();
        EngineLoop.Frame();
    }

    // The game's clock moves on (the player sleeps).
    public static void Sleep(float hours) => Sun.Sleep(hours);

    public static void Walk(Vector3 position) { if (Player) Player.position = position; }

    // Walks up to an object: a step in front of it.
    public static bool WalkTo(string path)
    {
        var target = Find(path);
        if (!target) return false;
        Walk(target.transform.position + new Vector3(0f, 0f, -1.5f));
        return true;
    }

    // The pointer on the clickable object at that hierarchy path.
    public static bool Click(string path)
    {
        var go = Find(path);
        if (!go || !go.activeInHierarchy) return false;
        foreach (var button in go.GetComponents<GoPointerButton>())
            if (button && button.enabled) { button.OnActivate(); return true; }
        return false;
    }

    // A bought good of that name set down at a place.
    public static ShipItem Give(string good, Vector3 position)
    {
        var dir = PrefabsDirectory.instance;
        int index = Array.FindIndex(dir.directory, p => p && p.name == good);
        if (index < 0) return null;
        var go = Object.Instantiate(dir.directory[index], position, Quaternion.identity);
        go.name = good;
        go.GetComponent<SaveablePrefab>().prefabIndex = index;
        var item = go.GetComponent<ShipItem>();
        item.sold = true;
        go.GetComponent<SaveablePrefab>().SetParentObject(-1);
        go.SetActive(true);
        go.GetComponent<SaveablePrefab>().RegisterToSave();
        return item;
    }

    // An object by its hierarchy path from a root, inactive ones included.
    public static GameObject Find(string path)
    {
        int slash = path.IndexOf('/');
        string first = slash < 0 ? path : path.Substring(0, slash);
        foreach (var t in Resources.FindObjectsOfTypeAll<Transform>())
        {
            if (!t || t.parent || !t.gameObject.scene.IsValid() || t.name != first) continue;
            var found = slash < 0 ? t : t.Find(path.Substring(slash + 1));
            if (found) return found.gameObject;
        }
        return null;
    }

    // What a player reads: the open board or shipyard menu, the notification shown, the purse.
    public static string Screen()
    {
        var text = new StringBuilder();
        var board = Find("mission board/Shipwright board");
        if (board && board.activeInHierarchy) Texts(text, "board", board);
        var menu = Find("shipyard UI/UI");
        if (menu && menu.activeInHierarchy) Texts(text, "shipyard menu", menu);
        if (NotificationUi.instance && NotificationUi.instance.shownText.Length > 0)
            text.AppendLine("[notification] " + NotificationUi.instance.shownText.Replace("\n", " / "));
        text.AppendLine("[purse] " + string.Join(", ", PlayerGold.currency));
        if (Sun.sun) text.AppendLine("[clock] day " + GameState.day + ", " + Sun.sun.globalTime.ToString("F1") + " h");
        return text.ToString();
    }

    private static void Texts(StringBuilder text, string what, GameObject root)
    {
        text.AppendLine("[" + what + "]");
        foreach (var mesh in root.GetComponentsInChildren<TextMesh>())
            if (!string.IsNullOrEmpty(mesh.text)) text.AppendLine("  " + Path(mesh.transform) + ": " + mesh.text.Replace("\n", " / "));
    }

    public static string Path(Transform t) => t.parent ? Path(t.parent) + "/" + t.name : t.name;

    public static void RunWhile(Func<bool> going, float maxSeconds = 120f)
    {
        for (float t = 0f; going() && t < maxSeconds; t += EngineLoop.Step) EngineLoop.Frame();
    }

    // ---- the scene ----

    // The scene laid out anew and loaded, so sceneLoaded runs for it.
    internal static void LoadScene()
    {
        Build();
        SceneManager.LoadScene(SceneManager.GetActiveScene().name);
    }

    // Lays out the scene, replacing what the active scene held.
    public static void Build()
    {
        var scene = SceneManager.GetActiveScene();
        foreach (var t in Resources.FindObjectsOfTypeAll<Transform>())
            if (t && !t.parent && t.gameObject.scene == scene) Object.DestroyImmediate(t.gameObject);
        GameState.currentShipyard = null;
        GameState.currentBoat = GameState.lastBoat = GameState.lastOwnedBoat = null;
        GameState.inPortMissionList = GameState.sleeping = GameState.recovering = false;
        GameState.day = 0;
        PlayerGold.currency = (int[])StartingPurse.Clone();

        standard = new Material(Shader.Find("Standard")) { name = "wood" };
        lit = new Material(Shader.Find("Standard")) { name = "notification_UI_Lit" };
        medium = new Material(Shader.Find("Standard")) { name = "notification_UI_Lit Medium" };
        dark = new Material(Shader.Find("Standard")) { name = "notification_UI_Lit Dark" };
        font = new Font("LiberationSerif");

        var world = Node("shifting world", null, Vector3.zero);
        world.AddComponent<FloatingOriginManager>();
        Refs.shiftingWorld = world.transform;
        var game = Node("game", null, Vector3.zero);
        foreach (var type in new[] { typeof(Sun), typeof(CurrencyMarket), typeof(DayLogs), typeof(NotificationUi), typeof(UISoundPlayer),
                     typeof(BoatCamera), typeof(Hints), typeof(CrateInventoryUI), typeof(StartMenu), typeof(InventoryHotkeys), typeof(Recovery) })
            game.AddComponent(type);

        BuildPorts(world.transform);
        var walkCols = Node("walk cols", world.transform, new Vector3(-20000f, 0f, 150000f));
        var horizons = new List<BoatHorizon>();
        var boats = new Dictionary<int, GameObject>();
        for (int i = 0; i < Ships.Length; i++) boats[Ships[i].hull] = BuildShip(i, world.transform, walkCols.transform, horizons);
        Node("boat horizon switcher", null, Vector3.zero).AddComponent<BoatHorizonPerformanceSwitcher>().horizons = horizons.ToArray();
        BuildPrefabs();
        BuildMissionBoard();
        BuildShipyardMenu();

        var player = Node("player", null, DocumentsOf("Gold Rock City") + new Vector3(0f, 0f, -2f));
        player.tag = "Player";
        player.AddComponent<CapsuleCollider>();
        Refs.observerMirror = player.AddComponent<PlayerControllerMirror>();

        // The save manager comes last: its Awake registers the saved objects.
        Node("save manager", game.transform, Vector3.zero).AddComponent<SaveLoadManager>();

        // Cargo on the player's dhow: an empty crate, nails and wool on deck.
        var dhow = boats[10].transform;
        Give("crate", dhow.TransformPoint(new Vector3(0f, 1f, -2f))).GetComponent<SaveablePrefab>().SetParentObject(10);
        Give("nails", dhow.TransformPoint(new Vector3(0f, 1f, 0f))).GetComponent<SaveablePrefab>().SetParentObject(10);
        Give("wool", dhow.TransformPoint(new Vector3(0f, 1f, 2f))).GetComponent<SaveablePrefab>().SetParentObject(10);
    }

    private static GameObject Node(string name, Transform parent, Vector3 localPosition)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    private static Vector3 PortPosition(string name)
    {
        foreach (var p in PortTable) if (p.name == name) return new Vector3(p.x, 0f, p.z);
        return Vector3.zero;
    }

    // A shipyard's documents lie 30 m north of its port.
    public static Vector3 DocumentsOf(string port) => PortPosition(port) + new Vector3(0f, 1f, 30f);

    private static void BuildPorts(Transform world)
    {
        var ocean = Node("ocean map locations", null, Vector3.zero).transform;
        var local = Node("local map locations", null, Vector3.zero).transform;
        var ports = new Port[PortTable.Length];
        foreach (var p in PortTable)
        {
            var go = Node(p.name, world, new Vector3(p.x, 0f, p.z));
            var port = go.AddComponent<Port>();
            port.portIndex = p.index;
            port.portName = p.name;
            port.localMap = p.map;
            ports[p.index] = port;
            if (p.index == 7) continue;
            // The ocean chart spans 320 km around its centre; a local chart 80 km.
            port.oceanMapLocation = Node(p.name, ocean, new Vector3((p.x + 50000f) / 320000f, (p.z + 90000f) / 320000f, 0f)).transform;
            if (p.map != LocalMap.None)
                port.localMapLocation = Node(p.name, local, new Vector3((p.x + 30000f) / 80000f % 1f - 0.5f, (p.z + 60000f) / 80000f % 1f - 0.5f, 0f)).transform;
            if (Array.IndexOf(ShipyardPorts, p.name) >= 0) BuildShipyard(go.transform, p.region);
        }
        Port.ports = ports;
    }

    // The shipyard: documents 30 m north of the port, its area (60 × 80 m) beyond, the cut in it, the release point past it.
    public static GameObject BuildShipyard(Transform port, int region, string name = "shipyard")
    {
        var go = Node(name, port, new Vector3(0f, 0f, 30f));
        var yard = go.AddComponent<Shipyard>();
        yard.region = region;
        go.AddComponent<ShipyardCameraRotator>().enabled = false;
        var area = Node("shipyard area", go.transform, new Vector3(0f, 0f, 60f));
        area.transform.localScale = new Vector3(60f, 20f, 80f);
        yard.area = area.transform;
        yard.editedShipPosition = Node("edited ship position", go.transform, new Vector3(0f, 0f, 60f)).transform;
        yard.shipReleasePosition = Node("ship release position", go.transform, new Vector3(0f, 0f, 170f)).transform;
        var documents = GameObject.CreatePrimitive(PrimitiveType.Cube);
        documents.name = "documents";
        documents.transform.SetParent(go.transform, false);
        documents.transform.localPosition = new Vector3(0f, 1f, 0f);
        documents.GetComponent<MeshRenderer>().sharedMaterial = standard;
        documents.AddComponent<ShipyardDocuments>().shipyard = yard;
        Node("mooring cleat", go.transform, new Vector3(12f, 0f, 50f));
        return go;
    }

    private static GameObject BuildShip(int i, Transform world, Transform walkCols, List<BoatHorizon> horizons)
    {
        var s = Ships[i];
        var at = s.port == "" ? PortPosition("Gold Rock City") + new Vector3(6000f, 0f, 3000f)
            : s.owned ? PortPosition(s.port) + new Vector3(10f, 0f, 80f)
            : PortPosition(s.port) + new Vector3(-120f - 50f * i, 0f, 80f);
        var root = Node("BOAT " + s.type, world, at);
        root.SetActive(false);
        var model = Node("model", root.transform, Vector3.zero);
        var horizon = Node("horizon", root.transform, Vector3.zero).AddComponent<BoatHorizon>();
        horizons.Add(horizon);
        Node("anim splash set", root.transform, new Vector3(0f, 0f, s.length / 2f));
        var purchase = Node("purchase UI", root.transform, new Vector3(0f, 3f, 0f));

        var boat = root.AddComponent<PurchasableBoat>();
        boat.Init(s.price, purchase);
        boat.SetOwned(s.owned);
        var body = root.AddComponent<Rigidbody>();
        body.mass = s.length * 100f;
        var capsule = root.AddComponent<CapsuleCollider>();
        capsule.height = s.length;
        capsule.radius = s.length / 6f;
        capsule.direction = 2;
        var damage = root.AddComponent<BoatDamage>();
        root.AddComponent<BoatMass>().Init(s.length * 100f);
        root.AddComponent<ShiftingRigidbody>();
        root.AddComponent<Crest.BoatProbes>();
        root.AddComponent<BoatCustomColors>().paintedHull = new Material(standard) { name = s.type + " paint" };

        // The mast: a part with two options, each a mast with its sails.
        var parts = root.AddComponent<BoatCustomParts>();
        var part = Node("mast part", model.transform, Vector3.zero).AddComponent<BoatPart>();
        var masts = new List<Mast>();
        part.partOptions = new BoatPartOption[2];
        for (int o = 0; o < 2; o++)
        {
            var option = Node(o == 0 ? "mast" : "mast (tall)", part.transform, new Vector3(0f, 0f, 1f));
            var opt = option.AddComponent<BoatPartOption>();
            opt.mass = 200f + 100f * o;
            var mast = option.AddComponent<Mast>();
            mast.sails = new GameObject[o + 1];
            for (int k = 0; k <= o; k++)
            {
                var sail = Node("sail " + k, option.transform, new Vector3(0f, 5f + k, 0f));
                sail.AddComponent<Sail>();
                sail.AddComponent<JibAngleMaster>();
                mast.sails[k] = sail;
            }
            part.partOptions[o] = opt;
            masts.Add(mast);
        }
        part.Select(0);
        parts.availableParts.Add(part);
        var customization = root.AddComponent<SaveableBoatCustomization>();

        // The deck lies under the shared walk-collider root, far from the world.
        var deck = Node(s.type + " walk col", walkCols, new Vector3(0f, 0f, -150f * (i + 1)));
        var floor = deck.AddComponent<BoxCollider>();
        floor.size = new Vector3(s.length / 3f, 1f, s.length);
        Node("trapdoor", deck.transform, new Vector3(0f, 0f, 1f)).AddComponent<BoxCollider>().size = new Vector3(1f, 0.2f, 1f);
        Node("bilge pump", deck.transform, new Vector3(0f, 0.5f, -1f)).AddComponent<BilgePump>().damage = damage;
        var refs = root.AddComponent<BoatRefs>();
        refs.boatModel = model.transform;
        refs.masts = masts.ToArray();
        refs.walkCol = deck.transform;
        Node("embark col", root.transform, Vector3.zero).AddComponent<BoatEmbarkCollider>().walkCollider = deck.transform;

        // The anchor lies beside the boat, saved as the next scene index.
        var anchorGo = Node("BOAT " + s.type + " anchor", world, at + new Vector3(0f, -2f, s.length / 2f + 5f));
        var anchor = anchorGo.AddComponent<Anchor>();
        anchorGo.AddComponent<Rigidbody>().isKinematic = true;
        var anchorSave = anchorGo.AddComponent<SaveableObject>();
        anchorSave.sceneIndex = s.hull + 1;
        anchorSave.anchor = anchor;
        var controller = Node("anchor rope controller", root.transform, new Vector3(0f, 1f, s.length / 2f)).AddComponent<RopeControllerAnchor>();
        var front = Node("mooring rope front", root.transform, new Vector3(0f, 1f, s.length / 2f)).AddComponent<PickupableBoatMooringRope>();
        var back = Node("mooring rope back", root.transform, new Vector3(0f, 1f, -s.length / 2f)).AddComponent<PickupableBoatMooringRope>();
        var ropes = root.AddComponent<BoatMooringRopes>();
        ropes.Init(anchor, new[] { front, back }, controller);
        if (s.port != "" && !s.owned)
        {
            var cleat = Node("dock cleat", world, at + new Vector3(8f, 0f, 0f)).transform;
            front.mooredTo = cleat;
            ropes.mooringFront = cleat;
        }

        var items = root.AddComponent<BoatLocalItems>();
        var save = root.AddComponent<SaveableObject>();
        save.sceneIndex = s.hull;
        save.extraSetting = s.owned;
        save.damage = damage;
        save.customization = customization;
        save.localItems = items;
        root.SetActive(true);
        return root;
    }

    // The prefab directory: the goods and a crate, kept under an inactive holder.
    private static void BuildPrefabs()
    {
        var go = Node("prefabs directory", null, Vector3.zero);
        var holder = Node("prefabs", go.transform, Vector3.zero);
        holder.SetActive(false);
        var list = new List<GameObject>();
        foreach (var g in Goods)
        {
            var prefab = Item(g.name, holder.transform, false, g.value, g.mass);
            prefab.tag = "Good";
            prefab.AddComponent<Good>();
            list.Add(prefab);
        }
        var crate = Item("crate", holder.transform, true, 20, 10f);
        crate.AddComponent<CrateInventory>();
        list.Add(crate);
        for (int i = 0; i < list.Count; i++) list[i].GetComponent<SaveablePrefab>().prefabIndex = i;
        go.AddComponent<PrefabsDirectory>().directory = list.ToArray();
    }

    private static GameObject Item(string name, Transform holder, bool crate, int value, float mass)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        go.transform.SetParent(holder, false);
        go.transform.localScale = Vector3.one * (crate ? 0.8f : 0.4f);
        go.GetComponent<MeshRenderer>().sharedMaterial = standard;
        go.AddComponent<SaveablePrefab>();
        var item = crate ? go.AddComponent<ShipItemCrate>() : go.AddComponent<ShipItem>();
        item.value = value;
        item.mass = mass;
        item.amount = 1f;
        go.AddComponent<ItemRigidbody>();
        return go;
    }

    private static GameObject Part(string name, Transform parent, Vector3 position, Material material = null)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = position;
        go.GetComponent<MeshRenderer>().sharedMaterial = material ? material : lit;
        return go;
    }

    private static TextMesh Text(string name, Transform parent, Vector3 position, string text)
    {
        var go = Node(name, parent, position);
        go.AddComponent<MeshRenderer>().sharedMaterial = font.material;
        var mesh = go.AddComponent<TextMesh>();
        mesh.text = text;
        mesh.font = font;
        mesh.fontSize = 60;
        mesh.characterSize = 0.1f;
        mesh.transform.localScale = new Vector3(0.01f, 0.01f, 0.01f);
        return mesh;
    }

    // A button of the board: its plate (the click target) and its text.
    private static Transform Button(string name, Transform parent, Vector3 position, string text, bool world = false)
    {
        var root = Node(name, parent, position).transform;
        var plate = Part("bg+trigger", root, Vector3.zero);
        plate.transform.localScale = new Vector3(0.5f, 0.04f, 0.01f);
        if (world)
        {
            var b = plate.AddComponent<GPButtonMissionListWorld>();
            b.activeMat = lit;
            b.inactiveMat = dark;
        }
        else plate.AddComponent<GoPointerButton>();
        Text("text", root, new Vector3(0f, 0f, -0.01f), text);
        return root;
    }

    // The port's mission board, with the parts and names of the game's.
    private static void BuildMissionBoard()
    {
        var pc = Node("mission board", null, DocumentsOf("Gold Rock City") + new Vector3(0f, 1.5f, 1f));
        var ui = Node("mission list UI", pc.transform, Vector3.zero);
        Part("mission_list_UI_bg", ui.transform, new Vector3(-0.4f, 0f, 0.01f)).transform.localScale = new Vector3(0.7f, 0.8f, 0.01f);
        var buttons = Node("current mission buttons", ui.transform, new Vector3(-0.4f, 0f, 0f)).transform;
        for (int i = 0; i < 5; i++)
            Button(i == 0 ? "mission button" : "mission button (" + i + ")", buttons, new Vector3(0f, 0.2f - 0.0483f * i, 0f), "");
        var page = Node("page buttons", buttons, new Vector3(0f, -0.1f, 0f)).transform;
        Button("mission button (back)", page, new Vector3(0f, -0.2f, 0f), "Back");
        Button("mission button (next", page, new Vector3(0.2f, -0.15f, 0f), ">");
        Button("mission button (previous", page, new Vector3(-0.2f, -0.15f, 0f), "<");
        Text("text (page count)", page, new Vector3(0f, -0.15f, 0f), "1/1");
        Button("mission button (world", page, new Vector3(-0.15f, 0.35f, 0f), "World", true);
        Button("mission button (local)", page, new Vector3(0.15f, 0.35f, 0f), "Local");
        ui.AddComponent<MissionListUI>();

        var bg = Part("mission_details_UI_bg", ui.transform, new Vector3(0.4f, 0f, 0.01f));
        var details = Node("details UI", bg.transform, Vector3.zero).transform;
        Text("text name", details, new Vector3(0f, 0.35f, 0f), "");
        Text("static text", details, new Vector3(-0.3f, 0.2f, 0f), "Origin port:");
        Text("static text", details, new Vector3(-0.3f, 0.1f, 0f), "Destination:");
        Text("static text", details, new Vector3(-0.3f, -0.2f, 0f), "Reward:");
        Text("text (destination)", details, new Vector3(0f, 0.1f, 0f), "");
        Text("text (total gold)", details, new Vector3(0f, -0.3f, 0f), "");
        Text("text (distance)", details, new Vector3(0f, 0f, 0f), "");
        Text("text (coords)", details, new Vector3(0f, -0.1f, 0f), "");
        var accept = Button("accept/cancel button", details, new Vector3(0f, -0.4f, 0f), "Accept");
        Text("text (mission count)", accept, new Vector3(0.2f, 0f, -0.01f), "");
        Part("bg (mission count)", accept, new Vector3(0.2f, 0f, 0f), medium);
        var map = GameObject.CreatePrimitive(PrimitiveType.Quad);
        map.name = "map";
        map.transform.SetParent(details, false);
        map.transform.localPosition = new Vector3(0.25f, 0.1f, 0f);
        map.transform.localScale = new Vector3(0.3f, 0.3f, 1f);
        var oceanMap = Chart("ocean map");
        var mapMaterial = new Material(Shader.Find("Standard")) { name = "map" };
        mapMaterial.SetTexture("_MainTex", oceanMap);
        mapMaterial.SetTexture("_EmissionMap", oceanMap);
        map.GetComponent<MeshRenderer>().sharedMaterial = mapMaterial;
        var line = Node("line", map.transform, Vector3.zero).AddComponent<LineRenderer>();
        line.positionCount = 2;
        line.useWorldSpace = false;
        Node("Line destination", map.transform, Vector3.zero);
        var detailsUI = bg.AddComponent<MissionDetailsUI>();
        detailsUI.SetMaps(oceanMap, Chart("alankh map"), Chart("emerald map"), Chart("medi map"), Chart("lagoon map"));
    }

    private static Texture2D Chart(string name)
    {
        var texture = new Texture2D(64, 64) { name = name };
        var pixels = new Color32[64 * 64];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(40, 90, 140, 255);
        texture.SetPixels32(pixels);
        texture.Apply();
        return texture;
    }

    // The shipyard menu, shown while a ship is admitted.
    private static void BuildShipyardMenu()
    {
        var root = Node("shipyard UI", null, Vector3.zero);
        var ui = Node("UI", root.transform, Vector3.zero);
        var exit = Part("shipyard ui button exit", ui.transform, new Vector3(-11.57f, 10.6f, 10.15f));
        exit.transform.localScale = new Vector3(2.886384f, 1.604956f, 0.2576f);
        exit.AddComponent<ShipyardButton>().action = "exit";
        Text("text", exit.transform, new Vector3(0f, 0f, -0.6f), "Exit\nshipyard");
        var panel = Node("panel Current Order", ui.transform, Vector3.zero).transform;
        Part("shipyard ui bg", panel, new Vector3(-11.43f, 5.673f, 10.23f)).transform.localScale = new Vector3(1.52f, 2.08f, 6.6f);
        var order = Text("order text", panel, new Vector3(-13.05f, 5.053f, 9.88f), "");
        order.gameObject.AddComponent<ShipyardUIOrderText>();
        var confirm = Part("shipyard ui button confirm", panel, new Vector3(-12.44f, 4.553f, 9.93f));
        confirm.AddComponent<ShipyardButton>().action = "confirm";
        Text("text", confirm.transform, new Vector3(0f, 0f, -0.6f), "Confirm");
        var cancel = Part("shipyard ui button cancel purchase", panel, new Vector3(-10.34f, 4.553f, 9.93f));
        cancel.AddComponent<ShipyardButton>().action = "cancel";
        Text("text", cancel.transform, new Vector3(0f, 0f, -0.6f), "Cancel");
        ui.SetActive(false);
        root.AddComponent<ShipyardUI>().selectedButtonMaterial = new Material(Shader.Find("Standard")) { name = "shipyard button selected" };
    }
}
