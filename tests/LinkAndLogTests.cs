/*
 * Drives the plug-in's admin pages over HTTP against the running store: the synced products grid,
 * and the log list, its grid, its entry view and its delete actions. Each test first exports newly
 * created products through the product action, so the link and log rows it checks come from real
 * requests. A random six-character prefix in names and SKUs keeps each test's rows apart from rows
 * that other tests leave in the shared database. Grid requests are form posts, and their JSON
 * answer is read into rows and a record total.
 */
using System.Net;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.SquarePOSSync.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Messages;
using Xunit;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Tests;

/// <summary>
/// The synced products page and its grid; the log page, its grid and its actions.
/// </summary>
[Collection("Store")]
public class LinkAndLogTests
{
    /// <summary>
    /// The "Store" collection shares this fixture, so the database, settings and log rows persist
    /// from test to test, and searches must narrow by the prefix.
    /// </summary>
    private readonly StoreFixture _store;

    public LinkAndLogTests(StoreFixture store)
    {
        _store = store;
    }

    /// <summary>
    /// Creates products named and SKU'd by the prefix and exports each to Square through the product action.
    /// </summary>
    private async Task<List<int>> ExportProductsAsync(string prefix, int count)
    {
        // Logging every entry is what makes each export leave the log rows that the log tests
        // search for.
        await _store.ConnectAsync(settings => settings.LogMode = Domain.IntegrationLogMode.All);
        var ids = new List<int>();
        for (var i = 1; i <= count; i++)
        {
            // Product i is named "<prefix> lamp i" with SKU "<prefix>-i", price 10 + i and stock
            // i; for prefix P and i = 2 that is "P lamp 2", "P-2", 12 and 2.
            var product = await _store.CreateProductAsync($"{prefix} lamp {i}", $"{prefix}-{i}", 10m + i, i);
            // The export goes through the admin controller, so the request path is exercised too;
            // the answer body is not checked.
            await _store.PostFormAsync("/Admin/SquarePOSSyncLink/ExportProduct", ("productId", product.Id.ToString()));
            ids.Add(product.Id);
        }

        return ids;
    }

    /// <summary>
    /// Posts a grid search and returns its rows and total.
    /// </summary>
    private async Task<(JsonArray Rows, int Total)> GridAsync(string url, params (string, string)[] fields)
    {
        // Case-insensitive property names let "data" and "recordsTotal" match however the server
        // cases them.
        var json = JsonNode.Parse(await _store.PostFormAsync(url, fields), new JsonNodeOptions { PropertyNameCaseInsensitive = true });
        // recordsTotal is the count before paging, which the paging check below depends on.
        return (json["data"].AsArray(), (int)json["recordsTotal"]);
    }

    /// <summary>
    /// Null-conditional access yields null for a row without the property, so a missing column
    /// shows up as a failed comparison rather than an exception.
    /// </summary>
    private static IEnumerable<string> Values(JsonArray rows, string name) => rows.Select(row => row[name]?.ToString());

    [Fact]
    public async Task SyncedProductsGridSearchesFiltersAndPages()
    {
        // Six hex characters of a new GUID make the prefix unique per run, so only this test's
        // three links match the search.
        var prefix = "LNK" + Guid.NewGuid().ToString("N")[..6];
        var ids = await ExportProductsAsync(prefix, 3);
        // The links are changed through the service in their own scope: product 2 becomes inactive
        // and product 3 gets an error, so each filter has one row to drop.
        await _store.InScopeAsync(async provider =>
        {
            var linkService = provider.GetRequiredService<SquareLinkService>();
            var inactive = (await linkService.GetLinksByProductAsync(ids[1])).Single();
            inactive.Active = false;
            await linkService.UpdateLinkAsync(inactive);
            var failed = (await linkService.GetLinksByProductAsync(ids[2])).Single();
            failed.LastError = "Square refused the count";
            await linkService.UpdateLinkAsync(failed);
        });

        // The list page's filter form must post to the grid action that the rest of the test calls
        // directly.
        Assert.Contains("action=\"/Admin/SquarePOSSyncLink/LinkList\"", await _store.Client.GetStringAsync("/Admin/SquarePOSSyncLink/List"));
        const string grid = "/Admin/SquarePOSSyncLink/LinkList";

        // A prefix search matches all three links, and the test expects them in SKU order -1, -2,
        // -3.
        var (rows, total) = await GridAsync(grid, ("SearchText", prefix));
        Assert.Equal(new[] { $"{prefix}-1", $"{prefix}-2", $"{prefix}-3" }, Values(rows, "sku"));
        Assert.Equal(3, total);
        (rows, _) = await GridAsync(grid, ("SearchText", $"{prefix} lamp 2"));
        Assert.Equal(new[] { $"{prefix}-2" }, Values(rows, "sku"));
        (rows, _) = await GridAsync(grid, ("SearchText", prefix), ("ActiveOnly", "true"));
        Assert.Equal(new[] { $"{prefix}-1", $"{prefix}-3" }, Values(rows, "sku"));
        (rows, _) = await GridAsync(grid, ("SearchText", prefix), ("WithErrorsOnly", "true"));
        Assert.Equal(new[] { $"{prefix}-3" }, Values(rows, "sku"));
        (rows, total) = await GridAsync(grid, ("SearchText", prefix), ("Page", "2"), ("PageSize", "2"));
        Assert.Equal(new[] { $"{prefix}-3" }, Values(rows, "sku"));
        Assert.Equal(3, total);
    }

    [Fact]
    public async Task LogGridFiltersAndViewShowsTheEntry()
    {
        var prefix = "LOG" + Guid.NewGuid().ToString("N")[..6];
        var productId = (await ExportProductsAsync(prefix, 1)).Single().ToString();
        const string grid = "/Admin/SquarePOSSyncLog/LogList";
        // Yesterday and tomorrow bracket today's entries; the dates are sent as yyyy-MM-dd form
        // values.
        string yesterday = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"), tomorrow = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");

        // Opening the list with productId pre-fills the product filter with that id.
        var page = await _store.Client.GetStringAsync("/Admin/SquarePOSSyncLog/List?productId=" + productId);
        Assert.Contains($"value=\"{productId}\"", page);
        // the type and level filters offer the host's "All"
        Assert.Equal(2, page.Split("value=\"0\">All</option>").Length - 1);

        // Every row returned must belong to the exported product, and exactly one of them must be
        // the push message.
        var (rows, total) = await GridAsync(grid, ("ProductId", productId));
        Assert.True(total > 0);
        Assert.All(Values(rows, "productId"), value => Assert.Equal(productId, value));
        var pushed = rows.Single(row => row["message"].ToString().StartsWith("Pushed new Square item"));
        // The values are compared as strings because they are read from JSON nodes; type 20 and
        // level 5 are the ids the export wrote.
        Assert.Equal(($"{prefix}-1", "20", "5"), (pushed["sku"].ToString(), pushed["logTypeId"].ToString(), pushed["logLevelId"].ToString()));

        // The same entry must be found by a SKU search and by a combined product, type, level and
        // date filter that spans today.
        Assert.Contains(pushed["id"].ToString(), Values((await GridAsync(grid, ("SearchText", $"{prefix}-1"))).Rows, "id"));
        Assert.Contains(pushed["id"].ToString(), Values((await GridAsync(grid, ("ProductId", productId), ("LogTypeId", "20"), ("LogLevelId", "5"),
            ("CreatedFrom", yesterday), ("CreatedTo", tomorrow))).Rows, "id"));
        // Each filter that excludes the entry brings the total to zero: another type, another
        // level, a start date of tomorrow, or an end date two days back.
        Assert.Equal(0, (await GridAsync(grid, ("ProductId", productId), ("LogTypeId", "50"))).Total);
        Assert.Equal(0, (await GridAsync(grid, ("ProductId", productId), ("LogLevelId", "30"))).Total);
        Assert.Equal(0, (await GridAsync(grid, ("ProductId", productId), ("CreatedFrom", tomorrow))).Total);
        Assert.Equal(0, (await GridAsync(grid, ("ProductId", productId), ("CreatedTo", DateTime.Today.AddDays(-2).ToString("yyyy-MM-dd")))).Total);

        // The view page must contain the message HTML-encoded, plus the product's name.
        var html = await _store.Client.GetStringAsync("/Admin/SquarePOSSyncLog/View?id=" + pushed["id"]);
        Assert.Contains(WebUtility.HtmlEncode(pushed["message"].ToString()), html);
        Assert.Contains($"{prefix} lamp 1", html);
    }

    [Fact]
    public async Task LogEntriesAreDeletedOneBySelectionAndAll()
    {
        var prefix = "DEL" + Guid.NewGuid().ToString("N")[..6];
        await ExportProductsAsync(prefix, 3);
        const string grid = "/Admin/SquarePOSSyncLog/LogList";
        // The check is at least three rather than exactly three, because one export may write more
        // than one entry.
        var ids = Values((await GridAsync(grid, ("SearchText", prefix))).Rows, "id").ToList();
        Assert.True(ids.Count >= 3);

        // Called before the delete, so notifications left by earlier steps do not count toward the
        // message checked below.
        NotificationService.TakeNotifications();
        // The client does not follow redirects, so the delete's 302 answer is seen as it is.
        var response = await _store.Client.PostAsync("/Admin/SquarePOSSyncLog/Delete?id=" + ids[0], null);
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Contains("The log entry has been deleted.", await _store.Client.GetStringAsync("/Admin/SquarePOSSyncLog/List"));
        // Only the first id is gone; the remaining ids keep their order.
        Assert.Equal(ids.Skip(1), Values((await GridAsync(grid, ("SearchText", prefix))).Rows, "id"));

        // The two selectedIds fields bind as a list of ids, and the JSON answer must contain true.
        Assert.Contains("true", await _store.PostFormAsync("/Admin/SquarePOSSyncLog/DeleteSelected", ("selectedIds", ids[1]), ("selectedIds", ids[2])));
        // After both deletions, only the entries from the fourth on remain.
        Assert.Equal(ids.Skip(3), Values((await GridAsync(grid, ("SearchText", prefix))).Rows, "id"));

        // ClearAll removes every log entry, not just this prefix's, so the unfiltered grid total
        // drops to zero.
        Assert.Contains("true", await _store.PostFormAsync("/Admin/SquarePOSSyncLog/ClearAll"));
        Assert.Equal(0, (await GridAsync(grid)).Total);
    }
}
