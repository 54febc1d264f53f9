// Stands in for the game's ports, shipyards (admitting and releasing ships, the documents, the shipyard menu) and the mission board.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// Anything the player's pointer can click; OnActivate is the click.
public class GoPointerButton : MonoBehaviour
{
    public virtual void OnActivate() { }
}

public enum LocalMap { None, Alankh, Emerald, Medi, Lagoon }

public class Port : MonoBehaviour
{
    public static Port[] ports;
    public int portIndex;
    public string portName;
    public LocalMap localMap;
    public Transform oceanMapLocation, localMapLocation;

    public string GetPortName() => portName;
}

public class Shipyard : MonoBehaviour
{
    public int region;
    public Transform editedShipPosition;
    public Transform shipReleasePosition;
    // The shipyard's area: a box in the area object's own space, its scale the box's size.
    public Transform area;
    private GameObject currentShip;
    private List<GameObject> boatsInTrigger = new List<GameObject>();

    public GameObject GetCurrentBoat() => currentShip;

    // The boats whose position lies inside the area.
    private void FixedUpdate()
    {
        if (!area) return;
        boatsInTrigger.Clear();
        foreach (var boat in FindObjectsOfType<PurchasableBoat>())
        {
            if (boat.isHouse) continue;
            var local = area.InverseTransformPoint(boat.transform.position);
            if (Mathf.Abs(local.x) <= 0.5f && Mathf.Abs(local.y) <= 0.5f && Mathf.Abs(local.z) <= 0.5f) boatsInTrigger.Add(boat.gameObject);
        }
    }

    // The player's click on the documents: an owned boat in the area is taken in when none is.
    public void ActivateDocuments()
    {
        if (currentShip || GameState.currentShipyard) return;
        foreach (var boat in boatsInTrigger)
        {
            var saveable = boat ? boat.GetComponent<SaveableObject>() : null;
            if (!saveable || !saveable.extraSetting) continue;
            AdmitShip(boat);
            return;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AdmitShip(GameObject ship)
    {
        currentShip = ship;
        GameState.currentShipyard = this;
        GameState.currentBoat = GameState.lastBoat = GameState.lastOwnedBoat = ship.transform;
        if (BoatCamera.instance) BoatCamera.instance.SwitchOn();
        var cam = GetComponent<ShipyardCameraRotator>();
        if (cam) cam.enabled = true;
        MouseLook.ToggleMouseLook(false);
        MouseLook.ToggleMouseLookAndCursor(false);
        StartCoroutine(MoveShip(ship.transform, editedShipPosition, true, false));
        if (ShipyardUI.instance) ShipyardUI.instance.ShowUI(this);
        Debug.Log("Shipyard: " + ship.name + " admitted.");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DischargeShip()
    {
        if (!currentShip) return;
        var ship = currentShip;
        if (BoatCamera.instance) BoatCamera.instance.SwitchOff();
        currentShip = null;
        var cam = GetComponent<ShipyardCameraRotator>();
        if (cam) cam.enabled = false;
        if (ShipyardUI.instance) ShipyardUI.instance.HideUI();
        MouseLook.ToggleMouseLook(true);
        MouseLook.ToggleMouseLookAndCursor(true);
        GameState.currentShipyard = null;
        GameState.currentBoat = null;
        StartCoroutine(MoveShip(ship.transform, shipReleasePosition, false, true));
        Debug.Log("Shipyard: " + ship.name + " released.");
    }

    // Slides a ship to a place: over a second when sliding in, in two frames when let go.
    private IEnumerator MoveShip(Transform ship, Transform target, bool slide, bool release)
    {
        if (!ship || !target) yield break;
        var body = ship.GetComponent<Rigidbody>();
        if (body) body.isKinematic = true;
        Vector3 fromPosition = ship.position;
        Quaternion fromRotation = ship.rotation;
        int frames = slide ? 50 : 2;
        for (int i = 1; i <= frames; i++)
        {
            yield return null;
            if (!ship) yield break;
            float t = (float)i / frames;
            ship.SetPositionAndRotation(Vector3.Lerp(fromPosition, target.position, t), i == frames ? target.rotation : fromRotation);
            if (body) { body.position = ship.position; body.rotation = ship.rotation; }
        }
        if (body && release) body.isKinematic = false;
    }
}

public class ShipyardCameraRotator : MonoBehaviour { }

// The shipyard's documents; the player's click asks the shipyard to take in the boat in its area.
public class ShipyardDocuments : GoPointerButton
{
    public Shipyard shipyard;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnActivate()
    {
        if (shipyard) shipyard.ActivateDocuments();
    }
}

// The shipyard menu, shown while a ship is admitted.
public class ShipyardUI : MonoBehaviour
{
    public static ShipyardUI instance;
    public Material selectedButtonMaterial;
    private GameObject ui;
    public Shipyard shownFor;

    private void Awake()
    {
        instance = this;
        var plane = transform.Find("UI");
        ui = plane ? plane.gameObject : null;
    }

    internal void ShowUI(Shipyard yard)
    {
        shownFor = yard;
        if (ui) ui.SetActive(true);
    }

    public void HideUI()
    {
        shownFor = null;
        if (ui) ui.SetActive(false);
    }
}

// A button of the shipyard menu; "exit" lets the admitted ship go.
public class ShipyardButton : GoPointerButton
{
    public string action;

    public override void OnActivate()
    {
        if (UISoundPlayer.instance) UISoundPlayer.instance.PlayUISound(UISounds.Click, 0.33f, 3f);
        if (action == "exit" && GameState.currentShipyard) GameState.currentShipyard.DischargeShip();
    }
}

public class ShipyardUIOrderText : MonoBehaviour { }

// The port's mission board.
public class MissionListUI : MonoBehaviour
{
    public static MissionListUI instance;
    private Transform PCparent;

    private void Awake()
    {
        instance = this;
        PCparent = transform.parent;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisablePortMissionUI()
    {
        GameState.inPortMissionList = false;
        if (Hints.instance) Hints.instance.Forget();
    }
}

public class MissionDetailsUI : MonoBehaviour
{
    public static MissionDetailsUI instance;
    private Texture oceanMap, alankhMap, emeraldMap, mediMap, lagoonMap;

    private void Awake() { instance = this; }

    internal void SetMaps(Texture ocean, Texture alankh, Texture emerald, Texture medi, Texture lagoon)
    {
        oceanMap = ocean; alankhMap = alankh; emeraldMap = emerald; mediMap = medi; lagoonMap = lagoon;
    }
}

public class GPButtonMissionListWorld : GoPointerButton
{
    public Material activeMat, inactiveMat;
}
