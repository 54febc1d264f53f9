/*
 * Runs the shipyard board that appears when a shipyard's documents are clicked, in place of the
 * game's mission list. Open builds or reuses a single Board and its static parts, and Show then
 * stores the documents, yard and info that every page reads. Each list page fills the shared items
 * list, draws it with ShowList and DrawRows, and then opens its page with BeginPage, which records
 * a redraw action in view for Refresh to call. The pages cover the ship list and ship states,
 * orders, name plates with a life-size preview, and selling, fleet, transport and tow bookings;
 * the bookings take two clicks and quote again before acting. Harmony patches send the documents
 * click to Open, close the board when the game closes its page, and close it on load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace ShipwrightAndTransport
{
    /// <summary>
    /// A single instance lives in Instance, added to the built parts' root by Open. Most of its
    /// state describes the page being shown and is overwritten whenever another page opens.
    /// </summary>
    internal sealed class Board : MonoBehaviour
    {
        // What the preview puts aside: the board's own parts, shown again
        // when the preview ends.
        private readonly List<GameObject> putAside = new List<GameObject>();
        /// <summary>
        /// The plate being chosen. plateStyle indexes PlateData.Styles, plateFont holds a font's
        /// Asset name, plateSize is the size asked for (ShownPlateSize clamps it before use), and
        /// plateScale indexes PlateData.Scales. ShowStyles resets all four, and they persist while
        /// the plate page is redrawn.
        /// </summary>
        private int plateStyle;
        private string plateFont;
        private int plateSize;
        private int plateScale;

        // Selector labels and arrows at three quarters of a price's size.
        private const float SelectorScale = 0.75f;

        // The selector column; its arrows sit ArrowStep to either side.
        private const float SelectorX = -0.155f;
        /// <summary>
        /// Previous sits at SelectorX + ArrowStep (-0.03) and Next at SelectorX - ArrowStep
        /// (-0.28), with the value text between them at SelectorX.
        /// </summary>
        private const float ArrowStep = 0.125f;

        /// <summary>
        /// The live pieces of the last plate page, kept so UpdatePlatePage can change them without
        /// rebuilding the page. FontButtons and FontMaterials run in parallel: FontButton adds one
        /// entry to each for every font, so the same index refers to the same button.
        /// </summary>
        private sealed class PlatePageParts
        {
            internal int Index;
            internal Renderer Picture;
            internal TextMesh Size;
            internal TextMesh Scale;
            internal TextMesh Metres;
            internal TextMesh Price;
            internal readonly List<KeyValuePair<string, MeshRenderer>> FontButtons =
                new List<KeyValuePair<string, MeshRenderer>>();
            internal readonly List<Material> FontMaterials = new List<Material>();
        }

        /// <summary>
        /// Set by PlatePage and not cleared by BeginPage, so it can still point at the parts of a
        /// page that is no longer shown; UpdatePlatePage checks its pieces before using them.
        /// </summary>
        private PlatePageParts platePage;

        /// <summary>
        /// KeepReminder shows this text again and again while previewing, and EndPreview shows it
        /// once more with a near-zero lifetime to clear it.
        /// </summary>
        internal const string PreviewReminder = "Click the documents\nto go back to the\nname plate page.";
        private bool previewing;
        /// <summary>
        /// An unscaled-time moment; KeepReminder shows nothing before it is reached.
        /// </summary>
        private float nextReminder;

        internal static Board Instance;
        /// <summary>
        /// Shared by every Board, since only one is ever built. Open builds it again when it is
        /// null or no longer Alive.
        /// </summary>
        private static BoardParts parts;
        private Shipyard yard;
        private ShipyardInfo info;
        private Transform documents;
        private BoardPage page;
        private BoardList list;
        /// <summary>
        /// Zero-based page of the left-hand list. ShowList sets and clamps it, and TurnPage steps
        /// it.
        /// </summary>
        private int listPage;
        /// <summary>
        /// The redraw of the open page, stored by BeginPage, called by Refresh, and cleared by
        /// Close.
        /// </summary>
        private Action view;
        private TextMesh title;
        private TextMesh hint;
        private MeshRenderer nameField;
        /// <summary>
        /// Gives the title text when no name is being typed; RedrawTitle calls it.
        /// </summary>
        private Func<string> titleText;
        internal const string HintText = "Click the name to change it, up to 16 characters.";
        /// <summary>
        /// Lives across redraws of the order status page, so the cancel button is built as Confirm
        /// after the first click. It is reset when the board opens, the order tab is clicked, a
        /// hull row is clicked, or the cancel is confirmed.
        /// </summary>
        private bool confirmCancel;
        private const string Separator = "  -  ";
        /// <summary>
        /// Worked numbers: the fleet button is 1.55 * 0.7 = 1.085 wide instead of 0.7, and its
        /// label's x scale is multiplied by 0.9 / 1.55 (about 0.58) while its y scale is multiplied
        /// by 0.9, so the longer text fits the wider plate.
        /// </summary>
        private const float FleetWidth = 1.55f;
        private const float FleetLabel = 0.9f;
        internal const string FleetButtonText = "Add to trade fleet";
        /// <summary>
        /// Every list page clears and refills this before calling ShowList. DrawRows hands each row
        /// its item's Clicked delegate, so the delegates must capture what they need.
        /// </summary>
        private readonly List<BoardItem> items = new List<BoardItem>();
        /// <summary>
        /// Absolute index in items of the highlighted row; -1 highlights none.
        /// </summary>
        private int picked = -1;
        /// <summary>
        /// Rows used per list page: all of parts.Rows for the non-paged style list,
        /// BoardParts.PagedRows otherwise.
        /// </summary>
        private int rowsShown = 5;

        internal static bool Previewing
        {
            // False whenever the board is closed, whatever the flag says, so patches can call it
            // at any time.
            get { return IsOpen && Instance.previewing; }
        }

        // One name plate: its style, the font on it, its size and its scale.
        private void ShowStyles(int index)
        {
            // Without the plate bundle, no plate page is built and the current page stays.
            if (!PlateBundle.Loaded)
            {
                Notify.Show("Name plates are\nnot available.");
                return;
            }
            // The region's own style first.
            plateStyle = Math.Max(0, Array.FindIndex(PlateData.Styles, delegate (PlateStyle s)
            {
                // FindIndex gives -1 when no style has this yard's region, and Math.Max turns that
                // into style 0. PlateList may still swap the result for the first style sold here.
                return s.Region == yard.region;
            }));
            // The plainest font, a middle size and scale.
            plateFont = PlateData.Fonts[0].Asset;
            plateSize = PlateData.DefaultSize;
            plateScale = PlateData.DefaultScaleStep;
            ShowPlate(index);
        }

        private void ShowPlate(int index)
        {
            // A ship that can no longer be found sends the board back to the ship list, where the
            // first ship is picked.
            if (Ships.Find(index) == null)
            {
                ShowShips(-1);
                return;
            }
            // PlateList comes first because it can change plateStyle to one sold at this yard, and
            // PlatePage then draws with that style.
            PlateList(index);
            PlatePage(index);
        }

        private void PlateList(int index)
        {
            items.Clear();
            // Style indices into PlateData.Styles that this yard sells.
            List<int> styles = PlateRegions.SoldAt(yard);
            if (!styles.Contains(plateStyle))
            {
                // An unsold style becomes the first one sold. With none sold it becomes 0, and the
                // list is empty, so no row is highlighted.
                plateStyle = styles.Count > 0 ? styles[0] : 0;
            }
            foreach (int style in styles)
            {
                items.Add(new BoardItem { Text = PlateData.Styles[style].Title, Clicked = delegate { PickStyle(index, style); } });
            }
            // Not paged and of kind Styles, so every row in parts.Rows is available; the
            // highlighted row is the current style's position in the sold list.
            ShowList(BoardList.Styles, styles.IndexOf(plateStyle), false, "back", delegate { ShowShips(index); });
        }

        private void PickStyle(int index, int style)
        {
            // Clicking the current style redraws nothing.
            if (style == plateStyle)
            {
                return;
            }
            plateStyle = style;
            if (Ships.Find(index) == null)
            {
                ShowShips(-1);
                return;
            }
            // PlateList redraws the rows to move the highlight, and UpdatePlatePage changes only
            // the plate, size, price and font marks instead of rebuilding the page.
            PlateList(index);
            UpdatePlatePage();
        }

        private void PlatePage(int index)
        {
            // The redraw goes through ShowPlate, so Refresh rebuilds both the style list and this
            // page.
            BeginPage(delegate { ShowPlate(index); });
            PlatePageParts shown = new PlatePageParts { Index = index };
            // Stored before the font buttons are made, since FontButton adds into it.
            platePage = shown;
            page.Title(Ships.NameOf(index) + " name plate");
            // One button per font, stacked 0.176 apart from 0.580 down: the third font (i = 2) is
            // at 0.228.
            for (int i = 0; i < PlateData.Fonts.Length; i++)
            {
                FontButton(i, PlateData.Fonts[i], shown);
            }
            // Sits just under the title.
            shown.Picture = page.Picture(new Vector3(-0.275f, 0.430f, 0.65f), new Vector3(0.95f, 0.6175f, 0.92743f));
            // Both the labels and the values of the two selectors are shown at 0.75 times the
            // price text scale.
            Vector3 selectorLabel = BoardPage.PriceLabelScale * SelectorScale;
            Vector3 selectorValue = new Vector3(0.01248f, 0.01248f, 0.0104f) * SelectorScale;
            page.Text(parts.PriceLabel, "Font size", new Vector3(SelectorX, 0.085f, 0.6488f), selectorLabel, BoardPage.AnchorMiddleCenter, BoardPage.AlignCenter);
            // Left empty; UpdatePlatePage fills in the size at the end of this method.
            shown.Size = page.Text(parts.Value, "", new Vector3(SelectorX, 0.020f, 0.648f), selectorValue, BoardPage.AnchorMiddleCenter, BoardPage.AlignCenter);
            // Previous steps the size down and Next steps it up; each change goes through
            // StepPlateSize, which refuses steps outside the allowed range.
            page.Arrow(parts.Previous, new Vector3(SelectorX + ArrowStep, 0.020f, 0.645f), delegate { StepPlateSize(-1); }, SelectorScale);
            page.Arrow(parts.Next, new Vector3(SelectorX - ArrowStep, 0.020f, 0.645f), delegate { StepPlateSize(1); }, SelectorScale);
            page.Text(parts.PriceLabel, "Plate size", new Vector3(SelectorX, -0.050f, 0.6488f), selectorLabel, BoardPage.AnchorMiddleCenter, BoardPage.AlignCenter);
            shown.Scale = page.Text(parts.Value, "", new Vector3(SelectorX, -0.115f, 0.648f), selectorValue, BoardPage.AnchorMiddleCenter, BoardPage.AlignCenter);
            // The scale arrows step through PlateData.Scales by index.
            page.Arrow(parts.Previous, new Vector3(SelectorX + ArrowStep, -0.115f, 0.645f), delegate { StepPlateScale(-1); }, SelectorScale);
            page.Arrow(parts.Next, new Vector3(SelectorX - ArrowStep, -0.115f, 0.645f), delegate { StepPlateScale(1); }, SelectorScale);
            // Starts the full-size name plate view (see StartPreview); its
            // label is a little smaller than a button's usual one.
            Transform previewLabel = page.Button("Preview size", new Vector3(-0.555f, -0.009f, 0.639f),
                new Vector3(0.58f, 0.58f, 1f), StartPreview).transform.parent.Find("text");
            // The label is found by the child name "text" under the button's parent; when it is
            // found its x and y are shrunk to 0.72 of their scale and z is kept.
            if (previewLabel != null)
            {
                previewLabel.localScale = new Vector3(
                    previewLabel.localScale.x * 0.72f, previewLabel.localScale.y * 0.72f,
                    previewLabel.localScale.z);
            }
            // The plate's measurements, filled by UpdatePlatePage.
            shown.Metres = page.Small("", -0.36f, -0.115f, BoardPage.AnchorMiddleLeft);
            page.Line(0, "Hang it on any wall.");
            page.Line(1, "A renamed ship");
            page.Line(2, "needs a new plate.");
            // The price is empty here and filled by UpdatePlatePage; the currency name comes from
            // the yard's region.
            shown.Price = page.Fee("Price:", "", Money.Names[yard.region]);
            page.MainButton("Buy", delegate
            {
                // A style no longer sold here redraws the page instead.
                if (!PlateRegions.SoldAt(yard).Contains(plateStyle))
                {
                    ShowPlate(index);
                }
                else if (Plates.Buy(yard, info, PlateData.Styles[plateStyle], plateFont, ShownPlateSize(index), PlateData.Scales[plateScale], index))
                {
                    ShowShips(index);
                }
            }, null);
            // Fills every text left empty above and draws the plate picture.
            UpdatePlatePage();
        }

        // The size on the page and the one a purchase makes: the chosen one,
        // at most the largest the name fits (see PlateFaces.MaxFittingSize).
        private int ShownPlateSize(int index)
        {
            int fits;
            return ShownPlateSize(index, out fits);
        }

        /// <summary>
        /// plateSize is clamped to what the name fits and then raised to MinSize at least. Example:
        /// asked 20, fits 14, gives 14; if the fit is below MinSize, MinSize wins. plateSize itself
        /// is unchanged, so picking a font that fits more can bring the shown size back up toward
        /// 20.
        /// </summary>
        private int ShownPlateSize(int index, out int fits)
        {
            fits = PlateFaces.MaxFittingSize(PlateData.Styles[plateStyle], plateFont, Ships.NameOf(index));
            return Math.Max(PlateData.MinSize, Math.Min(plateSize, fits));
        }

        // Only the plate, its size, its price and the font marks: the
        // rest of the page stays as it is.
        private void UpdatePlatePage()
        {
            PlatePageParts shown = platePage;
            // Any missing piece, which includes a destroyed Unity object since those compare equal
            // to null, makes the whole page redraw through Refresh instead.
            if (shown == null || shown.Size == null || shown.Metres == null || shown.Picture == null)
            {
                Refresh();
                return;
            }
            int size = ShownPlateSize(shown.Index);
            shown.Size.text = size.ToString();
            shown.Scale.text = PlateData.ScaleText(PlateData.Scales[plateScale]);
            Font metresFont = shown.Metres.font;
            // When the label's font lacks the multiplication sign, a plain " x " is used; with no
            // font set the sign is kept.
            shown.Metres.text = PlateData.SizeText(
                PlateData.Styles[plateStyle], PlateData.Scales[plateScale],
                metresFont != null && !metresFont.HasCharacter('×') ? " x " : " × ");
            // The region is clamped into the price table. Example: region 5 with 4 prices uses
            // entry 3.
            int currency = Mathf.Clamp(yard.region, 0, Fees.PlatePrice.Length - 1);
            shown.Price.text = Money.Amount(Fees.PlatePriceAt(currency, PlateData.Scales[plateScale]));
            // Only buttons that had a MeshRenderer are marked; FontMaterials[i] holds the material
            // that button had when it was made.
            for (int i = 0; i < shown.FontButtons.Count; i++)
            {
                if (shown.FontButtons[i].Value != null)
                {
                    // The picked font's button is marked, the others keep
                    // their own material.
                    shown.FontButtons[i].Value.sharedMaterial = shown.FontButtons[i].Key == plateFont
                        ? parts.Medium : shown.FontMaterials[i];
                }
            }
            // Drawn into the page's Picture renderer with the clamped size.
            PlatePreview.Show(shown.Picture, PlateData.Styles[plateStyle], plateFont, size,
                Ships.NameOf(shown.Index));
        }

        // Steps from the size shown, from 1 up to 24 and never past what
        // the name fits.
        private void StepPlateSize(int step)
        {
            // Needs a built plate page, since the fit depends on its ship's name.
            PlatePageParts shown = platePage;
            if (shown == null)
            {
                return;
            }
            int fits;
            // Steps from the shown size, not from plateSize. Example: asked 20 but fits 14, so 14
            // is shown; +1 gives 15, which is refused, and -1 stores 13.
            int size = ShownPlateSize(shown.Index, out fits) + step;
            // A step outside MinSize to min(MaxSize, fit) changes nothing and plays no sound.
            if (size < PlateData.MinSize || size > Math.Min(PlateData.MaxSize, fits))
            {
                return;
            }
            plateSize = size;
            if (UISoundPlayer.instance != null)
            {
                UISoundPlayer.instance.PlayParchmentSound();
            }
            UpdatePlatePage();
        }

        private void StepPlateScale(int step)
        {
            // Indices outside PlateData.Scales are refused. The scale is not part of
            // MaxFittingSize, so no fit check is needed.
            int scale = plateScale + step;
            if (scale < 0 || scale >= PlateData.Scales.Length)
            {
                return;
            }
            plateScale = scale;
            if (UISoundPlayer.instance != null)
            {
                UISoundPlayer.instance.PlayParchmentSound();
            }
            UpdatePlatePage();
        }

        // The plate at true size by the documents; the board's parts are
        // hidden until the player clicks the documents again.
        private void StartPreview()
        {
            PlatePageParts shown = platePage;
            // Nothing happens while already previewing, without a plate page, or without documents
            // to place the plate beside.
            if (previewing || shown == null || documents == null)
            {
                return;
            }
            // The life-size plate gets the same clamped size and scale the page shows; when it
            // cannot be shown, the board stays as it was.
            if (!LifeSizePlate.Show(documents, PlateData.Styles[plateStyle], plateFont, ShownPlateSize(shown.Index), Ships.NameOf(shown.Index), PlateData.Scales[plateScale]))
            {
                Notify.Show("The preview is\nnot available.");
                return;
            }
            // Set before the parts are hidden, so EndPreview will restore them even if hiding
            // stops part way.
            previewing = true;
            // Every part of the board that is showing is put aside.
            foreach (Transform child in transform)
            {
                if (child.gameObject.activeSelf)
                {
                    putAside.Add(child.gameObject);
                    child.gameObject.SetActive(false);
                }
            }
            // The opposite of the call in Show, so the player can look around at the plate while
            // the board is hidden.
            MouseLook.ToggleMouseLookAndCursor(true);
            if (UISoundPlayer.instance != null)
            {
                UISoundPlayer.instance.PlayCloseSound();
            }
            // A zero deadline makes the first reminder show at once.
            nextReminder = 0f;
            KeepReminder();
        }

        // The hint is renewed every half second while the preview lasts,
        // with a short lifetime, so it fades soon after the preview ends.
        private void KeepReminder()
        {
            // Update calls this every frame. Unscaled time keeps the timer running when the game's
            // time scale is changed.
            if (!previewing || Time.unscaledTime < nextReminder)
            {
                return;
            }
            // Renewed every 0.5 s with a 1 s lifetime, so each notice overlaps the next one and
            // the text never drops out.
            nextReminder = Time.unscaledTime + 0.5f;
            Notify.Show(PreviewReminder, 1f);
        }

        // boardStays: the board goes on showing, so the page takes the
        // cursor back.
        private void EndPreview(bool boardStays)
        {
            if (!previewing)
            {
                return;
            }
            // Cleared first, so a second call, for example from BeginPage after Close, does
            // nothing.
            previewing = false;
            LifeSizePlate.Hide();
            foreach (GameObject part in putAside)
            {
                // Parts destroyed while put aside compare equal to null and are skipped.
                if (part != null)
                {
                    part.SetActive(true);
                }
            }
            putAside.Clear();
            // Cleared at once, not left to expire.
            Notify.Show(PreviewReminder, 0.001f);
            // Close passes false and settles the cursor itself; pages opened with BeginPage pass
            // true and take the cursor back.
            if (boardStays)
            {
                MouseLook.ToggleMouseLookAndCursor(false);
            }
        }

        // A click on the documents while previewing puts the page back.
        internal static bool ResumeFromPreview(GoPointerButton clicked)
        {
            // Only a click on the same documents the board was opened from ends the preview.
            if (!Previewing || clicked == null || clicked.transform != Instance.documents)
            {
                return false;
            }
            Instance.EndPreview(true);
            if (UISoundPlayer.instance != null)
            {
                UISoundPlayer.instance.PlayOpenSound();
            }
            // The plate page was hidden, not rebuilt, so only its changing parts are updated.
            Instance.UpdatePlatePage();
            // True tells DocumentsClickPatch to skip the game's own handling of the click.
            return true;
        }

        // The font's own letters as its button's label.
        private void FontButton(int i, PlateFont font, PlatePageParts shown)
        {
            // Button y positions follow 0.580 - 0.176 * i. Clicking the font already chosen does
            // nothing.
            Component button = page.Button(font.Button,
                new Vector3(0.455f, 0.580f - 0.176f * i, 0.639f), new Vector3(0.58f, 0.58f, 1f),
                delegate
                {
                    if (plateFont == font.Asset)
                    {
                        return;
                    }
                    plateFont = font.Asset;
                    UpdatePlatePage();
                });
            // The label is the "text" child of the button's parent; it may be missing.
            Transform text = button.transform.parent.Find("text");
            TextMesh mesh = text != null ? text.GetComponent<TextMesh>() : null;
            // A font that cannot be found leaves the label in its default font, but the label is
            // still scaled.
            Font loaded = Fonts.Find(font.Asset);
            if (mesh != null && loaded != null)
            {
                mesh.font = loaded;
                text.GetComponent<MeshRenderer>().sharedMaterial = loaded.material;
            }
            if (text != null)
            {
                // The font's own label scale times 0.72. Example: 1.2 gives 0.864 of the label's x
                // and y.
                float labelScale = font.LabelScale * 0.72f;
                text.localScale = new Vector3(
                    text.localScale.x * labelScale, text.localScale.y * labelScale,
                    text.localScale.z);
            }
            MeshRenderer plate = button.GetComponent<MeshRenderer>();
            shown.FontButtons.Add(new KeyValuePair<string, MeshRenderer>(font.Asset, plate));
            // Recorded before UpdatePlatePage marks anything, so an unpicked button can return to
            // this material.
            shown.FontMaterials.Add(plate != null ? plate.sharedMaterial : null);
        }

        internal static bool IsOpen
        {
            // Unity's bool conversion is false for a destroyed object, so a board whose parts were
            // destroyed counts as closed.
            get { return Instance && Instance.gameObject.activeSelf; }
        }

        // The documents opened at a shipyard: the board shows its ship list.
        internal static void Open(ShipyardDocuments documents)
        {
            // With the mod off nothing is built, and DocumentsClickPatch lets the game's click go
            // on.
            if (State.Off)
            {
                // Kept off for this save: the vanilla mission list shows.
                Notify.Show("Shipwright is off\nfor this save.");
                return;
            }
            Shipyard yard = documents != null ? documents.shipyard : null;
            // Wharves and fleet state are refreshed before the yard is looked up.
            Wharves.Refresh();
            FleetKeeping.Check();
            ShipyardInfo info = Shipyards.InfoOf(yard);
            // A yard with no info or not present opens nothing, and a second open while one board
            // is already showing is ignored.
            if (info == null || !Shipyards.Present(info) || IsOpen)
            {
                return;
            }
            // One board for the whole game, rebuilt when its parts are gone.
            if (parts == null || !parts.Alive)
            {
                parts = BoardParts.Build();
                if (parts == null)
                {
                    return;
                }
                // The Board component lives on the parts' root, so its Update runs only while that
                // root is active.
                Instance = parts.Root.AddComponent<Board>();
                Instance.page = new BoardPage(parts);
            }
            // Every page reads documents, yard and info, so Show must set them before any page is
            // drawn.
            Instance.Show(documents, yard, info);
        }

        private void Show(ShipyardDocuments documents, Shipyard yard, ShipyardInfo info)
        {
            // Only the transform is kept; Update uses it for distance checks and ResumeFromPreview
            // uses it for click matching.
            this.documents = documents.transform;
            this.yard = yard;
            this.info = info;
            PlateRegions.Visit(yard);
            confirmCancel = false;
            // Tells the game its mission list is up; VanillaClosePatch reads this flag back to see
            // who closed the page.
            GameState.inPortMissionList = true;
            // The page takes the cursor.
            MouseLook.ToggleMouseLookAndCursor(false);
            gameObject.SetActive(true);
            if (UISoundPlayer.instance != null)
            {
                UISoundPlayer.instance.PlayOpenSound();
            }
            // -1 picks the first ship in the list, if there is one.
            ShowShips(-1);
        }

        internal static void Close(bool vanillaClosed = false)
        {
            if (!IsOpen)
            {
                return;
            }
            // A name being typed is kept.
            NameEditor.Commit();
            // Leaving ends the preview without handing the cursor back here;
            // that is settled below.
            Instance.EndPreview(false);
            // Hidden first, so IsOpen turns false before the page is emptied.
            Instance.gameObject.SetActive(false);
            Instance.page.Clear();
            Instance.view = null;
            PlatePreview.Release();
            // When the game has already closed its own page, the flag, cursor and sound are left
            // to the game.
            if (!vanillaClosed)
            {
                GameState.inPortMissionList = false;
                if (GameState.inCursorMenu)
                {
                    MouseLook.ToggleMouseLookAndCursor(true);
                }
                if (UISoundPlayer.instance != null)
                {
                    UISoundPlayer.instance.PlayCloseSound();
                }
            }
            // Runs whichever side closed the page.
            GameAccess.ForgetMissionUI();
        }

        /// <summary>
        /// Unity calls this only while the board's object is active, so every close path stops it.
        /// </summary>
        private void Update()
        {
            // Closes when stepping away from the documents, like the mission
            // list, and when sleeping or loading.
            if (documents == null || Refs.observerMirror == null
                                                || GameState.sleeping || GameState.currentlyLoading
                                                || Vector3.Distance(documents.position, Refs.observerMirror.transform.position) > 4f)
            {
                Close();
                return;
            }
            KeepReminder();
            // Feeds keys to a name being typed.
            NameEditor.Update();
        }

        // Redraws the open page.
        internal void Refresh()
        {
            if (view != null)
            {
                // Nothing happens after Close, which clears view.
                view();
            }
        }

        private void SetTabs(BoardTab active)
        {
            // The order tab is hidden at yards that build nothing, but it is still labelled and
            // wired.
            bool ordering = info.Builds.Length > 0;
            parts.OrderTab.Root.SetActive(ordering);
            SetTab(parts.OrderTab, "order", new Vector3(0f, 0.022f, 0.004f), active == BoardTab.Order, delegate
            {
                // The page asks again; leaving it withdraws the question.
                confirmCancel = false;
                ShowOrders(-1);
            });
            SetTab(parts.ShipsTab, "ship list", new Vector3(0.008f, 0.026f, 0.004f), active == BoardTab.Ships, delegate { ShowShips(-1); });
        }

        // A tab plate, lit while its page stands behind it.
        private static void SetTab(BoardRow row, string text, Vector3 position, bool active, Action clicked)
        {
            row.Text.text = text;
            row.Text.transform.localPosition = position;
            // The same fixed text scale is used for both tabs.
            row.Text.transform.localScale = new Vector3(0.008736f, 0.009672f, 0.0124f);
            row.Plate.sharedMaterial = active ? parts.Lit : parts.Dark;
            row.Button.Clicked = clicked;
        }

        // A list page at a time. <c>paging</c> lists (the ship and destination
        // lists) page like the mission list; other lists fit one page and show no arrows.
        private void ShowList(BoardList kind, int selected, bool paging, string back, Action backClicked)
        {
            list = kind;
            picked = selected;
            // Only the non-paged style list uses every physical row; all other lists use
            // BoardParts.PagedRows. Example: 12 items with 5 per page gives pages = (12 + 4) / 5 =
            // 3.
            rowsShown = kind == BoardList.Styles && !paging ? parts.Rows.Length : BoardParts.PagedRows;
            int pages = Math.Max(1, (items.Count + BoardParts.PagedRows - 1) / BoardParts.PagedRows);
            if (!paging)
            {
                listPage = 0;
            }
            else if (selected >= 0)
            {
                listPage = selected / BoardParts.PagedRows;
            }
            // With no selection, a paging list keeps its earlier page, clamped into the new count.
            listPage = Mathf.Clamp(listPage, 0, pages - 1);
            DrawRows();
            // Arrows and page count show only for paging lists.
            parts.Next.Root.SetActive(paging);
            parts.Previous.Root.SetActive(paging);
            parts.PageCount.gameObject.SetActive(paging);
            if (paging)
            {
                parts.PageCount.text = (listPage + 1) + " / " + pages;
                // Each pair of delegates captures this list's page count.
                parts.Next.Button.Clicked = delegate { TurnPage(1, pages); };
                parts.Previous.Button.Clicked = delegate { TurnPage(-1, pages); };
            }
            parts.Back.Text.text = back;
            // The back button's text and action change with each list.
            parts.Back.Button.Clicked = backClicked;
        }

        // The chosen row is medium grey, the others keep their own plate or
        // the lit one.
        private void DrawRows()
        {
            for (int i = 0; i < parts.Rows.Length; i++)
            {
                BoardRow row = parts.Rows[i];
                // Maps a physical row to an item. Example: page 1, 5 rows, row 2 gives item 7.
                int item = listPage * rowsShown + i;
                // Rows past rowsShown or past the last item are hidden.
                if (i >= rowsShown || item >= items.Count)
                {
                    row.Root.SetActive(false);
                    continue;
                }
                BoardItem each = items[item];
                row.Root.SetActive(true);
                TextFit.Fit(row, each.Text);
                // An item's own plate, such as the dark plate for a ship arriving here, is
                // replaced by the medium plate when it is picked.
                row.Plate.sharedMaterial = item == picked ? parts.Medium : each.Plate ?? parts.Lit;
                row.Button.Clicked = each.Clicked;
            }
        }

        private void TurnPage(int step, int pages)
        {
            // Clamping at either end makes the step a no-op, so the count, the sound and the rows
            // stay unchanged.
            int newPage = Mathf.Clamp(listPage + step, 0, pages - 1);
            if (newPage == listPage)
            {
                return;
            }
            listPage = newPage;
            parts.PageCount.text = (listPage + 1) + " / " + pages;
            if (UISoundPlayer.instance != null)
            {
                UISoundPlayer.instance.PlayParchmentSound();
            }
            DrawRows();
        }

        // Opens a page: ends a preview and any typing, and remembers how to
        // redraw it.
        private void BeginPage(Action redraw)
        {
            // true: the board stays, so the page takes the cursor back.
            EndPreview(true);
            // Typing is discarded here, unlike Close, which commits it.
            NameEditor.Cancel();
            page.Clear();
            // Cleared so RedrawTitle and NameTitle never touch the title pieces of the page just
            // left.
            title = null;
            hint = null;
            nameField = null;
            titleText = null;
            // Stored last; Refresh runs the same redraw later.
            view = redraw;
        }

        // A title the player can click to rename the ship or order.
        private void NameTitle(Func<string> shown, Func<string> typed, Action<string> save)
        {
            // shown gives the title while not typing; typed gives the starting text for editing;
            // save stores the result.
            titleText = shown;
            nameField = page.NameField(delegate
            {
                // A second click while typing is ignored.
                if (NameEditor.Typing)
                {
                    return;
                }
                // A saved name is stored and then the whole page redraws; RedrawTitle is handed
                // over to refresh just the title while typing.
                NameEditor.Begin(typed(),
                    delegate (string name) { save(name); Refresh(); },
                    RedrawTitle);
            });
            // The field only shows while typing.
            nameField.enabled = false;
            title = page.Title(shown(), true);
            hint = page.Hint(HintText);
        }

        /// <summary>
        /// Has no effect on pages built without NameTitle, since BeginPage clears title.
        /// </summary>
        private void RedrawTitle()
        {
            if (title == null)
            {
                return;
            }
            bool editing = NameEditor.Typing;
            // While editing, the title shows the text being typed.
            title.text = editing ? NameEditor.Shown : titleText();
            if (nameField != null)
            {
                nameField.enabled = editing;
            }
            if (hint != null)
            {
                hint.text = editing ? "Enter saves, Esc cancels" : HintText;
            }
        }

        /// <summary>
        /// Names typed on order pages, keyed by yard name, a slash and the hull number. Being
        /// static, they outlive the board; LoadClosePatch clears them on load, and a placed order
        /// removes its key.
        /// </summary>
        private static readonly Dictionary<string, string> pendingNames = new Dictionary<string, string>();

        // The order page: one hull picked, one order placed.
        internal void ShowOrders(int hull)
        {
            // A yard that builds nothing has no order page.
            if (info.Builds.Length == 0)
            {
                ShowShips(-1);
                return;
            }
            OrderRecord existing = Orders.OrderAt(info.Name);
            if (hull < 0)
            {
                // Without a hull asked for, the ordered hull is shown, or else the first buildable
                // one.
                hull = existing != null ? existing.hull : info.Builds[0];
            }
            items.Clear();
            foreach (int candidate in info.Builds)
            {
                string type = ShipTypes.Name(candidate);
                // The ordered hull's row is marked with "ordered".
                items.Add(new BoardItem
                {
                    Text = existing != null && existing.hull == candidate ? type + "  -  ordered" : type,
                    Clicked = delegate { confirmCancel = false; ShowOrders(candidate); },
                });
            }
            SetTabs(BoardTab.Order);
            // Not paged, so the hull list never turns pages.
            ShowList(BoardList.Hulls, Array.IndexOf(info.Builds, hull), false, "close", delegate { Close(); });
            // Only the ordered hull gets the status page; any other hull gets the order page, even
            // while an order stands.
            if (existing != null && existing.hull == hull)
            {
                OrderStatusPage(existing);
            }
            else
            {
                OrderPage(hull, existing);
            }
        }

        // Whole days as days, anything else to one decimal.
        private static string BuildTime(int hours)
        {
            // Example: 36 hours is 1.5, giving "1.5 days"; 48 is 2, giving "2 days"; 24 gives "1
            // day"; 30 is 1.25, which "0.#" rounds to "1.3 days". The invariant culture keeps the
            // decimal point as a dot.
            double days = hours / 24.0;
            return days != Math.Floor(days)
                ? days.ToString("0.#", CultureInfo.InvariantCulture) + " days"
                : Days((int)days);
        }

        private void OrderPage(int hull, OrderRecord existing)
        {
            string type = ShipTypes.Name(hull);
            // One name per shipyard and hull is carried through repaints;
            // only placing the order uses it.
            string typedId = info.Name + "/" + hull;
            BeginPage(delegate { ShowOrders(hull); });
            // The title shows a typed name, or else a default name built from the type and
            // ShipNames.PeekNumber; editing starts from the typed name or from empty.
            NameTitle(delegate
            {
                string name;
                return pendingNames.TryGetValue(typedId, out name) && name.Length > 0
                    ? name : ShipNames.Default(type, ShipNames.PeekNumber(State.Save, type));
            }, delegate
            {
                string name;
                return pendingNames.TryGetValue(typedId, out name) ? name : "";
            }, delegate (string name) { pendingNames[typedId] = name; });
            // The bill gives the build hours and the goods table.
            Orders.Bill bill = Orders.BillFor(hull);
            if (Orders.Instant)
            {
                page.Block(BoardPage.Left, 0.64f, "Build time:", "at once", "no materials needed");
                page.Block(BoardPage.Left, 0.36f, "When it is built:", "stored here", "see the ship list");
            }
            else
            {
                page.Block(BoardPage.Left, 0.64f, "Build time:", BuildTime(bill.Hours), "after all materials delivered");
                page.Block(BoardPage.Left, 0.36f, "Bring the goods to:", "SHIPWRIGHT sign", "on the dock");
                page.Block(BoardPage.Left, 0.08f, "When it is built:", "stored here", "see the ship list");
                Table("Materials:", bill, null);
            }
            int currency = yard.region;
            // The fee is worked out in the yard's currency and paid when ordering.
            int fee = Fees.BuildingFee(Orders.Price(hull), Money.Rate(currency));
            page.Fee("Building fee:", Money.Amount(fee), Money.Names[currency] + ", paid now");
            if (Orders.Instant)
            {
                page.Small("Instant ships is on:", BoardPage.Left, -0.33f, BoardPage.AnchorMiddleLeft);
                page.Small("no goods, no waiting.", BoardPage.Left, -0.405f, BoardPage.AnchorMiddleLeft);
            }
            else
            {
                page.Small("One order at a time.", BoardPage.Left, -0.33f, BoardPage.AnchorMiddleLeft);
                page.Small("A cancelled order refunds", BoardPage.Left, -0.405f, BoardPage.AnchorMiddleLeft);
                page.Small("neither coins nor goods.", BoardPage.Left, -0.48f, BoardPage.AnchorMiddleLeft);
            }
            // typed is null when nothing was typed for this key, and is passed to Orders.Place as
            // it is.
            page.MainButton("Order", delegate
            {
                string typed;
                pendingNames.TryGetValue(typedId, out typed);
                int built;
                if (!Orders.Place(yard, info, hull, typed, out built))
                {
                    return;
                }
                // The typed name is dropped only after the order is placed.
                pendingNames.Remove(typedId);
                // A built ship (instant ships) opens its page; otherwise the hull's status page
                // follows.
                if (built > 0)
                {
                    ShowShips(built);
                    return;
                }
                ShowOrders(hull);
            }, (existing != null ? 1 : 0) + " / 1");
        }

        // The page once an order is placed: how far along it is and which
        // goods are still missing.
        private void OrderStatusPage(OrderRecord order)
        {
            string type = ShipTypes.Name(order.hull);
            BeginPage(delegate { ShowOrders(order.hull); });
            NameTitle(delegate
            {
                // Unlike OrderPage, the name lives on the order record itself, so it is saved with
                // the order.
                return order.typed.Length > 0 ? order.typed : ShipNames.Default(type, ShipNames.PeekNumber(State.Save, type));
            }, delegate
            {
                return order.typed;
            }, delegate (string name) { order.typed = name; });
            Orders.Bill bill = Orders.BillFor(order.hull);
            // Building means all materials are in; until then the missing count and the sign are
            // shown.
            bool building = Orders.Building(order);
            page.Block(BoardPage.Left, 0.64f, "Ordered:", "day " + order.orderedDay,
                Money.Amount(order.feePaid) + " " + Money.Names[order.currency] + " paid");
            if (building)
            {
                page.Block(BoardPage.Left, 0.36f, "Status:", "building", "all materials delivered");
                page.Block(BoardPage.Left, 0.08f, "When it is built:", "stored here", "see the ship list");
            }
            else
            {
                int missing = Orders.Missing(order);
                page.Block(BoardPage.Left, 0.36f, "Status:", "waiting for goods",
                    missing + (missing == 1 ? " good" : " goods") + " still to bring");
                page.Block(BoardPage.Left, 0.08f, "Bring the goods to:", "SHIPWRIGHT sign", "on the dock");
            }
            Table("Delivered:", bill, order.delivered);
            if (building)
            {
                // Hours left until readyHour, and the day it falls on.
                page.Fee("Remaining time:", Fees.Remaining(order.readyHour - GameClock.Hours), "ready on day " + GameClock.DayOf(order.readyHour));
            }
            else
            {
                // Before building starts, the whole build time is still ahead.
                page.Fee("Remaining time:", BuildTime(bill.Hours), null);
            }
            page.Small("Cancelling refunds", BoardPage.Left, -0.33f, BoardPage.AnchorMiddleLeft);
            page.Small("neither coins nor goods.", BoardPage.Left, -0.405f, BoardPage.AnchorMiddleLeft);
            int hull = order.hull;
            BoardButton cancel = null;
            // Declared first so the click delegate can relabel its own button.
            cancel = page.MainButton(confirmCancel ? "Confirm" : "Cancel order", delegate
            {
                // The first click asks, the second confirms.
                if (!confirmCancel)
                {
                    confirmCancel = true;
                    BoardPage.Relabel(cancel, "Confirm");
                    return;
                }
                confirmCancel = false;
                // Cancelled with no refund, as the page says, and the page redraws.
                Orders.Cancel(info);
                ShowOrders(hull);
            }, "1 / 1");
        }

        private void Table(string heading, Orders.Bill bill, int[] delivered)
        {
            page.Text(parts.Label, heading, new Vector3(BoardPage.Right, 0.640f, 0.648f), BoardPage.LabelScale, BoardPage.AnchorMiddleLeft);
            int row = 0;
            for (int i = 0; i < Orders.Goods.Length; i++)
            {
                // Goods the bill does not need take no row, so the rows stay packed. Example:
                // amounts 0, 5, 3 put good 1 at 0.540 and good 2 at 0.453.
                if (bill.Amounts[i] == 0)
                {
                    continue;
                }
                float at = 0.540f - 0.087f * row++;
                page.Text(parts.Label, Orders.Goods[i], new Vector3(BoardPage.Right, at, 0.648f), BoardPage.LabelScale, BoardPage.AnchorMiddleLeft);
                // Without delivery counts the amount alone is shown; otherwise "delivered /
                // needed", such as "2 / 5".
                string cell = delivered == null ? bill.Amounts[i].ToString() : delivered[i] + " / " + bill.Amounts[i];
                page.Text(parts.Value, cell, new Vector3(BoardPage.TableAmount, at, 0.648f), BoardPage.ValueScale, BoardPage.AnchorMiddleRight, BoardPage.AlignRight);
            }
        }

        private static string Days(int days)
        {
            return days + (days == 1 ? " day" : " days");
        }

        // The ship list: one row per ship, with a note on where it is.
        internal void ShowShips(int index)
        {
            // Ships listed for this yard, each with its facts.
            List<KeyValuePair<OwnedShip, ShipFacts>> ships = Ships.ListFor(info.Name, yard);
            items.Clear();
            int selected = -1;
            for (int i = 0; i < ships.Count; i++)
            {
                OwnedShip owned = ships[i].Key;
                ShipFacts facts = ships[i].Value;
                // Where the ship is, relative to this yard, decides both its note and its page.
                Where where = Whereabouts.Decide(facts, info.Name);
                string note = Whereabouts.Note(where, facts);
                int shipIndex = owned.Index;
                items.Add(new BoardItem
                {
                    Text = note.Length == 0 ? owned.Name : owned.Name + Separator + note,
                    // A ship arriving here gets the dark plate.
                    Plate = where == Where.ArrivingHere ? parts.Dark : null,
                    Clicked = delegate { ShowShips(shipIndex); },
                });
                // selected is the ship's position in this list, not its ship index.
                if (shipIndex == index)
                {
                    selected = i;
                }
            }
            // The first ship is picked when the asked index is -1 or not in the list.
            if (selected < 0 && ships.Count > 0)
            {
                selected = 0;
            }
            SetTabs(BoardTab.Ships);
            ShowList(BoardList.Ships, selected, true, "close", delegate { Close(); });
            // With no ships the page shows "none yet" instead of a ship page.
            if (selected < 0)
            {
                BeginPage(delegate { ShowShips(-1); });
                page.Title("Ship list");
                page.Block(BoardPage.Left, 0.7f, "Your ships:", "none yet", null);
                return;
            }
            ShipPage(ships[selected].Key, ships[selected].Value);
        }

        // The ship's page depends on where it is: stored here, leaving or
        // arriving, stored elsewhere, under tow, or afloat.
        private void ShipPage(OwnedShip ship, ShipFacts facts)
        {
            int index = ship.Index;
            BeginPage(delegate { ShowShips(index); });
            // Typed names are stored in the save under the ship's index.
            NameTitle(delegate
            {
                return Ships.NameOf(index);
            }, delegate
            {
                return ShipNames.Typed(State.Save, index);
            }, delegate (string name) { ShipNames.SetTyped(State.Save, index, name); });
            Where where = Whereabouts.Decide(facts, info.Name);
            StoredShip stored = Storage.RecordOf(index);
            TransportRecord transport = Transport.RecordOf(index);
            // A tow is checked before anything else, so a towed ship always shows its tow page.
            if (transport != null && transport.tow)
            {
                TowTripPage(transport);
                if (SellsPlates)
                {
                    page.MainButton("Name plate", delegate { ShowStyles(index); }, null);
                }
                return;
            }
            // Stored here and leaving or arriving ships have their own pages; all other cases fall
            // to the blocks below.
            switch (where)
            {
                case Where.StoredHere:
                    StoragePage(ship, stored);
                    return;
                case Where.LeavingHere:
                    TripPage(transport, false);
                    return;
                case Where.ArrivingHere:
                    TripPage(transport, true);
                    return;
                case Where.StoredElsewhere:
                    {
                        // A ship stored elsewhere with a transport record shows that trip as
                        // leaving.
                        if (transport != null)
                        {
                            TripPage(transport, false);
                            return;
                        }
                        page.Block(BoardPage.Left, 0.64f, Whereabouts.Label(where, facts), Whereabouts.Value(where, facts), null);
                        Vector3 buttonScale = new Vector3(0.7f, 0.7f, 1f);
                        page.Button("Transport", new Vector3(0.49f, -0.602f, 0.639f), buttonScale, delegate { ShowDestinations(index, null, false); });
                        if (SellsPlates)
                        {
                            page.Button("Name plate", new Vector3(0f, -0.602f, 0.639f), buttonScale, delegate { ShowStyles(index); });
                        }
                        break;
                    }
                default:
                    {
                        page.Block(BoardPage.Left, 0.64f, Whereabouts.Label(where, facts), Whereabouts.Value(where, facts), null);
                        Vector3 buttonScale = new Vector3(0.7f, 0.7f, 1f);
                        // A tow is offered only for a ship with a boat and no transport already
                        // booked.
                        if (ship.Boat != null && transport == null)
                        {
                            page.Button("Transport", new Vector3(0.49f, -0.602f, 0.639f), buttonScale, delegate { ShowTowDestinations(index, null, false); });
                        }
                        if (SellsPlates)
                        {
                            page.Button("Name plate", new Vector3(0f, -0.602f, 0.639f), buttonScale, delegate { ShowStyles(index); });
                        }
                        break;
                    }
            }
        }

        // Wharves sell no name plates.
        private bool SellsPlates
        {
            // Decides whether any page here offers a name plate.
            get { return !info.Wharf; }
        }

        private void StoragePage(OwnedShip ship, StoredShip record)
        {
            int currency = yard.region;
            // Both fees are in the yard's currency.
            int daily = Storage.DailyFee(record, currency);
            int due = Storage.FeeDue(record, currency);
            page.Block(BoardPage.Left, 0.64f, "Stored since:", "day " + record.dayStored, null);
            page.Block(BoardPage.Left, 0.41f, "Storage days:", Days(Storage.Days(record)), null);
            // Free storage depends on the yard named in the record.
            if (Fees.FreeStorage(record.shipyard))
            {
                page.Block(BoardPage.Left, 0.18f, "Storage fee:", "Free", null);
            }
            else
            {
                page.Block(BoardPage.Left, 0.18f, "Storage fee:", daily + " " + Money.Short[currency] + " a day", "paid when taken out");
            }
            page.Block(BoardPage.Right, 0.640f, "To take it out:", "empty shipyard", "no other ship in it");
            // "Fee due", its amount and the currency name share the right column.
            page.Text(parts.PriceLabel, "Fee due:", new Vector3(BoardPage.Right, 0.360f, 0.6488f), new Vector3(0.010695f, 0.011960f, 0.0104f), BoardPage.AnchorMiddleLeft);
            page.Text(parts.Price, Money.Amount(due), new Vector3(BoardPage.Right, 0.225f, 0.651f), new Vector3(0.016875f, 0.016875f, 0.0125f), BoardPage.AnchorMiddleLeft);
            page.Text(parts.Label, Money.Names[currency], new Vector3(BoardPage.Right, 0.117f, 0.648f), new Vector3(0.007820f, 0.009775f, 0.0085f), BoardPage.AnchorMiddleLeft);
            int index = ship.Index;
            Vector3 buttonScale = new Vector3(0.700f, 0.700f, 1f);
            page.Button("Transport",
                new Vector3(0.49f, -0.602f, 0.639f), buttonScale, delegate { ShowDestinations(index, null, false); });
            if (SellsPlates)
            {
                page.Button("Name plate",
                    new Vector3(0f, -0.602f, 0.639f), buttonScale, delegate { ShowStyles(index); });
            }
            page.Button("Take out",
                new Vector3(-0.49f, -0.602f, 0.639f), buttonScale, delegate { TakeOut(index); });
            // Sell below Take out; Add to trade fleet sits beside it.
            if (CopyEngine.RecordOfIndex(index) != null)
            {
                page.Button("Sell",
                    new Vector3(-0.49f, -0.360f, 0.639f), buttonScale, delegate { SellPage(index, false); });
            }
            // The fleet button is offered only when Storage allows it for this yard and record.
            if (Storage.FleetOffered(info, record))
            {
                FleetButton(index);
            }
        }

        // A wider button for the longer label, its text narrowed to match.
        private void FleetButton(int index)
        {
            BoardButton added = page.Button(FleetButtonText,
                new Vector3(0.245f, -0.360f, 0.639f), new Vector3(FleetWidth * 0.7f, 0.7f, 1f), delegate { FleetPage(index, false); });
            // The label is the "text" child of the button's parent; a missing button or label is
            // left as it is.
            Transform label = added != null ? added.transform.parent.Find("text") : null;
            if (label != null)
            {
                label.localScale = new Vector3(label.localScale.x * FleetLabel / FleetWidth, label.localScale.y * FleetLabel, label.localScale.z);
            }
        }

        // The first click asks, the second confirms; the fee due is checked
        // again before the ship is added.
        private void FleetPage(int index, bool confirm)
        {
            StoredShip record = Storage.RecordOf(index);
            // A ship no longer stored returns to the ship list.
            if (record == null)
            {
                ShowShips(index);
                return;
            }
            // Any refusal is shown and the ship list returns instead of the page.
            string refusal = Storage.RefusalToFleet(info, record);
            if (refusal != null)
            {
                Notify.Show(refusal);
                ShowShips(index);
                return;
            }
            int currency = yard.region;
            int due = Storage.FeeDue(record, currency);
            // The redraw captures confirm, which the click sets to true, so a Refresh after the
            // first click rebuilds the page in its confirming state.
            BeginPage(delegate { FleetPage(index, confirm); });
            page.Title("Add " + Ships.NameOf(index));
            page.Block(BoardPage.Left, 0.7f, "Joins:", Storage.RegionNames[Storage.FleetRegion(info)] + " trade office", null);
            string ask = due > 0 ? "Pay " + Money.Amount(due) + " and add?" : "Add the ship now?";
            // Ships without a CopyEngine record stay in storage and come back when dismissed; the
            // others leave storage for good.
            bool gameShip = CopyEngine.RecordOfIndex(index) == null;
            TextMesh warning = page.Line(0, confirm ? ask : gameShip ? "Back when dismissed." : "Cannot be undone.");
            page.Line(1, gameShip ? "The ship stays" : "The ship will");
            page.Line(2, gameShip ? "in storage." : "leave storage.");
            page.Fee("Storage fee due:", Money.Amount(due), Money.Names[currency]);
            BoardButton main = null;
            main = page.MainButton(confirm ? "Confirm" : "Add", delegate
            {
                // The first click shows the question and relabels the button without redrawing the
                // page.
                if (!confirm)
                {
                    confirm = true;
                    if (warning != null)
                    {
                        warning.text = ask;
                    }
                    BoardPage.Relabel(main, "Confirm");
                    return;
                }
                // If the fee due changed since the page was drawn, the page is drawn again already
                // confirming, so the next click adds at the new price.
                int dueNow = Storage.FeeDue(record, currency);
                if (dueNow != due)
                {
                    Notify.Show("The price has changed.");
                    FleetPage(index, true);
                    return;
                }
                // The ship list returns only when the add succeeds.
                if (Storage.AddToFleet(info, record, currency, dueNow))
                {
                    ShowShips(index);
                }
            });
        }

        private void SellPage(int index, bool confirm)
        {
            StoredShip record = Storage.RecordOf(index);
            if (record == null)
            {
                ShowShips(index);
                return;
            }
            string refusal = Storage.RefusalToSell(info, record);
            if (refusal != null)
            {
                Notify.Show(refusal);
                ShowShips(index);
                return;
            }
            // The sale is quoted in the yard's region.
            Storage.Sale sale = Storage.SaleOf(record, yard.region);
            BeginPage(delegate { SellPage(index, confirm); });
            page.Title("Sell " + Ships.NameOf(index));
            string money = " " + Money.Short[sale.Currency];
            page.Block(BoardPage.Left, 0.7f, "Ship:", Money.Amount(sale.Ship) + money, "80% of its value");
            page.Block(BoardPage.Left, 0.44f, "Cargo:", Money.Amount(sale.Cargo) + money, "80% of its value");
            page.Block(BoardPage.Left, 0.18f, "Storage fee due:", Money.Amount(sale.Due) + money, null);
            // A negative net means the fee due is more than the ship and cargo bring in, so the
            // player pays.
            string ask = sale.Net >= 0
                ? "Sell for " + Money.Amount(sale.Net) + "?"
                : "Pay " + Money.Amount(-sale.Net) + " and sell?";
            TextMesh warning = page.Line(0, confirm ? ask : "Cannot be undone.");
            page.Fee(sale.Net >= 0 ? "You get:" : "You pay:",
                Money.Amount((int)Math.Min(int.MaxValue, Math.Abs((long)sale.Net))), Money.Names[sale.Currency]);
            BoardButton main = null;
            main = page.MainButton(confirm ? "Confirm" : "Sell", delegate
            {
                // The first click only asks, as on the other booking pages.
                if (!confirm)
                {
                    confirm = true;
                    if (warning != null)
                    {
                        warning.text = ask;
                    }
                    BoardPage.Relabel(main, "Confirm");
                    return;
                }
                // The sale is read again before it is made.
                Storage.Sale fresh = Storage.SaleOf(record, yard.region);
                // Only the net is compared; a change sends the player back to the confirming page.
                if (fresh.Net != sale.Net)
                {
                    Notify.Show("The price has changed.");
                    SellPage(index, true);
                    return;
                }
                if (Storage.Sell(info, record, fresh))
                {
                    ShowShips(index);
                }
            });
        }

        private void TakeOut(int index)
        {
            StoredShip record = Storage.RecordOf(index);
            // A missing record redraws the current page.
            if (record == null)
            {
                Refresh();
                return;
            }
            // Refusals are shown but the page stays.
            string refusal = Storage.RefusalToTakeOut(yard, info, record);
            if (refusal != null)
            {
                Notify.Show(refusal);
                return;
            }
            // The fee in the yard's own currency.
            int due = Storage.FeeDue(record, yard.region);
            // A missing currency array counts as not enough money.
            if (PlayerGold.currency == null || PlayerGold.currency[yard.region] < due)
            {
                Notify.Show("Not enough money.");
                return;
            }
            // Kept in locals and run on Plugin.Instance, because Close deactivates the board and a
            // Unity coroutine cannot run on an inactive object.
            Shipyard destination = yard;
            ShipyardInfo original = info;
            Close();
            Plugin.Instance.StartCoroutine(Storage.TakeOut(destination, original, record));
        }

        // A ship on its way out of or into this yard.
        private void TripPage(TransportRecord transport, bool arriving)
        {
            page.Block(BoardPage.Left, 0.64f, "Origin port:", transport.from, null);
            page.Block(BoardPage.Left, 0.41f, "Destination:", transport.to, null);
            // A held-up trip shows "held up" in place of a day.
            bool held = Transport.HeldUp(transport);
            if (arriving)
            {
                // The arrival day comes from ExpectedArrival, while the note below it comes from
                // the planned hours at sea.
                page.Block(BoardPage.Left, 0.18f, "Arrives:", held ? "held up" : "day " + GameClock.DayOf(Transport.ExpectedArrival(transport)), Fees.AtSea(transport.arriveHour - transport.departHour));
            }
            else
            {
                page.Block(BoardPage.Left, 0.18f, "Leaves:", held ? "held up" : "day " + GameClock.DayOf(transport.departHour), null);
            }
        }

        // Every other open yard, nearest first; <c>to</c> names the one
        // picked, the nearest otherwise.
        private void ShowDestinations(int index, string to, bool confirm)
        {
            StoredShip record = Storage.RecordOf(index);
            // Only ships that are stored, not trading and not already moving can be sent.
            if (record == null || Storage.Trading(record) || Transport.RecordOf(index) != null)
            {
                ShowShips(index);
                return;
            }
            // The record names its own yard.
            ShipyardInfo origin = Shipyards.ByName(record.shipyard) ?? info;
            List<KeyValuePair<ShipyardInfo, int>> destinations = new List<KeyValuePair<ShipyardInfo, int>>();
            foreach (ShipyardInfo other in Shipyards.Table)
            {
                // The origin is left out, and so are yards that are not present.
                if (other != origin && Shipyards.Present(other))
                {
                    destinations.Add(new KeyValuePair<ShipyardInfo, int>(other, Miles.BetweenShipyards(origin.Name, other.Name)));
                }
            }
            // Nearest first by miles; List.Sort does not keep the order of equal distances.
            destinations.Sort(delegate (KeyValuePair<ShipyardInfo, int> a, KeyValuePair<ShipyardInfo, int> b)
            {
                return a.Value.CompareTo(b.Value);
            });
            items.Clear();
            // Stays 0, the nearest, when to is null or not found.
            int selected = 0;
            for (int i = 0; i < destinations.Count; i++)
            {
                string name = destinations[i].Key.Name;
                items.Add(new BoardItem
                {
                    Text = "to " + name,
                    Clicked = delegate { ShowDestinations(index, name, false); },
                });
                if (name == to)
                {
                    selected = i;
                }
            }
            // A paging list, so long lists turn pages like the ship list.
            ShowList(BoardList.Destinations, destinations.Count > 0 ? selected : -1, true, "back", delegate { ShowShips(index); });
            if (destinations.Count == 0)
            {
                BeginPage(delegate { ShowShips(index); });
                page.Title("No other shipyard");
                return;
            }
            // The selected destination's page is drawn next to the list.
            TransportPage(index, record, destinations[selected].Key, confirm);
        }

        // Where the ship goes and what moving it costs, a second click to
        // confirm like the sale.
        private void TransportPage(int index, StoredShip record, ShipyardInfo destination, bool confirm)
        {
            // Quoted from this board's info to the destination, in the yard's currency.
            Transport.Quote quote = Transport.QuoteFor(record, info, destination, yard.region);
            // Captures destination and confirm, so a redraw keeps both the chosen yard and the
            // confirming state.
            BeginPage(delegate { ShowDestinations(index, destination.Name, confirm); });
            page.Title(Ships.NameOf(index) + " to " + destination.Name);
            page.Block(BoardPage.Left, 0.7f, "Origin port:", quote.From.Name, null);
            page.Block(BoardPage.Left, 0.50f, "Destination:", destination.Name, null);
            page.Block(BoardPage.Left, 0.30f, "Leaves:", "day " + GameClock.DayOf(quote.Depart), "a day to find sailors");
            page.Block(BoardPage.Left, 0.04f, "Arrives:", "day " + GameClock.DayOf(quote.Arrive), Fees.AtSea(quote.Arrive - quote.Depart));
            page.Line(0, "Distance: " + quote.Miles + " miles");
            page.Line(1, (quote.Sails ? "Sails at " : "Carried at ") + quote.Knots.ToString("0.0", CultureInfo.InvariantCulture) + " knots");
            // The storage fee carries its own currency name when it differs from the transport
            // fee's.
            string stored = Money.Amount(quote.StorageFee) + (quote.OneCurrency ? "" : " " + Money.Short[quote.StorageCurrency]);
            string ask = quote.OneCurrency
                ? "Pay " + Money.Amount(quote.Total) + " and send?"
                : "Pay " + Money.Amount(quote.TransportFee) + " + " + stored + "?";
            TextMesh warning = page.Line(2, confirm ? ask : "Cannot be cancelled.");
            page.Fee("Fee:", Money.Amount(quote.OneCurrency ? quote.Total : quote.TransportFee), Money.Names[quote.Currency]);
            // Ports are looked up by yard name for the map.
            page.RouteMap(Ports.ByName(quote.From.Name), Ports.ByName(destination.Name));
            BoardButton main = null;
            main = page.MainButton(confirm ? "Confirm" : "Send", delegate
            {
                if (!confirm)
                {
                    confirm = true;
                    if (warning != null)
                    {
                        warning.text = ask;
                    }
                    BoardPage.Relabel(main, "Confirm");
                    return;
                }
                // Both fees and the arrival day are read again before booking.
                Transport.Quote fresh = Transport.QuoteFor(record, info, destination, yard.region);
                // The arrival is compared by day, not by hour, so a change within the same day
                // does not interrupt the booking.
                if (fresh.TransportFee != quote.TransportFee || fresh.StorageFee != quote.StorageFee
                    || GameClock.DayOf(fresh.Arrive) != GameClock.DayOf(quote.Arrive))
                {
                    Notify.Show("The fee has changed.");
                    TransportPage(index, record, destination, true);
                    return;
                }
                // The ship list returns only when booking succeeds.
                if (Transport.Book(record, fresh, yard))
                {
                    ShowShips(index);
                }
            });
        }

        // A tow for a ship afloat: every open yard, nearest first.
        private void ShowTowDestinations(int index, string to, bool confirm)
        {
            PurchasableBoat boat = Ships.BoatOf(index);
            // Only a ship afloat with a boat, not stored and not already moving, can be towed.
            if (boat == null || Storage.RecordOf(index) != null || Transport.RecordOf(index) != null)
            {
                ShowShips(index);
                return;
            }
            // Any refusal from Tow is shown and the ship list returns.
            string refusal = Tow.Refusal(boat);
            if (refusal != null)
            {
                Notify.Show(refusal);
                ShowShips(index);
                return;
            }
            List<KeyValuePair<ShipyardInfo, int>> destinations = new List<KeyValuePair<ShipyardInfo, int>>();
            foreach (ShipyardInfo other in Shipyards.Table)
            {
                // Every present yard is listed, this one included, measured from the boat's
                // position.
                if (Shipyards.Present(other))
                {
                    destinations.Add(new KeyValuePair<ShipyardInfo, int>(other, Tow.MilesFrom(other.Name, boat.transform.position)));
                }
            }
            destinations.Sort(delegate (KeyValuePair<ShipyardInfo, int> a, KeyValuePair<ShipyardInfo, int> b)
            {
                return a.Value.CompareTo(b.Value);
            });
            // Built like ShowDestinations, but the rows lead back here.
            items.Clear();
            int selected = 0;
            for (int i = 0; i < destinations.Count; i++)
            {
                string name = destinations[i].Key.Name;
                items.Add(new BoardItem
                {
                    Text = "to " + name,
                    Clicked = delegate { ShowTowDestinations(index, name, false); },
                });
                if (name == to)
                {
                    selected = i;
                }
            }
            ShowList(BoardList.Destinations, destinations.Count > 0 ? selected : -1, true, "back", delegate { ShowShips(index); });
            if (destinations.Count == 0)
            {
                BeginPage(delegate { ShowShips(index); });
                page.Title("No shipyard");
                return;
            }
            TowPage(index, boat, destinations[selected].Key, confirm);
        }

        // The tow page: the fee, the leg times, and both distances.
        private void TowPage(int index, PurchasableBoat boat, ShipyardInfo destination, bool confirm)
        {
            // The tow quote holds its leg hours in Hours.
            Tow.Quote quote = Tow.QuoteFor(boat, info, destination, yard.region);
            Tow.Clock clock = quote.Hours;
            BeginPage(delegate { ShowTowDestinations(index, destination.Name, confirm); });
            page.Title(Ships.NameOf(index) + " to " + destination.Name);
            page.Block(BoardPage.Left, 0.70f, "Tugboat leave:", "day " + GameClock.DayOf(clock.Depart), null);
            page.Block(BoardPage.Left, 0.50f, "Reach ship in:", "day " + GameClock.DayOf(clock.Reach), null);
            page.Block(BoardPage.Left, 0.30f, "Arrives:", "day " + GameClock.DayOf(clock.Arrive), "at the earliest");
            TextMesh tugMiles = page.Line(0, "To ship: " + Miles.Text(quote.TugMiles));
            TextMesh towMiles = page.Line(1, "Back to port: " + Miles.Text(quote.TowMiles));
            // The two distance lines are fitted together.
            BoardPage.FitLines(tugMiles, towMiles);
            string ask = "Pay " + Money.Amount(quote.Total) + " and send?";
            TextMesh warning = page.Line(2, confirm ? ask : "Cannot be cancelled.");
            page.Fee("Fee:", Money.Amount(quote.Total), Money.Names[quote.Currency]);
            // The map runs from this yard through the ship's spot to the destination; -1 and the
            // null place are passed for a trip that has not started.
            page.TowMap(Ports.ByName(info.Name), quote.At, Ports.ByName(destination.Name), -1, null, 0f);
            BoardButton main = null;
            main = page.MainButton(confirm ? "Confirm" : "Send", delegate
            {
                if (!confirm)
                {
                    confirm = true;
                    if (warning != null)
                    {
                        warning.text = ask;
                    }
                    BoardPage.Relabel(main, "Confirm");
                    return;
                }
                // The quote is read again before booking.
                Tow.Quote fresh = boat != null ? Tow.QuoteFor(boat, info, destination, yard.region) : null;
                if (fresh == null)
                {
                    ShowShips(index);
                    return;
                }
                // Both fees and the arrival day are compared; any change redraws the page already
                // confirming.
                if (fresh.TugFee != quote.TugFee || fresh.TowFee != quote.TowFee
                    || GameClock.DayOf(fresh.Hours.Arrive) != GameClock.DayOf(clock.Arrive))
                {
                    Notify.Show("The fee has changed.");
                    TowPage(index, boat, destination, true);
                    return;
                }
                if (Tow.Book(boat, fresh))
                {
                    ShowShips(index);
                }
            });
        }

        // The tow's page: the tug's own leg and the tow.
        private void TowTripPage(TransportRecord tow)
        {
            double now = GameClock.Hours;
            // A day after the tug reaches the ship.
            double pickupDue = tow.reachHour + Tow.WaitHours;
            page.Block(BoardPage.Left, 0.64f, "Tug from:", tow.from, null);
            page.Block(BoardPage.Left, 0.41f, "Destination:", tow.to, null);
            // Checked in order: picked up, tug not yet left, tug on its way, then tug waiting at
            // the ship.
            if (Tow.PickedUp(tow))
            {
                page.Block(BoardPage.Left, 0.18f, "Arrives:", "day " + GameClock.DayOf(tow.arriveHour), "under tow");
            }
            else if (now < tow.departHour)
            {
                page.Block(BoardPage.Left, 0.18f, "Tug leaves:", "day " + GameClock.DayOf(tow.departHour), "reaches the ship day " + GameClock.DayOf(tow.reachHour));
            }
            else if (now < tow.reachHour)
            {
                page.Block(BoardPage.Left, 0.18f, "Reaches the ship:", "day " + GameClock.DayOf(tow.reachHour), "on its way to the ship");
            }
            else
            {
                // Past the pick-up hour, the tug waits until nobody is near.
                page.Block(BoardPage.Left, 0.18f, "Tug waiting:", "at your ship", now < pickupDue ? "takes the ship day " + GameClock.DayOf(pickupDue) : "until nobody is near");
            }
            // The tug's progress along its legs at this hour, drawn on the trip map.
            double progress = Tow.TugProgress(now, tow.departHour, tow.reachHour, tow.pickupHour, tow.arriveHour);
            page.TowMap(Ports.ByName(tow.from), new Vector3(tow.atX, 0f, tow.atZ), Ports.ByName(tow.to), progress, BoardPage.TripMapPlace, BoardPage.TripMapScale);
        }

        // A click on a shipyard's documents ends a plate preview; with a ship in the yard's area
        // the game admits it as before, and otherwise the board opens in place of the game's click.
        [HarmonyPatch(typeof(ShipyardDocuments), "OnActivate")]
        internal static class DocumentsClickPatch
        {
            /// <summary>
            /// Returning false skips the game's OnActivate, and true lets it run.
            /// </summary>
            private static bool Prefix(ShipyardDocuments __instance)
            {
                // A click that ends a preview does nothing else.
                if (Board.ResumeFromPreview(__instance))
                {
                    return false;
                }
                // With boats in the yard's area, the game's own click runs and the board is not
                // opened.
                if (__instance.shipyard != null && Shipyards.BoatsInArea(__instance.shipyard).Count > 0)
                {
                    return true;
                }
                Board.Open(__instance);
                // If the board opened, the game's click is skipped; if Open gave up, for example
                // with the mod off for this save, the game's mission list runs instead.
                return !Board.IsOpen;
            }
        }

        // The board follows the vanilla mission page when it closes.
        [HarmonyPatch(typeof(MissionListUI), "DisablePortMissionUI")]
        internal static class VanillaClosePatch
        {
            /// <summary>
            /// Runs after the game's DisablePortMissionUI.
            /// </summary>
            private static void Postfix()
            {
                if (Board.IsOpen)
                {
                    // If the game has already cleared its mission-list flag, it closed its own
                    // page, so Close passes true and leaves the cursor, flag and sound alone.
                    Board.Close(!GameState.inPortMissionList);
                }
            }
        }

        // Loading a game closes the board and forgets typed names.
        [HarmonyPatch(typeof(SaveLoadManager), "LoadGame")]
        internal static class LoadClosePatch
        {
            /// <summary>
            /// Runs before the game loads.
            /// </summary>
            private static void Prefix()
            {
                Board.Close();
                // Typed order names belong to the save being left, so they are dropped.
                Board.pendingNames.Clear();
            }
        }
    }
}
