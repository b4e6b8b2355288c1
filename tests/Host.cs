// The host's part for the tests: items, the UI scene and the plug-in loaded as BepInEx loads it.
using System.Collections.Generic;
using DeliveryItemChain;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The assembly runs tests one at a time; Host's static plug-in and globals such as
/// GameMain.history and Store are shared by every test.
/// </summary>
static class Host
{
    public const int Ore = 1001, Copper = 1002, Stone = 1003, Coal = 1004, Ingot = 1101, Gear = 1201;
    public static Plugin Plugin;

    /// <summary>
    /// Runs once, before any test first uses Host: item 2107 is the distributor, 1099 gets no icon
    /// sprite, and the six material items get icons and grid positions; the UI scene is built
    /// before the plug-in is started.
    /// </summary>
    static Host()
    {
        var items = new List<ItemProto>
        {
            new ItemProto { ID = 2107, name = "Logistics distributor", GridIndex = 2601, prefabDesc = new PrefabDesc { isDispenser = true, workEnergyPerTick = 1000 } },
            new ItemProto { ID = 1099, name = "Hidden", GridIndex = 1110 },
        };
        int[] ids = { Ore, Copper, Stone, Coal, Ingot, Gear };
        int[] grid = { 1101, 1102, 1103, 1104, 1201, 2101 };
        for (int i = 0; i < ids.Length; i++)
            items.Add(new ItemProto { ID = ids[i], name = "Item " + ids[i], GridIndex = grid[i], iconSprite = new Sprite() });
        LDB.items.dataArray = items.ToArray();
        UIRoot.Build();
        Start();
    }

    public static void Start() { Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>(); }

    public static void Restart() { Object.Destroy(Plugin.gameObject); Start(); }

    // a new game with one factory, everything unlocked, chains cleared and research at a level
    public static PlanetFactory NewGame(int level = 10)
    {
        var gd = new GameData();
        var f = gd.AddFactory(1);
        foreach (var p in LDB.items.dataArray) gd.history.unlockedItems.Add(p.ID);
        gd.Load();
        for (int i = 0; i < level; i++) gd.history.CompleteTechLevel(Tech.Id);
        Plugin.IntoOtherSave();
        Frame();
        return f;
    }

    public static void Frame() { Plugin.SendMessage("Update"); }

    public static DispenserComponent Dispenser(PlanetFactory f, int filter, params int[] stock)
    {
        var st = new StorageComponent(10);
        // Stock comes as item/count pairs, and a trailing odd value is ignored; for example (Ore,
        // 4, Copper, 5) stores 4 Ore and 5 Copper.
        for (int i = 0; i + 1 < stock.Length; i += 2) st.AddItem(stock[i], stock[i + 1]);
        var d = f.BuildDispenser(st);
        // A filter of 0 leaves the dispenser unfiltered.
        if (filter != 0) f.transport.SetDispenserFilter(d.id, filter);
        return d;
    }

    public static void Chain(PlanetFactory f, DispenserComponent d, int[] items, int[] limits = null)
    {
        // Missing limits become zeros, one per item.
        Store.Set(f.planetId, d.id, new Chain(items, limits ?? new int[items.Length]));
        f.transport.RefreshDispenserTraffic(0);
    }
}
