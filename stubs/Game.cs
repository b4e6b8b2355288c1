// Stand-in for the game's own logistics, building and history types: plain working versions of
// just the members this plug-in calls or patches, so each patch has real work to act on.
// Patched methods are kept from inlining so the patches always run.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public static class GameMain
{
    public static bool isRunning;
    public static GameData data;
    public static GameHistoryData history { get { return data?.history; } }
}

public class GameData
{
    public PlanetFactory[] factories = new PlanetFactory[4];
    public int factoryCount;
    public GameHistoryData history = new GameHistoryData();

    public PlanetFactory AddFactory(int planetId)
    {
        if (factoryCount == factories.Length) Array.Resize(ref factories, factoryCount * 2);
        return factories[factoryCount++] = new PlanetFactory(planetId);
    }

    // what loading or starting a game does with its data
    public void Load()
    {
        history.Init();
        GameMain.data = this;
        GameMain.isRunning = true;
    }
}

public class TechProto
{
    public int ID;
    public string Name;
    public int MaxLevel;
}

public class TechState
{
    public int curLevel, maxLevel;
    public bool unlocked;
}

public class GameHistoryData
{
    public readonly HashSet<int> unlockedItems = new HashSet<int>();
    // the research list and each research's level
    public readonly List<TechProto> techs = new List<TechProto>();
    public readonly Dictionary<int, TechState> techStates = new Dictionary<int, TechState>();

    public bool ItemUnlocked(int itemId) { return unlockedItems.Contains(itemId); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init()
    {
        foreach (var t in techs)
            if (!techStates.ContainsKey(t.ID)) techStates[t.ID] = new TechState { maxLevel = t.MaxLevel };
    }

    // one more level of a research is done
    public void CompleteTechLevel(int techId)
    {
        TechState s;
        if (!techStates.TryGetValue(techId, out s) || s.unlocked) return;
        s.curLevel++;
        s.unlocked = s.curLevel >= s.maxLevel;
        NotifyTechUnlock(techId, s.curLevel);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NotifyTechUnlock(int techId, int level) { }
}

public class PrefabDesc
{
    public bool isDispenser;
    public long workEnergyPerTick;
}

public class ItemProto
{
    public int ID;
    public string name;
    public int GridIndex;
    public int StackSize = 100;
    public UnityEngine.Sprite iconSprite;
    public PrefabDesc prefabDesc;
}

public class ItemProtoSet
{
    public ItemProto[] dataArray = new ItemProto[0];
    public ItemProto Select(int id) { return Array.Find(dataArray, p => p != null && p.ID == id); }
}

public static class LDB
{
    public static ItemProtoSet items = new ItemProtoSet();
}

public struct EntityData
{
    public int id;
    public int dispenserId;
}

public struct PowerConsumerComponent
{
    public int networkId;
    public long workEnergyPerTick;
}

public class PowerNetwork
{
    public float consumerRatio;
}

public class PowerSystem
{
    public PowerConsumerComponent[] consumerPool = new PowerConsumerComponent[1];
    /// <summary>
    /// Network 1 always reports a full consumerRatio here, while in the game that ratio follows
    /// each tick's balance of generation against demand.
    /// </summary>
    public PowerNetwork[] netPool = { null, new PowerNetwork { consumerRatio = 1f } };

    public int NewConsumer(int networkId, long workEnergyPerTick)
    {
        Array.Resize(ref consumerPool, consumerPool.Length + 1);
        consumerPool[consumerPool.Length - 1] = new PowerConsumerComponent { networkId = networkId, workEnergyPerTick = workEnergyPerTick };
        return consumerPool.Length - 1;
    }
}

public class PlanetFactory
{
    public int planetId;
    public EntityData[] entityPool = new EntityData[1];
    public PlanetTransport transport;
    public PowerSystem powerSystem = new PowerSystem();

    public PlanetFactory(int planetId)
    {
        this.planetId = planetId;
        transport = new PlanetTransport { factory = this };
    }

    public int AddEntity()
    {
        Array.Resize(ref entityPool, entityPool.Length + 1);
        entityPool[entityPool.Length - 1].id = entityPool.Length - 1;
        return entityPool.Length - 1;
    }

    // builds a distributor on a new entity with its power consumer and storage
    public DispenserComponent BuildDispenser(StorageComponent storage)
    {
        int entityId = AddEntity();
        var proto = LDB.items.Select(2107);
        int pcId = powerSystem.NewConsumer(1, proto?.prefabDesc?.workEnergyPerTick ?? 0);
        return transport.dispenserPool[transport.NewDispenserComponent(entityId, pcId, storage)];
    }
}

public enum EPlayerDeliveryMode { None, Supply, Collect, Both }
public enum EStorageDeliveryMode { None, Supply, Collect }

public struct SupplyDemandPair
{
    public int supplyId, supplyIndex, demandId, demandIndex;
}

public class StorageComponent
{
    public struct GRID { public int itemId, count; }
    public int size;
    public int stackSize;
    public GRID[] grids;
    public StorageComponent previousStorage;

    public StorageComponent(int size, int stackSize = 100)
    {
        this.size = size;
        this.stackSize = stackSize;
        grids = new GRID[size];
    }

    public int GetItemCount(int itemId)
    {
        int n = 0;
        for (int i = 0; i < size; i++) if (grids[i].itemId == itemId) n += grids[i].count;
        return n;
    }

    public int Room(int itemId)
    {
        int n = 0;
        for (int i = 0; i < size; i++)
            if (grids[i].itemId == itemId || grids[i].itemId == 0) n += stackSize - grids[i].count;
        return n;
    }

    public int AddItem(int itemId, int count)
    {
        int left = count;
        for (int pass = 0; pass < 2; pass++)
            for (int i = 0; i < size && left > 0; i++)
                if (pass == 0 ? grids[i].itemId == itemId : grids[i].itemId == 0)
                {
                    int k = Math.Min(left, stackSize - grids[i].count);
                    grids[i].itemId = itemId;
                    grids[i].count += k;
                    left -= k;
                }
        return count - left;
    }

    public int TakeItem(int itemId, int count)
    {
        int left = count;
        for (int i = 0; i < size && left > 0; i++)
            if (grids[i].itemId == itemId)
            {
                int k = Math.Min(left, grids[i].count);
                grids[i].count -= k;
                left -= k;
                if (grids[i].count == 0) grids[i].itemId = 0;
            }
        return count - left;
    }
}

// the player's delivery package: grids below gridLength take part in deliveries
public class DeliveryPackage
{
    public struct GRID { public int itemId, count, stackSize; }
    public GRID[] grids;
    public int gridLength;

    public DeliveryPackage(int size) { grids = new GRID[size]; gridLength = size; }

    public bool IsGridActive(int index) { return index >= 0 && index < gridLength; }
}

public struct DispenserStore
{
    public int itemId, count;
}

public class DispenserComponent
{
    public const int CourierCarries = 10;
    public int id, entityId, pcId;
    public int filter;
    public int gene;
    public EPlayerDeliveryMode playerMode;
    public EStorageDeliveryMode storageMode;
    public StorageComponent storage;
    public SupplyDemandPair[] pairs = new SupplyDemandPair[4];
    public int pairCount, playerPairCount, pairProcess;
    public DispenserStore[] holdupPackage = new DispenserStore[4];
    public int holdupItemCount;
    public int idleCourierCount = 10, workCourierCount;
    public long energy = 1000000;

    public void AddPair(int sId, int sIdx, int dId, int dIdx)
    {
        if (pairCount == pairs.Length) Array.Resize(ref pairs, pairCount * 2);
        pairs[pairCount++] = new SupplyDemandPair { supplyId = sId, supplyIndex = sIdx, demandId = dId, demandIndex = dIdx };
        if (sId < 0 || dId < 0) playerPairCount++;
    }

    public void ClearPairs() { pairCount = playerPairCount = pairProcess = 0; }

    // works on the ticks of its gene: serves one pair, moving its filter item from supplier to
    // collector, then moves on to the next pair
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalTick(PlanetFactory factory, long time)
    {
        // Items go straight from supplier to collector within this one tick, and idleCourierCount,
        // workCourierCount and energy are never read or changed, whereas the game's distributors
        // send couriers that fly the goods and spend power.
        if ((time % 3 + 3) % 3 != gene || pairCount == 0 || filter <= 0) return;
        if (pairProcess >= pairCount) pairProcess = 0;
        SupplyDemandPair p = pairs[pairProcess];
        pairProcess = (pairProcess + 1) % pairCount;
        var transport = factory.transport;
        var package = transport.playerDeliveryPackage;
        int have = p.supplyId > 0 ? transport.dispenserPool[p.supplyId]?.storage?.GetItemCount(filter) ?? 0
            : package.grids[p.supplyIndex].itemId == filter ? package.grids[p.supplyIndex].count : 0;
        int n = Math.Min(have, CourierCarries);
        if (n <= 0) return;
        if (p.demandId > 0)
        {
            var to = transport.dispenserPool[p.demandId];
            n = to == null || to.storage == null ? 0 : to.InsertIntoStoragePrecalc(filter, n);
            if (n <= 0) return;
            to.storage.AddItem(filter, n);
        }
        else
        {
            ref var g = ref package.grids[p.demandIndex];
            if (g.itemId != filter && g.itemId != 0) return;
            n = Math.Min(n, g.stackSize - g.count);
            if (n <= 0) return;
            g.itemId = filter;
            g.count += n;
        }
        if (p.supplyId > 0) transport.dispenserPool[p.supplyId].storage.TakeItem(filter, n);
        else package.grids[p.supplyIndex].count -= n;
    }

    // without a filter, the first stored item becomes it
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GuessFilter(PlanetFactory factory)
    {
        if (filter != 0) return;
        for (var st = storage; st != null; st = st.previousStorage)
            foreach (var g in st.grids)
                if (g.itemId > 0 && g.count > 0) { factory.transport.SetDispenserFilter(id, g.itemId); return; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRematchPairs(PlanetFactory factory)
    {
        if (pairProcess >= pairCount) pairProcess = 0;
    }

    // how many of count arriving items fit in the storage
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int InsertIntoStoragePrecalc(int itemId, int count)
    {
        int room = 0;
        for (var st = storage; st != null; st = st.previousStorage) room += st.Room(itemId);
        return Math.Min(count, room);
    }
}

public class PlanetTransport
{
    public PlanetFactory factory;
    public DispenserComponent[] dispenserPool = new DispenserComponent[8];
    public int dispenserCursor = 1;
    readonly List<int> dispenserRecycle = new List<int>();
    public DeliveryPackage playerDeliveryPackage = new DeliveryPackage(10);
    public bool playerDeliveryEnabled = true;

    public int NewDispenserComponent(int entityId, int pcId, StorageComponent storage)
    {
        int id;
        if (dispenserRecycle.Count > 0) { id = dispenserRecycle[0]; dispenserRecycle.RemoveAt(0); }
        else
        {
            id = dispenserCursor++;
            if (id >= dispenserPool.Length) Array.Resize(ref dispenserPool, dispenserPool.Length * 2);
        }
        dispenserPool[id] = new DispenserComponent { id = id, entityId = entityId, pcId = pcId, storage = storage };
        factory.entityPool[entityId].dispenserId = id;
        RefreshDispenserTraffic(id);
        return id;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveDispenserComponent(int id)
    {
        var d = dispenserPool[id];
        if (d == null) return;
        factory.entityPool[d.entityId].dispenserId = 0;
        dispenserPool[id] = null;
        dispenserRecycle.Add(id);
        RefreshDispenserTraffic(0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetDispenserFilter(int id, int filter)
    {
        dispenserPool[id].filter = filter;
        RefreshDispenserTraffic(id);
    }

    // the game's own pairs: player legs for each filter, then supply to collect between
    // distributors with the same filter
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshDispenserTraffic(int keyId)
    {
        for (int i = 1; i < dispenserCursor; i++) dispenserPool[i]?.ClearPairs();
        for (int i = 1; i < dispenserCursor; i++)
        {
            var d = dispenserPool[i];
            if (d == null || d.filter <= 0 || !playerDeliveryEnabled) continue;
            for (int g = 0; g < playerDeliveryPackage.grids.Length; g++)
            {
                if (!playerDeliveryPackage.IsGridActive(g) || playerDeliveryPackage.grids[g].itemId != d.filter) continue;
                if (d.playerMode == EPlayerDeliveryMode.Supply || d.playerMode == EPlayerDeliveryMode.Both) d.AddPair(i, 0, -(g + 1), g);
                if (d.playerMode == EPlayerDeliveryMode.Collect || d.playerMode == EPlayerDeliveryMode.Both) d.AddPair(-(g + 1), g, i, 0);
            }
        }
        for (int s = 1; s < dispenserCursor; s++)
            for (int r = 1; r < dispenserCursor; r++)
            {
                DispenserComponent a = dispenserPool[s], b = dispenserPool[r];
                if (a == null || b == null || s == r || a.filter <= 0 || a.filter != b.filter) continue;
                if (a.storageMode != EStorageDeliveryMode.Supply || b.storageMode != EStorageDeliveryMode.Collect) continue;
                a.AddPair(s, 0, r, 0);
                b.AddPair(s, 0, r, 0);
            }
        for (int i = 1; i < dispenserCursor; i++) dispenserPool[i]?.OnRematchPairs(factory);
    }

    // one logistics tick of every distributor
    public void GameTick(long time)
    {
        for (int i = 1; i < dispenserCursor; i++)
            if (dispenserPool[i] != null && dispenserPool[i].id == i) dispenserPool[i].InternalTick(factory, time);
    }
}

public enum BuildingType { None, Dispenser }

// a building's copyable settings; a distributor's are filter, player mode and storage mode
public struct BuildingParameters
{
    public const int Length = 128;
    public static BuildingParameters template;
    public BuildingType type;
    public int[] parameters;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CopyFromFactoryObject(int objectId, PlanetFactory factory)
    {
        type = BuildingType.None;
        int id = objectId > 0 ? factory.entityPool[objectId].dispenserId : 0;
        if (id <= 0) return false;
        type = BuildingType.Dispenser;
        parameters = new int[Length];
        Write(factory.transport.dispenserPool[id], parameters);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PasteToFactoryObject(int objectId, PlanetFactory factory)
    {
        int id = objectId > 0 ? factory.entityPool[objectId].dispenserId : 0;
        if (type != BuildingType.Dispenser || id <= 0) return false;
        Read(factory, id, parameters);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToParamsArray(int[] _parameters)
    {
        if (parameters != null) Array.Copy(parameters, _parameters, 3);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ApplyPrebuildParametersToEntity(int entityId, int[] parameters, PlanetFactory factory)
    {
        int id = factory.entityPool[entityId].dispenserId;
        if (id > 0 && parameters != null && parameters.Length >= 3) Read(factory, id, parameters);
    }

    static void Write(DispenserComponent d, int[] p)
    {
        p[0] = d.filter;
        p[1] = (int)d.playerMode;
        p[2] = (int)d.storageMode;
    }

    static void Read(PlanetFactory factory, int id, int[] p)
    {
        var d = factory.transport.dispenserPool[id];
        d.playerMode = (EPlayerDeliveryMode)p[1];
        d.storageMode = (EStorageDeliveryMode)p[2];
        factory.transport.SetDispenserFilter(id, p[0]);
    }
}

public class Player
{
    public int inhandItemId;
}

public struct CommandState
{
    public int stage;
}

public class PlayerController
{
    public CommandState cmd;
}

public class BuildModel
{
    public string cursorText = "";
}

public class PlayerAction_Build
{
    public bool active;
    public BuildModel model = new BuildModel();
    public void CloseWithoutResetAxes() { active = false; }
}

// the build tool that places buildings with copied settings
public class BuildTool_Addon
{
    public Player player;
    public PlayerController controller;
    public PlayerAction_Build actionBuild;
    public ItemProto handItem;
    public PrefabDesc handPrefabDesc;
    protected int[][] handBpParams = new int[1][];

    public int[] HandParams(int bpIndex) { return handBpParams[bpIndex]; }

    // fills the hand's parameters with a fresh distributor's settings
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetDefaultParams(int bpIndex)
    {
        if (handBpParams[bpIndex] == null || handBpParams[bpIndex].Length < BuildingParameters.Length)
            handBpParams[bpIndex] = new int[BuildingParameters.Length];
        Array.Clear(handBpParams[bpIndex], 0, 3);
    }

    // Esc outside a command empties the hand
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EscLogic()
    {
        if (controller.cmd.stage != 0) return;
        player.inhandItemId = 0;
        handItem = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckBuildConditions()
    {
        if (actionBuild?.model != null) actionBuild.model.cursorText = "Click to build";
        return true;
    }
}

// the hover popup: resource.items holds the stock of each item the entity stores
public class EntityBriefInfo
{
    public class Resource { public int[] items = new int[12000]; }
    public Resource resource = new Resource();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetBriefInfo(PlanetFactory _factory, int _entityId)
    {
        Array.Clear(resource.items, 0, resource.items.Length);
        int id = _factory.entityPool[_entityId].dispenserId;
        var d = id > 0 ? _factory.transport.dispenserPool[id] : null;
        for (var st = d?.storage; st != null; st = st.previousStorage)
            foreach (var g in st.grids)
                if (g.itemId > 0) resource.items[g.itemId] += g.count;
    }
}
