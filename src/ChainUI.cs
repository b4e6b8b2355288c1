/*
 * Adds an item-chain opener beside the chosen-item slot of both the dispenser window and the
 * control panel's dispenser inspector, plus a picker window that edits the chain stored for that
 * opener's dispenser. Harmony hooks on each window's open, id-change and close build the opener
 * once, refresh its icon, count and tooltip, and hide the picker when its owning window closes or
 * loses its dispenser. The picker is built on first use from a cloned game panel and lays out
 * tabbed item pages like the replicator. Apply writes each toggle or limit through Store.Set, then
 * refreshes dispenser traffic and the cells, while the ValueToUI hooks compare Store.Version with
 * seenVersion so openers refresh only after stored chains change. Warning-tip hooks replace the
 * empty-item tip when a chain exists, and force a supply tip the game would leave hidden.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace DeliveryItemChain
{
    public static partial class ChainUI
    {
        /// <summary>
        /// Palette for the picker and openers; Glass below packs button states in the order Style
        /// reads them, with Ink as the text colour.
        /// </summary>
        private static readonly Color Ink = new Color32(0xE8, 0xF6, 0xFC, 0xFF);
        private static readonly Color Soft = new Color32(0xB0, 0xD0, 0xDC, 0xFF);
        private static readonly Color Accent = new Color32(0xFD, 0x96, 0x5E, 0xFF);
        private static readonly Color AccentInk = new Color32(0x1C, 0x0E, 0x06, 0xFF);
        private static readonly Color Scrim = new Color32(4, 22, 30, 168);
        private static readonly Color Well = new Color32(0, 10, 16, 150);
        // Normal, hover, pressed, and the text colour.
        private static readonly Color[] Glass =
        {
            new Color32(167, 233, 255, 40),
            new Color32(167, 233, 255, 92),
            new Color32(167, 233, 255, 32),
            Ink,
        };
        /// <summary>
        /// Multiplied into the icons of unchained items, so they show at half opacity.
        /// </summary>
        private static readonly Color Faded = new Color(1f, 1f, 1f, 0.5f);
        /// <summary>
        /// Tab objects of the current layout; Layout destroys and rebuilds them on every call.
        /// </summary>
        private static readonly List<GameObject> tabs = new List<GameObject>();
        /// <summary>
        /// Cell pool that grows to rows * cols and never shrinks; Layout reuses the cells from the
        /// front and hides all the others.
        /// </summary>
        private static readonly List<CellView> cells = new List<CellView>();
        /// <summary>
        /// Shared by both ValueToUI hooks; RefreshOpeners always updates both openers together, so
        /// one refresh satisfies both.
        /// </summary>
        private static int seenVersion = -1;

        // A chain opener lives on the filter row of either window: its icon and count show what the
        // chain holds now, hovering shows the list, a click opens the window and a right click resets the chain.
        private sealed class Opener
        {
            public Image icon;
            public Text count;
            public UIButton tip;
            /// <summary>
            /// The cloned slot's white square, shown only while the chain is empty.
            /// </summary>
            public GameObject white;
            /// <summary>
            /// Delegates are read at each use, so the opener always follows its window's current
            /// factory and dispenser id.
            /// </summary>
            public System.Func<PlanetFactory> factory;
            public System.Func<int> id;
            /// <summary>
            /// frame is the owning window, used to align the picker; layer is the parent the picker
            /// is moved into.
            /// </summary>
            public Transform frame, layer;
            /// <summary>
            /// The host window's text, used as the template for the count and later for every
            /// picker text.
            /// </summary>
            public Text label;
        }

        /// <summary>
        /// One grid cell: a toggle button carrying the item icon, with a limit field below; proto
        /// is null while the cell is unused on the current page.
        /// </summary>
        private sealed class CellView
        {
            public GameObject go;
            public UIButton button;
            public Image icon;
            public InputField limit;
            public ItemProto proto;
        }

        /// <summary>
        /// Each opener is built once; active is whichever opener last opened the picker, and it
        /// decides which dispenser the picker reads and edits.
        /// </summary>
        private static Opener winOpener, panelOpener, active;
        private static GameObject win;
        private static RectTransform root;
        private static Text summary, labelTpl;
        private static GameObject cellTpl;
        /// <summary>
        /// Unlocked items keyed by series (GridIndex / 1000); page is the key shown, and rows and
        /// cols give one grid size shared by every page.
        /// </summary>
        private static Dictionary<int, List<ItemProto>> pages;
        private static int page, rows, cols;
        private const float SlotShift = 28f;

        /// <summary>
        /// Every picker read goes through active, so these return null or 0 until an opener has
        /// been clicked; each access calls the opener's delegates again.
        /// </summary>
        private static PlanetFactory Factory { get { return active?.factory(); } }
        private static int HostId => active != null ? active.id() : 0;
        private static DispenserComponent Dispenser => DispenserOf(Factory, HostId);
        private static Chain Current => ChainOf(Factory, HostId);

        /// <summary>
        /// An id of 0 or below means no dispenser; both helpers then return null, as they do
        /// without a factory, and callers treat that as nothing to edit.
        /// </summary>
        private static DispenserComponent DispenserOf(PlanetFactory f, int id) =>
            f != null && id > 0 ? f.transport.dispenserPool[id] : null;
        private static Chain ChainOf(PlanetFactory f, int id) =>
            f != null && id > 0 ? Store.Get(f.planetId, id) : null;

        [HarmonyPostfix, HarmonyPatch(typeof(UIDispenserWindow), "_OnOpen")]
        private static void OnOpen(UIDispenserWindow __instance)
        {
            // Built on the first open only; the window object is reused, so later opens just
            // refresh.
            if (winOpener == null)
            {
                UIDispenserWindow w = __instance;
                // The closures capture the window so the opener reads its live factory and id; the
                // opener's tip is then placed and the player-mode toggle moved right by SlotShift.
                winOpener = BuildOpener(w.selectItemButton, w.playerModeText, () => w.factory,
                    () => w.dispenserId, w.transform, w.transform.parent);
                ((RectTransform)winOpener.tip.transform).anchoredPosition = new Vector2(108f, -24f);
                ((RectTransform)w.playerModeToggle.transform.parent).anchoredPosition += new Vector2(SlotShift, 0f);
            }
            // Runs on every open, since the dispenser shown may have a different chain.
            RefreshOpeners();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(UIDispenserWindow), "OnDispenserIdChange")]
        private static void OnIdChange(UIDispenserWindow __instance)
        {
            IdChanged(winOpener, __instance.dispenserId);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(UIDispenserWindow), "_OnClose")]
        private static void OnClose()
        {
            // Hides the picker only when this window's opener owns it, so closing one window
            // leaves a picker opened from the other.
            if (active == winOpener) Hide();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(UIControlPanelDispenserInspector), "_OnOpen")]
        private static void PanelOpen(UIControlPanelDispenserInspector __instance)
        {
            if (panelOpener == null)
            {
                UIControlPanelDispenserInspector w = __instance;
                // The picker layer is the parent of the whole control panel window; if no such
                // window lies above, the inspector's own parent is used.
                UIControlPanelWindow owner = w.GetComponentInParent<UIControlPanelWindow>();
                Transform layer = (owner ? owner.transform : w.transform).parent;
                panelOpener = BuildOpener(w.selectItemButton, w.playerModeText, () => w.factory,
                    () => w.dispenserId, w.transform, layer);
                // The control panel opener is placed beside the item slot, and the siblings on its
                // row are shifted.
                PlaceBeside((RectTransform)w.selectItemButton.transform,
                    (RectTransform)panelOpener.tip.transform);
            }
            RefreshOpeners();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(UIControlPanelDispenserInspector), "OnDispenserIdChange")]
        private static void PanelIdChange(UIControlPanelDispenserInspector __instance)
        {
            IdChanged(panelOpener, __instance.dispenserId);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(UIControlPanelDispenserInspector), "_OnClose")]
        private static void PanelClose()
        {
            if (active == panelOpener) Hide();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(UIControlPanelDispenserInspector), "ValueToUI")]
        private static void PanelValueToUI()
        {
            // ValueToUI runs on every update; the version check keeps tooltip rebuilding to the
            // times the chains changed.
            if (panelOpener != null && seenVersion != Store.Version) { seenVersion = Store.Version; RefreshOpeners(); }
        }

        [HarmonyPrefix, HarmonyPatch(typeof(UIControlPanelDispenserInspector), "SetWarningTipVisible")]
        private static void PanelTipPrefix(UIControlPanelDispenserInspector __instance, ref int tipId)
        {
            SkipEmptyItemTip(__instance.factory, __instance.dispenserId, __instance.powerSystem, ref tipId);
        }

        private static void IdChanged(Opener o, int id)
        {
            if (o == null) return;
            RefreshOpeners();
            // Both openers are refreshed first; an open picker owned by this opener then follows
            // the new id, or hides once the id is 0.
            if (active != o || win == null || !win.activeSelf) return;
            if (id > 0) RefreshCells(); else Hide();
        }

        private static void Hide()
        {
            if (win != null) win.SetActive(false);
        }

        private static Opener BuildOpener(UIButton slot, Text label, System.Func<PlanetFactory> factory,
            System.Func<int> id, Transform frame, Transform layer)
        {
            Opener o = new Opener { factory = factory, id = id, frame = frame, layer = layer, label = label };
            GameObject host = slot.gameObject;
            // Cloning the chosen-item slot gives the opener its look, children and UIButton
            // tooltip; the clone sits in the same parent.
            GameObject go = Object.Instantiate(host, host.transform.parent, false);
            go.name = "item-chain-slot";
            StripLocalizers(go); // text set later would otherwise snap back from its key

            go.SetActive(true);
            RectTransform rt = (RectTransform)go.transform;
            // Half scale keeps the clone small beside the original slot.
            rt.localScale = new Vector3(0.5f, 0.5f, 1f);
            o.white = rt.Find("white")?.gameObject;
            o.tip = go.GetComponent<UIButton>();
            // A left click toggles the picker for this opener; a right click clears this
            // dispenser's chain.
            o.tip.onClick += delegate { Toggle(o); };
            o.tip.onRightClick += delegate { ResetChain(o); };
            o.tip.highlighted = false;
            if (o.tip.button != null) o.tip.button.interactable = true;
            // Clears the item the cloned tooltip pointed at, so it shows the title and text that
            // RefreshOpener sets.
            o.tip.tips.itemId = 0;
            o.tip.tips.type = UIButton.ItemTipType.Other;
            // A corner set by the source slot is kept; only a zero corner becomes 2.
            if (o.tip.tips.corner == 0) o.tip.tips.corner = 2;
            o.tip.tips.width = 220;

            // Cloned together with the slot's own white square, which is hidden while the chain has items.
            o.icon = NewImage(rt, new Vector2(54, 54));
            // Turned back on because NewImage creates images with raycasts off.
            o.icon.raycastTarget = true;

            // A borderless label over the icon's lower right corner.
            o.count = Object.Instantiate(label, rt, false);
            StripLocalizers(o.count.gameObject);
            o.count.material = null;
            o.count.raycastTarget = false;
            o.count.alignment = TextAnchor.LowerRight;
            o.count.fontSize = 24;
            o.count.color = Ink;
            // Stretched over the whole slot and offset 2 units down-right, so LowerRight alignment
            // puts the count in the corner.
            RectTransform r = o.count.rectTransform;
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.pivot = new Vector2(.5f, .5f);
            r.anchoredPosition = new Vector2(2f, -2f); r.sizeDelta = Vector2.zero;
            return o;
        }

        // Shifts every sibling that lies right of the chosen-item slot on its row one step right,
        // making room for the opener.
        private static void PlaceBeside(RectTransform slot, RectTransform opener)
        {
            // c holds the slot's corners, k each sibling's and o the opener's; GetWorldCorners
            // fills them bottom-left, top-left, top-right, bottom-right.
            Vector3[] c = new Vector3[4], o = new Vector3[4], k = new Vector3[4];
            slot.GetWorldCorners(c);
            float line = c[2].x - (c[2].x - c[0].x) * 0.05f;

            List<string> shifted = new List<string>();
            foreach (Transform child in slot.parent)
            {
                if (child == slot.transform || child == opener.transform) continue;
                RectTransform row = child as RectTransform;
                if (row == null) continue;
                row.GetWorldCorners(k);
                // Skips siblings that start left of the line or share no height with the slot, so
                // only the slot's own row moves.
                if (k[0].x < line || k[0].y >= c[1].y || k[1].y <= c[0].y) continue;
                row.anchoredPosition += new Vector2(SlotShift, 0f);
                shifted.Add(child.name);
            }

            // The opener sits a sixteenth of the slot's width right of it, vertically centred beside it:
            opener.GetWorldCorners(o);
            // A slot 64 units wide gives a 4-unit gap between its right edge and the opener's
            // left; the y term moves the opener's vertical middle onto the slot's.
            float cell = (c[2].x - c[0].x) / 16f;
            opener.transform.position += new Vector3(c[2].x + cell - o[0].x,
                (c[0].y + c[1].y - o[0].y - o[1].y) * 0.5f, 0f);
            // Logged once, because PlaceBeside runs only while the panel opener is being built.
            Tech.Log?.LogInfo("Control panel chain slot placed; moved right: "
                + (shifted.Count == 0 ? "nothing" : string.Join(", ", shifted.ToArray())));
        }

        [HarmonyPostfix, HarmonyPatch(typeof(UIDispenserWindow), "ValueToUI")]
        private static void AfterValueToUI(UIDispenserWindow __instance)
        {
            // forcedTip is set by TipPostfix; it is cleared here so the panel grows once for each
            // forced tip.
            if (forcedTip)
            {
                forcedTip = false;
                // The forced tip line needs 37 more units of panel height.
                RectTransform panel = (RectTransform)__instance.transform;
                panel.sizeDelta += new Vector2(0f, 18f + 4f + 15f);
            }
            if (winOpener == null) return;

            // The storage mode box moves right to make room for the opener.
            __instance.storageModeBox.anchoredPosition += new Vector2(SlotShift, 0f);

            // Openers are refreshed only when the stored chains changed:
            if (seenVersion != Store.Version) { seenVersion = Store.Version; RefreshOpeners(); }
        }

        [HarmonyPrefix, HarmonyPatch(typeof(UIDispenserWindow), "SetWarningTipVisible")]
        private static void TipPrefix(UIDispenserWindow __instance, ref int tipId)
        {
            SkipEmptyItemTip(__instance.factory, __instance.dispenserId, __instance.powerSystem, ref tipId);
        }

        // With a chain set, the "item empty" tip is replaced by the next one that applies:
        // no couriers, held-up items, no power, or none at all.
        private static void SkipEmptyItemTip(PlanetFactory f, int id, PowerSystem ps, ref int tipId)
        {
            DispenserComponent d = DispenserOf(f, id);
            // Only tipId 2, the item empty tip, is replaced, and only when the dispenser's chain
            // holds at least one item; the checks below pick the first that applies, in the listed
            // order.
            if (tipId != 2 || d == null || ps == null || (ChainOf(f, id)?.Items.Length ?? 0) == 0) return;
            if (d.idleCourierCount + d.workCourierCount == 0) { tipId = 3; return; }
            if (d.holdupItemCount > 0) { tipId = 5; return; }
            // A dispenser on no network (network id 0) counts as ratio 0 and falls back to its
            // stored energy.
            int net = ps.consumerPool[d.pcId].networkId;
            PowerNetwork n = net > 0 ? ps.netPool[net] : null;
            // 0 clears the tip; with ratio 0 and energy below 100000, the tip becomes 4.
            tipId = (n != null ? n.consumerRatio : 0f) >= 0.0001f || d.energy >= 100000
                ? 0 : 4; // need power
        }

        // Set when the postfix shows a tip the game itself left hidden, so the panel grows to fit it:
        private static bool forcedTip;

        [HarmonyPostfix, HarmonyPatch(typeof(UIDispenserWindow), "SetWarningTipVisible")]
        private static void TipPostfix(UIDispenserWindow __instance, int tipId)
        {
            // Reset first, so an early return for a missing dispenser leaves no stale forced tip.
            forcedTip = false;
            DispenserComponent d = DispenserOf(__instance.factory, __instance.dispenserId);
            if (d == null) return;
            Chain chain = ChainOf(__instance.factory, __instance.dispenserId);
            // A supply tip applies when the game shows item empty or Pairing.CanGuess holds for
            // this dispenser, chain and capacity; the guess button follows the same flag.
            bool shown = tipId == 2 || Pairing.CanGuess(d, chain, Tech.Capacity);
            // Any other tip the game shows keeps precedence over the supply ones:
            forcedTip = shown && tipId == 0;
            if (forcedTip)
            {
                // The window hides its whole tip box when the tips all clear:
                __instance.warningTipBox.gameObject.SetActive(true);
                // No filter at all comes first, then an empty or missing chain; otherwise the
                // third message is shown.
                __instance.warningTipText.text = d.filter == 0 ? "Distributor item empty"
                    : chain == null || chain.Items.Length == 0 ? "Item chain empty" : "Unchained items in depot";
            }
            __instance.guessFilterButton.gameObject.SetActive(shown);
            // While the guess button is visible, the tip text narrows from 364 to 255 units and
            // keeps its height.
            __instance.warningTipTextTrans.sizeDelta = new Vector2(shown ? 255 : 364,
                __instance.warningTipTextTrans.sizeDelta.y);
        }

        private static void RefreshOpeners()
        {
            if (winOpener != null) RefreshOpener(winOpener);
            if (panelOpener != null) RefreshOpener(panelOpener);
        }

        /// <summary>
        /// The icon shows the first chained item, and the count appears only from two items on; the
        /// tooltip lists every item with its limit.
        /// </summary>
        private static void RefreshOpener(Opener o)
        {
            Chain chain = ChainOf(o.factory(), o.id());
            int n = chain != null ? chain.Items.Length : 0;
            ItemProto first = n > 0 ? LDB.items.Select(chain.Items[0]) : null;
            o.icon.sprite = first?.iconSprite;
            o.icon.enabled = first != null;
            if (o.white != null) o.white.SetActive(first == null);
            o.count.text = n > 1 ? n.ToString(CultureInfo.InvariantCulture) : "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (n == 0) sb.Append("No chain items.");
            for (int i = 0; i < n; i++)
            {
                if (i > 0) sb.Append('\n');
                // An id that has no item entry is listed as "#" and the number.
                sb.Append(LDB.items.Select(chain.Items[i])?.name ?? "#" + chain.Items[i]);
                // A limit of 0 or below reads unlimited; N0 groups thousands, so 12000 prints
                // 12,000 under the invariant culture.
                sb.Append(chain.Limits[i] > 0 ? "  max " + chain.Limits[i].ToString("N0", CultureInfo.InvariantCulture) : "  unlimited");
            }
            sb.Append("\n\nMouse Left Click: Open Filter\nMouse Right Click: Reset Filter");
            o.tip.tips.tipTitle = "Item chain";
            o.tip.tips.tipText = sb.ToString();
        }

        private static void Toggle(Opener o)
        {
            // A second click on the opener that owns the open picker closes it; a click from the
            // other opener moves the picker to that opener.
            if (win != null && win.activeSelf && active == o) { Hide(); return; }
            active = o;
            // active is switched before this check, so the picker's reads follow the clicked
            // opener even when it has no dispenser and nothing is shown.
            if (Dispenser == null) return;
            if (win == null) BuildWindow();

            // The window is parented to the layer the opener's window sits in:
            if (root.parent != o.layer) root.SetParent(o.layer, false);

            // Pages and layout are rebuilt at each opening, so newly unlocked items appear.
            LoadPages();
            Layout();
            win.SetActive(true);
            win.transform.SetAsLastSibling();
            // Corner 1 is top-left and corner 2 is top-right; the shift sets the picker's right
            // edge a 10-unit gap (scaled to world) left of the frame and aligns both tops.
            Vector3[] slot = new Vector3[4], w = new Vector3[4];
            ((RectTransform)o.frame).GetWorldCorners(slot);
            root.GetWorldCorners(w);
            // Left of the opener's window, tops aligned:
            float gap = 10f * root.lossyScale.x;
            root.position += new Vector3(slot[1].x - gap - w[2].x, slot[1].y - w[1].y, 0f);
            // Sides it outgrew get worked back onto the screen:
            Canvas canvas = root.GetComponentInParent<Canvas>()?.rootCanvas;
            if (canvas == null) return;
            Vector3[] view = new Vector3[4];
            ((RectTransform)canvas.transform).GetWorldCorners(view);
            root.GetWorldCorners(w);
            // A picker past the canvas's left edge flips to the frame's right side, again a gap
            // away; corners are re-read before each check, then the picker is pulled in from the
            // right and up from the bottom.
            if (w[0].x < view[0].x) root.position += new Vector3(slot[2].x + gap - w[0].x, 0f, 0f);
            root.GetWorldCorners(w);
            if (w[2].x > view[2].x) root.position += new Vector3(view[2].x - w[2].x, 0f, 0f);
            if (w[0].y < view[0].y) root.position += new Vector3(0f, view[0].y - w[0].y, 0f);
        }

        // The replicator's own tabs by index: those driven by UITabButton, plus its typeButton fields.
        // Missing entries fall back to a plain square button:
        private static Dictionary<int, GameObject> ReplicatorTabs()
        {
            UIReplicatorWindow repl = UIRoot.instance.uiGame.replicator;
            Dictionary<int, GameObject> dict = new Dictionary<int, GameObject>();
            if (repl == null) return dict;
            // Tab buttons are found by type name and their private tabIndex is read through
            // Traverse; a later entry with the same index overwrites an earlier one, and
            // typeButton1 and typeButton2 overwrite both.
            foreach (MonoBehaviour m in repl.GetComponentsInChildren<MonoBehaviour>(true))
                if (m != null && m.GetType().Name == "UITabButton")
                    dict[Traverse.Create(m).Field<int>("tabIndex").Value] = m.gameObject;
            if (repl.typeButton1 != null) dict[1] = repl.typeButton1.gameObject;
            if (repl.typeButton2 != null) dict[2] = repl.typeButton2.gameObject;
            return dict;
        }

        private static void LoadPages()
        {
            // Rebuilt from scratch: rows and cols start at 1 and widen to the furthest in-grid
            // position found.
            pages = new Dictionary<int, List<ItemProto>>();
            rows = cols = 1;
            GameHistoryData hist = GameMain.history;
            foreach (ItemProto p in LDB.items.dataArray)
            {
                // Skips null entries, GridIndex below 1101, sand and items not yet unlocked.
                if (p == null || p.GridIndex < 1101 || p.ID == Pairing.Sand || !hist.ItemUnlocked(p.ID)) continue;
                // GridIndex 2305 goes to page 2, with row 3 and column 5.
                int series = p.GridIndex / 1000;
                List<ItemProto> list;
                if (!pages.TryGetValue(series, out list)) pages[series] = list = new List<ItemProto>();
                list.Add(p);
                // Only in-grid positions widen the grid; items outside it are later put into free
                // cells.
                if (Fits(p.GridIndex))
                { rows = System.Math.Max(rows, p.GridIndex % 1000 / 100); cols = System.Math.Max(cols, p.GridIndex % 100); }
            }
            // Rows grow until every page fits, up to the cap:
            foreach (List<ItemProto> pageItems in pages.Values)
                while (rows * cols < pageItems.Count && rows < MaxRows) rows++;
            // The last page is kept if it still exists; otherwise the lowest key is chosen.
            if (!pages.ContainsKey(page)) page = 0;
            if (page == 0) foreach (int key in pages.Keys) if (page == 0 || key < page) page = key;
        }

        public static bool Fits(int gridIndex)
        {
            // Row and column are 1-based in GridIndex: 1317 gives row index 2 and column index 16,
            // which fits, while column 18 would pass MaxCols.
            int row = gridIndex % 1000 / 100 - 1, col = gridIndex % 100 - 1;
            return row >= 0 && col >= 0 && row < MaxRows && col < MaxCols;
        }

        // Replicator-style layout: a row of tabs over the item grid, themed to this mod's palette.
        private const float Cell = 46f, CellH = 66f, Left = 20f, TabTop = 44f, Tab = 70f, GridTop = TabTop + Tab + 10f;
        private const int MaxRows = 12, MaxCols = 17;

        private static void Layout()
        {
            // Width of 17 columns is 17*46+40 = 822; narrow pages keep the 420 minimum.
            float width = System.Math.Max(cols * Cell + 40f, 420f);
            // GridTop is 44+70+10 = 124, so 7 rows give 124 + 7*66 + 44 = 630.
            float height = GridTop + rows * CellH + 44f; // room below the grid for its caption line
            root.sizeDelta = new Vector2(width, height);
            // Destroy takes effect at the end of the frame, but the list is cleared at once.
            foreach (GameObject t in tabs) UnityEngine.Object.Destroy(t);
            tabs.Clear();
            List<int> keys = new List<int>(pages.Keys);
            keys.Sort();
            Dictionary<int, GameObject> replTabs = ReplicatorTabs();
            for (int i = 0; i < keys.Count; i++)
            {
                int key = keys[i];
                // Tabs sit 72 units apart from the left margin; the third lands at x = 20 + 2*72 =
                // 164.
                Vector2 pos = new Vector2(Left + i * (Tab + 2f), -TabTop);
                GameObject go, source;
                if (replTabs.TryGetValue(key, out source))
                {
                    go = UnityEngine.Object.Instantiate(source, root, false);
                    go.SetActive(true);
                    RectTransform trt = (RectTransform)go.transform;
                    trt.pivot = trt.anchorMax = trt.anchorMin = new Vector2(0f, 1f);
                    trt.anchoredPosition = pos;
                    trt.sizeDelta = new Vector2(Tab, Tab);
                    // Clicking a tab switches the page and runs the whole layout again.
                    go.GetComponentInChildren<UIButton>(true).onClick += delegate { page = key; Layout(); };
                }
                else
                {
                    // Without a replicator tab, the page's item with the lowest GridIndex lends
                    // its icon.
                    ItemProto first = pages[key][0];
                    foreach (ItemProto p in pages[key]) if (p.GridIndex < first.GridIndex) first = p;
                    go = NewButton(root, pos, new Vector2(Tab, Tab), delegate { page = key; Layout(); });
                    NewImage(go.transform, new Vector2(32, 32)).sprite = first.iconSprite;
                }
                UIButton tip = go.GetComponentInChildren<UIButton>(true);
                // The current page's tab is highlighted and not clickable.
                tip.highlighted = key == page;
                if (tip.button != null) tip.button.interactable = key != page;
                tabs.Add(go);
            }
            // Grows the pool to the grid size; cells past rows * cols stay hidden.
            for (int i = cells.Count; i < rows * cols; i++) cells.Add(NewCell());
            for (int i = 0; i < cells.Count; i++)
            {
                CellView c = cells[i];
                // A limit field still being edited is written to the chain before its cell is
                // cleared and given another item.
                if (c.proto != null && c.limit != null && c.limit.isFocused)
                {
                    PlanetFactory f = Factory;
                    if (f != null && Dispenser != null)
                        Store.Set(f.planetId, HostId, (Current ?? new Chain(new int[0], new int[0])).WithLimit(c.proto.ID, Chain.ParseLimit(c.limit.text)));
                }
                // Every cell is reset, then placed in row-major order: cell i goes to column i %
                // cols and row i / cols.
                c.proto = null;
                c.go.SetActive(false);
                ((RectTransform)c.go.transform).anchoredPosition = new Vector2(Left + (i % cols) * Cell, -GridTop - (i / cols) * CellH);
            }
            int slot = 0;
            List<ItemProto> items;
            if (pages.TryGetValue(page, out items))
                // Fitting items take their own cell first, the rest fill the next free ones:
                foreach (bool fitting in new[] { true, false })
                    foreach (ItemProto p in items)
                        if (Fits(p.GridIndex) == fitting)
                        {
                            // Items outside the grid take the next cell no in-grid item took; once
                            // no cell is left, the remaining ones are not shown.
                            if (!fitting) while (slot < rows * cols && cells[slot].proto != null) slot++;
                            if (!fitting && slot >= rows * cols) break;
                            // GridIndex 1203 on a 17-column grid goes to cell 1*17 + 2 = 19.
                            int index = fitting ? (p.GridIndex % 1000 / 100 - 1) * cols + p.GridIndex % 100 - 1 : slot;
                            CellView c = cells[index];
                            c.proto = p;
                            c.go.SetActive(true);
                            c.icon.sprite = p.iconSprite;
                            // The cell's tooltip shows the game's own card for this item.
                            c.button.tips.itemId = p.ID;
                        }
            RefreshCells();
        }

        private static void RefreshCells()
        {
            Chain chain = Current;
            foreach (CellView c in cells)
            {
                if (c.proto == null) continue;
                // Unused cells are skipped; a used cell shows its limit field only while its item
                // is chained.
                bool on = chain != null && chain.Has(c.proto.ID);
                c.icon.color = on ? Color.white : Faded;
                c.button.highlighted = on;
                c.limit.gameObject.SetActive(on);
                // A focused field is left alone, so refreshes don't overwrite what the player is
                // typing.
                if (on && !c.limit.isFocused)
                {
                    int limit = chain.Limit(c.proto.ID);
                    // A limit of 0 or less shows empty, which leaves the ∞ placeholder visible.
                    c.limit.text = limit > 0 ? limit.ToString(CultureInfo.InvariantCulture) : "";
                }
            }
            // Counted by chain.Extra with the dispenser's filter (0 without one), the same figure
            // Pick compares with Tech.Capacity.
            int extras = chain?.Extra(Dispenser?.filter ?? 0) ?? 0;
            summary.text = extras + " / " + Tech.Capacity + " chained items";
            // Openers follow every change the cells show.
            RefreshOpeners();
        }

        private static void Pick(int item)
        {
            DispenserComponent disp = Dispenser;
            Chain current = Current ?? new Chain(new int[0], new int[0]);
            int filter = disp != null ? disp.filter : 0;
            // Removing an item, or choosing the dispenser's own filter item, passes this check;
            // adding any other item is refused once Extra reaches Tech.Capacity.
            if (!current.Has(item) && item != filter && current.Extra(filter) >= Tech.Capacity)
            {
                UIRealtimeTip.Popup("Chain is full: research Distributor Item Chain for more (" + Tech.Capacity + "/" + Tech.MaxLevel + ")", false, 0);
                return;
            }
            Apply(x => x.Toggle(item));
        }

        /// <summary>
        /// Starts from an empty chain when none is stored, writes the changed chain, then calls
        /// RefreshDispenserTraffic(0) and redraws the cells; it does nothing without a factory and
        /// dispenser.
        /// </summary>
        private static void Apply(System.Func<Chain, Chain> change)
        {
            PlanetFactory f = Factory;
            if (f == null || Dispenser == null) return;
            Store.Set(f.planetId, HostId, change(Current ?? new Chain(new int[0], new int[0])));
            f.transport.RefreshDispenserTraffic(0);
            RefreshCells();
        }

        // A right click on either opener clears that depot's chain, window open or not.
        private static void ResetChain(Opener o)
        {
            PlanetFactory f = o.factory();
            int id = o.id();
            // Without a dispenser or a stored chain there is nothing to clear; otherwise null is
            // stored for this dispenser.
            if (DispenserOf(f, id) == null || ChainOf(f, id) == null) return;
            Store.Set(f.planetId, id, null);
            f.transport.RefreshDispenserTraffic(0);
            // RefreshCells also refreshes the openers, so both branches update them.
            if (win != null && win.activeSelf && active == o) RefreshCells(); else RefreshOpeners();
        }

        private static CellView NewCell()
        {
            CellView c = new CellView();
            c.go = new GameObject("cell", typeof(RectTransform));
            RectTransform rt = (RectTransform)c.go.transform;
            rt.SetParent(root, false);
            // A cell is 46 by 66 units: a 42-unit button at the top and an 18-unit limit field 45
            // units down.
            Place(rt, Vector2.zero, new Vector2(Cell, CellH));

            GameObject slot = NewButton(rt, new Vector2(2, 0), new Vector2(42, 42),
                delegate { if (c.proto != null) Pick(c.proto.ID); });
            c.button = slot.GetComponent<UIButton>();
            c.button.tips.type = UIButton.ItemTipType.Item;
            c.button.tips.tipTitle = "";
            c.button.tips.corner = 2;
            c.button.tips.delay = .4f;
            c.icon = NewImage(slot.transform, new Vector2(36, 36));

            c.limit = NewField(rt, new Vector2(1, -45), new Vector2(44, 18));
            // Limits are committed when editing ends, parsed by Chain.ParseLimit and written
            // through Apply.
            c.limit.onEndEdit.AddListener(delegate(string text)
            {
                if (c.proto != null) Apply(x => x.WithLimit(c.proto.ID, Chain.ParseLimit(text)));
            });
            return c;
        }

        private static void BuildWindow()
        {
            // A bare panel borrowed from the power generator window:
            Transform donor = UIRoot.instance.uiGame.generatorWindow.transform;
            // The generator window's switch button becomes the template that NewButton clones.
            cellTpl = donor.Find("ray-receiver/switch-button-1").gameObject;

            // Uses active's layer, so active must be set first; Toggle does that before calling.
            win = Object.Instantiate(donor.gameObject, active.layer, false);
            win.name = "DeliveryItemChain";
            // The generator component is removed immediately, and every child except panel-bg is
            // destroyed.
            UnityEngine.Object.DestroyImmediate(win.GetComponent<UIPowerGeneratorWindow>());
            foreach (Transform child in win.transform) if (child.name != "panel-bg") Object.Destroy(child.gameObject);
            RectTransform box = (RectTransform)win.transform.Find("panel-bg/btn-box");
            // Only the close button stays, in a narrower box moved 8 units right.
            UnityEngine.Object.DestroyImmediate(box.Find("menu-wnd-btn").gameObject);
            box.sizeDelta = new Vector2(48f, box.sizeDelta.y);
            box.anchoredPosition += new Vector2(8f, 0);
            ((RectTransform)box.Find("close-wnd-btn")).anchoredPosition = new Vector2(8f, 0);
            StripLocalizers(win);
            Backdrop(win.transform.Find("panel-bg"));

            Button close = win.transform.Find("panel-bg/btn-box/close-wnd-btn").GetComponent<Button>();
            // A new event drops the cloned listeners, so the close button only hides the picker.
            close.onClick = new Button.ButtonClickedEvent();
            close.onClick.AddListener(Hide);

            Text caption = win.transform.Find("panel-bg/title-text").GetComponent<Text>();
            caption.text = "Item Chain";
            root = (RectTransform)win.transform;

            // The opener's label serves as the template for all texts:
            labelTpl = active.label;
            // Summary is anchored top-right, 40 units in from the right edge and 58 down.
            summary = NewText(labelTpl, root, new Vector2(-40, -58), new Vector2(200, 24), TextAnchor.MiddleRight);
            summary.rectTransform.pivot = summary.rectTransform.anchorMax = summary.rectTransform.anchorMin = new Vector2(1, 1);
            // The hint is anchored bottom-left, 14 units up from the bottom edge.
            Text hint = NewText(labelTpl, root, new Vector2(Left, 14), new Vector2(600, 24), TextAnchor.MiddleLeft);
            hint.rectTransform.pivot = hint.rectTransform.anchorMax = hint.rectTransform.anchorMin = new Vector2(0, 0);
            hint.text = "Click an item to add or remove it. Box under an item: most this depot holds; empty = unlimited.";
            hint.fontSize = 12;

            // Starts hidden; Toggle shows it after laying it out.
            win.SetActive(false);
        }

        private static GameObject NewButton(Transform parent, Vector2 pos, Vector2 size, UnityEngine.Events.UnityAction onClick)
        {
            GameObject go = Object.Instantiate(cellTpl, parent, false);
            StripLocalizers(go); // the clone's label text would otherwise snap back from its key
            go.SetActive(true);
            Place((RectTransform)go.transform, pos, size);
            // Every cloned text is blanked.
            foreach (Text t in go.GetComponentsInChildren<Text>(true)) t.text = "";
            Button button = go.GetComponent<Button>();
            // A new event drops the template's listeners, so only onClick runs.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(onClick);
            UIButton tip = go.GetComponent<UIButton>();
            tip.tips.tipTitle = "";
            tip.tips.tipText = "";
            Style(go, Glass);
            return go;
        }

        private static Image NewImage(Transform parent, Vector2 size)
        {
            // Centred in its parent and, by default, ignoring raycasts.
            Image img = new GameObject("icon", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            img.transform.SetParent(parent, false);
            RectTransform rt = img.rectTransform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(.5f, .5f);
            img.rectTransform.sizeDelta = size;
            img.raycastTarget = false;
            return img;
        }

        private static Text NewText(Text tpl, Transform parent, Vector2 pos, Vector2 size, TextAnchor alignment)
        {
            Text text = Object.Instantiate(tpl, parent, false);
            StripLocalizers(text.gameObject);
            Place(text.rectTransform, pos, size);
            text.material = null;
            text.alignment = alignment;
            // Overflow lets a single line run past its rect instead of wrapping.
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.raycastTarget = false;
            text.color = Soft;
            text.text = "";
            return text;
        }

        private static InputField NewField(Transform parent, Vector2 pos, Vector2 size)
        {
            Image frame = new GameObject("limit", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            frame.transform.SetParent(parent, false);
            Place(frame.rectTransform, pos, size);
            frame.color = Well;

            // One centred line: text, and a placeholder for the empty "unlimited" default:
            Text line = NewText(labelTpl, frame.transform, new Vector2(2, 0), new Vector2(size.x - 4, size.y), TextAnchor.MiddleCenter);
            // The field's own text wraps inside its rect, unlike the overflow that NewText sets.
            line.horizontalOverflow = HorizontalWrapMode.Wrap;
            line.supportRichText = false;
            line.fontSize = 11;
            line.color = Ink;
            Text hint = NewText(labelTpl, frame.transform, new Vector2(2, 0), new Vector2(size.x - 4, size.y), TextAnchor.MiddleCenter);
            hint.fontSize = 12;
            hint.text = "∞";

            // Added to the frame, so the frame's image is its target graphic and click area.
            InputField field = frame.gameObject.AddComponent<InputField>();
            field.textComponent = line;
            field.placeholder = hint;
            field.targetGraphic = frame;
            // Integer content of at most 9 characters keeps values up to 999999999, within int
            // range.
            field.contentType = InputField.ContentType.IntegerNumber;
            field.characterLimit = 9;
            field.caretColor = Ink;
            field.selectionColor = new Color32(253, 150, 94, 110);
            return field;
        }

        // UIButton colours its own texts and repaints per state; everything here runs in one accent:
        private static void Style(GameObject go, Color[] palette)
        {
            UIButton button = go.GetComponent<UIButton>();
            if (button.transitions != null)
                foreach (UIButton.Transition t in button.transitions)
                    if (t.target != null)
                    {
                        // Texts keep palette[3] in every state; graphics take normal, hover and
                        // pressed from palette[0], [1] and [2]; highlights use the accent, at 45%
                        // alpha on graphics.
                        bool text = t.target is Text;
                        t.normalColor = t.disabledColor = text ? palette[3] : palette[0];
                        t.mouseoverColor = text ? palette[3] : palette[1];
                        t.pressedColor = text ? palette[3] : palette[2];
                        t.highlightColorOverride = text ? AccentInk : new Color(Accent.r, Accent.g, Accent.b, .45f);
                        t.alphaOnly = false;
                        // Multipliers of 1 stop the button from resizing on hover, press or
                        // highlight.
                        t.mouseoverSize = t.pressedSize = t.highlightSizeMultiplier = 1f;
                    }
            button.highlighted = false;
            // Unity's own transition is switched off, so only UIButton colours the button.
            go.GetComponent<Button>().transition = Selectable.Transition.None;
            Image img = go.GetComponent<Image>();
            img.material = null;
            img.color = palette[0];
        }

        // A dimming scrim behind the panel's contents, shaped by its background sprite:
        private static void Backdrop(Transform panel)
        {
            Image bg = panel.GetComponent<Image>();
            Image scrim = new GameObject("scrim", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            scrim.transform.SetParent(panel, false);
            // As first sibling it draws behind the panel's other children, and it is stretched to
            // the panel's full size.
            scrim.transform.SetAsFirstSibling();
            scrim.rectTransform.anchorMin = Vector2.zero;
            scrim.rectTransform.anchorMax = Vector2.one;
            scrim.rectTransform.anchoredPosition = scrim.rectTransform.sizeDelta = Vector2.zero;
            scrim.sprite = bg.sprite;
            scrim.type = bg.type;
            scrim.color = Scrim;
            scrim.raycastTarget = false;
        }

        private static void Place(RectTransform rt, Vector2 pos, Vector2 size)
        {
            // Top-left anchoring makes pos an offset from the parent's top-left corner, so a
            // negative y goes down; scale is reset to 1 for cloned objects.
            rt.pivot = rt.anchorMax = rt.anchorMin = new Vector2(0, 1);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            rt.localScale = Vector3.one;
        }

        private static void StripLocalizers(GameObject go)
        {
            // Includes inactive children; DestroyImmediate removes the components before any text
            // is set in the same frame.
            foreach (Localizer l in go.GetComponentsInChildren<Localizer>(true))
                UnityEngine.Object.DestroyImmediate(l);
        }
    }
}
