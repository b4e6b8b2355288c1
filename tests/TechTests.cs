/*
 * Verifies that the research tech is registered with ten levels, that each completed level raises
 * the chain capacity up to ten, that capacity reads zero when the game is not running, and that
 * the frame update applies courier energy from the history of the GameData the factory belongs to.
 */
using DeliveryItemChain;
using Xunit;

public class TechTests
{
    [Fact]
    public void ResearchLevelsRaiseCapacityAndEnergyPerGameData()
    {
        var f = Host.NewGame(0);
        Assert.Contains(GameMain.history.techs, t => t.ID == Tech.Id && t.Name == "Distributor Item Chain" && t.MaxLevel == 10);
        Assert.Equal(0, Tech.Capacity);
        var d = Host.Dispenser(f, Host.Ore);
        for (int i = 0; i < 3; i++) GameMain.history.CompleteTechLevel(Tech.Id);
        Assert.Equal(3, Tech.Capacity);
        Host.Frame();
        // Energy is applied on the first frame after research and stays the same on the next
        // frame.
        Assert.Equal(1300, f.powerSystem.consumerPool[d.pcId].workEnergyPerTick);
        Host.Frame();
        Assert.Equal(1300, f.powerSystem.consumerPool[d.pcId].workEnergyPerTick);

        // Fifteen levels in total still cap the capacity at 10.
        for (int i = 0; i < 12; i++) GameMain.history.CompleteTechLevel(Tech.Id);
        Assert.Equal(10, Tech.Capacity);
        GameMain.isRunning = false;
        Assert.Equal(0, Tech.Capacity);

        // A separately loaded GameData with its own history must still be updated even with
        // Tech.Dirty cleared, giving its level-one energy value.
        var loaded = new GameData();
        var g = loaded.AddFactory(2);
        var e = Host.Dispenser(g, Host.Ore);
        loaded.Load();
        loaded.history.CompleteTechLevel(Tech.Id);
        Tech.Dirty = false;
        Host.Frame();
        Assert.Equal(1100, g.powerSystem.consumerPool[e.pcId].workEnergyPerTick);
    }
}
