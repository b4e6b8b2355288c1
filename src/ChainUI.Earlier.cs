/*
 * Adds an item-chain editor to the game's dispenser inspector through Harmony patches. On open, a
 * small slot cloned from the inspector's item button shows the chain's first item icon, its item
 * count and a tooltip, and the opener's left and right clicks are hooked to the editor and to a
 * reset. The editor is a window cloned from the generator window, with page tabs and a grid of
 * item cells built from the item database. Clicking a cell toggles that item in the chain, and the
 * box under it sets a per-item limit. All state is static and hangs off `host`, the inspector last
 * opened or switched, and `Factory`, `Dispenser` and `Current` derive from it. Chains are read and
 * written through `Store`, keyed by planet id and dispenser id; `BuildOpener` must run before any
 * opener refresh, and `BuildWindow` before `NewButton` or `NewCell`.
 */
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;

namespace DeliveryItemChain;

public static partial class ChainUI
{
    /// <summary>
    /// Label colour, used as palette[3] for button text, for the opener count and for the limit box
    /// text and caret.
    /// </summary>
    private static readonly Color Ink = new Color32(0xe8, 0xf6, 0xfc, 0xff);
    /// <summary>
    /// Default colour that `NewText` gives every text it creates.
    /// </summary>
    private static readonly Color Soft = new Color32(0xb0, 0xd0, 0xdc, 0xff);

    /// <summary>
    /// Highlight tint; `Style` applies it at 0.45 alpha to the non-text parts of a highlighted
    /// button.
    /// </summary>
    private static readonly Color Accent = new Color32(0xfd, 0x96, 0x5e, 0xff);
    /// <summary>
    /// Text colour of a highlighted button.
    /// </summary>
    private static readonly Color AccentInk = new Color32(0x1c, 0x0e, 0x06, 0xff);
    /// <summary>
    /// Translucent tint laid behind the editor panel by `Backdrop`.
    /// </summary>
    private static readonly Color Scrim = new Color32(0x04, 0x16, 0x1e, 0xa8);
    /// <summary>
    /// Background of each limit input box.
    /// </summary>
    private static readonly Color Well = new Color32(0x00, 0x0a, 0x10, 0x96);
    /// <summary>
    /// Button palette for `Style`: index 0 is the normal, disabled and base image colour, 1 is
    /// mouse-over, 2 is pressed, and 3 is the colour of text targets in every state.
    /// </summary>
    private static readonly Color[] Glass =
    {
        new Color32(0xa7, 0xe9, 0xff, 0x28), new Color32(0xa7, 0xe9, 0xff, 0x5c),
        new Color32(0xa7, 0xe9, 0xff, 0x20), Ink,
    };
    /// <summary>
    /// Half-alpha tint for icons of items not in the chain.
    /// </summary>
    private static readonly Color Faded = new Color(1, 1, 1, 0.5f);
    /// <summary>
    /// Layout sizes in canvas units: `Cell` is column width, `CellH` is row height (a 42-high
    /// button plus an 18-high limit box), and `GridTop` is the y offset where the first cell row
    /// starts.
    /// </summary>
    private const float Cell = 46, CellH = 66, Left = 20, TabTop = 44, Tab = 70, GridTop = 124;
    /// <summary>
    /// Grid caps: `Fits` rejects grid indices past them, and `LoadPages` grows `rows` no further
    /// than `MaxRows`.
    /// </summary>
    private const int MaxRows = 12, MaxCols = 17;

    /// <summary>
    /// Tab objects of the open window; destroyed and rebuilt on every `Layout`.
    /// </summary>
    private static readonly List<GameObject> tabs = new List<GameObject>();

    /// <summary>
    /// Pooled cell views; the pool grows to rows × cols and never shrinks, and cells are reused
    /// across pages.
    /// </summary>
    private static readonly List<CellView> cells = new List<CellView>();
    /// <summary>
    /// The inspector last opened or switched; `Factory`, `Dispenser` and `Current` all read it.
    /// </summary>
    private static UIDispenserWindow host;
    private static Image openIcon;
    private static GameObject openWhite;
    private static Text openCount;
    private static UIButton openTip;
    private static GameObject win;
    private static RectTransform root;
    private static Text summary;
    /// <summary>
    /// Button template taken from the generator window in `BuildWindow`; `NewButton` clones it.
    /// </summary>
    private static GameObject cellTpl;
    /// <summary>
    /// Unlocked items grouped by page, where the page is GridIndex / 1000.
    /// </summary>
    private static Dictionary<int, List<ItemProto>> pages;
    private static int page, rows, cols;
    /// <summary>
    /// `Store.Version` as of the last opener refresh in `AfterValueToUI`, so the opener is rebuilt
    /// only when the store changed.
    /// </summary>
    private static int seenVersion = -1;

    private static PlanetFactory Factory => host == null ? null : host.factory;
    /// <summary>
    /// Null unless a factory exists and the inspector points at a dispenser id above zero.
    /// </summary>
    private static DispenserComponent Dispenser =>
        Factory is { } f && host is { dispenserId: > 0 } h ? f.transport.dispenserPool[h.dispenserId] : null;
    /// <summary>
    /// The stored chain for this planet and dispenser; null when none is stored.
    /// </summary>
    private static Chain Current => Factory is { } f ? Store.Get(f.planetId, host!.dispenserId) : null;

    [HarmonyPostfix, HarmonyPatch(typeof(UIDispenserWindow), nameof(UIDispenserWindow._OnOpen))]
    private static void OnOpen(UIDispenserWindow __instance)
    {
        // Stored before anything else, since every accessor reads it.
        host = __instance;
        // The opener is built once and kept; later opens only refresh it.
        if (openIcon == null) BuildOpener(__instance);
        RefreshOpener();
    }

    [HarmonyPostfix, HarmonyPatch(typeof(UIDispenserWindow), nameof(UIDispenserWindow.OnDispenserIdChange))]
    private static void OnIdChange(UIDispenserWindow __instance)
    {
        // The inspector has switched to another dispenser, so the opener and an open editor must
        // show the new dispenser's chain.
        host = __instance;
        if (openIcon == null) return;
        RefreshOpener();
        if (win != null && win.activeSelf)
        {
            // With no dispenser selected there is nothing to edit, so the editor closes.
            if (__instance.dispenserId > 0) RefreshCells();
            else Hide();
        }
    }

    [HarmonyPostfix, HarmonyPatch(typeof(UIDispenserWindow), nameof(UIDispenserWindow._OnClose))]
    private static void OnClose() => Hide();

    private static void Hide()
    {
        if (win != null) win.SetActive(false);
    }

    private static void BuildOpener(UIDispenserWindow w)
    {
        // The opener is a clone of the inspector's select-item button, placed beside it under the
        // same parent at half scale.
        var src = w.selectItemButton.gameObject;
        var go = Object.Instantiate(src, src.transform.parent, false);
        go.name = "item-chain-slot";
        StripLocalizers(go);
        go.SetActive(true);

        var box = (RectTransform)go.transform;
        box.anchoredPosition = new Vector2(108, -24);
        box.localScale = new Vector3(0.5f, 0.5f, 1);
        // This child is shown only while the chain is empty (see `RefreshOpener`).
        openWhite = box.Find("white")?.gameObject;
        openTip = go.GetComponent<UIButton>();

        // Left click opens the editor, right click resets the chain.
        openTip.onClick += _ => { Toggle(); };
        openTip.onRightClick += _ => { ResetChain(); };
        openTip.highlighted = false;
        if (openTip.button != null) openTip.button.interactable = true;
        // A custom tip whose title and text `RefreshOpener` fills; corner 2 is set only when the
        // clone has none.
        openTip.tips.itemId = 0;
        openTip.tips.type = UIButton.ItemTipType.Custom;
        if (openTip.tips.corner == 0) openTip.tips.corner = 2;
        openTip.tips.width = 220;

        // Icon of the chain's first item; it takes raycasts, unlike other `NewImage` icons.
        openIcon = NewImage(box, new Vector2(54, 54));
        openIcon.raycastTarget = true;

        // Count text stretched over the whole slot and aligned lower right, so the number sits in
        // the slot's corner.
        openCount = Object.Instantiate(w.playerModeText, box, false);
        StripLocalizers(openCount.gameObject);
        openCount.material = null;
        openCount.raycastTarget = false;
        openCount.alignment = TextAnchor.LowerRight;
        openCount.fontSize = 24;
        openCount.color = Ink;
        var ct = openCount.rectTransform;
        ct.anchorMin = Vector2.zero;
        ct.anchorMax = Vector2.one;
        ct.pivot = new Vector2(0.5f, 0.5f);
        ct.anchoredPosition = new Vector2(2, -2);
        ct.sizeDelta = Vector2.zero;

        // The player-mode toggle group moves right by `SlotShift` to make room for the slot.
        var playerMode = (RectTransform)w.playerModeToggle.transform.parent;
        playerMode.anchoredPosition += new Vector2(SlotShift, 0);
    }

    /// <summary>
    /// Horizontal shift applied to the player-mode group and the storage-mode box.
    /// </summary>
    private const float SlotShift = 28;

    [HarmonyPostfix, HarmonyPatch(typeof(UIDispenserWindow), nameof(UIDispenserWindow.ValueToUI))]
    private static void AfterValueToUI(UIDispenserWindow __instance)
    {
        if (openIcon == null) return;
        __instance.storageModeBox.anchoredPosition += new Vector2(SlotShift, 0);
        if (seenVersion != Store.Version) { seenVersion = Store.Version; RefreshOpener(); }
    }

    [HarmonyPrefix, HarmonyPatch(typeof(UIDispenserWindow), nameof(UIDispenserWindow.SetWarningTipVisible))]
    private static void TipPrefix(UIDispenserWindow __instance, ref int tipId)
    {
        var depot = Dispenser;
        if (tipId != 2 || depot == null || (Current?.Items.Length ?? 0) == 0) return;
        var couriers = depot.idleCourierCount + depot.workCourierCount;
        if (couriers == 0) tipId = 3; // no courier
        else if (depot.holdupItemCount > 0) tipId = 5;
        else
        {
            var network = __instance.powerSystem.consumerPool[depot.pcId].networkId;
            // Network id 0 means no network, so the ratio counts as 0, and tip 4 then depends only
            // on the energy check.
            var net = network > 0 ? __instance.powerSystem.netPool[network] : null;
            tipId = (net?.consumerRatio ?? 0) < 1E-4f && depot.energy < 100000 ? 4 : 0;
        }
    }

    [HarmonyPostfix, HarmonyPatch(typeof(UIDispenserWindow), nameof(UIDispenserWindow.SetWarningTipVisible))]
    private static void TipPostfix(UIDispenserWindow __instance, int tipId)
    {
        var depot = Dispenser;
        if (depot == null) return;

        var band = tipId == 2 || Pairing.CanGuess(depot, Current, Tech.Capacity);
        // Tip 0 here means the prefix cleared tip 2 or `CanGuess` holds; either way the warning
        // box is shown with text chosen by whether the filter is set.
        if (band && tipId == 0)
        {
            __instance.warningTipBox.gameObject.SetActive(true);
            __instance.warningTipText.text = depot.filter == 0 ? "Distributor item empty" : "Item chain empty";
        }
        __instance.guessFilterButton.gameObject.SetActive(band);
        __instance.warningTipTextTrans.sizeDelta = new Vector2(band ? 255 : 364, __instance.warningTipTextTrans.sizeDelta.y);
    }

    private static void RefreshOpener()
    {
        var chain = Current;
        var items = chain?.Items ?? System.Array.Empty<int>();
        var first = items.Length > 0 ? LDB.items.Select(items[0]) : null;
        openIcon.sprite = first?.iconSprite;
        openIcon.enabled = first != null;
        if (openWhite != null) openWhite.SetActive(first == null);
        // Count shown only for two or more items; a single item is just its icon.
        openCount.text = items.Length > 1 ? items.Length.ToString(CultureInfo.InvariantCulture) : "";

        var text = new System.Text.StringBuilder();
        if (items.Length == 0) text.Append("No chain items.");
        for (var i = 0; i < items.Length; i++)
        {
            if (i > 0) text.Append('\n');
            // Falls back to "#" plus the id when the database has no such item; limits line up
            // with items by index.
            text.Append(LDB.items.Select(items[i])?.name ?? "#" + items[i]);
            // Limits above 0 print with group separators, so 12000 reads "max 12,000"; 0 or below
            // reads unlimited.
            text.Append(chain!.Limits[i] > 0 ? "  max " + chain.Limits[i].ToString("N0", CultureInfo.InvariantCulture) : "  unlimited");
        }
        text.Append("\n\nMouse Left Click: Open Filter\nMouse Right Click: Reset Filter");
        openTip.tips.tipTitle = "Item chain";
        openTip.tips.tipText = text.ToString();
    }

    private static void Toggle()
    {
        // A second click on the opener closes the editor.
        if (win != null && win.activeSelf) { Hide(); return; }
        if (Dispenser == null) return;
        if (win == null) BuildWindow();
        // Pages are reloaded on each open so items unlocked since the last open appear.
        LoadPages();
        Layout();
        win!.SetActive(true);
        win.transform.SetAsLastSibling(); // drawn after the inspector

        // Left of the inspector with the top edges aligned; moved to its right when it would leave
        // the screen, then kept on screen.
        const float gap = 10;
        // Unity's world corners run bottom-left, top-left, top-right, bottom-right, so index 1 is
        // the top-left and 2 the top-right.
        var hostCorners = new Vector3[4];
        var corners = new Vector3[4];
        ((RectTransform)host.transform).GetWorldCorners(hostCorners);
        root.GetWorldCorners(corners);
        // The 10-unit gap converted into world units through the window's scale.
        var g = gap * root.lossyScale.x;
        // Puts the window's right edge one gap left of the inspector's left edge and lines up the
        // two top edges.
        root.position += new Vector3(hostCorners[1].x - g - corners[2].x, hostCorners[1].y - corners[1].y, 0);

        var canvas = root.GetComponentInParent<Canvas>()?.rootCanvas;
        // Without a root canvas the screen edges are unknown, so only the first placement applies.
        if (canvas == null) return;
        var screen = new Vector3[4];
        ((RectTransform)canvas.transform).GetWorldCorners(screen);

        // World corners change as the transform moves, so they are read again.
        root.GetWorldCorners(corners);
        if (corners[0].x < screen[0].x)
        {
            // Moved so its left edge sits one gap right of the inspector's right edge.
            root.position += new Vector3(hostCorners[2].x + g - corners[0].x, 0, 0);
        }
        root.GetWorldCorners(corners);
        // Then clamped to the screen's right and bottom edges only.
        if (corners[2].x > screen[2].x) root.position += new Vector3(screen[2].x - corners[2].x, 0, 0);
        if (corners[0].y < screen[0].y) root.position += new Vector3(0, screen[0].y - corners[0].y, 0);
    }

    // The replicator's page tabs, keyed by page.
    private static Dictionary<int, GameObject> ReplicatorTabs()
    {
        // Tab buttons are found by type name and their private `tabIndex` field. When two share an
        // index, the later one wins, and the two type buttons always take pages 1 and 2.
        var replicator = UIRoot.instance.uiGame.replicator;
        var buttons = new Dictionary<int, GameObject>();
        if (replicator == null) return buttons;
        foreach (var b in replicator.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (b != null && b.GetType().Name == "UITabButton")
                buttons[Traverse.Create(b).Field<int>("tabIndex").Value] = b.gameObject;
        }
        if (replicator.typeButton1 != null) buttons[1] = replicator.typeButton1.gameObject;
        if (replicator.typeButton2 != null) buttons[2] = replicator.typeButton2.gameObject;
        return buttons;
    }

    private static void LoadPages()
    {
        pages = new Dictionary<int, List<ItemProto>>();
        // Rows and columns start at 1 and grow to the largest row and column of any item that
        // fits.
        rows = cols = 1;
        var hist = GameMain.history;
        foreach (var p in LDB.items.dataArray)
        {
            // GridIndex reads as page * 1000 + row * 100 + column, so 1203 is page 1, row 2,
            // column 3. Items below 1101, sand and locked items are left out.
            if (p == null || p.GridIndex < 1101 || p.ID == Pairing.Sand || !hist.ItemUnlocked(p.ID)) continue;
            // Example: grid index 2305 goes to page 2.
            var key = p.GridIndex / 1000;
            if (!pages.TryGetValue(key, out var list)) pages[key] = list = new List<ItemProto>();
            list.Add(p);
            if (!Fits(p.GridIndex)) continue; // placed in the second pass, when rows are fixed
            rows = System.Math.Max(rows, (p.GridIndex % 1000) / 100);
            cols = System.Math.Max(cols, p.GridIndex % 100);
        }
        foreach (var list in pages.Values)
        {
            while (rows * cols < list.Count && rows < MaxRows) rows++;
        }
        // Keeps the current page if it still has items, else picks the lowest page number. Pages
        // start at 1, so 0 means none and stays 0 when no item qualifies.
        if (!pages.ContainsKey(page)) page = 0;
        if (page == 0) foreach (var k in pages.Keys) if (page == 0 || k < page) page = k;
    }

    public static bool Fits(int gridIndex)
    {
        // Zero-based row and column from the grid index digits: 1203 gives row 1, column 2 and
        // fits. 1300 has column -1 and 1318 has column 17, and neither fits.
        var row = (gridIndex % 1000) / 100 - 1;
        var col = gridIndex % 100 - 1;
        return row >= 0 && col >= 0 && row < MaxRows && col < MaxCols;
    }

    private static void Layout()
    {
        // At least 420 wide; 14 columns give 14 × 46 + 40 = 684.
        var width = System.Math.Max(cols * Cell + 40, 420);
        var height = GridTop + rows * CellH + TabTop;
        root.sizeDelta = new Vector2(width, height);

        foreach (var go in tabs) Object.Destroy(go);
        tabs.Clear();
        var keys = new List<int>(pages.Keys);
        // Tabs run left to right in page order.
        keys.Sort();
        var realTabs = ReplicatorTabs();
        for (var i = 0; i < keys.Count; i++)
        {
            // Copied per iteration, so each tab's click handler keeps its own page.
            var key = keys[i];

            var pos = new Vector2(Left + i * (Tab + 2), -TabTop);
            GameObject go;
            if (realTabs.TryGetValue(key, out var vanilla))
            {
                // A replicator tab is cloned when one exists for this page; otherwise a plain
                // button shows the icon of the page's lowest grid index item.
                go = Object.Instantiate(vanilla, root, false);
                go.SetActive(true);
                var rt = (RectTransform)go.transform;
                rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
                rt.anchoredPosition = pos;
                rt.sizeDelta = new Vector2(Tab, Tab);
                go.GetComponentInChildren<UIButton>(true).onClick += _ => { page = key; Layout(); };
            }
            else
            {
                var first = pages[key][0];
                foreach (var p in pages[key]) if (p.GridIndex < first.GridIndex) first = p;
                go = NewButton(root, pos, new Vector2(Tab, Tab), () => { page = key; Layout(); });
                NewImage(go.transform, new Vector2(32, 32)).sprite = first.iconSprite;
            }
            var utb = go.GetComponentInChildren<UIButton>(true);
            // The current page's tab is highlighted and cannot be clicked.
            utb.highlighted = key == page;
            if (utb.button != null) utb.button.interactable = key != page;

            tabs.Add(go);
        }

        // Cells past rows × cols stay pooled and hidden.
        for (var i = cells.Count; i < rows * cols; i++) cells.Add(NewCell());
        for (var i = 0; i < cells.Count; i++)
        {
            var c = cells[i];
            c.proto = null;
            c.go.SetActive(false);
            ((RectTransform)c.go.transform).anchoredPosition = new Vector2(Left + i % cols * Cell, -GridTop - i / cols * CellH);
        }

        // Items on the grid take their own cell; in a second pass the rest take the first free
        // cells. With no free cell left, they are not shown.
        var next = 0;
        if (pages.TryGetValue(page, out var list))
        {
            foreach (var fits in new[] { true, false })
            foreach (var p in list)
            {
                if (Fits(p.GridIndex) != fits) continue;
                // `next` never moves back, so free cells are scanned once per layout.
                if (!fits) for (; next < rows * cols && cells[next].proto != null; next++) { }
                // Ends the second pass; leftover items get no cell.
                if (!fits && next >= rows * cols) break;
                // A fitting item's cell is row × cols + column, so 1203 with 12 columns is cell 1
                // × 12 + 2 = 14. Rows and cols already cover every fitting item, so the index
                // stays in range, and two items with one grid index share a cell, where the later
                // wins.
                var c = cells[fits ? ((p.GridIndex % 1000) / 100 - 1) * cols + p.GridIndex % 100 - 1 : next];
                c.proto = p;
                c.go.SetActive(true);
                c.icon.sprite = p.iconSprite;
                c.button.tips.itemId = p.ID;
            }
        }

        RefreshCells();
    }

    private static void RefreshCells()
    {
        var chain = Current;
        foreach (var c in cells)
        {
            if (c.proto == null) continue;
            var on = chain != null && chain.Has(c.proto.ID);
            c.icon.color = on ? Color.white : Faded;
            c.button.highlighted = on;
            c.limit.gameObject.SetActive(on);
            // A limit box being edited is left alone, so typing is not overwritten; a limit of 0
            // or less leaves it empty, which shows the ∞ hint.
            if (on && !c.limit.isFocused)
                c.limit.text = chain.Limit(c.proto.ID) is var l && l > 0
                    ? l.ToString(CultureInfo.InvariantCulture) : "";
        }
        // The summary shows `Extra` of the chain for the dispenser's filter against
        // `Tech.Capacity`.
        var extra = chain?.Extra(Dispenser?.filter ?? 0) ?? 0;
        summary.text = extra + " / " + Tech.Capacity + " chained items";
        RefreshOpener();
    }

    private static void Pick(int item)
    {
        var chain = Current ?? new Chain(System.Array.Empty<int>(), System.Array.Empty<int>());
        var filter = Dispenser?.filter ?? 0;
        // Adding a new item other than the filter is refused once `Extra` reaches capacity;
        // removing an item, or toggling the filter item, always goes through. With capacity 3 and
        // `Extra` 3, a fourth item gets the popup.
        if (!chain.Has(item) && item != filter && chain.Extra(filter) >= Tech.Capacity)
        {
            UIRealtimeTip.Popup("Chain is full: research Distributor Item Chain for more (" + Tech.Capacity + "/" + Tech.MaxLevel + ")", false, 0);
            return;
        }
        Apply(x => x.Toggle(item));
    }

    private static void Apply(System.Func<Chain, Chain> change)
    {
        var f = Factory;
        if (f == null || Dispenser == null) return;
        Store.Set(f.planetId, host!.dispenserId, change(Current ?? new Chain(System.Array.Empty<int>(), System.Array.Empty<int>())));
        f.transport.RefreshDispenserTraffic(0);
        RefreshCells();
    }

    private static void ResetChain()
    {
        var f = Factory;
        // Acts only when a chain is stored; storing null clears it for this dispenser.
        if (f == null || Dispenser == null || Current == null) return;
        Store.Set(f.planetId, host!.dispenserId, null);
        f.transport.RefreshDispenserTraffic(0);
        // `RefreshCells` already refreshes the opener, so the opener alone is refreshed only while
        // the editor is closed.
        if (win != null && win.activeSelf) RefreshCells(); else RefreshOpener();
    }

    /// <summary>
    /// One grid slot; `proto` null means the cell shows nothing on the current page.
    /// </summary>
    private sealed class CellView
    {
        public GameObject go;
        public UIButton button;
        public Image icon;
        public InputField limit;
        public ItemProto proto;
    }

    private static CellView NewCell()
    {
        var c = new CellView();
        c.go = new GameObject("cell", typeof(RectTransform));
        var rt = (RectTransform)c.go.transform;
        // Parented to `root`, so the window must already be built.
        rt.SetParent(root, false);
        Place(rt, Vector2.zero, new Vector2(Cell, CellH));

        // The item is read at click time, because cells are reassigned on every layout.
        var img = NewButton(rt, new Vector2(2, 0), new Vector2(42, 42), () => { if (c.proto != null) Pick(c.proto.ID); });
        c.button = img.GetComponent<UIButton>();
        c.button.tips.type = UIButton.ItemTipType.Item;
        c.button.tips.tipTitle = "";
        c.button.tips.corner = 2;
        c.button.tips.delay = 0.4f;
        c.icon = NewImage(img.transform, new Vector2(36, 36));
        c.limit = NewField(rt, new Vector2(1, -45), new Vector2(44, 18));
        c.limit.onEndEdit.AddListener(text =>
        {
            // The limit is saved when editing ends, through `Chain.ParseLimit`.
            if (c.proto != null) Apply(chain => chain.WithLimit(c.proto.ID, Chain.ParseLimit(text)));
        });
        return c;
    }

    private static void BuildWindow()
    {
        var generator = UIRoot.instance.uiGame.generatorWindow.transform;
        // Taken from the live generator window before cloning, to serve as the button template.
        cellTpl = generator.Find("ray-receiver/switch-button-1").gameObject;

        win = Object.Instantiate(generator.gameObject, host.transform.parent, false);
        win.name = "DeliveryItemChain";
        // Removed at once so the clone holds no generator-window component. Children other than
        // panel-bg are destroyed only at the end of the frame, so the finds below still work.
        Object.DestroyImmediate(win.GetComponent<UIPowerGeneratorWindow>());
        foreach (Transform child in win.transform)
            if (child.name != "panel-bg") Object.Destroy(child.gameObject);
        var box = (RectTransform)win.transform.Find("panel-bg/btn-box");
        Object.DestroyImmediate(box.Find("menu-wnd-btn").gameObject);
        box.sizeDelta = new Vector2(48, box.sizeDelta.y);
        box.anchoredPosition += new Vector2(8, 0);
        ((RectTransform)box.Find("close-wnd-btn")).anchoredPosition = new Vector2(8, 0);
        StripLocalizers(win);
        Backdrop(win.transform.Find("panel-bg"));
        var x = win.transform.Find("panel-bg/btn-box/close-wnd-btn").GetComponent<Button>();
        // A fresh event drops the clone's persistent listeners, leaving only `Hide`.
        x.onClick = new Button.ButtonClickedEvent();
        x.onClick.AddListener(Hide);
        win.transform.Find("panel-bg/title-text").GetComponent<Text>().text = "Item Chain";

        root = (RectTransform)win.transform;
        var tpl = host.playerModeText;
        // Anchored at the top-right corner, 40 in from the right edge.
        summary = NewText(tpl, root, new Vector2(-40, -58), new Vector2(200, 24), TextAnchor.MiddleRight);
        var st = summary.rectTransform;
        st.pivot = st.anchorMin = st.anchorMax = new Vector2(1, 1);
        // Anchored at the bottom-left corner, 14 up from the bottom.
        var d = NewText(tpl, root, new Vector2(Left, 14), new Vector2(600, 24), TextAnchor.MiddleLeft);
        var dt = d.rectTransform;
        dt.pivot = dt.anchorMin = dt.anchorMax = new Vector2(0, 0);
        d.text = "Click an item to add or remove it. Box under an item: most this depot holds; empty = unlimited.";
        d.fontSize = 12;

        // Starts hidden; `Toggle` shows it.
        win.SetActive(false);
    }

    private static GameObject NewButton(Transform parent, Vector2 pos, Vector2 size, UnityEngine.Events.UnityAction onClick)
    {
        var go = Object.Instantiate(cellTpl, parent, false);
        StripLocalizers(go);
        go.SetActive(true);
        Place((RectTransform)go.transform, pos, size);
        foreach (var t in go.GetComponentsInChildren<Text>(true)) t.text = "";

        var b = go.GetComponent<Button>();
        // A fresh event drops the template's persistent listeners, leaving only the given action.
        b.onClick = new Button.ButtonClickedEvent();
        b.onClick.AddListener(onClick);
        var uib = go.GetComponent<UIButton>();
        uib.tips.tipTitle = "";
        uib.tips.tipText = "";
        Style(go, Glass);
        return go;
    }

    private static Image NewImage(Transform parent, Vector2 size)
    {
        // Centered on its parent and not a raycast target, so clicks reach the button beneath.
        var image = new GameObject("icon", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        image.transform.SetParent(parent, false);
        image.rectTransform.pivot = image.rectTransform.anchorMin = image.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        image.rectTransform.sizeDelta = size;
        image.raycastTarget = false;
        return image;
    }

    private static Text NewText(Text tpl, Transform parent, Vector2 pos, Vector2 size, TextAnchor alignment)
    {
        // The clone keeps the template's font; its material is cleared and its text emptied.
        var t = Object.Instantiate(tpl, parent, false);
        StripLocalizers(t.gameObject);
        Place(t.rectTransform, pos, size);
        t.material = null;
        t.alignment = alignment;
        t.horizontalOverflow = HorizontalWrapMode.Overflow;
        t.raycastTarget = false;
        t.color = Soft;
        t.text = "";
        return t;
    }

    private static InputField NewField(Transform parent, Vector2 pos, Vector2 size)
    {
        var image = new GameObject("limit", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        image.transform.SetParent(parent, false);
        Place(image.rectTransform, pos, size);
        image.color = Well;

        // The typed value and the placeholder hint share one rect; `InputField` shows the hint
        // only while the text is empty.
        var text = NewText(host.playerModeText, image.transform, new Vector2(2, 0), new Vector2(size.x - 4, size.y), TextAnchor.MiddleCenter);
        text.horizontalOverflow = HorizontalWrapMode.Wrap;
        text.supportRichText = false;
        text.fontSize = 11;
        text.color = Ink;
        var hint = NewText(host.playerModeText, image.transform, new Vector2(2, 0), new Vector2(size.x - 4, size.y), TextAnchor.MiddleCenter);
        hint.fontSize = 12;
        hint.text = "∞"; // shown only while the box is empty

        var field = image.gameObject.AddComponent<InputField>();
        field.textComponent = text;
        field.placeholder = hint;
        field.targetGraphic = image;
        field.contentType = InputField.ContentType.IntegerNumber;
        field.characterLimit = 9; // int.MaxValue is ten digits
        field.caretColor = Ink;
        field.selectionColor = new Color32(0xfd, 0x96, 0x5e, 0x6e);
        return field;
    }

    private static void Style(GameObject go, Color[] palette)
    {
        var uib = go.GetComponent<UIButton>();
        // Text targets keep palette[3] in every state, and other targets use 0, 1 and 2. Sizes
        // stay at 1, so hovering never scales.
        if (uib.transitions != null)
            foreach (var t in uib.transitions)
            {
                if (t.target == null) continue;
                var label = t.target is Text;
                t.normalColor = t.disabledColor = label ? palette[3] : palette[0];
                t.mouseoverColor = label ? palette[3] : palette[1];
                t.pressedColor = label ? palette[3] : palette[2];
                t.highlightColorOverride = label ? AccentInk : new Color(Accent.r, Accent.g, Accent.b, 0.45f);
                t.alphaOnly = false;
                t.mouseoverSize = t.pressedSize = t.highlightSizeMultiplier = 1;
            }
        uib.highlighted = false;
        // The Button's own transition is turned off, so only the `UIButton` transitions colour the
        // button.
        go.GetComponent<Button>().transition = Selectable.Transition.None;
        var image = go.GetComponent<Image>();
        image.material = null;
        image.color = palette[0];
    }

    private static void Backdrop(Transform panel)
    {
        var image = panel.GetComponent<Image>();
        // Stretched over the panel with the panel's own sprite and image type, and set first among
        // the panel's children so it draws behind them.
        var scrim = new GameObject("scrim", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        scrim.transform.SetParent(panel, false);
        scrim.transform.SetAsFirstSibling();
        scrim.rectTransform.anchorMin = Vector2.zero;
        scrim.rectTransform.anchorMax = Vector2.one;
        scrim.rectTransform.anchoredPosition = scrim.rectTransform.sizeDelta = Vector2.zero;
        scrim.sprite = image.sprite;
        scrim.type = image.type;
        scrim.color = Scrim;
        scrim.raycastTarget = false;
    }

    private static void Place(RectTransform rt, Vector2 pos, Vector2 size)
    {
        // Top-left anchor and pivot, so `pos` is an offset from the parent's top-left corner and
        // negative y goes down.
        rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        rt.localScale = Vector3.one;
    }

    private static void StripLocalizers(GameObject go)
    {
        // Inactive children included; destroyed at once, before the caller sets the clone's texts.
        foreach (var c in go.GetComponentsInChildren<Localizer>(true)) Object.DestroyImmediate(c);
    }
}
