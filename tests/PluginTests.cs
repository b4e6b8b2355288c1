/*
 * Covers plugin-level behaviour: a hook into another distributor assembly that is installed only
 * once that assembly is present, a per-frame update that rewrites courier energy only after
 * research changes and runs a refresh deferred by import just once, and export and import of every
 * stored chain. Tests share the global Store and plugin through Host, so each begins with
 * Host.NewGame.
 */
using System;
using System.IO;
using System.Reflection;
using DeliveryItemChain;
using Xunit;

public class PluginTests
{
    [Fact]
    public void LoadHooksMultiDistributorOnlyWhenPresent()
    {
        var f = Host.NewGame();
        // The other assembly must not be loaded yet, so the hook cannot already be in place.
        Assert.DoesNotContain(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "DSPMultiDistributor");
        var match = Assembly.Load("DSPMultiDistributor").GetType("DSPMultiDistributor.Main").GetMethod("FiltersMatch");
        var a = Host.Dispenser(f, Host.Ore);
        var b = Host.Dispenser(f, Host.Copper);
        Host.Chain(f, a, new[] { Host.Copper });
        // Before Host.Restart the hook is not installed, so a's chain item Copper does not match
        // b's filter.
        Assert.False((bool)match.Invoke(null, new object[] { a, b }));
        Host.Restart();
        // After the restart a's chain counts as matching b's Copper filter, in either argument
        // order, while two dispensers without a shared item still do not match.
        Assert.True((bool)match.Invoke(null, new object[] { a, b }));
        Assert.True((bool)match.Invoke(null, new object[] { b, a }));
        Assert.False((bool)match.Invoke(null, new object[] { b, Host.Dispenser(f, Host.Stone) }));
    }

    [Fact]
    public void UpdateAppliesEnergyPerGameDataAndRunsDeferredRefreshOnce()
    {
        var f = Host.NewGame(2);
        var d = Host.Dispenser(f, Host.Ore);
        d.playerMode = EPlayerDeliveryMode.Supply;
        Host.Frame();
        ref long energy = ref f.powerSystem.consumerPool[d.pcId].workEnergyPerTick;
        // A value written by hand survives a frame with no research change, because the update
        // only rewrites energy when something changed.
        energy = 7;
        Host.Frame();
        Assert.Equal(7, energy);
        GameMain.history.CompleteTechLevel(Tech.Id);
        Host.Frame();
        Assert.Equal(1300, energy);

        // Copper in the player package lets the refresh build one pair for a dispenser in Supply
        // player mode.
        f.transport.playerDeliveryPackage.grids[0] = new DeliveryPackage.GRID { itemId = Host.Copper, count = 5, stackSize = 100 };
        Store.Set(f.planetId, d.id, new Chain(new[] { Host.Copper }, new[] { 0 }));
        var ms = new MemoryStream();
        Host.Plugin.Export(new BinaryWriter(ms));
        ms.Position = 0;
        Host.Plugin.Import(new BinaryReader(ms));
        var c = Store.Get(f.planetId, d.id);
        // Import leaves the slots empty; they are built only on the next frame.
        Assert.Empty(c.Slots);
        Host.Frame();
        Assert.Equal(1, c.Slots[0].Count);
        // The deferred refresh runs once, so slots cleared by hand stay empty on later frames.
        c.Slots = new Slot[0];
        Host.Frame();
        Assert.Empty(c.Slots);
    }

    [Fact]
    public void SaveRoundTripsRefusesUnknownVersionAndClearsForOtherSave()
    {
        Host.NewGame();
        Store.Set(1, 3, new Chain(new[] { Host.Ore, Host.Copper }, new[] { 0, 40 }));
        Store.Set(2, 5, new Chain(new[] { Host.Stone }, new[] { 7 }));
        var ms = new MemoryStream();
        Host.Plugin.Export(new BinaryWriter(ms));
        // Switching to another save must clear every chain from both planets.
        Host.Plugin.IntoOtherSave();
        Assert.True(Store.Empty);
        ms.Position = 0;
        Host.Plugin.Import(new BinaryReader(ms));
        Assert.Equal(new[] { Host.Ore, Host.Copper }, Store.Get(1, 3).Items);
        Assert.Equal(new[] { 0, 40 }, Store.Get(1, 3).Limits);
        Assert.Equal(new[] { 7 }, Store.Get(2, 5).Limits);

        // A stream whose leading int is 2 is refused, and the chains from the earlier import stay
        // in the Store.
        var bad = new MemoryStream(BitConverter.GetBytes(2));
        Assert.Throws<InvalidDataException>(() => Host.Plugin.Import(new BinaryReader(bad)));
        Assert.Equal(2, Store.Snapshot.Count);
    }
}
