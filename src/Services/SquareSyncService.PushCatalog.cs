/*
 * Exports nop products to the Square catalog during an initial sync. Each product expands into
 * units: one per attribute combination, or a single unit for the product itself. A unit already in
 * the link table is passed over, one whose SKU matches a single unlinked Square variation is
 * linked to it, and the rest are built into new Square items. New items are upserted in batches
 * and the returned id mappings become link rows. Pictures, initial stock counts and prices for the
 * linked variations are pushed afterwards, and per-unit counters go back to the caller.
 */
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;
using MelveVo.Plugin.Misc.SquarePOSSync.Api;
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Services;

public partial class SquareSyncService
{
    /// <summary>
    /// Pushes the products to Square. A unit whose SKU matches exactly one Square variation is linked to it;
    /// the remaining units are created as new items, packed into batches up to the object budget. Links are
    /// saved from the returned id mappings and versions. A failed batch is logged and counted without aborting
    /// the remaining batches.
    /// </summary>
    /// <returns> A task that represents the asynchronous operation; the task result contains the export counters. </returns>
    private async Task<ExportCounters> PushCatalogAsync(IList<Product> products,
        Func<string, Task<int>> countNopSku, Func<string, Task<IList<(CatalogObject item, CatalogObject variation)>>> findBySku,
        SquarePOSSyncSettings settings, string idempotencyScope, SquareRunResult result)
    {
        var counters = new ExportCounters();
        //existing links and already linked variations, so a re-run creates no duplicates
        var links = await _linkService.GetLinkedUnitsAsync();
        // This set is also added to below, so the same Square variation cannot be staged twice
        // within this run.
        var linkedVariationIds = await _linkService.GetLinkedVariationIdsAsync();
        var linkTargets = new List<(Product product, ExportUnit unit, CatalogObject item, CatalogObject variation)>();
        // New units are grouped by product id, so each product becomes one Square item holding all
        // its variations.
        var createByProduct = new Dictionary<int, (Product product, List<ExportUnit> units)>();
        //warnings staged per product and logged after the loop
        var pendingWarnings = new List<(int productId, string sku, string message)>();
        foreach (var product in products)
        {
            var combinations = await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id);
            if (combinations.Count > SquarePOSSyncDefaults.MaxCombinationsPerProduct)
            {
                //too many variations to sync safely — left out rather than pushed as a half-built group
                counters.Skipped++;
                // The warning text takes the combination limit as its format argument.
                pendingWarnings.Add((product.Id, product.Sku, string.Format(
                    await GetResourceAsync("Plugins.Misc.SquarePOSSync.Sync.TooManyCombinations"),
                    SquarePOSSyncDefaults.MaxCombinationsPerProduct)));

                continue;
            }

            // A product without combinations gets a single null unit, which is handled below as
            // the product itself with combination id 0.
            var units = (combinations.Any() ? combinations.Cast<ProductAttributeCombination?>() : new ProductAttributeCombination?[] { null })
                .ToList();
            foreach (var unit in units)
            {
                var comboId = unit?.Id ?? 0;
                // The stored flag tells linked units from previously unlinked ones. A true flag is
                // passed over without counting; a false one counts as skipped.
                if (links.TryGetValue((product.Id, comboId), out var linked))
                {
                    if (!linked)
                        counters.Skipped++; //previously unlinked: left alone
                    continue;
                }

                // Processed counts every unit not yet in the link table, including those skipped
                // further down.
                counters.Processed++;
                var name = unit is null ? null : await _catalogBuilder.GetVariationNameAsync(unit);
                // A combination without its own SKU falls back to the product SKU, and the trimmed
                // value is used for every comparison.
                var sku = (unit?.Sku ?? product.Sku)?.Trim();
                if (unit is { } && string.IsNullOrEmpty(name))
                {
                    //empty variation values would build an invalid variation name — skip the unit
                    counters.Skipped++;
                    pendingWarnings.Add((product.Id, sku, await GetResourceAsync("Plugins.Misc.SquarePOSSync.Sync.EmptyVariationValues")));

                    continue;
                }

                var exportUnit = new ExportUnit
                {
                    ProductId = product.Id,
                    CombinationId = comboId,
                    Combination = unit,
                    Sku = sku,
                    Gtin = unit?.Gtin ?? product.Gtin,
                    VariationName = name,
                    Price = await _linkService.GetLinkPriceAsync(product, unit),
                    TrackStock = SquareLinkService.IsStockTracked(product, unit)
                };
                // Units without a SKU cannot be matched, so they are always created as new
                // variations.
                if (string.IsNullOrEmpty(sku))
                {
                    AddToCreate(createByProduct, product, exportUnit);

                    continue;
                }

                var skuUsageCount = await countNopSku(sku);
                if (skuUsageCount > 1)
                {
                    //ambiguous: the trimmed SKU maps to several nopCommerce units, so skip
                    counters.Skipped++;
                    pendingWarnings.Add((product.Id, sku, string.Format(
                        await GetResourceAsync("Plugins.Misc.SquarePOSSync.Sync.DuplicateUnitSku"), sku, skuUsageCount)));

                    continue;
                }

                // Zero matches sends the unit to creation, one match links it, and several are
                // skipped.
                var matches = await findBySku(sku);
                if (matches.Count > 1)
                {
                    //ambiguous: more than one variation carries this SKU in Square, so skip
                    counters.Skipped++;
                    pendingWarnings.Add((product.Id, sku, string.Format(
                        await GetResourceAsync("Plugins.Misc.SquarePOSSync.Sync.DuplicateSquareSku"), sku, matches.Count)));
                }
                else if (matches.Count == 1)
                {
                    //safe link-on: exactly one Square variation carries this SKU — link without any Square write
                    if (!linkedVariationIds.Add(matches[0].variation.Id))
                    {
                        //this variation is already linked or staged in this run — never double-link
                        counters.Skipped++;
                        pendingWarnings.Add((product.Id, sku,
                            await GetResourceAsync("Plugins.Misc.SquarePOSSync.Sync.VariationAlreadyStaged")));

                        continue;
                    }

                    // Link targets are only staged here; their links are inserted after all
                    // warnings are logged.
                    linkTargets.Add((product, exportUnit, matches[0].item, matches[0].variation));
                }
                else
                {
                    AddToCreate(createByProduct, product, exportUnit);
                }
            }
        }

        // Staged warnings are logged in the order they arose.
        foreach (var (productId, sku, warningMessage) in pendingWarnings)
            await _logService.LogAsync(SquareLogType.InitialSync, SquareLogLevel.Warning,
                $"Skipped: {warningMessage}", null, productId, sku);

        var createLinks = new List<SquareLink>();
        var linkRows = new List<SquareLink>();
        foreach (var (product, unit, item, variation) in linkTargets)
        {
            // SyncStock is enabled only when nop tracks stock and the Square variation is tracked
            // at the configured location; a mismatch is logged as a warning.
            var isTracked = SquareCatalogBuilder.IsTracked(variation.ItemVariationData, settings.LocationId);
            // The item id is taken from the variation's own ItemId first. PriceDirty is set
            // because linking writes nothing to Square, so the price still has to be pushed.
            var link = new SquareLink
            {
                ProductId = product.Id,
                CombinationId = unit.CombinationId,
                Sku = unit.Sku,
                SquareItemId = variation.ItemVariationData?.ItemId ?? item?.Id,
                SquareVariationId = variation.Id,
                SquareItemVersion = item?.Version ?? 0,
                SquareVariationVersion = variation.Version ?? 0,
                Active = true,
                SyncStock = unit.TrackStock && isTracked,
                SyncPrice = true,
                PriceDirty = true
            };
            // createLinks gathers every new link for the stock queue, while linkRows holds only
            // linked existing variations for the price push.
            await _linkService.InsertLinkAsync(link);
            createLinks.Add(link);
            linkRows.Add(link);
            counters.Linked++;
            var linkMessage = $"Linked existing Square variation {variation.Id} to {item?.ItemData?.Name}.";
            if (unit.TrackStock && !isTracked)
                linkMessage += " Stock not enabled: variation is not tracked at the configured location.";
            await _logService.LogAsync(SquareLogType.InitialSync,
                unit.TrackStock && !isTracked ? SquareLogLevel.Warning : SquareLogLevel.Information,
                linkMessage,
                null, product.Id, unit.Sku);
        }

        // Category names are compared case-insensitively, so "Shoes" and "shoes" resolve to the
        // same Square category id.
        var categoryIdsByName = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
        var categoryNames = new Dictionary<int, string>();
        // Each new product contributes only its first category name. The returned name-to-id map
        // is rewrapped with the case-insensitive comparer.
        if (settings.ExportCategories && createByProduct.Any())
        {
            foreach (var (product, _) in createByProduct.Values)
            {
                var categoryName = await _catalogBuilder.GetFirstCategoryNameAsync(product);
                if (!string.IsNullOrEmpty(categoryName))
                    categoryNames[product.Id] = categoryName;
            }

            categoryIdsByName = new Dictionary<string, string>(await EnsureSquareCategoriesAsync(categoryNames.Values.ToList(), idempotencyScope),
                StringComparer.InvariantCultureIgnoreCase);
        }

        //whole items (the item plus its variations) are packed into batches up to the object budget
        var batches = new List<List<(Product product, List<ExportUnit> units, CatalogObject item)>>();
        var pending = new List<(Product product, List<ExportUnit> units, CatalogObject item)>();
        var pendingCost = 0;
        foreach (var (product, units) in createByProduct.Values)
        {
            // A product without a category, or whose name got no id, is built with a null category
            // id.
            var categoryId = categoryNames.TryGetValue(product.Id, out var categoryName) ? categoryIdsByName.GetValueOrDefault(categoryName) : null;
            var item = _catalogBuilder.BuildItem(product, units, categoryId, settings.LocationId, settings.LocationCurrency);
            // An item costs one object plus one per variation. Example: with a budget of 10, items
            // costing 4, 4 and 3 give the batches [4, 4] and [3], since 8 + 3 exceeds 10.
            var cost = 1 + units.Count;
            // The pending check lets a single item over the budget form its own batch instead of
            // adding an empty one first.
            if (pending.Any() && pendingCost + cost > SquarePOSSyncDefaults.UpsertObjectsPerBatch)
            {
                batches.Add(pending);
                pending = new List<(Product product, List<ExportUnit> units, CatalogObject item)>();
                pendingCost = 0;
            }

            pending.Add((product, units, item));
            pendingCost += cost;
        }
        // The last partly filled batch is added after the loop.
        if (pending.Any())
            batches.Add(pending);

        var createdItems = new List<(Product product, string itemId)>();
        foreach (var batch in batches)
        {
            var response = await UpsertCatalogObjectsAsync(batch.Select(entry => entry.item).ToList(), idempotencyScope);
            if (!response.IsSuccess)
            {
                if (response.RateLimited)
                    result.RateLimited = true;

                // A failed batch counts every unit in it as failed, and the loop moves on to the
                // next batch.
                counters.Failed += batch.Sum(entry => entry.units.Count);
                if (response.OutcomeUnknown)
                {
                    //outcome unknown: the next run must start at the earliest affected product (lowest Id in
                    //the possibly-applied group) to confirm/heal it — never advance the sync bookmark past it
                    counters.Retry += batch.Sum(entry => entry.units.Count);
                    // The lowest product id across all unknown-outcome batches is kept. Example:
                    // batches starting at products 12 and 7 leave 7.
                    var retryFrom = batch.Min(entry => entry.product.Id);
                    counters.RetryFromProductId = Math.Min(counters.RetryFromProductId ?? retryFrom, retryFrom);
                }

                await _logService.LogAsync(SquareLogType.InitialSync, SquareLogLevel.Error,
                    $"{batch.Count} items failed in a Square catalog batch: {response.Error}", response.FormatDetails(),
                    batch.Count == 1 ? batch[0].product.Id : 0);

                continue;
            }

            // Square returns real ids keyed by the temporary client ids the builder assigned; when
            // a client id repeats, its first mapping is kept.
            var mappings = response.Data?.IdMappings?
                .Where(mapping => !string.IsNullOrEmpty(mapping.ClientObjectId))
                .GroupBy(mapping => mapping.ClientObjectId!)
                .ToDictionary(group => group.Key, group => group.First().ObjectId)
                ?? new Dictionary<string, string>();

            //versions of the returned objects and their variations, by Square id
            var versions = new Dictionary<string, long?>(StringComparer.Ordinal);
            // Versions are collected from both items and their nested variations, so each link can
            // store both.
            foreach (var square in response.Data?.Objects ?? [])
            {
                if (!string.IsNullOrEmpty(square.Id))
                    versions[square.Id] = square.Version;

                foreach (var variation in square.ItemData?.Variations ?? [])
                {
                    if (!string.IsNullOrEmpty(variation.Id))
                        versions[variation.Id] = variation.Version;
                }
            }
            foreach (var (product, _, _) in batch)
            {
                // An item with no id mapping counts all its units as failed and gets no links and
                // no picture upload.
                if (!mappings.TryGetValue(SquareCatalogBuilder.GetTemporaryItemId(product.Id), out var squareItemId))
                {
                    counters.Failed += batch.Find(entry => entry.product.Id == product.Id).units.Count;

                    continue;
                }
                foreach (var unit in batch.Find(entry => entry.product.Id == product.Id).units)
                {
                    // A missing variation mapping fails only that unit; the item's other
                    // variations are still linked.
                    if (!mappings.TryGetValue(SquareCatalogBuilder.GetTemporaryVariationId(product.Id, unit.CombinationId),
                        out var variationId))
                    {
                        counters.Failed++;

                        continue;
                    }
                    // A version absent from the response is stored as 0.
                    var link = new SquareLink
                    {
                        ProductId = product.Id,
                        CombinationId = unit.CombinationId,
                        Sku = unit.Sku,
                        SquareItemId = squareItemId,
                        SquareVariationId = variationId,
                        SquareItemVersion = versions.GetValueOrDefault(squareItemId) ?? 0,
                        SquareVariationVersion = versions.GetValueOrDefault(variationId) ?? 0,
                        Active = true,
                        SyncStock = unit.TrackStock,
                        SyncPrice = true,
                        //the price was already sent in this object — record it as the synced state
                        SyncedPrice = unit.Price,
                        LastPriceSyncUtc = DateTime.UtcNow
                    };
                    await _linkService.InsertLinkAsync(link);
                    createLinks.Add(link);
                    counters.Created++;
                }
                // Only items that received an id mapping go on to picture upload.
                createdItems.Add((product, squareItemId));
                await _logService.LogAsync(
                    SquareLogType.InitialSync, SquareLogLevel.Information,
                    $"Pushed new Square item {squareItemId} with {batch.Find(entry => entry.product.Id == product.Id).units.Count} variations.",
                    null, product.Id, batch.Find(entry => entry.product.Id == product.Id).units.FirstOrDefault()?.Sku);
            }
        }

        // Pictures are uploaded only for newly created items, never for linked existing ones.
        if (settings.ExportImages)
        {
            foreach (var (product, itemId) in createdItems)
                await UploadProductPictureAsync(product, itemId);
        }

        //queue the stock count of every new link that syncs stock
        foreach (var link in createLinks.Where(link => link.SyncStock))
        {
            // A link whose nop product no longer loads gets no stock count queued.
            var (linkedProduct, combination) = await GetLinkEntitiesAsync(link);
            if (linkedProduct is null)
                continue;

            await EnqueuePhysicalCountAsync(link, linkedProduct, combination);
        }

        //flush the queued stock counts, then push prices for the existing variations linked in this run
        await FlushStockQueueCoreAsync(settings, false, result);
        // Only linked existing variations need a price push, because created items already carry
        // their price, recorded as SyncedPrice.
        if (linkRows.Any())
            await PushPricesCoreAsync(settings, linkRows, result);

        // Batch failures do not stop the method. A failed catalog retrieve inside
        // PushPricesCoreAsync throws, which ends it without returning counters.
        return counters;
    }
}
