/*
 * Adds a Store ship button and a confirmation card to the shipyard menu, built by cloning the
 * game's own menu parts. After each AdmitShip, Ensure builds them once under the menu, and a build
 * that throws is never retried. LateUpdate shows the button only while Shown accepts the ship on
 * the quay, and places it under Exit each time it appears. A click fills the card with the daily
 * fee. Confirming checks the same ship again and starts Storage.Store as a coroutine.
 */
using HarmonyLib;
using UnityEngine;

namespace ShipwrightAndTransport
{
    // A cloned menu button that calls back when clicked.
    internal sealed class MenuButton : GoPointerButton
    {
        /// <summary>
        /// Set by Clone. When it is null, a click only plays the sound.
        /// </summary>
        internal System.Action Clicked;

        public override void OnActivate()
        {
            if (UISoundPlayer.instance)
            {
                UISoundPlayer.instance.PlayUISound(UISounds.Click, 0.33f, 3f);
            }
            // Exceptions from the callback are logged here and go no further into the game's
            // pointer handling.
            try { if (Clicked != null) { Clicked(); } }
            catch (System.Exception e) { Log.Error("Store ship failed: " + e); }
        }
    }

    // The shipyard menu's 'Store ship' button and its confirmation card.
    internal sealed class StoreShipMenu : MonoBehaviour
    {
        /// <summary>
        /// Shown instead of a fee when Fees.FreeStorage accepts the shipyard.
        /// </summary>
        internal const string FreeCard = "No storage fee at your\ntrade office's wharf.";
        /// <summary>
        /// The button's local spot as cloned. PlaceUnderExit shifts the card by how far the button
        /// has moved from here.
        /// </summary>
        private static readonly Vector3 BuiltAt = new Vector3(-11.57f, 8.895f, 10.15f);
        private const float Gap = 0.15f;                  // between the two buttons, in menu metres

        /// <summary>
        /// Compared with Unity's bool test, so a destroyed menu counts as missing and Ensure builds
        /// a new one.
        /// </summary>
        private static StoreShipMenu instance;
        /// <summary>
        /// Set once a build throws, after which Ensure does nothing.
        /// </summary>
        private static bool failed;

        private GameObject button;
        private GameObject card;
        private TextMesh cardText;
        private Renderer buttonPlate;
        /// <summary>
        /// The plate's original material, which HideCard puts back.
        /// </summary>
        private Material buttonMaterial;
        /// <summary>
        /// The ship the card was opened for. LateUpdate and OnConfirm compare the current ship
        /// against it.
        /// </summary>
        private GameObject confirmingShip;
        /// <summary>
        /// The game's Exit button. Build clones the Store button from it, and PlaceUnderExit aligns
        /// to it.
        /// </summary>
        private Transform exit;
        /// <summary>
        /// Limits the placement log to one line for each built menu.
        /// </summary>
        private bool placementLogged;

        [HarmonyPatch(typeof(Shipyard), "AdmitShip")]
        internal static class AdmitPatch
        {
            /// <summary>
            /// Storage.Admitted runs first. Building waits until the first admit, when the shipyard
            /// menu exists.
            /// </summary>
            private static void Postfix() { Storage.Admitted(); Ensure(); }
        }

        internal static void Ensure()
        {
            if (instance || failed)
            {
                return;
            }
            ShipyardUI ui = ShipyardUI.instance;
            // If GameAccess finds no menu, the child named "UI" of ShipyardUI is tried.
            GameObject menu = GameAccess.ShipyardMenu(ui);
            if (!menu && ui)
            {
                Transform plane = ui.transform.Find("UI");
                menu = plane ? plane.gameObject : null;
            }
            if (!menu)
            {
                Log.Error("Store ship: the shipyard menu was not found.");
                return;
            }
            GameObject host = new GameObject("Shipwright store ship") { layer = menu.layer };
            // Passing false keeps the new object's identity local pose, so the host's frame
            // matches the menu's. The menu-local positions in Build and BoxOf rely on this.
            host.transform.SetParent(menu.transform, false);
            StoreShipMenu built = host.AddComponent<StoreShipMenu>();
            try
            {
                built.Build(menu.transform);
                // Recorded only after Build succeeds, so a half-built menu is never used.
                instance = built;
            }
            catch (System.Exception e)
            {
                failed = true;
                // Removes any parts already cloned before the exception.
                Destroy(host);
                Log.Error("Store ship: building the button failed: " + e);
            }
        }

        private void Build(Transform menu)
        {
            // If Exit is missing, Clone throws and Ensure catches it.
            exit = menu.Find("shipyard ui button exit");
            button = Clone(exit, transform, BuiltAt, new Vector3(2.886384f, 1.604956f, 0.2576f), "Store\nship", OnStoreShip);
            buttonPlate = button.GetComponent<Renderer>();
            // Kept so HideCard can undo the selected look.
            buttonMaterial = buttonPlate ? buttonPlate.sharedMaterial : null;

            card = new GameObject("shipwright store confirm") { layer = menu.gameObject.layer };
            card.transform.SetParent(transform, false);
            // The background needs no label or click handler, so both are null.
            Clone(menu.Find("panel Current Order/shipyard ui bg"), card.transform,
                new Vector3(-11.43f, 5.673f, 10.23f), new Vector3(1.52f, 2.08f, 6.6f), null, null);
            GameObject text = Clone(menu.Find("panel Current Order/order text"), card.transform,
                new Vector3(-13.05f, 5.053f, 9.88f), new Vector3(0.239685f, 0.29545f, 0.1083f), null, null);
            // OnStoreShip writes the question and fee here.
            cardText = text.GetComponent<TextMesh>();
            Clone(menu.Find("panel Current Order/shipyard ui button confirm"), card.transform,
                new Vector3(-12.44f, 4.553f, 9.93f), new Vector3(1.56492f, 0.707785f, 0.2576f), "Store", OnConfirm);
            Clone(menu.Find("panel Current Order/shipyard ui button cancel purchase"), card.transform,
                new Vector3(-10.34f, 4.553f, 9.93f), new Vector3(1.56492f, 0.707785f, 0.2576f), "Cancel", HideCard);
            // Both start hidden. LateUpdate reveals the button, and OnStoreShip reveals the card.
            card.SetActive(false);
            button.SetActive(false);
        }

        // One clone of a menu part; the original's ShipyardButton, order text
        // and outline scripts are removed, and a MenuButton is ours.
        private static GameObject Clone(Transform source, Transform parent, Vector3 position, Vector3 scale,
            string text, System.Action clicked)
        {
            if (!source)
            {
                throw new System.InvalidOperationException("a shipyard menu part is missing");
            }
            GameObject part = Object.Instantiate(source.gameObject, parent, false);
            part.name = "shipwright " + source.name;
            // The true argument includes inactive children, so their scripts are removed too.
            foreach (MonoBehaviour behaviour in part.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // The outline script is matched by its full type name, so no reference to its type
                // is needed.
                if (behaviour is ShipyardButton || behaviour is ShipyardUIOrderText
                    || behaviour.GetType().FullName == "cakeslice.Outline")
                {
                    // DestroyImmediate removes the game's scripts before the clone is activated.
                    Object.DestroyImmediate(behaviour);
                }
            }
            part.transform.localPosition = position;
            part.transform.localScale = scale;
            // The label is taken as the first child's TextMesh. A null text leaves the cloned
            // label as it was.
            if (text != null && part.transform.childCount > 0)
            {
                TextMesh label = part.transform.GetChild(0).GetComponent<TextMesh>();
                if (label)
                {
                    label.text = text;
                }
            }
            if (clicked != null)
            {
                MenuButton menuButton = part.AddComponent<MenuButton>();
                menuButton.Clicked = clicked;
            }
            // Activated whatever the source's active state was.
            part.SetActive(true);
            return part;
        }

        // The ship the menu is showing now, if one is on the quay.
        private static GameObject CurrentShip
        {
            // Null when no shipyard is current.
            get { return GameState.currentShipyard ? GameState.currentShipyard.GetCurrentBoat() : null; }
        }

        private static bool Shown(GameObject ship, out PurchasableBoat boat, out ShipyardInfo info)
        {
            // Both out values are always assigned, null where missing, even when the result is
            // false.
            boat = ship ? ship.GetComponent<PurchasableBoat>() : null;
            info = boat ? Shipyards.InfoOf(GameState.currentShipyard) : null;
            // Refuses houses, ships rented under EconomyOverhaul, and any ship while the sail
            // maker from SwappableStaysail is on. Also refuses when the mod is off or the yard has
            // no info.
            return boat && info != null && !State.Off && !boat.isHouse
                && !Compat.EconomyOverhaul.IsRented(Ships.IndexOf(boat))
                && !Compat.SwappableStaysail.SailMakerOn;
        }

        private void LateUpdate()
        {
            if (!button || !card)
            {
                return;
            }
            GameObject ship = CurrentShip;
            bool show = Shown(ship, out PurchasableBoat boat, out ShipyardInfo info);
            // Placement runs just before the button turns visible, so it never shows at the old
            // spot.
            if (show && !button.activeSelf)
            {
                PlaceUnderExit();
            }
            if (button.activeSelf != show)
            {
                button.SetActive(show);
            }
            // The card closes if the button hides or a different ship comes onto the quay.
            if (card.activeSelf && (!show || ship != confirmingShip))
            {
                HideCard();
            }
        }

        private void PlaceUnderExit()
        {
            if (!exit || !button)
            {
                return;
            }
            // Both boxes share one frame, because the host has an identity local pose under the
            // menu.
            if (!BoxOf(exit, out Vector3 lo, out Vector3 hi) || !BoxOf(button.transform, out Vector3 bmin, out Vector3 bmax))
            {
                return;
            }
            // This is the current spot, so a second placement computes a zero shift.
            Vector3 built = button.transform.localPosition;
            // Example: with Exit's bottom at 9.0 and the button's top at 9.6, y moves by 9.0 -
            // 0.15 - 9.6 = -0.75, so the top sits at 8.85. The x shift lines up the two box
            // centres.
            Vector3 place = built + new Vector3((lo.x + hi.x) / 2f - (bmin.x + bmax.x) / 2f,
                lo.y - Gap - bmax.y, 0f);
            // X centres under Exit, depth stays as built; the top sits Gap below Exit.
            place.z = built.z;
            button.transform.localPosition = place;
            if (card)
            {
                // The card's parts were built at fixed local spots beside BuiltAt, so shifting its
                // root by the button's move keeps them beside it.
                card.transform.localPosition = place - BuiltAt;    // the card moves with the button
            }
            if (!placementLogged)
            {
                placementLogged = true;
                Log.Info("Store ship: Exit shipyard spans " + lo.ToString("F2") + " to " + hi.ToString("F2")
                    + " in the menu; Store ship placed at " + place.ToString("F3") + " (built for "
                    + BuiltAt.ToString("F3") + ").");
            }
        }

        // The mesh bounds of a menu part in its parent's frame: the eight corners
        // taken through the part's local scale, rotation and position.
        private static bool BoxOf(Transform t, out Vector3 min, out Vector3 max)
        {
            min = max = Vector3.zero;
            MeshFilter filter = t.GetComponent<MeshFilter>();
            if (!filter || !filter.sharedMesh)
            {
                return false;
            }
            Bounds b = filter.sharedMesh.bounds;
            min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            // Bit 0 of n picks the x end, bit 1 the y end and bit 2 the z end. For example, n = 5
            // takes max x, min y and max z.
            for (int n = 0; n < 8; n++)
            {
                Vector3 corner = new Vector3((n & 1) == 0 ? b.min.x : b.max.x,
                    (n & 2) == 0 ? b.min.y : b.max.y, (n & 4) == 0 ? b.min.z : b.max.z);
                // Scale is applied, then rotation, then position, which is how a local transform
                // maps a mesh point into its parent's frame.
                Vector3 here = t.localPosition + t.localRotation * Vector3.Scale(t.localScale, corner);
                min = Vector3.Min(min, here);
                max = Vector3.Max(max, here);
            }
            return true;
        }

        private void OnStoreShip()
        {
            GameObject ship = CurrentShip;
            // The ship is checked again on click, because the quay may have changed since the last
            // LateUpdate.
            if (!Shown(ship, out PurchasableBoat boat, out ShipyardInfo info))
            {
                return;
            }
            string refusal = Storage.RefusalToStore(boat);
            if (refusal != null)
            {
                Notify.Show(refusal);
                return;
            }
            int region = GameState.currentShipyard.region;
            // The daily rate comes from the ship's price and its cargo value, then is converted to
            // coins at the shipyard region's money rate.
            int fee = Fees.Coins(Fees.StorageUnits(Fees.DailyUnits(boat.price), Storage.CargoValue(Ships.IndexOf(boat))),
                Money.Rate(region));
            // The region index also picks the currency name.
            cardText.text = "Store " + Ships.NameOf(Ships.IndexOf(boat)) + " at\n" + info.Name + "?\n\n"
                + (Fees.FreeStorage(info) ? FreeCard : Money.Amount(fee) + " " + Money.Names[region] + " a day,\npaid when you take it out.");
            confirmingShip = ship;
            card.SetActive(true);
            // The button shows the selected material while the card waits.
            if (buttonPlate && ShipyardUI.instance && ShipyardUI.instance.selectedButtonMaterial)
            {
                buttonPlate.sharedMaterial = ShipyardUI.instance.selectedButtonMaterial;
            }
        }

        private void OnConfirm()
        {
            GameObject ship = CurrentShip;
            // Read before HideCard clears it.
            GameObject asked = confirmingShip;
            HideCard();
            // Stops if the ship on the quay is no longer the one the card asked about.
            if (!Shown(ship, out PurchasableBoat boat, out ShipyardInfo info) || ship != asked)
            {
                return;
            }
            // The refusal is checked again, because things may have changed while the card was
            // open.
            string refusal = Storage.RefusalToStore(boat);
            if (refusal != null)
            {
                Notify.Show(refusal);
                return;
            }
            // Runs on the plugin's component, so the store does not depend on this menu object
            // staying active.
            Plugin.Instance.StartCoroutine(Storage.Store(GameState.currentShipyard, info, boat));
        }

        private void HideCard()
        {
            if (card)
            {
                card.SetActive(false);
            }
            confirmingShip = null;
            // Puts back the material saved in Build if the button was showing the selected one.
            if (buttonPlate && buttonMaterial)
            {
                buttonPlate.sharedMaterial = buttonMaterial;
            }
        }
    }
}
