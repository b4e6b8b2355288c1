using System;
using DeliveryItemChain;
using Xunit;

public class BuildTests
{
    [Fact]
    public void CopyPasteAndBlueprintCarryChainDroppingLockedAndExtraItems()
    {
        var f = Host.NewGame(2);
        var a = Host.Dispenser(f, Host.Ore);
        var b = Host.Dispenser(f, Host.Ore);
        Host.Chain(f, a, new[] { Host.Copper, Host.Stone }, new[] { 0, 40 });
        var bp = new BuildingParameters();
        Assert.True(bp.CopyFromFactoryObject(a.entityId, f));
        Assert.True(bp.PasteToFactoryObject(b.entityId, f));
        Assert.Equal(new[] { Host.Copper, Host.Stone }, Store.Get(f.planetId, b.id).Items);
        Assert.Equal(new[] { 0, 40 }, Store.Get(f.planetId, b.id).Limits);
        Assert.NotEmpty(Store.Get(f.planetId, b.id).Slots);

        // The chain is set again with four items and no limits, and Copper is then locked, so
        // dispenser c, built with no filter, is expected to take a's Ore filter from the blueprint
        // and keep only Stone and Coal.
        Host.Chain(f, a, new[] { Host.Copper, Host.Stone, Host.Coal, Host.Ingot });
        GameMain.history.unlockedItems.Remove(Host.Copper);
        bp.CopyFromFactoryObject(a.entityId, f);
        var blueprint = new int[BuildingParameters.Length];
        bp.ToParamsArray(blueprint);
        var c = Host.Dispenser(f, 0);
        BuildingParameters.ApplyPrebuildParametersToEntity(c.entityId, blueprint, f);
        Assert.Equal(Host.Ore, c.filter);
        Assert.Equal(new[] { Host.Stone, Host.Coal }, Store.Get(f.planetId, c.id).Items);

        var tool = new BuildTool_Addon();
        tool.SetDefaultParams(0);
        Array.Copy(blueprint, tool.HandParams(0), blueprint.Length);
        // The second SetDefaultParams must reset the hand parameters just filled from the
        // blueprint, so d, built from them, is expected to get no chain.
        tool.SetDefaultParams(0);
        var d = Host.Dispenser(f, Host.Ore);
        BuildingParameters.ApplyPrebuildParametersToEntity(d.entityId, tool.HandParams(0), f);
        Assert.Null(Store.Get(f.planetId, d.id));
    }

    [Fact]
    public void EscWithCopiedDistributorClosesBuildActionAndCursorShowsHint()
    {
        var f = Host.NewGame();
        var bp = new BuildingParameters();
        bp.CopyFromFactoryObject(Host.Dispenser(f, Host.Ore).entityId, f);
        BuildingParameters.template = bp;
        var tool = new BuildTool_Addon
        {
            player = new Player { inhandItemId = 2107 },
            controller = new PlayerController(),
            actionBuild = new PlayerAction_Build { active = true },
            handItem = LDB.items.Select(2107),
        };
        tool.CheckBuildConditions();
        Assert.Equal("Click to build\r\nCancel Copy Settings  [Right Click]", tool.actionBuild.model.cursorText);
        tool.EscLogic();
        Assert.False(tool.actionBuild.active);

        // With an empty template, Esc must leave the build action open, and the cursor then shows
        // no cancel hint.
        BuildingParameters.template = new BuildingParameters();
        tool.actionBuild.active = true;
        tool.player.inhandItemId = 2107;
        tool.EscLogic();
        tool.CheckBuildConditions();
        Assert.True(tool.actionBuild.active);
        Assert.Equal("Click to build", tool.actionBuild.model.cursorText);
    }

    [Fact]
    public void BriefInfoShowsChainItemStockWithHeldUpItems()
    {
        var f = Host.NewGame();
        var d = Host.Dispenser(f, Host.Ore, Host.Ore, 4, Host.Copper, 5);
        d.holdupPackage[0] = new DispenserStore { itemId = Host.Copper, count = 3 };
        d.holdupPackage[1] = new DispenserStore { itemId = Host.Ore, count = 2 };
        d.holdupItemCount = 2;
        var info = new EntityBriefInfo();
        info.SetBriefInfo(f, d.entityId);
        Assert.Equal(5, info.resource.items[Host.Copper]);
        // Without a chain only stored copper counts (5); once Copper is in the chain, its 3
        // held-up units are added (5 + 3 = 8), while the 2 held-up Ore, not in the chain, leave
        // Ore at its stored 4.
        Host.Chain(f, d, new[] { Host.Copper });
        info.SetBriefInfo(f, d.entityId);
        Assert.Equal(8, info.resource.items[Host.Copper]);
        Assert.Equal(4, info.resource.items[Host.Ore]);
    }
}
