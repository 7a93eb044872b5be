/*
 * Tests the sync's core rules, partly through the running store and partly by calling static
 * helpers directly. Scoped helpers resolve the sync and link services per call, as a request
 * would. They export a product and return its single link, change stock through the host's product
 * service so the plug-in reacts as it would to a real change, queue stock change rows by hand, and
 * read stock log details. Tests that change settings or add Square catalog items undo this in
 * finally blocks, because every test in the collection shares the fixture's store and Square
 * account.
 */
using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;
using MelveVo.Plugin.Misc.SquarePOSSync.Services;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;
using Xunit;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Tests;

/// <summary>
/// The rules the sync rests on: coalescing of queued stock changes, SKU matching, minor units, given-up stock rows
/// and the webhook signature
/// </summary>
[Collection("Store")]
public class RuleTests
{
    private readonly StoreFixture _store;

    public RuleTests(StoreFixture store)
    {
        _store = store;
    }

    /// <summary>
    /// Each call gets a new scope, so the service pair loads current state, as separate requests
    /// would.
    /// </summary>
    private Task<T> WithServicesAsync<T>(Func<SquareSyncService, SquareLinkService, Task<T>> action)
    {
        return _store.InScopeAsync(provider => action(provider.GetRequiredService<SquareSyncService>(), provider.GetRequiredService<SquareLinkService>()));
    }

    private Task<SquareLink> ExportAsync(Product product)
    {
        return WithServicesAsync(async (sync, links) =>
        {
            await sync.ExportProductAsync(product.Id);
            // SingleOrDefault gives null when the export made no link, which the SKU test relies
            // on for skipped products, and throws if the export made more than one.
            return (await links.GetLinksByProductAsync(product.Id)).SingleOrDefault();
        });
    }

    private Task AdjustStockAsync(Product product, int change)
    {
        return _store.InScopeAsync(async provider =>
        {
            var productService = provider.GetRequiredService<IProductService>();
            // Adjusting through the host's service raises the stock change the plug-in reacts to,
            // which a direct StockQuantity write would not.
            await productService.AdjustInventoryAsync(await productService.GetProductByIdAsync(product.Id), change);
        });
    }

    private Task QueueAsync(SquareLink link, params (StockChangeType Type, int Quantity)[] rows)
    {
        return WithServicesAsync(async (_, links) =>
        {
            // Rows are inserted one by one in argument order, each stamped with the current UTC
            // time.
            foreach (var (type, quantity) in rows)
                await links.InsertStockChangeAsync(new SquareStockChange { LinkId = link.Id, ChangeType = type, Quantity = quantity, CreatedOnUtc = DateTime.UtcNow });
            // The returned value only fits the function shape that WithServicesAsync takes.
            return true;
        });
    }

    private Task<string> LastStockLogAsync(Product product)
    {
        // Returns the Details of the first stock-type entry that the log search gives for the
        // product.
        return _store.InScopeAsync(async provider => (await provider.GetRequiredService<SquareLogService>()
            .SearchAsync(logTypeId: (int)SquareLogType.Stock, productId: product.Id)).First().Details);
    }

    [Fact]
    public async Task QueuedStockChangesCoalesceIntoOneChange()
    {
        // Full logging is needed for the stock log details read at the end of each case.
        await _store.ConnectAsync(settings => settings.LogMode = IntegrationLogMode.All);

        //a physical count wins over the adjustments queued before it; those after it are added
        var counted = await _store.CreateProductAsync("Rule coalesce count", "RULE-COAL-1", 3m, 5);
        var countLink = await ExportAsync(counted);
        // Queued: +2, a count of 10, then −3; the event adds +1. Coalesced, the +2 before the
        // count is dropped and the later changes are added, so 10 − 3 + 1 = 8 is sent as one
        // count.
        await QueueAsync(countLink, (StockChangeType.Adjustment, 2), (StockChangeType.PhysicalCount, 10), (StockChangeType.Adjustment, -3));
        await AdjustStockAsync(counted, 3); //5 -> 8: the event queues +1 and sends the link's queue
        Assert.Equal(8, await _store.SquareCountAsync(countLink.SquareVariationId));
        Assert.StartsWith("RULE-COAL-1: Square count 8" + Environment.NewLine + Environment.NewLine, await LastStockLogAsync(counted));

        //adjustments alone are summed onto Square's count
        var adjusted = await _store.CreateProductAsync("Rule coalesce adjust", "RULE-COAL-2", 3m, 5);
        var adjustLink = await ExportAsync(adjusted);
        // Square holds 5 after the export; +2 and −4 plus the event's +3 sum to +1, so Square ends
        // at 6 and the log shows a single +1.
        await QueueAsync(adjustLink, (StockChangeType.Adjustment, 2), (StockChangeType.Adjustment, -4));
        await AdjustStockAsync(adjusted, 1); //5 -> 6: the event queues +3
        Assert.Equal(6, await _store.SquareCountAsync(adjustLink.SquareVariationId));
        Assert.StartsWith("RULE-COAL-2: +1" + Environment.NewLine + Environment.NewLine, await LastStockLogAsync(adjusted));

        // Once the queues have been sent, both links must have no rows left.
        var left = await WithServicesAsync((_, links) => links.GetStockChangesByLinksAsync(new[] { countLink.Id, adjustLink.Id }));
        Assert.Empty(left);
    }

    [Fact]
    public async Task SkusMatchWithoutCaseAndDuplicatesAreSkipped()
    {
        // Builds one catalog item with a single variation carrying the SKU; the "#" ids are client
        // ids that the upsert replaces with ids Square assigns.
        static JObject Item(string name, string sku) => new()
        {
            ["type"] = "ITEM",
            ["id"] = "#" + name,
            ["present_at_all_locations"] = true,
            ["item_data"] = new JObject
            {
                ["name"] = name,
                ["variations"] = new JArray(new JObject
                {
                    ["type"] = "ITEM_VARIATION",
                    ["id"] = "#" + name + "-v",
                    ["present_at_all_locations"] = true,
                    ["item_variation_data"] = new JObject
                    {
                        ["name"] = "Regular", ["sku"] = sku, ["pricing_type"] = "FIXED_PRICING",
                        ["price_money"] = new JObject { ["amount"] = 500, ["currency"] = "USD" }
                    }
                })
            }
        };
        // Item A matches a nop SKU only when case is ignored, item S's SKU exists twice at Square
        // in two cases, and item N's SKU is given to two nop products below.
        var upserted = await _store.SquarePostAsync("/v2/catalog/batch-upsert", new JObject
        {
            ["idempotency_key"] = Guid.NewGuid().ToString(),
            ["batches"] = new JArray(new JObject
            {
                ["objects"] = new JArray(Item("RuleSkuA", "RULE-SKU-A"), Item("RuleSkuS1", "RULE-SKU-S"), Item("RuleSkuS2", "rule-sku-s"), Item("RuleSkuN", "RULE-SKU-N"))
            })
        });
        // Maps each client id to the id Square assigned, so the variation created for
        // "#RuleSkuA-v" can be found.
        var ids = upserted["id_mappings"]!.ToDictionary(mapping => (string)mapping["client_object_id"]!, mapping => (string)mapping["object_id"]!);
        try
        {
            var single = await _store.CreateProductAsync("Rule sku single", "rule-sku-a", 5m, 1);
            var squareTwice = await _store.CreateProductAsync("Rule sku square twice", "RULE-SKU-S", 5m, 1);
            var nopTwice = await _store.CreateProductAsync("Rule sku nop twice 1", "RULE-SKU-N", 5m, 1);
            await _store.CreateProductAsync("Rule sku nop twice 2", "RULE-SKU-N", 5m, 1);
            // Reconnecting comes after the products and items exist, so both previews see them.
            await _store.ConnectAsync(); //clears the cached Square catalog

            // The true call is the export preview and the false call the import preview; both must
            // list the two ambiguous SKUs as skipped.
            var exportPreview = await WithServicesAsync((sync, _) => sync.PreviewAsync(true));
            Assert.Contains("SKU RULE-SKU-S is used by 2 Square variations.", exportPreview.SkipReasons);
            Assert.Contains("SKU RULE-SKU-N is used by 2 nopCommerce products or combinations.", exportPreview.SkipReasons);
            var importPreview = await WithServicesAsync((sync, _) => sync.PreviewAsync(false));
            // The import check accepts either spelling of the SKU that is duplicated at Square.
            Assert.Contains(importPreview.SkipReasons, reason => reason.Contains("RULE-SKU-S", StringComparison.OrdinalIgnoreCase) && reason.Contains("2 Square variations"));
            Assert.Contains("SKU RULE-SKU-N is used by 2 nopCommerce products or combinations.", importPreview.SkipReasons);

            //the export links the one Square variation whose SKU differs only in case, and skips the ambiguous ones
            Assert.Equal(ids["#RuleSkuA-v"], (await ExportAsync(single))?.SquareVariationId);
            // An ambiguous SKU gets no link at all.
            Assert.Null(await ExportAsync(squareTwice));
            Assert.Null(await ExportAsync(nopTwice));
        }
        finally
        {
            //the Square items are deleted again, so no later import picks them up
            await _store.SquarePostAsync("/v2/catalog/batch-upsert", new JObject
            {
                ["idempotency_key"] = Guid.NewGuid().ToString(),
                ["batches"] = new JArray(new JObject
                {
                    ["objects"] = new JArray(upserted["objects"]!.Select(item => new JObject { ["type"] = "ITEM", ["id"] = item["id"], ["is_deleted"] = true }))
                })
            });
        }
    }

    [Fact]
    public void PricesUseTheCurrencyMinorUnit()
    {
        // Amounts are scaled by the currency's minor unit: USD has two decimals, so 12.345 becomes
        // 1234.5 cents, and JPY has none, so 1234.5 yen is taken as is. Both midpoints give 1235,
        // so halves round up here, not to even.
        Assert.Equal(1235, SquareCatalogBuilder.ToMinorUnits(12.345m, "USD"));
        Assert.Equal(1235, SquareCatalogBuilder.ToMinorUnits(1234.5m, "JPY"));
        // The currency code is trimmed and matched without regard to case.
        Assert.Equal(1235, SquareCatalogBuilder.ToMinorUnits(1234.5m, " jpy "));
        // The reverse divides by the same factor: 1235 cents is 12.35 dollars, and 1235 yen stays
        // 1235.
        Assert.Equal(12.35m, SquareCatalogBuilder.FromMinorUnits(1235, "USD"));
        Assert.Equal(1235m, SquareCatalogBuilder.FromMinorUnits(1235, "JPY"));
    }

    [Fact]
    public async Task StockRowsAreGivenUpAfterMaxAttempts()
    {
        // Stock flows from nop to Square only in this test; the finally block restores BothWays
        // for later tests.
        await _store.ConnectAsync(settings => settings.StockSyncMode = StockSyncMode.NopToSquare);
        try
        {
            var product = await _store.CreateProductAsync("Rule given up", "RULE-GIVEUP-1", 4m, 4);
            var link = await ExportAsync(product);
            var variationId = link.SquareVariationId;

            //Square refuses every change for a variation it does not hold
            link.SquareVariationId = "GONE" + variationId;
            await WithServicesAsync(async (_, links) => { await links.UpdateLinkAsync(link); return true; });
            // Stock goes from 4 to 3, which queues one stock change row for the broken link.
            await AdjustStockAsync(product, -1);

            // Reloads the link and its queued rows in a new scope each time, so the assertions see
            // what the runs saved.
            async Task<(SquareLink Link, IList<SquareStockChange> Rows)> StateAsync() => await WithServicesAsync(async (_, links) =>
                (await links.GetLinkByIdAsync(link.Id), await links.GetStockChangesByLinksAsync(new[] { link.Id })));

            // Runs one fewer time than the maximum: each failing run raises the row's Attempts by
            // one, ending at MaxStockAttempts − 1 with the row still queued and no given-up
            // marker.
            for (var run = 1; run < SquarePOSSyncDefaults.MaxStockAttempts; run++)
                await WithServicesAsync((sync, _) => sync.RunAsync(true));
            var (retried, rows) = await StateAsync();
            Assert.Equal(SquarePOSSyncDefaults.MaxStockAttempts - 1, Assert.Single(rows).Attempts);
            Assert.DoesNotContain(SquarePOSSyncDefaults.StockGivenUpErrorPrefix, retried.LastError ?? "");

            // The run that reaches the maximum drops the row and starts LastError with the
            // given-up prefix.
            await WithServicesAsync((sync, _) => sync.RunAsync(true));
            var (givenUp, givenUpRows) = await StateAsync();
            Assert.Empty(givenUpRows);
            Assert.StartsWith(SquarePOSSyncDefaults.StockGivenUpErrorPrefix, givenUp.LastError);

            //no more adjustments are queued for it, and a later failure keeps the marker
            await AdjustStockAsync(product, -1);
            // Stock goes from 3 to 2, yet nothing is queued for a link that has been given up.
            Assert.Empty((await StateAsync()).Rows);
            // A direct push still fails, and it must keep the prefix rather than replace it with
            // the new error.
            await WithServicesAsync((sync, _) => sync.PushStockAsync(new[] { givenUp }));
            var kept = (await StateAsync()).Link;
            Assert.StartsWith(SquarePOSSyncDefaults.StockGivenUpErrorPrefix, kept.LastError);

            //a successful physical count clears it
            kept.SquareVariationId = variationId;
            // With the real variation id back, a successful push clears LastError and sets
            // Square's count to nop's stock of 2.
            await WithServicesAsync(async (sync, links) =>
            {
                await links.UpdateLinkAsync(kept);
                return await sync.PushStockAsync(new[] { kept });
            });
            Assert.Null((await StateAsync()).Link.LastError);
            Assert.Equal(2, await _store.SquareCountAsync(variationId));
        }
        finally
        {
            // Runs even when an assertion failed, so later tests start in BothWays mode.
            await _store.ConnectAsync(settings => settings.StockSyncMode = StockSyncMode.BothWays);
        }
    }

    [Fact]
    public void WebhookSignatureIsCheckedAsSquareSigns()
    {
        // The expected signature is HMAC-SHA256 over the URL followed by the raw body, keyed by
        // the signature key and Base64-encoded.
        const string url = "https://shop.example.test/square-pos-sync/webhook", body = "{\"type\":\"inventory.count.updated\"}", key = "signature-key";
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key));
        var signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(url + body)));

        // A different key, one trailing space in the body, a trailing slash on the URL, or an
        // empty signature must each fail, so the exact URL and body bytes are covered.
        Assert.True(SquareHttpClient.IsValidWebhookSignature(body, signature, key, url));
        Assert.False(SquareHttpClient.IsValidWebhookSignature(body, signature, "other-key", url));
        Assert.False(SquareHttpClient.IsValidWebhookSignature(body + " ", signature, key, url));
        Assert.False(SquareHttpClient.IsValidWebhookSignature(body, signature, key, url + "/"));
        Assert.False(SquareHttpClient.IsValidWebhookSignature(body, "", key, url));
    }
}
