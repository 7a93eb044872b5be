/*
 * Runs the plugin's admin configuration page end to end through the shared store fixture. Tests
 * post the form or call admin actions over the fixture's HTTP client, then check the returned HTML
 * and the settings read back through the setting service. The "Store" collection shares one store
 * across tests, so each test that alters settings, the connection or the trial start puts them
 * back in a finally block, mostly by reconnecting. Notifications are drained with
 * TakeNotifications before a page is read, so a message left by an earlier request cannot satisfy
 * or spoil a later assertion.
 */
using System.Net;
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;
using MelveVo.Plugin.Misc.SquarePOSSync.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Configuration;
using Nop.Services.Messages;
using Xunit;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Tests;

/// <summary>
/// The configuration page: what it shows, save, test connection, the debug log file and the licence.
/// </summary>
[Collection("Store")]
public class ConfigurationTests
{
    private const string Page = "/Admin/SquarePOSSync/Configure";
    // the setting under which the licence check keeps the trial's start
    private const string TrialStartKey = "MelveVo.Misc.SquarePOSSync.LicenseTrialStartUtc";
    private readonly StoreFixture _store;

    public ConfigurationTests(StoreFixture store)
    {
        _store = store;
    }

    /// <summary>
    /// Reads the settings in a scope of their own. The assertions use this to check what the page
    /// actually stored, not what the HTML echoed back.
    /// </summary>
    private Task<SquarePOSSyncSettings> SettingsAsync() =>
        _store.InScopeAsync(provider => provider.GetRequiredService<ISettingService>().LoadSettingAsync<SquarePOSSyncSettings>());

    /// <summary>
    /// Loads, changes and saves the settings inside one scope. Tests use it to put the store into a
    /// chosen state before a request, or to restore a flag afterwards.
    /// </summary>
    private Task ChangeSettingsAsync(Action<SquarePOSSyncSettings> change) => _store.InScopeAsync(async provider =>
    {
        var settingService = provider.GetRequiredService<ISettingService>();
        var settings = await settingService.LoadSettingAsync<SquarePOSSyncSettings>();
        change(settings);
        await settingService.SaveSettingAsync(settings);
    });

    /// <summary>
    /// Posts the configuration form with the store's connection, the install's flags and the given fields, by the button's name.
    /// </summary>
    private Task<string> PostAsync(string button, params (string Name, string Value)[] fields)
    {
        // Every post resends the whole form, so a field that a test does not name keeps these
        // values and is never left empty. The pressed button is sent as a field with an empty
        // value, since the form is told apart only by which button name is present.
        var form = new Dictionary<string, string>
        {
            [button] = "", ["Enabled"] = "true", ["LocationId"] = StoreFixture.LocationId, ["ExportOnlyPublished"] = "true",
            ["PublishImportedProducts"] = "true", ["ExportImages"] = "true", ["ImportImages"] = "true", ["ExportCategories"] = "true",
            ["ImportCategories"] = "true", ["StockSyncModeId"] = "10", ["LogRetentionDays"] = "30"
        };
        // Fields passed in replace the defaults by name. For example, ("LogRetentionDays", "7")
        // overwrites the "30" above and does not add a second field.
        foreach (var field in fields)
            form[field.Name] = field.Value;

        return _store.PostFormAsync(Page, form.Select(field => (field.Key, field.Value)).ToArray());
    }

    /// <summary>
    /// Writes the trial start the licence check reads. Tests use it to push the start into the
    /// past, then to restore the value they read before changing it.
    /// </summary>
    private Task SetTrialStartAsync(DateTime? start) =>
        _store.InScopeAsync(provider => provider.GetRequiredService<ISettingService>().SetSettingAsync(TrialStartKey, start));

    [Fact]
    public async Task PageShowsSettingsLicenceConnectionSyncWebhookAndTask()
    {
        // Connecting first gives the page a chosen location, a merchant and a connection date,
        // which the assertions below expect.
        await _store.ConnectAsync();
        // The expected trial end comes from the same licence service the page uses.
        // GetLicenseStatusAsync runs first so the trial state exists before the end date is read.
        // The date is concatenated into the expected text, so it must format exactly as the page
        // prints it.
        var trialEnd = await _store.InScopeAsync(async provider =>
        {
            var licence = provider.GetRequiredService<TestDataPlugin>();
            await licence.GetLicenseStatusAsync();
            return licence.GetTrialPeriodEnd();
        });

        NotificationService.TakeNotifications();
        var html = await _store.Client.GetStringAsync(Page);

        Assert.Contains("<div class=\"notification notification-error\">Square POS Sync is not registered; the trial period ends on " + trialEnd, html);
        Assert.Contains("<label for=\"AccessToken\">Access token</label>", html);
        Assert.Contains("Status: Unregistered", html);
        Assert.Contains("Trial end: " + trialEnd, html);
        Assert.Contains("<option selected=\"selected\" value=\"LOC-1\">Main street (USD) [LOC-1]</option>", html);
        Assert.Contains("MERCHANT-1", html);
        Assert.Contains("Connected: yes", html);
        Assert.Contains("name=\"start-export\"", html);
        Assert.Contains("https://shop.example.test/square-pos-sync/webhook", html);
        Assert.Contains("<td>MelveVo.Misc.SquarePOSSync sync work</td><td>True</td><td>True</td><td>5</td>", html);
    }

    [Fact]
    public async Task SaveStoresTheSettingsSerialNumberAndDebugFlagAndRefusesANegativeRetention()
    {
        await _store.ConnectAsync();
        try
        {
            // Posts the serial number with spaces around it. The assertion below expects the
            // stored value trimmed to "SN-TEST-1", and the page reports that serial as bad.
            var html = await PostAsync("save", ("StockSyncModeId", "20"), ("PriceMasterId", "10"), ("LogModeId", "10"), ("LogRetentionDays", "7"),
                ("ExportImages", "false"), ("SerialNumber", " SN-TEST-1 "), ("showDebugInfo", "true"));
            Assert.Contains("The settings have been saved.", html);
            Assert.Contains("Status: BadSerialNumber", html);
            var settings = await SettingsAsync();
            // The assertion shows how the posted ids map to enum values: StockSyncModeId 20 is
            // saved as NopToSquare, PriceMasterId 10 as Square and LogModeId 10 as
            // WarningsAndErrors.
            Assert.Equal((StockSyncMode.NopToSquare, PriceMaster.Square, IntegrationLogMode.WarningsAndErrors, 7, false, "SN-TEST-1", true),
                (settings.StockSyncMode, settings.PriceMaster, settings.LogMode, settings.LogRetentionDays, settings.ExportImages, settings.SerialNumber, settings.showDebugInfo));
            // A save must not clear the connection date set by ConnectAsync.
            Assert.NotNull(settings.ConnectedOnUtc);

            // This post sends StockSyncModeId "10" again from the defaults, together with a
            // retention of -1. The check below finds the mode still NopToSquare and the retention
            // still 7, which shows the whole save was refused, not only the bad field.
            html = await PostAsync("save", ("LogRetentionDays", "-1"));
            Assert.Contains("The log retention cannot be negative.", html);
            Assert.DoesNotContain("The settings have been saved.", html);
            settings = await SettingsAsync();
            Assert.Equal((StockSyncMode.NopToSquare, 7), (settings.StockSyncMode, settings.LogRetentionDays));
        }
        finally
        {
            // Restores every value the test changed, because later tests in the collection rely on
            // these values.
            await _store.ConnectAsync(settings =>
            {
                settings.StockSyncMode = StockSyncMode.BothWays;
                settings.PriceMaster = PriceMaster.NopCommerce;
                settings.LogMode = IntegrationLogMode.All;
                settings.LogRetentionDays = 30;
                settings.ExportImages = true;
                settings.SerialNumber = string.Empty;
                settings.showDebugInfo = false;
            });
        }
    }

    [Fact]
    public async Task TestConnectionListsTheLocationsAndStoresTheChosenOne()
    {
        // Clears what a test connection fills in, so the assertions below can only pass if the
        // connection stores these values again.
        await ChangeSettingsAsync(settings =>
        {
            settings.LocationName = settings.LocationCurrency = settings.MerchantId = string.Empty;
            settings.ConnectedOnUtc = null;
        });

        // Only the token is given. LocationId comes from the form defaults as LOC-1, which is why
        // LOC-1 is the selected option, while the other location is listed unselected.
        var html = await PostAsync("test-connection", ("AccessToken", StoreFixture.Token));

        Assert.Contains("<option selected=\"selected\" value=\"LOC-1\">Main street (USD) [LOC-1]</option>", html);
        Assert.Contains("<option value=\"LOC-EUR\">Euro shop (EUR) [LOC-EUR]</option>", html);
        Assert.Contains("Connected: yes", html);
        var settings = await SettingsAsync();
        Assert.Equal(("Main street", "USD", "MERCHANT-1"), (settings.LocationName, settings.LocationCurrency, settings.MerchantId));
        // The connection date must have been set within the last minute, measured in UTC.
        Assert.InRange(settings.ConnectedOnUtc.Value, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
    }

    [Fact]
    public async Task TestConnectionReportsAWrongTokenAndRefusesAnotherCurrency()
    {
        // Calls the sync service directly rather than posting the page, so the test can inspect
        // the result's Error, Success and Locations values.
        async Task<SquareConnectionResult> TestAsync(Action<SquarePOSSyncSettings> change)
        {
            await ChangeSettingsAsync(change);
            return await _store.InScopeAsync(provider => provider.GetRequiredService<SquareSyncService>().TestConnectionAsync());
        }

        try
        {
            // A rejected token gives an error and no locations, and it leaves the connection date
            // empty even though the fixture was connected before.
            var result = await TestAsync(settings => settings.AccessToken = "wrong-token");
            Assert.False(string.IsNullOrEmpty(result.Error));
            Assert.Empty(result.Locations);
            Assert.Null((await SettingsAsync()).ConnectedOnUtc);

            // The token is valid but the location is the euro one. The location's currency is
            // still stored as EUR, but the connection is not recorded, and the page then shows the
            // currency warning.
            result = await TestAsync(settings => (settings.AccessToken, settings.LocationId) = (StoreFixture.Token, "LOC-EUR"));
            Assert.False(string.IsNullOrEmpty(result.Error));
            Assert.True(string.IsNullOrEmpty(result.Success));
            var settings = await SettingsAsync();
            Assert.Equal(("EUR", null), (settings.LocationCurrency, settings.ConnectedOnUtc));
            Assert.Contains("The currencies differ.", await _store.Client.GetStringAsync(Page));
        }
        finally
        {
            await _store.ConnectAsync();
        }
    }

    [Fact]
    public async Task DebugLogFileIsWrittenOnlyWithTheFlagDownloadedAndCleared()
    {
        NotificationService.TakeNotifications();
        // Clears the log file first, so the checks below start with no file.
        await _store.PostFormAsync("/Admin/SquarePOSSync/ClearLogFile");
        Assert.Contains("The log file has been cleared.", await _store.Client.GetStringAsync(Page));
        try
        {
            await ChangeSettingsAsync(settings => settings.showDebugInfo = false);
            // ExtendTrial makes the licence client send a POST. With the debug flag off nothing is
            // logged, so the download below redirects and the page says there is no file.
            await _store.Client.GetAsync("/Admin/SquarePOSSync/ExtendTrial");
            Assert.Equal(HttpStatusCode.Redirect, (await _store.Client.GetAsync("/Admin/SquarePOSSync/GetLogFile")).StatusCode);
            Assert.Contains("There is no log file yet.", await _store.Client.GetStringAsync(Page));

            await ChangeSettingsAsync(settings => settings.showDebugInfo = true);
            // The same request with the flag on writes a log line naming the client and the HTTP
            // method. The downloaded file must contain that line.
            await _store.Client.GetAsync("/Admin/SquarePOSSync/ExtendTrial");
            var file = await _store.Client.GetAsync("/Admin/SquarePOSSync/GetLogFile");
            Assert.Equal(HttpStatusCode.OK, file.StatusCode);
            Assert.Contains("TestDataPlugin: POST", await file.Content.ReadAsStringAsync());

            await _store.PostFormAsync("/Admin/SquarePOSSync/ClearLogFile");
            // After clearing, the download redirects again, as it does when no file exists.
            Assert.Equal(HttpStatusCode.Redirect, (await _store.Client.GetAsync("/Admin/SquarePOSSync/GetLogFile")).StatusCode);
        }
        finally
        {
            await ChangeSettingsAsync(settings => settings.showDebugInfo = false);
        }
    }

    [Fact]
    public async Task ExtendTrialShowsTheServersRefusal()
    {
        NotificationService.TakeNotifications();
        // The refusal is not in the redirect itself. It appears as a notification on the next page
        // load, which is why notifications were drained first.
        var response = await _store.Client.GetAsync("/Admin/SquarePOSSync/ExtendTrial");

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Contains("The trial period can not be renewed.", await _store.Client.GetStringAsync(Page));
    }

    [Fact]
    public async Task AnEndedTrialStopsSyncNow()
    {
        await _store.ConnectAsync();
        // Reads the current trial start so the finally block can restore it. The status is checked
        // first so the setting has been written before it is read.
        var start = await _store.InScopeAsync(async provider =>
        {
            await provider.GetRequiredService<TestDataPlugin>().GetLicenseStatusAsync();
            return await provider.GetRequiredService<ISettingService>().GetSettingByKeyAsync<DateTime?>(TrialStartKey);
        });
        try
        {
            // Setting the start to TrialPeriodDays + 1 days ago puts the trial end one day in the
            // past.
            await SetTrialStartAsync(DateTime.UtcNow.AddDays(-SquarePOSSyncDefaults.TrialPeriodDays - 1));

            var html = await PostAsync("sync-now");

            Assert.Contains("The sync is stopped: The Square POS Sync trial period ended on", html);
            Assert.Contains("Status: TrialExpired", html);
        }
        finally
        {
            await SetTrialStartAsync(start);
        }
    }
}
