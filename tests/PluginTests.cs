using System;
using System.Reflection;
using DeliveryItemChain;
using Xunit;

public class PluginTests
{
    [Fact]
    public void LoadHooksMultiDistributorOnlyWhenPresent()
    {
        var f = Host.NewGame();
        Assert.DoesNotContain(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "DSPMultiDistributor");
        var match = Assembly.Load("DSPMultiDistributor").GetType("DSPMultiDistributor.Main").GetMethod("FiltersMatch");
        var a = Host.Dispenser(f, Host.Ore);
        var b = Host.Dispenser(f, Host.Copper);
        Host.Chain(f, a, new[] { Host.Copper });
        Assert.False((bool)match.Invoke(null, new object[] { a, b }));
        Host.Restart();
        Assert.True((bool)match.Invoke(null, new object[] { a, b }));
        Assert.False((bool)match.Invoke(null, new object[] { b, Host.Dispenser(f, Host.Stone) }));
    }
}
