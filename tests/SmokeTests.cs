using Xunit;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Tests;

[Collection("Store")]
public class SmokeTests
{
    private readonly StoreFixture _store;

    public SmokeTests(StoreFixture store)
    {
        _store = store;
    }

    [Fact]
    public async Task ConfigurePageOpens()
    {
        var html = await _store.Client.GetStringAsync("/Admin/SquarePOSSync/Configure");
        Assert.Contains("test-connection", html);
    }
}
