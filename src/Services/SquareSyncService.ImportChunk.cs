/*
 * Imports one page of Square catalog items during an initial sync, linking existing nopCommerce
 * units or creating new products. Each present variation is matched by SKU key to exactly one nop
 * unit. Ambiguous SKUs, already linked units and risky cases are skipped and logged, while a match
 * gets a link and Square's price written into nop. An item whose remaining variations have no
 * match becomes a new product with one link per unit, unless the item already has a linked
 * variation. After the page, pictures are attached, stock is pulled for newly linked variations,
 * and the cursor and counters are added to the state. The result is true when Square returned no
 * next cursor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.SquarePOSSync.Api;
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;
using Nop.Services.Media;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Services
{
    /// <summary>
    /// Square POS synchronization service
    /// </summary>
    public partial class SquareSyncService
    {
        #region Methods

        /// <summary>
        /// An empty cursor in the state requests the first page. On a failed list call the method
        /// throws before touching the state, so the same cursor is requested next time; RateLimited
        /// is set on the result first.
        /// </summary>
        protected async Task<bool> ImportChunkCoreAsync(
            SquarePOSSyncSettings settings, SquareInitialSyncState state, SquareRunResult result)
        {
            var response = await _httpClient.ListCatalogAsync(
                SquarePOSSyncDefaults.ObjectTypeItem,
                string.IsNullOrEmpty(state.InitialSyncCursor) ? null : state.InitialSyncCursor);
            if (!response.IsSuccess)
            {
                if (response.RateLimited)
                    result.RateLimited = true;

                throw new SquareSyncException("Could not list Square catalog items: " + response.Error,
                    response.FormatDetails(), response.OutcomeUnknown);
            }

            // These lookups are loaded once per page. linkedUnits and linkedVariations are then
            // updated as links are inserted, so later variations on the same page see links made
            // earlier in the loop.
            var snapshot = await GetSquareSnapshotAsync(settings);
            var categories = settings.ImportCategories
                ? await GetSquareCategoriesAsync()
                : new Dictionary<string, string>();
            var nopUnits = await ReadNopUnitsAsync(false);
            var nopUnitsBySku = GetNopUnitsBySku(nopUnits);
            var tooManyCombinationSkus = await GetTooManyCombinationSkuKeysAsync(nopUnits);
            var linkedUnits = await _linkService.GetLinkedUnitsAsync();
            var linkedVariations = await _linkService.GetLinkedVariationIdsAsync();
            var pageVariationIds = new List<string>();
            var createdProducts = new List<(Product Product, CatalogObject Object)>();
            var processed = 0;
            var created = 0;
            var linked = 0;
            var skipped = 0;

            try
            {
                foreach (var catalogObject in response.Data?.Objects ?? new List<CatalogObject>())
                {
                    // Skips objects that are not items, are deleted, or are not present at the
                    // configured location.
                    if (catalogObject.Type != SquarePOSSyncDefaults.ObjectTypeItem ||
                        catalogObject.IsDeleted == true || !SquareCatalogBuilder.IsPresentAt(catalogObject, settings.LocationId))
                        continue;

                    // Variations are ordered by ordinal, with a missing ordinal counted as 0.
                    // Their ids go into pageVariationIds before any skip, so the stock pull after
                    // the loop considers every present variation on the page.
                    var presentVariations = (catalogObject.ItemData?.Variations ?? new List<CatalogObject>())
                        .Where(variation => variation.IsDeleted != true && !string.IsNullOrEmpty(variation.Id) &&
                            SquareCatalogBuilder.IsPresentAt(variation, settings.LocationId))
                        .OrderBy(variation => variation.ItemVariationData?.Ordinal ?? 0)
                        .ToList();
                    pageVariationIds.AddRange(presentVariations.Select(variation => variation.Id));
                    if (!presentVariations.Any())
                    {
                        skipped++;
                        await _logService.LogAsync(SquareLogType.InitialSync, SquareLogLevel.Warning,
                            $"{await GetResourceAsync("Enums.MelveVo.Plugin.Misc.SquarePOSSync.Domain.SquareLogType.InitialSync")}: skipped {catalogObject.ItemData?.Name} because Square returned no variations",
                            null, 0, catalogObject.Id);
                        continue;
                    }

                    var hasLinked = false;
                    var unmatched = new List<CatalogObject>();
                    foreach (var variation in presentVariations)
                    {
                        // A variation linked in an earlier run still counts as linked for its
                        // item, which later keeps its unmatched siblings from creating a new
                        // product.
                        if (linkedVariations.Contains(variation.Id))
                        {
                            hasLinked = true;
                            continue;
                        }

                        // processed counts only variations not linked before this point.
                        processed++;
                        var variationData = variation.ItemVariationData;
                        var skuKey = SquareCatalogBuilder.GetSkuKey(variationData?.Sku);
                        // Without a SKU key the variation cannot be matched and can only become
                        // part of a new product.
                        if (string.IsNullOrEmpty(skuKey))
                        {
                            unmatched.Add(variation);
                            continue;
                        }

                        //a Square SKU that also exists for another Square variation cannot identify a single Nop variation
                        var squareCount = snapshot.BySku.TryGetValue(skuKey, out var squareUnits) ? squareUnits.Count : 1;
                        if (squareCount > 1)
                        {
                            skipped++;
                            await _logService.LogAsync(SquareLogType.InitialSync, SquareLogLevel.Warning,
                                $"{await GetResourceAsync("Enums.MelveVo.Plugin.Misc.SquarePOSSync.Domain.SquareLogType.InitialSync")}: skipped SKU {variationData.Sku} because it exists for {squareCount} Square variations",
                                null, 0, variationData.Sku);
                            continue;
                        }

                        var candidates = nopUnitsBySku.TryGetValue(skuKey, out var units) ? units : new List<NopUnitInfo>();
                        // Two nop units with the same SKU key cannot be told apart, so the
                        // variation is skipped instead of guessing.
                        if (candidates.Count > 1)
                        {
                            skipped++;
                            await _logService.LogAsync(SquareLogType.InitialSync, SquareLogLevel.Warning,
                                $"{await GetResourceAsync("Enums.MelveVo.Plugin.Misc.SquarePOSSync.Domain.SquareLogType.InitialSync")}: skipped SKU {variationData.Sku} because it exists for {candidates.Count} Nop units",
                                null, 0, variationData.Sku);
                            continue;
                        }

                        if (candidates.Count == 0)
                        {
                            //this SKU may already belong to a Nop product whose options were not read - creating another product would duplicate its inventory.
                            if (tooManyCombinationSkus.Contains(skuKey))
                            {
                                skipped++;
                                await _logService.LogAsync(SquareLogType.InitialSync, SquareLogLevel.Warning,
                                    $"{await GetResourceAsync("Enums.MelveVo.Plugin.Misc.SquarePOSSync.Domain.SquareLogType.InitialSync")}: skipped SKU {variationData.Sku} because this variation has more than {SquarePOSSyncDefaults.MaxCombinationsPerProduct} Nop options, which may already contain the SKU",
                                    null, 0, variationData.Sku);
                                continue;
                            }

                            //an unmatched Square SKU can still import safely through the normal new-product path.
                            unmatched.Add(variation);
                            continue;
                        }

                        var unit = candidates[0];
                        // The nop unit is already linked to another Square variation, and a unit
                        // may hold only one link.
                        if (linkedUnits.ContainsKey((unit.ProductId, unit.CombinationId)))
                        {
                            skipped++;
                            await _logService.LogAsync(SquareLogType.InitialSync, SquareLogLevel.Warning,
                                $"{await GetResourceAsync("Enums.MelveVo.Plugin.Misc.SquarePOSSync.Domain.SquareLogType.InitialSync")}: skipped linked Nop unit",
                                null, unit.ProductId, variationData.Sku);
                            continue;
                        }

                        var product = await _productService.GetProductByIdAsync(unit.ProductId);
                        var combination = unit.CombinationId > 0
                            ? await _productAttributeService.GetProductAttributeCombinationByIdAsync(unit.CombinationId)
                            : null;
                        // The unit disappeared since the units were read; it is counted as skipped
                        // without a log entry.
                        if (product == null || (unit.CombinationId > 0 && combination == null))
                        {
                            skipped++;
                            continue;
                        }

                        // A null price makes SyncPrice false and leaves the nop price unchanged.
                        var price = SquareCatalogBuilder.GetPrice(variationData, settings.LocationId, settings.LocationCurrency);
                        var link = new SquareLink
                        {
                            ProductId = unit.ProductId,
                            CombinationId = unit.CombinationId,
                            Sku = variationData.Sku?.Trim(),
                            SquareItemId = variationData.ItemId ?? catalogObject.Id,
                            SquareVariationId = variation.Id,
                            SquareItemVersion = catalogObject.Version.GetValueOrDefault(),
                            SquareVariationVersion = variation.Version.GetValueOrDefault(),
                            Active = true,
                            SyncStock = SquareLinkService.IsStockTracked(product, combination) &&
                                SquareCatalogBuilder.IsTracked(variationData, settings.LocationId),
                            SyncPrice = price.HasValue,
                            SyncedPrice = price,
                            LastPriceSyncUtc = price.HasValue ? DateTime.UtcNow : null
                        };
                        await _linkService.InsertLinkAsync(link);
                        // Recorded right away so another variation on this page with the same unit
                        // is skipped as linked.
                        linkedUnits[(unit.ProductId, unit.CombinationId)] = true;
                        linkedVariations.Add(variation.Id);
                        hasLinked = true;
                        linked++;

                        //Square is authoritative for the synced price
                        if (price.HasValue)
                        {
                            // A combination always gets the price as its OverriddenPrice, while
                            // the product row is written only when its price differs.
                            if (combination != null)
                            {
                                combination.OverriddenPrice = price;
                                await _productAttributeService.UpdateProductAttributeCombinationAsync(combination);
                            }
                            else if (product.Price != price.Value)
                            {
                                product.Price = price.Value;
                                product.UpdatedOnUtc = DateTime.UtcNow;
                                await _productService.UpdateProductAsync(product);
                            }
                        }

                        await _logService.LogAsync(SquareLogType.InitialSync, SquareLogLevel.Information,
                            $"Linked Square variation {variation.Id} to Nop unit {catalogObject.ItemData?.Name}",
                            null, unit.ProductId, link.Sku);
                    }

                    // Every variation was linked, already linked, or skipped, so there is nothing
                    // to create for this item.
                    if (!unmatched.Any())
                    {
                        continue;
                    }

                    if (hasLinked)
                    {
                        // The unmatched variations are counted as skipped and logged, because a
                        // new product here would split one Square item across two nop products.
                        skipped += unmatched.Count;
                        await _logService.LogAsync(SquareLogType.InitialSync, SquareLogLevel.Warning,
                            $"{await GetResourceAsync("Enums.MelveVo.Plugin.Misc.SquarePOSSync.Domain.SquareLogType.InitialSync")}: skipped {catalogObject.ItemData?.Name} because {string.Join(", ", unmatched.Select(variation => variation.ItemVariationData?.Name ?? variation.Id))} has no SKU",
                            null, 0, catalogObject.Id);
                        continue;
                    }

                    // Each returned pair has a null combination for a unit at product level, which
                    // gives CombinationId 0.
                    var (newProduct, newUnits) = await _catalogBuilder.CreateProductAsync(catalogObject, unmatched,
                        settings.LocationId, settings.LocationCurrency, settings.PublishImportedProducts);
                    foreach (var (variation, combination) in newUnits)
                    {
                        var variationData = variation.ItemVariationData;
                        var price = SquareCatalogBuilder.GetPrice(variationData, settings.LocationId, settings.LocationCurrency);
                        var link = new SquareLink
                        {
                            ProductId = newProduct.Id,
                            CombinationId = combination?.Id ?? 0,
                            Sku = variationData?.Sku?.Trim(),
                            SquareItemId = variationData?.ItemId ?? catalogObject.Id,
                            SquareVariationId = variation.Id,
                            SquareItemVersion = catalogObject.Version.GetValueOrDefault(),
                            SquareVariationVersion = variation.Version.GetValueOrDefault(),
                            Active = true,
                            //hidden or untracked Square locations should not become Nop stock records
                            SyncStock = SquareLinkService.IsStockTracked(newProduct, combination) && SquareCatalogBuilder.IsTracked(variationData, settings.LocationId),
                            SyncPrice = price.HasValue,
                            SyncedPrice = price,
                            LastPriceSyncUtc = price.HasValue ? DateTime.UtcNow : null
                        };
                        await _linkService.InsertLinkAsync(link);
                        linkedVariations.Add(variation.Id);
                        // created counts units, not products; an item imported with three
                        // variations adds 3.
                        created++;
                    }

                    createdProducts.Add((newProduct, catalogObject));

                    var categoryId = SquareCatalogBuilder.GetFirstCategoryId(catalogObject.ItemData);
                    // A category is attached only when category import is on and the item's first
                    // category id is in the map fetched above.
                    if (settings.ImportCategories && !string.IsNullOrEmpty(categoryId) &&
                        categories.TryGetValue(categoryId, out var categoryName))
                        await _catalogBuilder.AddProductCategoryAsync(newProduct, await _catalogBuilder.EnsureCategoryAsync(categoryName));

                    await _logService.LogAsync(SquareLogType.InitialSync, SquareLogLevel.Information,
                        $"Imported Square item {catalogObject.Id} with {newUnits.Count} units",
                        null, newProduct.Id, newProduct.Sku);
                    // A product that was meant to be published but came back unpublished gets a
                    // warning entry.
                    if (settings.PublishImportedProducts && !newProduct.Published)
                        await _logService.LogAsync(SquareLogType.InitialSync, SquareLogLevel.Warning,
                            $"Created {catalogObject.ItemData?.Name} as an unpublished draft because one or more Square variations has no SKU",
                            null, newProduct.Id, newProduct.Sku);
                }
            }
            finally
            {
                // attach images not only on a clean finish but also when a chunk is rate limited/killed mid-way,
                // otherwise the next chunk's cursor moves past these catalog objects and their images never attach
                if (settings.ImportImages && createdProducts.Any())
                {
                    // Picture errors are logged and swallowed, so they never replace an exception
                    // already leaving the loop.
                    try
                    {
                        await ImportPicturesAsync(createdProducts);
                    }
                    catch (Exception exception)
                    {
                        await _logService.LogAsync(SquareLogType.InitialSync, SquareLogLevel.Warning,
                            $"Picture import failed: {exception.Message}", null, 0, null);
                    }
                }
            }

            //newly linked variations may still need their stock because Square does not persist counts at creation
            var pageLinks = await _linkService.GetActiveLinksByVariationIdsAsync(pageVariationIds);
            var pendingStock = pageLinks
                .Where(link => link.SyncStock && !link.SyncedQuantity.HasValue)
                .ToList();
            if (pendingStock.Any())
                await PullSquareStockCoreAsync(settings,
                    pendingStock.Select(link => link.SquareVariationId).ToList(), true, result);

            // The cursor moves forward only after the whole page succeeded; a missing next cursor
            // is stored as an empty string.
            state.InitialSyncCursor = response.Data?.Cursor ?? string.Empty;
            state.InitialSyncProcessed += processed;
            state.InitialSyncCreated += created;
            state.InitialSyncLinked += linked;
            state.InitialSyncSkipped += skipped;
            result.Processed += processed;
            // Linked and created units both count as successes; for example, 2 linked and 3
            // created add 5.
            result.Succeeded += created + linked;
            result.Skipped += skipped;
            return string.IsNullOrEmpty(response.Data?.Cursor);
        }
        #endregion
    }
}
