/*
 * Exercises chain deliveries through the game host: ticks that serve chain items alongside the
 * filter, per-item limits on arrivals, the traffic refresh that builds storage and player legs,
 * and guessing a chain from stock. Each test starts a fresh game with Host.NewGame, creates
 * dispensers, sets their delivery modes and attaches a chain with Host.Chain before ticking the
 * supplier or reading the chain back from Store.
 */
using DeliveryItemChain;
using Xunit;

public class LogisticsTests
{
    [Fact]
    public void TickRotatesFilterAndChainItemsAndRestoresDispenser()
    {
        var f = Host.NewGame();
        // Dispenser a has Ore as its filter and holds 50 Ore and 50 Copper, so it can supply both
        // the filter item and its chain item.
        var a = Host.Dispenser(f, Host.Ore, Host.Ore, 50, Host.Copper, 50);
        var b = Host.Dispenser(f, Host.Ore);
        var c = Host.Dispenser(f, Host.Copper);
        a.storageMode = EStorageDeliveryMode.Supply;
        b.storageMode = c.storageMode = EStorageDeliveryMode.Collect;
        Host.Chain(f, a, new[] { Host.Copper });
        var pairs = a.pairs;
        // Every tick must leave the filter, the pairs array instance and gene exactly as they
        // were, so any switch to a chain item during delivery is undone before the tick returns.
        for (int t = 0; t < 4; t++)
        {
            a.InternalTick(f, t);
            Assert.Equal(Host.Ore, a.filter);
            Assert.Same(pairs, a.pairs);
            Assert.Equal(0, a.gene);
        }
        // Four ticks move 20 of each item, which shows both the filter item and the chain item
        // were served within those ticks.
        Assert.Equal(20, c.storage.GetItemCount(Host.Copper));
        Assert.Equal(20, b.storage.GetItemCount(Host.Ore));
    }

    [Fact]
    public void StorageLimitCapsArrivalsOfChainItem()
    {
        var f = Host.NewGame();
        var s = Host.Dispenser(f, Host.Copper, Host.Copper, 50);
        var c = Host.Dispenser(f, Host.Ore);
        s.storageMode = EStorageDeliveryMode.Supply;
        c.storageMode = EStorageDeliveryMode.Collect;
        // The chain sits on the collector c with a limit of 15 Copper, so arrivals stop at that
        // count.
        Host.Chain(f, c, new[] { Host.Copper }, new[] { 15 });
        // Three ticks run, at 0, 3 and 6.
        for (int t = 0; t < 9; t += 3) s.InternalTick(f, t);
        Assert.Equal(15, c.storage.GetItemCount(Host.Copper));
        // The supplier keeps the other 35 of its 50 Copper, so items held back by the limit are
        // not lost.
        Assert.Equal(35, s.storage.GetItemCount(Host.Copper));
    }

    [Fact]
    public void TrafficRefreshBuildsStorageAndPlayerLegs()
    {
        var f = Host.NewGame();
        var a = Host.Dispenser(f, Host.Ore);
        var b = Host.Dispenser(f, Host.Stone);
        a.playerMode = EPlayerDeliveryMode.Both;
        a.storageMode = EStorageDeliveryMode.Collect;
        b.storageMode = EStorageDeliveryMode.Supply;
        // Copper in the player package gives the Copper slot something to build a player leg from.
        f.transport.playerDeliveryPackage.grids[2] = new DeliveryPackage.GRID { itemId = Host.Copper, count = 5, stackSize = 100 };
        Host.Chain(f, a, new[] { Host.Copper, Host.Stone });
        var slots = Store.Get(f.planetId, a.id).Slots;
        Assert.Equal(Host.Copper, slots[0].Item);
        // With player mode Both, the Copper slot gets one leg in each direction between dispenser
        // a and the player endpoint -3.
        Assert.Equal(new[] { (a.id, -3), (-3, a.id) }, Legs(slots[0]));
        Assert.Equal(2, slots[0].PlayerCount);
        // The Stone slot gets one storage leg, with b supplying and a demanding.
        Assert.Equal(new[] { (b.id, a.id) }, Legs(slots[1]));
        Assert.Equal(1, b.pairCount);

        // Removing the dispenser drops its chain, and a new dispenser that reuses the same id must
        // not inherit it.
        f.transport.RemoveDispenserComponent(a.id);
        Assert.Null(Store.Get(f.planetId, a.id));
        Assert.Equal(a.id, Host.Dispenser(f, Host.Ore).id);
        Assert.Null(Store.Get(f.planetId, a.id));
    }

    /// <summary>
    /// Copies only the first Count pairs of the slot as (supply, demand) tuples, so unused entries
    /// in the Pairs array are ignored.
    /// </summary>
    static (int, int)[] Legs(Slot s)
    {
        var legs = new (int, int)[s.Count];
        for (int i = 0; i < s.Count; i++) legs[i] = (s.Pairs[i].supplyId, s.Pairs[i].demandId);
        return legs;
    }

    [Fact]
    public void GuessFillsChainUpToCapacity()
    {
        // The game starts with a chain capacity of one item.
        var f = Host.NewGame(1);
        var d = Host.Dispenser(f, 0, Host.Ore, 5, Host.Copper, 5, Host.Stone, 5);
        // With no filter, guessing makes Ore the filter, and capacity one admits only Copper,
        // leaving Stone out.
        d.GuessFilter(f);
        Assert.Equal(Host.Ore, d.filter);
        Assert.Equal(new[] { Host.Copper }, Store.Get(f.planetId, d.id).Items);

        // One more research level raises the capacity, so the guess button now adds Stone as well.
        GameMain.history.CompleteTechLevel(Tech.Id);
        var w = UIRoot.instance.uiGame.dispenserWindow;
        w.factory = f;
        w.dispenserId = d.id;
        w.OnGuessFilterButtonClick(0);
        Assert.Equal(new[] { Host.Copper, Host.Stone }, Store.Get(f.planetId, d.id).Items);
    }
}
