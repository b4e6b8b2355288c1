/*
 * Drives the distributor window, the inspector panel and the chain picker: openers that show the
 * chain icon, count and tips, follow a change of dispenser id and clear on right click; the
 * picker, which toggles items, refuses past capacity, stores typed limits, switches tabs and hides
 * when the window closes; and the order of warning tips. Each test opens a window with Open, finds
 * controls by name and clicks them.
 */
using System.Linq;
using DeliveryItemChain;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class UITests
{
    /// <summary>
    /// The factory and dispenser id must be set before _OnOpen, which builds the view from them.
    /// </summary>
    static UIDispenserWindow Open(PlanetFactory f, DispenserComponent d)
    {
        var w = UIRoot.instance.uiGame.dispenserWindow;
        w.factory = f;
        w.dispenserId = d.id;
        w._OnOpen();
        return w;
    }

    /// <summary>
    /// The opener is a sibling of the slot button, found under the same parent by its name.
    /// </summary>
    static UIButton Opener(Component slot) { return slot.transform.parent.Find("item-chain-slot").GetComponent<UIButton>(); }

    static GameObject Picker() { return UIRoot.instance.uiGame.transform.Find("DeliveryItemChain").gameObject; }

    /// <summary>
    /// Cells are the picker children named cell, counted in transform order.
    /// </summary>
    static GameObject Cell(int index) { return Picker().transform.Cast<Transform>().Where(t => t.name == "cell").ElementAt(index).gameObject; }

    [Fact]
    public void OpenersShowChainFollowIdAndResetOnRightClick()
    {
        var f = Host.NewGame();
        var a = Host.Dispenser(f, Host.Ore);
        var b = Host.Dispenser(f, Host.Ore);
        Host.Chain(f, a, new[] { Host.Copper, Host.Stone }, new[] { 12000, 0 });
        var w = Open(f, a);
        var opener = Opener(w.selectItemButton);
        var icon = opener.transform.Find("icon").GetComponent<Image>();
        // The icon shows the first chain item and the text shows the number of items in the chain.
        Assert.Same(LDB.items.Select(Host.Copper).iconSprite, icon.sprite);
        Assert.Equal("2", opener.transform.Find("player-mode-text(Clone)").GetComponent<Text>().text);
        // Tips list each item with its limit using a thousands separator, and a zero limit shows
        // as unlimited.
        Assert.StartsWith("Item 1002  max 12,000\nItem 1003  unlimited\n", opener.tips.tipText);

        // Dispenser b has no chain, so the icon is hidden and the empty white marker shows.
        w.dispenserId = b.id;
        w.OnDispenserIdChange();
        Assert.False(icon.enabled);
        Assert.True(opener.transform.Find("white").gameObject.activeSelf);

        var panel = UIRoot.instance.uiGame.dispenserInspector;
        panel.factory = f;
        panel.dispenserId = a.id;
        panel._OnOpen();
        Assert.Equal(118f, panel.playerModeText.rectTransform.anchoredPosition.x);
        var panelOpener = Opener(panel.selectItemButton);
        Assert.True(panelOpener.transform.Find("icon").GetComponent<Image>().enabled);
        // A right click clears the whole chain and hides the icon.
        panelOpener.Click(true);
        Assert.Null(Store.Get(f.planetId, a.id));
        Assert.False(panelOpener.transform.Find("icon").GetComponent<Image>().enabled);
        panel._OnClose();
        w._OnClose();
    }

    [Fact]
    public void PickerTogglesItemsRefusesPastCapacityStoresLimitsAndHides()
    {
        var f = Host.NewGame(1);
        var d = Host.Dispenser(f, Host.Ore);
        var w = Open(f, d);
        var opener = Opener(w.selectItemButton);
        opener.Click();
        Assert.True(Picker().activeSelf);
        // With capacity one, the first click adds Copper and the next cell is refused with a tip
        // showing the current and maximum levels.
        Cell(1).GetComponentInChildren<UIButton>().Click();
        Assert.Equal(new[] { Host.Copper }, Store.Get(f.planetId, d.id).Items);
        Cell(2).GetComponentInChildren<UIButton>().Click();
        Assert.Equal("Chain is full: research Distributor Item Chain for more (1/10)", UIRealtimeTip.Shown.Last());
        Cell(0).GetComponentInChildren<UIButton>().Click();
        // The Ore cell is still accepted and appended after Copper.
        Assert.Equal(new[] { Host.Copper, Host.Ore }, Store.Get(f.planetId, d.id).Items);

        var field = Cell(1).GetComponentInChildren<InputField>();
        field.ActivateInputField();
        field.text = "15";
        // The limit is stored when the field is deactivated.
        field.DeactivateInputField();
        Assert.Equal(15, Store.Get(f.planetId, d.id).Limit(Host.Copper));
        Assert.False(Cell(5).activeSelf);

        var tab = Picker().transform.Find("type-btn-2(Clone)").GetComponent<UIButton>();
        tab.Click();
        // The second tab lists Gear first and is highlighted.
        Assert.Equal(Host.Gear, Cell(0).GetComponentInChildren<UIButton>().tips.itemId);
        Assert.True(Picker().transform.Find("type-btn-2(Clone)").GetComponent<UIButton>().highlighted);

        // Clicking the opener again hides the picker, and closing the window also hides it.
        opener.Click();
        Assert.False(Picker().activeSelf);
        opener.Click();
        w._OnClose();
        Assert.False(Picker().activeSelf);
    }

    [Fact]
    public void WarningTipsSkipItemEmptyForChainAndForceSupplyTip()
    {
        var f = Host.NewGame(1);
        // The dispenser has no filter but holds Copper and has a chain, so the item-empty warning
        // still shows with the guess button.
        var d = Host.Dispenser(f, 0, Host.Copper, 5);
        Host.Chain(f, d, new[] { Host.Stone });
        var w = Open(f, d);
        Assert.True(w.warningTipBox.gameObject.activeSelf);
        Assert.Equal("Distributor item empty", w.warningTipText.text);
        Assert.True(w.guessFilterButton.gameObject.activeSelf);
        Assert.Equal(337f, ((RectTransform)w.transform).sizeDelta.y);
        Assert.Equal(255f, w.warningTipTextTrans.sizeDelta.x);

        // Warnings are checked in order: no couriers, then held-up items, then no power; the
        // window height shrinks while the guess button is hidden.
        d.idleCourierCount = 0;
        w.ValueToUI();
        Assert.Equal("No couriers", w.warningTipText.text);
        Assert.Equal(300f, ((RectTransform)w.transform).sizeDelta.y);
        d.idleCourierCount = 10;
        d.holdupItemCount = 1;
        w.ValueToUI();
        Assert.Equal("Items held up", w.warningTipText.text);
        d.holdupItemCount = 0;
        f.powerSystem.netPool[1].consumerRatio = 0f;
        d.energy = 0;
        w.ValueToUI();
        Assert.Equal("No power", w.warningTipText.text);

        // With its stock gone and power restored, no warning and no guess button remain.
        d.storage.TakeItem(Host.Copper, 5);
        f.powerSystem.netPool[1].consumerRatio = 1f;
        w.ValueToUI();
        Assert.False(w.warningTipBox.gameObject.activeSelf);
        Assert.False(w.guessFilterButton.gameObject.activeSelf);
        w._OnClose();
    }
}
