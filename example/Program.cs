// The host's part: a small stand-in game, the plug-in loaded as BepInEx loads it, then frames,
// distributor ticks and window clicks, printing what each job did.
using System;
using System.IO;
using System.Linq;
using DeliveryItemChain;
using UnityEngine;
using UnityEngine.UI;

static class Program
{
    const int Ore = 1001, Copper = 1002, Stone = 1003, Coal = 1004;

    static void Main()
    {
        // Item 2107 is the only entry with a dispenser prefab, and its workEnergyPerTick of 1000
        // is the base draw. Both BuildDispenser and Tech.ApplyEnergy read it.
        LDB.items.dataArray = new[]
        {
            new ItemProto { ID = 2107, name = "Logistics distributor", GridIndex = 2601, prefabDesc = new PrefabDesc { isDispenser = true, workEnergyPerTick = 1000 } },
            new ItemProto { ID = Ore, name = "Iron ore", GridIndex = 1101, iconSprite = new Sprite() },
            new ItemProto { ID = Copper, name = "Copper ore", GridIndex = 1102, iconSprite = new Sprite() },
            new ItemProto { ID = Stone, name = "Stone", GridIndex = 1103, iconSprite = new Sprite() },
            new ItemProto { ID = Coal, name = "Coal", GridIndex = 1104, iconSprite = new Sprite() },
        };
        // The canvas is built here because UIRoot.instance stays null until Build runs, and the
        // window lookups below read it.
        UIRoot.Build();
        var plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        var data = new GameData();
        var f = data.AddFactory(1);
        foreach (var p in LDB.items.dataArray) data.history.unlockedItems.Add(p.ID);
        // Load runs history.Init, which Tech.InitPrefix prefixes to add research 3901 before its
        // state is created. Load then sets GameMain.data and isRunning, which Tech.Capacity needs
        // before it can return anything but 0.
        data.Load();

        plugin.SendMessage("Update");
        // The supplier starts with no filter, so the game's RefreshDispenserTraffic gives it no
        // pairs yet.
        var supplier = Build(f, EStorageDeliveryMode.Supply, Ore, 50, Copper, 50, Stone, 50);
        var ore = Build(f, EStorageDeliveryMode.Collect);
        var copper = Build(f, EStorageDeliveryMode.Collect);
        f.transport.SetDispenserFilter(ore.id, Ore);
        f.transport.SetDispenserFilter(copper.id, Copper);

        Console.WriteLine("Research levels: " + Tech.Capacity);
        // Each call raises curLevel by one: 0 to 1, then 1 to 2. This stays below the maximum of
        // 10, so the research is never marked unlocked. Each call also reaches NotifyTechUnlock,
        // which Tech.UnlockPostfix watches.
        data.history.CompleteTechLevel(Tech.Id);
        data.history.CompleteTechLevel(Tech.Id);
        plugin.SendMessage("Update");
        // At level 2, ApplyEnergy computes 1000 * (10 + 2) / 10 = 1200.
        Console.WriteLine("After two levels: capacity " + Tech.Capacity + ", distributor energy " + f.powerSystem.consumerPool[supplier.pcId].workEnergyPerTick);

        // Iron ore was added first, so it sits in grid 0 and becomes the filter.
        // SetDispenserFilter then pairs the supplier with the ore collector.
        supplier.GuessFilter(f);
        Console.WriteLine("Guess: filter " + supplier.filter + ", chain " + string.Join(",", Store.Get(1, supplier.id).Items));

        var w = UIRoot.instance.uiGame.dispenserWindow;
        w.factory = f;
        w.dispenserId = copper.id;
        w._OnOpen();
        var opener = w.selectItemButton.transform.parent.Find("item-chain-slot").GetComponent<UIButton>();
        opener.Click();
        var picker = UIRoot.instance.uiGame.transform.Find("DeliveryItemChain");
        var cells = picker.Cast<Transform>().Where(t => t.name == "cell").ToArray();
        cells[0].GetComponentInChildren<UIButton>().Click();
        var limit = cells[0].GetComponentInChildren<InputField>();
        limit.ActivateInputField();
        // The text is set while the field is active and then the field is left, as a player typing
        // 15 would do.
        limit.text = "15";
        limit.DeactivateInputField();
        Console.WriteLine("Picker on the copper collector: " + opener.tips.tipText.Split('\n')[0]);
        w._OnClose();

        // Times 0 to 11 include four ticks (0, 3, 6 and 9) where time mod 3 equals the default
        // gene of 0. On each of these, the game's InternalTick moves at most 10 items along one
        // pair.
        for (long t = 0; t < 12; t++) f.transport.GameTick(t);
        Console.WriteLine("After 12 ticks: ore collector has ore " + ore.storage.GetItemCount(Ore)
            + ", copper collector has copper " + copper.storage.GetItemCount(Copper) + " and ore " + copper.storage.GetItemCount(Ore) + " (limit 15)");

        var bp = new BuildingParameters();
        bp.CopyFromFactoryObject(supplier.entityId, f);
        var copy = Build(f, EStorageDeliveryMode.None);
        bp.PasteToFactoryObject(copy.entityId, f);
        Console.WriteLine("Pasted chain: " + string.Join(",", Store.Get(1, copy.id).Items));

        var save = new MemoryStream();
        // The stream is rewound before Import so that it reads from the first exported byte.
        plugin.Export(new BinaryWriter(save));
        plugin.IntoOtherSave();
        save.Position = 0;
        plugin.Import(new BinaryReader(save));
        plugin.SendMessage("Update");
        Console.WriteLine("Chains after save and load: " + Store.Snapshot.Count);
    }

    static DispenserComponent Build(PlanetFactory f, EStorageDeliveryMode mode, params int[] stock)
    {
        var st = new StorageComponent(10);
        // Stock comes as item and count pairs. A trailing odd value is skipped by the i + 1 bound.
        for (int i = 0; i + 1 < stock.Length; i += 2) st.AddItem(stock[i], stock[i + 1]);
        var d = f.BuildDispenser(st);
        // NewDispenserComponent has already paired the dispenser by this point. The mode set here
        // counts only at the next refresh, such as the filter changes above or the paste's
        // SetDispenserFilter.
        d.storageMode = mode;
        return d;
    }
}
