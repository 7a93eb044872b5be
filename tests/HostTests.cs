/*
 * Checks how the plugin hooks into the host. Install, uninstall and version upgrade are checked by
 * querying the store's SQLite database file directly. The admin menu, system warnings and product
 * panel are checked in the admin HTML. Stock and price flow is checked through the Square stub's
 * catalog and inventory endpoints. Tests share the "Store" fixture, and the upgrade test stops and
 * restarts the whole store.
 */
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;
using MelveVo.Plugin.Misc.SquarePOSSync.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Nop.Web;
using Nop.Services.Configuration;
using Xunit;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Tests;

/// <summary>
/// The host's part: install and uninstall, the admin menu and warnings, the product panel, the events and the task.
/// </summary>
[Collection("Store")]
public class HostTests
{
    private readonly StoreFixture _store;

    public HostTests(StoreFixture store)
    {
        _store = store;
    }

    /// <summary>
    /// Runs the SQL on the store's database; returns the first value it selects.
    /// </summary>
    private object Execute(string sql)
    {
        // With Pooling=False, disposing the connection closes the database file, so no handle
        // stays open between calls or while the store is stopped and restarted.
        using var connection = new SqliteConnection($"Data Source={Path.Combine(_store.Folder, "nop.db")};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // Returns the first column of the first row. Statements such as UPDATE or DELETE that
        // select nothing give null.
        return command.ExecuteScalar();
    }

    /// <summary>
    /// SQLite returns COUNT(*) as a 64-bit integer, hence the cast to long and the long literals in
    /// the assertions.
    /// </summary>
    private long Count(string sql) => (long)Execute(sql);

    /// <summary>
    /// Counts the plugin's tables, indexes, settings, task rows and locale strings by their name
    /// prefixes. The uninstall test compares this whole tuple before and after.
    /// </summary>
    private (long Tables, long Indexes, long Settings, long Tasks, long Strings) PluginData() =>
        (Count("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name LIKE 'ZENDATRA_SquarePOSSync_%'"),
            Count("SELECT COUNT(*) FROM sqlite_master WHERE type = 'index' AND name LIKE 'IX_ZENDATRA_SquarePOSSync_%'"),
            Count("SELECT COUNT(*) FROM Setting WHERE Name LIKE 'squarepossyncsettings.%'"),
            Count("SELECT COUNT(*) FROM ScheduleTask WHERE Type = 'MelveVo.Plugin.Misc.SquarePOSSync.Services.SquareSyncTask'"),
            Count("SELECT COUNT(*) FROM LocaleStringResource WHERE ResourceName LIKE 'Plugins.MelveVo.SquarePOSSync.%' OR ResourceName LIKE 'Admin.MelveVo.Plugin.Misc.SquarePOSSync.%'"));

    /// <summary>
    /// Returns the Square variation the product's one link points at.
    /// </summary>
    private Task<string> VariationIdAsync(int productId) => _store.InScopeAsync(async provider =>
        (await provider.GetRequiredService<SquareLinkService>().GetLinksByProductAsync(productId)).Single().SquareVariationId);

    private Task<DateTime?> TrialStartAsync() => _store.InScopeAsync(async provider =>
    {
        await provider.GetRequiredService<TestDataPlugin>().GetLicenseStatusAsync();
        // This is the same setting key that ConfigurationTests reads and writes as its trial
        // start.
        return await provider.GetRequiredService<ISettingService>().GetSettingByKeyAsync<DateTime?>("MelveVo.Misc.SquarePOSSync.LicenseTrialStartUtc");
    });

    [Fact]
    public async Task UninstallRemovesThePluginDataAndInstallPutsItBack()
    {
        // The snapshot taken here is the expected state after reinstalling: 4 tables, 10 indexes,
        // one task, and at least one setting and one locale string.
        var installed = PluginData();
        Assert.Equal((4L, 10L), (installed.Tables, installed.Indexes));
        Assert.True(installed.Settings > 0 && installed.Tasks == 1 && installed.Strings > 0);

        var trialStart = await TrialStartAsync();

        await _store.PostFormAsync("/Admin/Plugin/Uninstall?systemName=" + SquarePOSSyncDefaults.SystemName);
        // Uninstalling must remove all five kinds of plugin data.
        Assert.Equal((0L, 0L, 0L, 0L, 0L), PluginData());

        await _store.PostFormAsync("/Admin/Plugin/Install?systemName=" + SquarePOSSyncDefaults.SystemName);
        // The tuple comparison requires the reinstall to recreate exactly the same counts, not
        // merely some of each.
        Assert.Equal(installed, PluginData());
        // a reinstall does not start a new trial
        Assert.Equal(trialStart, await TrialStartAsync());
        Assert.Contains("Access token", await _store.Client.GetStringAsync("/Admin/SquarePOSSync/Configure"));
    }

    [Fact]
    public async Task StartAfterAVersionChangeRunsThePluginUpdate()
    {
        var recorded = Path.Combine(_store.Folder, "App_Data", "plugins.json");
        // The store is stopped before the plugin record and the database are edited, so the next
        // start reads the edited values.
        await _store.Store.StopAsync();
        // This simulates an older install. plugins.json records version "1.00", the settings
        // version is 100 and the task row is gone. After start, the asserts expect the settings
        // version 101, the task row restored and "1.01" recorded.
        File.WriteAllText(recorded, "{\"" + SquarePOSSyncDefaults.SystemName + "\":\"1.00\"}");
        Execute("UPDATE Setting SET Value = '100' WHERE Name = 'squarepossyncsettings.version'");
        Execute("DELETE FROM ScheduleTask WHERE Type = 'MelveVo.Plugin.Misc.SquarePOSSync.Services.SquareSyncTask'");

        await _store.StartStoreAsync();

        Assert.Equal(1, Count("SELECT COUNT(*) FROM Setting WHERE Name = 'squarepossyncsettings.version' AND Value = '101'"));
        Assert.Equal(1, PluginData().Tasks);
        Assert.Contains("\"1.01\"", File.ReadAllText(recorded));
    }

    [Fact]
    public async Task AdminMenuListsSyncLinksAndLogs()
    {
        var html = await _store.Client.GetStringAsync("/Admin");

        Assert.Contains("<a href=\"/Admin/SquarePOSSync/Configure\">Sync</a>", html);
        Assert.Contains("<a href=\"/Admin/SquarePOSSyncLink/List\">Synced products</a>", html);
        Assert.Contains("<a href=\"/Admin/SquarePOSSyncLog/List\">Logs</a>", html);
    }

    [Fact]
    public async Task SystemWarningsTellTheTrialState()
    {
        var html = await _store.Client.GetStringAsync("/Admin");

        Assert.Contains("<li class=\"system-warning\">" + PluginLog.SystemName + ": Square POS Sync is not registered; the trial period ends on", html);
    }

    [Fact]
    public async Task ProductPageShowsThePanelWithTheLink()
    {
        await _store.ConnectAsync();
        // The price here is 10.00, which Square holds as 1000 in the assertion below. A stock of 3
        // is enough for the product to export.
        var product = await _store.CreateProductAsync("Panel lamp", "HOST-PANEL-1", 10m, 3);

        var html = await _store.Client.GetStringAsync($"/Admin/Product/Edit/{product.Id}");
        Assert.Contains("id=\"square-panel\"", html);
        Assert.Contains("data-action=\"ExportProduct\"", html);

        // Once exported, the panel shows the variation id and no longer offers the export action.
        await _store.PostFormAsync("/Admin/SquarePOSSyncLink/ExportProduct", ("productId", product.Id.ToString()));
        html = await _store.Client.GetStringAsync($"/Admin/Product/Edit/{product.Id}");
        Assert.Contains(await VariationIdAsync(product.Id), html);
        Assert.DoesNotContain("data-action=\"ExportProduct\"", html);
    }

    [Fact]
    public async Task StockSavedOnTheProductPageReachesSquareAndTheTaskPushesThePrice()
    {
        await _store.ConnectAsync(settings =>
        {
            settings.StockSyncMode = StockSyncMode.BothWays;
            settings.PriceMaster = PriceMaster.NopCommerce;
        });
        var product = await _store.CreateProductAsync("Event lamp", "HOST-EVENT-1", 10m, 5);
        await _store.PostFormAsync("/Admin/SquarePOSSyncLink/ExportProduct", ("productId", product.Id.ToString()));
        var variationId = await VariationIdAsync(product.Id);

        // A normal product save with price 12.5 and stock 9. Fields not posted here are not
        // checked by this test.
        await _store.PostFormAsync("/Admin/Product/Edit", ("Id", product.Id.ToString()), ("Name", product.Name), ("Sku", product.Sku),
            ("Price", "12.5"), ("StockQuantity", "9"), ("Published", "true"));

        // The count is read right after the save, before any task runs. So the new stock of 9 must
        // have reached Square while the edit request was being handled.
        var counts = await _store.SquarePostAsync("/v2/inventory/counts/batch-retrieve",
            new { catalog_object_ids = new[] { variationId }, location_ids = new[] { StoreFixture.LocationId } });
        Assert.Equal("9", (string)counts["counts"][0]["quantity"]);

        async Task<long> SquarePriceAsync() => (long)(await _store.SquarePostAsync("/v2/catalog/batch-retrieve", new { object_ids = new[] { variationId } }))
            ["objects"][0]["item_variation_data"]["price_money"]["amount"];
        // The price has not moved yet: 10.00 is still 1000 in Square's smallest currency unit. The
        // price is pushed only by the task.
        Assert.Equal(1000, await SquarePriceAsync());

        // After one run of the scheduled tasks, the price of 12.50 reaches Square as 1250.
        await NopHost.RunScheduleTasksOnceAsync(_store.Store.Services);
        Assert.Equal(1250, await SquarePriceAsync());
    }
}
