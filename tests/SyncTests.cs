/*
 * Drives the Square sync plugin end to end through the admin endpoints, the nopCommerce services
 * and the Square API reached through StoreFixture, then checks the result on both sides. The
 * helpers create products, either simple or with a Size attribute and two combinations, and export
 * them through the ExportProduct link action. They then read back links, products, and Square
 * variations found by SKU. Each test first calls ConnectAsync to save the rules it runs under. The
 * fixture is shared by the "Store" collection, so tests that change the warehouse, price master or
 * log retention restore those settings in finally blocks. SKUs get a random suffix so tests
 * sharing one Square catalog never collide.
 */
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;
using MelveVo.Plugin.Misc.SquarePOSSync.Services;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Web;
using Xunit;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Tests;

/// <summary>
/// The sync operations, each from its start against the Square stand-in: sync now and the scheduled task, store-side events,
/// preview, initial sync, export new / unlink all, and the per-link actions.
/// </summary>
[Collection("Store")]
public class SyncTests
{
    /// <summary>
    /// Shared by every test in the "Store" collection, so settings, products and Square objects
    /// outlive a single test.
    /// </summary>
    private readonly StoreFixture _store;

    public SyncTests(StoreFixture store)
    {
        _store = store;
    }

    #region Helpers

    /// <summary>
    /// Prefix plus the first 8 hex digits of a dashless GUID, so each product gets its own SKU and
    /// FindVariationAsync's exact query matches one variation.
    /// </summary>
    private static string NewSku(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>Square's live variation with the SKU, read as Square's dashboard would.</summary>
    private async Task<JObject> FindVariationAsync(string sku)
    {
        // Exact match on the sku attribute of ITEM_VARIATION objects only, so items and other
        // object types are never returned.
        var answer = await _store.SquarePostAsync("/v2/catalog/search", new
        {
            object_types = new[] { "ITEM_VARIATION" },
            query = new { exact_query = new { attribute_name = "sku", attribute_value = sku } }
        });
        // Null when Square sends no objects array or no match; SingleOrDefault throws if two
        // variations share the SKU, which the random suffix prevents.
        return (answer["objects"] as JArray)?.OfType<JObject>().SingleOrDefault();
    }

    private Task SetSquareCountAsync(string variationId, int quantity)
    {
        // A PHYSICAL_COUNT sets an absolute count at the fixture's location rather than adding to
        // it; Square takes the quantity as a decimal string.
        var count = new { catalog_object_id = variationId, location_id = StoreFixture.LocationId, state = "IN_STOCK", quantity = quantity.ToString() };
        // A fresh idempotency key per call keeps Square from treating a repeated count as a
        // duplicate request.
        return _store.SquarePostAsync("/v2/inventory/changes/batch-create",
            new { idempotency_key = Guid.NewGuid().ToString(), changes = new[] { new { type = "PHYSICAL_COUNT", physical_count = count } } });
    }

    private Task<IList<SquareLink>> GetLinksAsync(int productId)
    {
        // Returns every link of the product, inactive ones included, which the deletion and unlink
        // tests rely on when they check Active.
        return _store.InScopeAsync(provider => provider.GetRequiredService<SquareLinkService>().GetLinksByProductAsync(productId));
    }

    private Task<Product> GetProductAsync(int productId)
    {
        return _store.InScopeAsync(provider => provider.GetRequiredService<IProductService>().GetProductByIdAsync(productId));
    }

    private async Task<JObject> PostLinkActionAsync(string action, string field, int id)
    {
        // The caller names the single form field (productId or linkId), because some actions are
        // keyed by product and some by link.
        var response = await _store.Client.PostAsync("/Admin/SquarePOSSyncLink/" + action,
            new FormUrlEncodedContent(new Dictionary<string, string> { [field] = id.ToString() }));
        // The actions answer with JSON carrying a "success" flag; Parse throws if the reply is not
        // JSON.
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>A simple product exported through the product's ExportProduct action: linked to its new Square variation.</summary>
    private async Task<(Product Product, SquareLink Link)> ExportSimpleAsync(string prefix, decimal price, int stock)
    {
        var product = await _store.CreateProductAsync(prefix + " product", NewSku(prefix), price, stock);
        var answer = await PostLinkActionAsync("ExportProduct", "productId", product.Id);
        // The whole answer is the failure message, so a failed export shows why.
        Assert.True((bool)answer["success"], answer.ToString());
        // A simple product must end with exactly one link, to its new variation.
        return (product, Assert.Single(await GetLinksAsync(product.Id)));
    }

    /// <summary>A product with one attribute (Size: S, L +2.00) and a combination per value, made as nopCommerce's pages make it.</summary>
    private async Task<(Product Product, IList<ProductAttributeCombination> Combinations, ProductAttributeValue Large)> CreateProductWithCombinationsAsync(string prefix)
    {
        // Parent stock is 0 because the stock lives on the combinations (4 and 6).
        var product = await _store.CreateProductAsync(prefix + " shirt", NewSku(prefix), 10m, 0);
        return await _store.InScopeAsync(async provider =>
        {
            var attributeService = provider.GetRequiredService<IProductAttributeService>();
            var parser = provider.GetRequiredService<IProductAttributeParser>();
            // ManageStockByAttributes makes AdjustInventoryAsync change a combination's stock when
            // it is given that combination's attributes XML.
            product.ManageInventoryMethod = ManageInventoryMethod.ManageStockByAttributes;
            await provider.GetRequiredService<IProductService>().UpdateProductAsync(product);

            var attribute = new ProductAttribute { Name = "Size" };
            await attributeService.InsertProductAttributeAsync(attribute);
            var mapping = new ProductAttributeMapping { ProductId = product.Id, ProductAttributeId = attribute.Id, IsRequired = true, AttributeControlType = AttributeControlType.DropdownList };
            await attributeService.InsertProductAttributeMappingAsync(mapping);

            ProductAttributeValue large = null;
            // Base price 10 with S at +0 and L at +2, so the exported L variation costs 12.00,
            // which is 1200 cents as checked in the combination export test.
            foreach (var (name, adjustment, stock) in new[] { ("S", 0m, 4), ("L", 2m, 6) })
            {
                var value = new ProductAttributeValue { ProductAttributeMappingId = mapping.Id, Name = name, PriceAdjustment = adjustment };
                await attributeService.InsertProductAttributeValueAsync(value);
                // After the loop this holds the last value, L, which the event test changes.
                large = value;
                await attributeService.InsertProductAttributeCombinationAsync(new ProductAttributeCombination
                {
                    ProductId = product.Id,
                    AttributesXml = parser.AddProductAttribute(null, mapping, value.Id.ToString()),
                    Sku = product.Sku + "-" + name,
                    StockQuantity = stock
                });
            }

            // Re-read from the service; the tests index [0] as S and [1] as L.
            return (product, await attributeService.GetAllProductAttributeCombinationsAsync(product.Id), large);
        });
    }

    /// <summary>Saves the connection and the rules a test runs under.</summary>
    private Task ConnectAsync(StockSyncMode mode = StockSyncMode.BothWays, PriceMaster priceMaster = PriceMaster.NopCommerce)
    {
        // ExportOnlyPublished is off so exports do not depend on whether the created products are
        // published.
        return _store.ConnectAsync(settings =>
        {
            settings.StockSyncMode = mode;
            settings.PriceMaster = priceMaster;
            settings.ExportOnlyPublished = false;
        });
    }

    /// <summary>Saves a product's fields as an import would: through the product service, leaving no stock history.</summary>
    private Task UpdateProductAsync(int productId, Action<Product> change)
    {
        return _store.InScopeAsync(async provider =>
        {
            var productService = provider.GetRequiredService<IProductService>();
            var product = await productService.GetProductByIdAsync(productId);
            change(product);
            await productService.UpdateProductAsync(product);
        });
    }

    /// <summary>Changes the stock as an order does, through the product service (which writes the stock history).</summary>
    private Task AdjustInventoryAsync(int productId, int quantity, string attributesXml)
    {
        return _store.InScopeAsync(async provider =>
        {
            var productService = provider.GetRequiredService<IProductService>();
            // A negative quantity lowers stock; attributesXml is null for a simple product and the
            // combination's XML for one combination.
            await productService.AdjustInventoryAsync(await productService.GetProductByIdAsync(productId), quantity, attributesXml);
        });
    }

    /// <summary>Changes a variation's price in Square, as Square's dashboard would.</summary>
    private async Task SetSquarePriceAsync(string sku, long amount)
    {
        // The whole variation is read and written back with only the amount changed, keeping its
        // other fields; the amount is in cents, so 1350 means 13.50.
        var variation = await FindVariationAsync(sku);
        variation["item_variation_data"]["price_money"]["amount"] = amount;
        await _store.SquarePostAsync("/v2/catalog/batch-upsert", new
        {
            idempotency_key = Guid.NewGuid().ToString(),
            batches = new[] { new { objects = new[] { variation } } }
        });
    }

    private Task<string> PostConfigureAsync(string button)
    {
        // The button's name serves as both the form field and its value, which is how the
        // configure page tells the buttons apart.
        return _store.PostFormAsync("/Admin/SquarePOSSync/Configure", (button, button));
    }

    #endregion

    #region Sync now and the scheduled task

    [Fact]
    public async Task SyncNowPushesStoreChangesAndPullsSquareCounts()
    {
        // Both products are exported and synced once first, so the second sync-now sees only the
        // changes made below.
        await ConnectAsync();
        var (pushed, pushedLink) = await ExportSimpleAsync("sync-push", 10m, 5);
        var (pulled, pulledLink) = await ExportSimpleAsync("sync-pull", 4m, 3);
        await PostConfigureAsync("sync-now");

        // Saved through the product service with no stock history, so only the sync can carry 8
        // and 11.00 to Square.
        await UpdateProductAsync(pushed.Id, product =>
        {
            product.Price = 11m;
            product.StockQuantity = 8;
        });
        // A count changed only at Square, which the same sync must pull into the store.
        await SetSquareCountAsync(pulledLink.SquareVariationId, 9);

        var html = await PostConfigureAsync("sync-now");

        Assert.Contains("notification-success", html);
        // Both timestamps must be filled in, so each label is followed by a digit.
        Assert.Matches("Last stock check</label> \\d", html);
        Assert.Matches("Last catalog check</label> \\d", html);
        Assert.Equal(8m, await _store.SquareCountAsync(pushedLink.SquareVariationId));
        // 11.00 in the store is 1100 cents at Square.
        Assert.Equal(1100, (long)(await FindVariationAsync(pushed.Sku))["item_variation_data"]["price_money"]["amount"]);
        // Pushing the price clears the link's PriceDirty flag.
        Assert.False((await GetLinksAsync(pushed.Id)).Single().PriceDirty);
        Assert.Equal(9, (await GetProductAsync(pulled.Id)).StockQuantity);
    }

    [Fact]
    public async Task ScheduledTaskPullsSquareCountsAndPricesAndRemovesOldLogRecords()
    {
        // Square is master for stock and price here, so the task pulls both.
        await ConnectAsync(StockSyncMode.SquareToNop, PriceMaster.Square);
        try
        {
            // With 7 days of retention, the 30-day-old record inserted below must be removed.
            await _store.ConnectAsync(settings => settings.LogRetentionDays = 7);
            var (product, combinations, _) = await CreateProductWithCombinationsAsync("task");
            Assert.True((bool)(await PostLinkActionAsync("ExportProduct", "productId", product.Id))["success"]);
            // The first run comes before the Square changes, so only the second run can bring in 2
            // and 13.50.
            await NopHost.RunScheduleTasksOnceAsync(_store.Store.Services);

            var old = new SquareLog { LogType = SquareLogType.Sync, LogLevel = SquareLogLevel.Information, Message = "old", CreatedOnUtc = DateTime.UtcNow.AddDays(-30) };
            await _store.InScopeAsync(provider => provider.GetRequiredService<IRepository<SquareLog>>().InsertAsync(old));
            // 1350 cents on the L variation should arrive as an OverriddenPrice of 13.50 on
            // combination [1].
            await SetSquarePriceAsync(combinations[1].Sku, 1350);
            // The S variation's count is set to 2 at Square.
            await SetSquareCountAsync((string)(await FindVariationAsync(combinations[0].Sku))["id"], 2);

            await NopHost.RunScheduleTasksOnceAsync(_store.Store.Services);

            var after = await _store.InScopeAsync(provider => provider.GetRequiredService<IProductAttributeService>().GetAllProductAttributeCombinationsAsync(product.Id));
            Assert.Equal(2, after[0].StockQuantity);
            Assert.Equal(13.5m, after[1].OverriddenPrice);
            Assert.Null(await _store.InScopeAsync(provider => provider.GetRequiredService<IRepository<SquareLog>>().GetByIdAsync(old.Id)));
        }
        finally
        {
            // Restores the shared settings; a retention of 0 is the value the other tests run
            // with.
            await _store.ConnectAsync(settings =>
            {
                settings.PriceMaster = PriceMaster.NopCommerce;
                settings.LogRetentionDays = 0;
            });
        }
    }

    #endregion

    #region Store-side events

    [Fact]
    public async Task StockChangeInTheStoreReachesSquareAndDeletingAProductDeactivatesItsLink()
    {
        await ConnectAsync();
        var (product, link) = await ExportSimpleAsync("event-stock", 10m, 5);

        // Stock 5 minus 2 reaches Square as 3 straight from the store event, with no sync run.
        await AdjustInventoryAsync(product.Id, -2, null);
        Assert.Equal(3m, await _store.SquareCountAsync(link.SquareVariationId));

        // A price change only marks the link dirty instead of pushing it.
        await UpdateProductAsync(product.Id, item => item.Price = 12m);
        Assert.True((await GetLinksAsync(product.Id)).Single().PriceDirty);

        // Deleting through the repository keeps the link but sets it inactive.
        await _store.InScopeAsync(async provider => await provider.GetRequiredService<IRepository<Product>>().DeleteAsync(await GetProductAsync(product.Id)));
        Assert.False((await GetLinksAsync(product.Id)).Single().Active);
    }

    [Fact]
    public async Task CombinationAndAttributeValueUpdatesMarkPricesAndDeletingACombinationDeactivatesItsLink()
    {
        await ConnectAsync();
        var (product, combinations, large) = await CreateProductWithCombinationsAsync("event-combo");
        Assert.True((bool)(await PostLinkActionAsync("ExportProduct", "productId", product.Id))["success"]);

        // The S combination goes from 4 to 3 and Square's count follows.
        await AdjustInventoryAsync(product.Id, -1, combinations[0].AttributesXml);
        Assert.Equal(3m, await _store.SquareCountAsync((string)(await FindVariationAsync(combinations[0].Sku))["id"]));

        // An overridden combination price and a changed attribute value adjustment must both mark
        // prices dirty, so every link is dirty.
        await _store.InScopeAsync(async provider =>
        {
            var combination = combinations[0];
            combination.OverriddenPrice = 9m;
            await provider.GetRequiredService<IProductAttributeService>().UpdateProductAttributeCombinationAsync(combination);
            large.PriceAdjustment = 3m;
            // The value is saved through the repository, not the attribute service, and must still
            // mark the links.
            await provider.GetRequiredService<IRepository<ProductAttributeValue>>().UpdateAsync(large);
        });
        Assert.All(await GetLinksAsync(product.Id), link => Assert.True(link.PriceDirty));

        // Deleting L deactivates only L's link; S's link stays active.
        await _store.InScopeAsync(provider => provider.GetRequiredService<IRepository<ProductAttributeCombination>>().DeleteAsync(combinations[1]));
        var links = await GetLinksAsync(product.Id);
        Assert.True(links.Single(link => link.CombinationId == combinations[0].Id).Active);
        Assert.False(links.Single(link => link.CombinationId == combinations[1].Id).Active);
    }

    #endregion

    #region Preview, initial sync, export new and unlink all

    /// <summary>
    /// Reads the number after the first "to create: " on the page; int.Parse throws if the phrase
    /// is missing.
    /// </summary>
    private static int ToCreate(string html) => int.Parse(System.Text.RegularExpressions.Regex.Match(html, @"to create: (\d+)").Groups[1].Value);

    [Fact]
    public async Task PreviewCountsWhatAnInitialSyncWouldDoAndChangesNothing()
    {
        await ConnectAsync();
        // Baselines are taken first, since other tests leave products and Square items in the
        // shared catalog.
        var exportBefore = await PostConfigureAsync("preview-export");
        var importBefore = await PostConfigureAsync("preview-import");

        var product = await _store.CreateProductAsync("preview product", NewSku("preview"), 3m, 1);
        var squareSku = NewSku("preview-square");
        // A Square-only item with a fresh SKU and a price of 300 cents, so the import preview
        // should count exactly one more item to create.
        var squareItem = JObject.Parse("{type:'ITEM',id:'#item',present_at_all_locations:true,item_data:{name:'Square only',variations:[{type:'ITEM_VARIATION',id:'#variation'," +
            "present_at_all_locations:true,item_variation_data:{item_id:'#item',name:'Regular',sku:'" + squareSku + "',pricing_type:'FIXED_PRICING',price_money:{amount:300,currency:'USD'}}}]}}");
        await _store.SquarePostAsync("/v2/catalog/batch-upsert", new { idempotency_key = Guid.NewGuid().ToString(), batches = new[] { new { objects = new[] { squareItem } } } });
        await ConnectAsync();

        var exportAfter = await PostConfigureAsync("preview-export");
        var importAfter = await PostConfigureAsync("preview-import");

        // One new store product and one new Square item each raise their preview count by exactly
        // one.
        Assert.Equal(ToCreate(exportBefore) + 1, ToCreate(exportAfter));
        Assert.Equal(ToCreate(importBefore) + 1, ToCreate(importAfter));
        // Previewing creates no link and imports no product.
        Assert.Empty(await GetLinksAsync(product.Id));
        Assert.Null(await _store.InScopeAsync(provider => provider.GetRequiredService<IRepository<Product>>().Table.FirstOrDefaultAsync(item => item.Sku == squareSku)));
    }

    [Fact]
    public async Task StartExportQueuesTheInitialSyncAndResetClearsIt()
    {
        await ConnectAsync();
        // Reads the stored initial sync status, with None as the default when nothing is stored.
        Task<InitialSyncStatus> StatusAsync() => _store.InScopeAsync(provider =>
            provider.GetRequiredService<ISquarePOSSyncStateService>().GetAsync(SquarePOSSyncDefaults.State.InitialSyncStatus, InitialSyncStatus.None));

        var html = await PostConfigureAsync("start-export");
        Assert.Contains("The initial sync has been queued", html);
        Assert.Equal(InitialSyncStatus.ExportQueued, await StatusAsync());

        html = await PostConfigureAsync("reset-initial");
        Assert.Contains("The initial sync has been reset", html);
        Assert.Equal(InitialSyncStatus.None, await StatusAsync());
    }

    [Fact]
    public async Task ExportNewLinksNewProductsAndUnlinkAllRemovesTheLinks()
    {
        await ConnectAsync();
        var product = await _store.CreateProductAsync("export-new product", NewSku("export-new"), 2m, 2);

        var html = await PostConfigureAsync("export-new");

        // Other tests may leave unlinked products too, so any count whose first digit is 1 to 9 is
        // accepted.
        Assert.Matches("New products exported: [1-9]", html);
        // Export-new also marks the initial sync as Done.
        Assert.Equal(InitialSyncStatus.Done, await _store.InScopeAsync(provider =>
            provider.GetRequiredService<ISquarePOSSyncStateService>().GetAsync(SquarePOSSyncDefaults.State.InitialSyncStatus, InitialSyncStatus.None)));
        // The new link points at the variation Square holds for the product's SKU.
        var link = Assert.Single(await GetLinksAsync(product.Id));
        Assert.Equal(link.SquareVariationId, (string)(await FindVariationAsync(product.Sku))["id"]);

        // Unlink-all deletes the links outright rather than deactivating them.
        html = await PostConfigureAsync("unlink-all");
        Assert.Contains("links have been removed", html);
        Assert.Empty(await GetLinksAsync(product.Id));
    }

    #endregion

    #region Per link or product

    [Fact]
    public async Task ExportProductCreatesTheItemAndLinksIt()
    {
        await ConnectAsync();
        var (product, link) = await ExportSimpleAsync("export-one", 12.5m, 7);

        var variation = await FindVariationAsync(product.Sku);
        Assert.Equal(link.SquareVariationId, (string)variation["id"]);
        // 12.50 is 1250 cents, and the stock of 7 becomes Square's count.
        Assert.Equal(1250, (long)variation["item_variation_data"]["price_money"]["amount"]);
        Assert.Equal(7m, await _store.SquareCountAsync(link.SquareVariationId));
    }

    [Fact]
    public async Task ExportProductWithCombinationsCreatesAVariationPerCombination()
    {
        await ConnectAsync();
        var (product, combinations, _) = await CreateProductWithCombinationsAsync("export-combo");

        Assert.True((bool)(await PostLinkActionAsync("ExportProduct", "productId", product.Id))["success"]);

        var links = await GetLinksAsync(product.Id);
        Assert.Equal(2, links.Count);
        var small = await FindVariationAsync(combinations[0].Sku);
        var large = await FindVariationAsync(combinations[1].Sku);
        // Both combinations become variations of one Square item.
        Assert.Equal((string)small["item_variation_data"]["item_id"], (string)large["item_variation_data"]["item_id"]);
        Assert.Equal(1000, (long)small["item_variation_data"]["price_money"]["amount"]);
        Assert.Equal(1200, (long)large["item_variation_data"]["price_money"]["amount"]);
        Assert.Equal(6m, await _store.SquareCountAsync((string)large["id"]));
    }

    [Fact]
    public async Task PushAndPullStockAndPushPriceMoveOneLink()
    {
        await ConnectAsync();
        var (product, link) = await ExportSimpleAsync("per-link", 10m, 5);

        // Stock is saved without history, so only PushStock moves the 6 to Square.
        await UpdateProductAsync(product.Id, item => item.StockQuantity = 6);
        Assert.True((bool)(await PostLinkActionAsync("PushStock", "linkId", link.Id))["success"]);
        Assert.Equal(6m, await _store.SquareCountAsync(link.SquareVariationId));

        await SetSquareCountAsync(link.SquareVariationId, 2);
        Assert.True((bool)(await PostLinkActionAsync("PullStock", "linkId", link.Id))["success"]);
        Assert.Equal(2, (await GetProductAsync(product.Id)).StockQuantity);

        await UpdateProductAsync(product.Id, item => item.Price = 14m);
        // PushPrice is keyed by product, not by link; 14.00 becomes 1400 cents.
        Assert.True((bool)(await PostLinkActionAsync("PushPrice", "productId", product.Id))["success"]);
        Assert.Equal(1400, (long)(await FindVariationAsync(product.Sku))["item_variation_data"]["price_money"]["amount"]);
    }

    [Fact]
    public async Task PullStockFallsBackToTheProductsWarehouseWhenTheConfiguredOneHasNoRecord()
    {
        await ConnectAsync();
        var (product, link) = await ExportSimpleAsync("warehouse", 10m, 5);
        // The record exists only for Main while the settings name Outlet, so pulling must fall
        // back to the product's own warehouse.
        var record = await _store.InScopeAsync(async provider =>
        {
            var warehouses = provider.GetRequiredService<IRepository<Warehouse>>();
            Warehouse main = new() { Name = "Main" }, outlet = new() { Name = "Outlet" };
            await warehouses.InsertAsync(main);
            await warehouses.InsertAsync(outlet);
            var pwi = new ProductWarehouseInventory { ProductId = product.Id, WarehouseId = main.Id, StockQuantity = 5 };
            await provider.GetRequiredService<IRepository<ProductWarehouseInventory>>().InsertAsync(pwi);
            await _store.ConnectAsync(settings => settings.WarehouseId = outlet.Id);
            return pwi;
        });
        try
        {
            // The product uses multiple warehouses, with Main as its warehouse.
            await UpdateProductAsync(product.Id, item =>
            {
                item.UseMultipleWarehouses = true;
                item.WarehouseId = record.WarehouseId;
            });
            await SetSquareCountAsync(link.SquareVariationId, 8);

            Assert.True((bool)(await PostLinkActionAsync("PullStock", "linkId", link.Id))["success"]);

            var records = await _store.InScopeAsync(provider => provider.GetRequiredService<IProductService>().GetAllProductWarehouseInventoryRecordsAsync(product.Id));
            // The Main record is updated to 8 and no Outlet record is added.
            Assert.Equal(8, Assert.Single(records).StockQuantity);
        }
        finally
        {
            // Restores the shared warehouse setting to 0.
            await _store.ConnectAsync(settings => settings.WarehouseId = 0);
        }
    }

    [Fact]
    public async Task PushAndPullStockOfAProductMoveEachCombination()
    {
        await ConnectAsync();
        var (product, combinations, _) = await CreateProductWithCombinationsAsync("stock-combo");
        Assert.True((bool)(await PostLinkActionAsync("ExportProduct", "productId", product.Id))["success"]);
        var small = (string)(await FindVariationAsync(combinations[0].Sku))["id"];
        var large = (string)(await FindVariationAsync(combinations[1].Sku))["id"];

        // Only S changes, to 7; pushing by product sends both combinations, so L stays at 6.
        combinations[0].StockQuantity = 7;
        await _store.InScopeAsync(provider => provider.GetRequiredService<IRepository<ProductAttributeCombination>>().UpdateAsync(combinations[0]));
        Assert.True((bool)(await PostLinkActionAsync("PushStock", "productId", product.Id))["success"]);
        Assert.Equal(7m, await _store.SquareCountAsync(small));
        Assert.Equal(6m, await _store.SquareCountAsync(large));

        // Only L changes at Square; pulling by product gives S 7 and L 1.
        await SetSquareCountAsync(large, 1);
        Assert.True((bool)(await PostLinkActionAsync("PullStock", "productId", product.Id))["success"]);

        var stock = await _store.InScopeAsync(async provider =>
            (await provider.GetRequiredService<IProductAttributeService>().GetAllProductAttributeCombinationsAsync(product.Id)).Select(item => item.StockQuantity).ToList());
        Assert.Equal(new[] { 7, 1 }, stock);
    }

    [Fact]
    public async Task UnlinkAndRelinkSwitchTheLink()
    {
        await ConnectAsync();
        var (product, link) = await ExportSimpleAsync("relink", 10m, 5);

        // Unlink keeps the link but sets it inactive, and Relink reactivates the same link.
        Assert.True((bool)(await PostLinkActionAsync("Unlink", "linkId", link.Id))["success"]);
        Assert.False((await GetLinksAsync(product.Id)).Single().Active);

        Assert.True((bool)(await PostLinkActionAsync("Relink", "linkId", link.Id))["success"]);
        Assert.True((await GetLinksAsync(product.Id)).Single().Active);
    }

    [Fact]
    public async Task SendProductDataRenamesTheSquareItem()
    {
        await ConnectAsync();
        var (product, link) = await ExportSimpleAsync("send-data", 10m, 5);
        await UpdateProductAsync(product.Id, item => item.Name = "send-data renamed");

        Assert.True((bool)(await PostLinkActionAsync("SendProductData", "productId", product.Id))["success"]);

        // The item is read by its Square id to check the name sent with the product data.
        var item = await _store.SquarePostAsync("/v2/catalog/batch-retrieve", new { object_ids = new[] { link.SquareItemId } });
        Assert.Equal("send-data renamed", (string)item["objects"][0]["item_data"]["name"]);
    }

    #endregion
}
