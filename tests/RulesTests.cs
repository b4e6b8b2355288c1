/*
 * Checks the plain rules under the chain: packing into and unpacking from a building parameter
 * block, parsing of typed limits, rotation over chain positions and the filters used when guessing
 * or pasting a chain. Most run on bare arrays and Chain values; only the rotation and guess tests
 * need a game from Host.
 */
using DeliveryItemChain;
using Xunit;

public class RulesTests
{
    [Fact]
    public void ParameterBlockKeepsThirtyOneItemsAndRejectsForeignBlocks()
    {
        // Forty items are packed, but only 31 survive a round trip through the block.
        var items = new int[40];
        for (int i = 0; i < items.Length; i++) items[i] = 2000 + i;
        var p = new int[BuildingParameters.Length];
        Chain.Pack(new Chain(items, new int[40]), p);
        Chain c;
        Assert.True(Chain.Unpack(p, out c));
        Assert.Equal(31, c.Items.Length);
        Chain.Pack(new Chain(new[] { 5 }, new[] { 3 }), p);
        Assert.True(Chain.Unpack(p, out c));
        Assert.Equal(new[] { 5 }, c.Items);
        // A negative value at index 67 is read back as a zero first limit.
        p[67] = -4;
        Assert.True(Chain.Unpack(p, out c));
        Assert.Equal(0, c.Limits[0]);
        // A value of 32 at index 65, one more than the 31-item maximum, makes Unpack reject the
        // block.
        p[65] = 32;
        Assert.False(Chain.Unpack(p, out c));
        // An array shorter than BuildingParameters.Length is left untouched, all zeros.
        var shortArray = new int[100];
        Chain.Pack(c, shortArray);
        Assert.Equal(new int[100], shortArray);
        // Copying a null block into p leaves it in a state that no longer unpacks.
        Chain.CopyBlock(null, p);
        Assert.False(Chain.Unpack(p, out c));
    }

    [Fact]
    public void LimitsParseOnlyPlainPositiveNumbers()
    {
        // Surrounding spaces are trimmed, while signs, separators, overflowing digits, empty text,
        // null and zero all read as no limit.
        Assert.Equal(42, Chain.ParseLimit(" 42 "));
        foreach (var text in new[] { "-5", "+5", "1,000", "99999999999", "", null, "0" })
            Assert.Equal(0, Chain.ParseLimit(text));
        Assert.Equal(10, Pairing.Cap(10, 0, 500));
        Assert.Equal(0, Pairing.Cap(10, 50, 60));
    }

    [Fact]
    public void RotationSkipsPositionsWithoutPairs()
    {
        var f = Host.NewGame();
        // Only Stone has a collector, so the Copper position has no pair; three ticks deliver 30
        // Stone and no Copper, showing the rotation does not spend ticks on that position.
        var a = Host.Dispenser(f, Host.Ore, Host.Copper, 50, Host.Stone, 50);
        var c = Host.Dispenser(f, Host.Stone);
        a.storageMode = EStorageDeliveryMode.Supply;
        c.storageMode = EStorageDeliveryMode.Collect;
        Host.Chain(f, a, new[] { Host.Copper, Host.Stone });
        for (int t = 0; t < 3; t++) a.InternalTick(f, t);
        Assert.Equal(30, c.storage.GetItemCount(Host.Stone));
        Assert.Equal(50, a.storage.GetItemCount(Host.Copper));
    }

    [Fact]
    public void GuessAndPasteSkipSandAndFullChains()
    {
        var f = Host.NewGame(1);
        var d = Host.Dispenser(f, Host.Ore, Pairing.Sand, 5, Host.Copper, 5);
        Assert.True(Pairing.CanGuess(d, null, 1));
        var full = new Chain(new[] { Host.Stone }, new[] { 0 });
        // A chain already at capacity one with a filter set blocks guessing, but clearing the
        // filter allows it again.
        Assert.False(Pairing.CanGuess(d, full, 1));
        d.filter = 0;
        Assert.True(Pairing.CanGuess(d, full, 1));
        // Sand in stock is never taken into a guessed chain.
        Assert.Equal(new[] { Host.Copper }, Pairing.FromStock(d).Items);
        // Sand, the duplicate Copper and Stone are dropped, leaving Ore and one Copper.
        var kept = Pairing.Unlocked(new Chain(new[] { Pairing.Sand, Host.Ore, Host.Copper, Host.Copper, Host.Stone }, new int[5]), Host.Ore, 1, i => true);
        Assert.Equal(new[] { Host.Ore, Host.Copper }, kept.Items);

        // Storing an empty chain removes the entry.
        Store.Set(f.planetId, d.id, new Chain(new int[0], new int[0]));
        Assert.Null(Store.Get(f.planetId, d.id));
    }
}
