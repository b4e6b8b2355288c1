// Stand-in for the game's UI: its tooltip button, localizer, popup tip, the UI root and the windows
// that the plug-in patches, each holding the children it looks up. UIRoot.Build lays them out on a
// canvas, as the game's scene would; clicks come from the host through UIButton.Click.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Localizer : MonoBehaviour
{
    public string stringKey;
}

public static class UIRealtimeTip
{
    // every popup text shown, in order
    public static readonly List<string> Shown = new List<string>();

    /// <summary>
    /// Instead of showing a popup on screen as the game does, this only records the text in Shown;
    /// playSound and delay are ignored.
    /// </summary>
    public static void Popup(string text, bool playSound, int delay) { Shown.Add(text); }
}

public class UIButton : MonoBehaviour
{
    public enum ItemTipType { Other, Item }

    [Serializable]
    public class TipSettings
    {
        public int itemId;
        public ItemTipType type;
        public int corner, width;
        public float delay;
        public string tipTitle = "", tipText = "";
    }

    [Serializable]
    public class Transition
    {
        public Graphic target;
        public Color normalColor, mouseoverColor, pressedColor, disabledColor, highlightColorOverride;
        public bool alphaOnly;
        public float mouseoverSize = 1f, pressedSize = 1f, highlightSizeMultiplier = 1f;
    }

    public TipSettings tips = new TipSettings();
    public Transition[] transitions;
    public Button button;
    public bool highlighted;
    public int data;
    public event Action<int> onClick, onRightClick;

    void Awake() { button = GetComponent<Button>(); }

    // the pointer's click: the left button runs the Button's listeners and onClick, the right one onRightClick
    public void Click(bool right = false)
    {
        if (button != null && !button.interactable) return;
        if (right) { onRightClick?.Invoke(data); return; }
        button?.onClick.Invoke();
        onClick?.Invoke(data);
    }
}

public class UITabButton : MonoBehaviour
{
    int tabIndex;

    public void SetIndex(int index) { tabIndex = index; }
}

public class UIReplicatorWindow : MonoBehaviour
{
    public UIButton typeButton1, typeButton2;
}

public class UIPowerGeneratorWindow : MonoBehaviour { }

public class UIControlPanelWindow : MonoBehaviour { }

public class UIDispenserWindow : MonoBehaviour
{
    public PlanetFactory factory;
    public int dispenserId;
    public UIButton selectItemButton, guessFilterButton;
    public Text playerModeText, warningTipText;
    public Button playerModeToggle;
    public RectTransform storageModeBox, warningTipBox, warningTipTextTrans;
    public PowerSystem powerSystem { get { return factory?.powerSystem; } }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnOpen() { gameObject.SetActive(true); ValueToUI(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnClose() { gameObject.SetActive(false); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDispenserIdChange() { ValueToUI(); }

    // redraws the window from its dispenser, starting from its base layout
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ValueToUI()
    {
        ((RectTransform)transform).sizeDelta = new Vector2(580, 300);
        storageModeBox.anchoredPosition = new Vector2(300, -130);
        SetWarningTipVisible(UIRoot.TipFor(factory, dispenserId));
    }

    // 2 item empty, 3 no couriers, 4 no power, 5 held-up items, 0 none
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetWarningTipVisible(int tipId)
    {
        warningTipBox.gameObject.SetActive(tipId != 0);
        warningTipText.text = UIRoot.TipText(tipId);
        guessFilterButton.gameObject.SetActive(tipId == 2);
        warningTipTextTrans.sizeDelta = new Vector2(tipId == 2 ? 255 : 364, warningTipTextTrans.sizeDelta.y);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnGuessFilterButtonClick(int data)
    {
        if (factory == null || dispenserId <= 0) return;
        factory.transport.dispenserPool[dispenserId].GuessFilter(factory);
        ValueToUI();
    }
}

public class UIControlPanelDispenserInspector : MonoBehaviour
{
    public PlanetFactory factory;
    public int dispenserId;
    public UIButton selectItemButton;
    public Text playerModeText, warningTipText;
    public PowerSystem powerSystem { get { return factory?.powerSystem; } }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnOpen() { gameObject.SetActive(true); ValueToUI(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnClose() { gameObject.SetActive(false); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDispenserIdChange() { ValueToUI(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ValueToUI() { SetWarningTipVisible(UIRoot.TipFor(factory, dispenserId)); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetWarningTipVisible(int tipId) { warningTipText.text = UIRoot.TipText(tipId); }
}

public class UIGame : MonoBehaviour
{
    public UIReplicatorWindow replicator;
    public UIPowerGeneratorWindow generatorWindow;
    public UIDispenserWindow dispenserWindow;
    public UIControlPanelWindow controlPanelWindow;
    public UIControlPanelDispenserInspector dispenserInspector;
}

public class UIRoot : MonoBehaviour
{
    public static UIRoot instance;
    public UIGame uiGame;

    // the game scene's UI: a 1920 by 1080 canvas holding the windows
    public static UIRoot Build()
    {
        var canvas = new GameObject("UI Root", typeof(RectTransform), typeof(Canvas), typeof(UIRoot));
        Size(canvas.transform, 0, 0, 1920, 1080);
        instance = canvas.GetComponent<UIRoot>();
        var game = instance.uiGame = Child(canvas.transform, "Game Windows", 0, 0, 1920, 1080).gameObject.AddComponent<UIGame>();
        Transform layer = game.transform;

        var repl = game.replicator = Child(layer, "Replicator Window", 0, 0, 900, 700).gameObject.AddComponent<UIReplicatorWindow>();
        repl.typeButton1 = Slot(repl.transform, "type-btn-1", 20, -40, 70);
        repl.typeButton2 = Slot(repl.transform, "type-btn-2", 92, -40, 70);
        Slot(repl.transform, "tab-3", 164, -40, 70).gameObject.AddComponent<UITabButton>().SetIndex(3);

        Transform gen = Child(layer, "Power Generator Window", 400, 0, 500, 400);
        game.generatorWindow = gen.gameObject.AddComponent<UIPowerGeneratorWindow>();
        Transform bg = Child(gen, "panel-bg", 0, 0, 500, 400, typeof(Image));
        Transform box = Child(bg, "btn-box", 420, 0, 80, 40);
        Child(box, "menu-wnd-btn", 0, 0, 40, 40, typeof(Image), typeof(Button));
        Child(box, "close-wnd-btn", 40, 0, 40, 40, typeof(Image), typeof(Button));
        Label(bg, "title-text", 20, -10, "Power Generator");
        Slot(Child(gen, "ray-receiver", 0, 0, 500, 400), "switch-button-1", 20, -300, 60);

        Transform disp = Child(layer, "Dispenser Window", 1200, -100, 580, 300);
        var w = game.dispenserWindow = disp.gameObject.AddComponent<UIDispenserWindow>();
        w.selectItemButton = Slot(disp, "item-slot", 30, -40, 64);
        w.playerModeText = Label(disp, "player-mode-text", 120, -40, "Player delivery");
        w.playerModeToggle = Child(Child(disp, "player-mode", 120, -70, 160, 24), "toggle", 0, 0, 24, 24, typeof(Image), typeof(Button)).GetComponent<Button>();
        w.storageModeBox = Child(disp, "storage-mode", 300, -130, 240, 30);
        w.warningTipBox = Child(disp, "warning-tip", 20, -220, 540, 40);
        w.warningTipText = Label(w.warningTipBox, "tip-text", 0, 0, "");
        w.warningTipTextTrans = w.warningTipText.rectTransform;
        w.guessFilterButton = Slot(w.warningTipBox, "guess-btn", 400, 0, 40);
        disp.gameObject.SetActive(false);

        Transform panel = Child(layer, "Control Panel Window", 100, -100, 800, 600);
        game.controlPanelWindow = panel.gameObject.AddComponent<UIControlPanelWindow>();
        Transform insp = Child(panel, "dispenser-inspector", 300, -40, 480, 500);
        var i = game.dispenserInspector = insp.gameObject.AddComponent<UIControlPanelDispenserInspector>();
        Transform row = Child(insp, "filter-row", 20, -40, 440, 64);
        i.selectItemButton = Slot(row, "item-slot", 0, 0, 64);
        i.playerModeText = Label(row, "player-mode-text", 90, 0, "Player delivery");
        Label(insp, "storage-text", 20, -120, "Storage");
        i.warningTipText = Label(insp, "tip-text", 20, -440, "");
        insp.gameObject.SetActive(false);
        return instance;
    }

    // the tip a dispenser warrants, checked in the game's order
    public static int TipFor(PlanetFactory factory, int id)
    {
        var d = factory != null && id > 0 ? factory.transport.dispenserPool[id] : null;
        if (d == null) return 0;
        if (d.filter == 0) return 2;
        if (d.idleCourierCount + d.workCourierCount == 0) return 3;
        if (d.holdupItemCount > 0) return 5;
        var net = factory.powerSystem.netPool[factory.powerSystem.consumerPool[d.pcId].networkId];
        return (net != null ? net.consumerRatio : 0f) < 0.0001f && d.energy < 100000 ? 4 : 0;
    }

    public static string TipText(int tipId)
    {
        switch (tipId)
        {
            case 2: return "Distributor item empty";
            case 3: return "No couriers";
            case 4: return "No power";
            case 5: return "Items held up";
            default: return "";
        }
    }

    // a child placed from its parent's top-left corner
    static RectTransform Child(Transform parent, string name, float x, float y, float w, float h, params Type[] types)
    {
        var all = new List<Type> { typeof(RectTransform) };
        all.AddRange(types);
        var go = new GameObject(name, all.ToArray());
        go.transform.SetParent(parent, false);
        return Size(go.transform, x, y, w, h);
    }

    static RectTransform Size(Transform t, float x, float y, float w, float h)
    {
        var rt = (RectTransform)t;
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0, 1);
        rt.anchoredPosition = new Vector2(x, y);
        rt.sizeDelta = new Vector2(w, h);
        return rt;
    }

    static Text Label(Transform parent, string name, float x, float y, string text)
    {
        var t = Child(parent, name, x, y, 200, 24, typeof(Text), typeof(Localizer)).GetComponent<Text>();
        t.text = text;
        return t;
    }

    // an item slot: an image button with its tooltip, a white square and a text
    static UIButton Slot(Transform parent, string name, float x, float y, float size)
    {
        var rt = Child(parent, name, x, y, size, size, typeof(Image), typeof(Button), typeof(UIButton));
        var white = Child(rt, "white", 0, 0, size, size, typeof(Image));
        var text = Label(rt, "text", 0, 0, "");
        var b = rt.GetComponent<UIButton>();
        b.transitions = new[]
        {
            new UIButton.Transition { target = rt.GetComponent<Image>() },
            new UIButton.Transition { target = text },
            new UIButton.Transition { target = white.GetComponent<Image>() },
        };
        return b;
    }
}
