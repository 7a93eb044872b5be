using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MelveVo.Plugin.Misc.SquarePOSSync.Api;
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;
using Nop.Core.Domain.Catalog;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Services;

public partial class SquareSyncService
{
    protected async Task<IList<(CatalogObject Item, CatalogObject Variation)>> SearchVariationsBySkuAsync(SquarePOSSyncSettings settings, string sku)
    {
        var skuKey = SquareCatalogBuilder.GetSkuKey(sku);
        var matches = new List<(CatalogObject Item, CatalogObject Variation)>();

        // Index items from a variation-only search first. Asking the same search for related ITEM
        // objects can make Square reject the request even though exact variation SKU search works.
        var items = new Dictionary<string, CatalogObject>(StringComparer.Ordinal);
        var variations = new List<CatalogObject>();

        string cursor = null;
        var pages = 0;

        do
        {
            var response = await _httpClient.SearchCatalogObjectsAsync(new SearchCatalogObjectsRequest
            {
                Cursor = cursor,
                ObjectTypes = new List<string> { SquarePOSSyncDefaults.ObjectTypeVariation },
                IncludeRelatedObjects = true,
                Query = new CatalogQuery
                {
                    ExactQuery = new CatalogQueryExact
                    {
                        AttributeName = "sku",
                        AttributeValue = sku.Trim()
                    }
                },
                Limit = 100
            });

            if (!response.IsSuccess)
                throw new SquareSyncException("Square catalog search failed for SKU " + sku + ": " + response.Error, response.FormatDetails(), response.OutcomeUnknown);

            foreach (var item in response.Data?.RelatedObjects ?? new List<CatalogObject>())
            {
                if (item.Type == SquarePOSSyncDefaults.ObjectTypeItem && !string.IsNullOrEmpty(item.Id))
                    items.TryAdd(item.Id, item);
            }

            variations.AddRange(response.Data?.Objects ?? new List<CatalogObject>());

            cursor = response.Data?.Cursor;
            pages++;
        }
        while (!string.IsNullOrEmpty(cursor) && pages < 100);

        foreach (var variation in variations)
        {
            if (variation.IsDeleted == true)
                continue;

            if (SquareCatalogBuilder.GetSkuKey(variation.ItemVariationData?.Sku) != skuKey)
                continue;

            if (!SquareCatalogBuilder.IsPresentAt(variation, settings.LocationId))
                continue;

            items.TryGetValue(variation.ItemVariationData?.ItemId ?? string.Empty, out var item);

            if (item != null && (item.IsDeleted == true || !SquareCatalogBuilder.IsPresentAt(item, settings.LocationId)))
                continue;

            matches.Add((item, variation));
        }

        return matches;
    }

    /// <summary>
    /// Groups the units that have attributes and a SKU (and not too many combinations) by their SKU key.
    /// </summary>
    protected static IDictionary<string, List<NopUnitInfo>> GetNopUnitsBySku(IEnumerable<NopUnitInfo> units)
    {
        return units
            .Where(u => !u.TooManyCombinations && u.HasAttributes && !string.IsNullOrEmpty(u.Sku))
            .GroupBy(u => SquareCatalogBuilder.GetSkuKey(u.Sku))
            .ToDictionary(g => g.Key, g => g.ToList());
    }

    protected async Task<(Product Product, ProductAttributeCombination Combination)> GetLinkEntitiesAsync(SquareLink link)
    {
        var product = await _productService.GetProductByIdAsync(link.ProductId);

        if (product == null || product.Deleted)
            return (null, null);

        var combination = link.CombinationId > 0 ? await _productAttributeService.GetProductAttributeCombinationByIdAsync(link.CombinationId) : null;

        if (link.CombinationId > 0 && combination == null)
            return (null, null);

        return (product, combination);
    }

    protected async Task<string> ApplyNopDeltaAsync(SquarePOSSyncSettings settings, Product product, ProductAttributeCombination combination, int delta, string reason)
    {
        if (delta == 0)
            return null;

        if (!SquareLinkService.IsStockTracked(product, combination))
            return "Inventory is not tracked for this product.";

        var message = SquarePOSSyncDefaults.HistoryMessagePrefix + ". " + (delta > 0 ? "Delivery. " : string.Empty) + delta.ToString(CultureInfo.InvariantCulture) + ". " + reason;

        // Attribute-tracked units are adjusted through their combination's attributes; single-warehouse
        // products through nop's own inventory adjustment.
        if (combination != null)
        {
            await _productService.AdjustInventoryAsync(product, delta, combination.AttributesXml, message);
            return null;
        }

        if (!product.UseMultipleWarehouses)
        {
            await _productService.AdjustInventoryAsync(product, delta, string.Empty, message);
            return null;
        }

        // Multi-warehouse: adjust one warehouse's inventory record directly and record the history entry.
        var records = await _productService.GetAllProductWarehouseInventoryRecordsAsync(product.Id);

        // The configured warehouse, else nop's own default for the product, else any record.
        var row = (settings.WarehouseId > 0 ? records.FirstOrDefault(item => item.WarehouseId == settings.WarehouseId) : null) ?? records.FirstOrDefault(item => item.WarehouseId == product.WarehouseId) ?? records.FirstOrDefault();

        if (row == null)
            return "No warehouse inventory record exists for this product.";

        row.StockQuantity += delta;

        await _productService.UpdateProductWarehouseInventoryAsync(row);
        await _productService.AddStockQuantityHistoryEntryAsync(product, delta, row.StockQuantity, row.WarehouseId, message);

        return null;
    }

    /// <summary>
    /// Nop's current quantity for a unit, with the combination row read fresh from the database.
    /// </summary>
    protected async Task<int?> GetCurrentAvailableQuantityAsync(Product product, ProductAttributeCombination combination)
    {
        if (combination != null)
        {
            combination = await _combinationRepository.GetByIdAsync(combination.Id, getCacheKey: null, includeDeleted: true) ?? combination;
        }

        return await _linkService.GetAvailableQuantityAsync(product, combination);
    }

    /// <summary>
    /// Moves one unit to an absolute Square count by applying the difference.
    /// </summary>
    protected async Task<string> SetNopQuantityAsync(SquarePOSSyncSettings settings, Product product, ProductAttributeCombination combination, int quantity, string reason)
    {
        var current = await _linkService.GetAvailableQuantityAsync(product, combination);

        if (current == null)
            return "The Square quantity could not be applied while nop inventory is not being tracked.";

        return await ApplyNopDeltaAsync(settings, product, combination, quantity - current.Value, reason);
    }

    /// <summary>
    /// Deactivates the mapping of a variation that was deleted in Square and drops its unsent stock
    /// changes. The nop product is not deleted.
    /// </summary>
    protected async Task DeactivateDeletedInSquareAsync(SquareLink link)
    {
        // The caller may hold a stale link, so the stored one is read again first.
        var freshLink = await _linkService.GetLinkByIdAsync(link.Id);

        if (freshLink == null || !freshLink.Active)
            return;

        link.Active = freshLink.Active = false;
        link.PriceDirty = freshLink.PriceDirty = false;
        link.LastError = freshLink.LastError = "The variation was deleted in Square.";

        await _linkService.UpdateLinkAsync(freshLink);
        await _linkService.DeleteUnsentStockChangesByLinkAsync(link.Id);

        await _logService.LogAsync(SquareLogType.Maintenance, SquareLogLevel.Warning, "Square variation " + link.SquareVariationId + " was deleted in Square; the nop product was not deleted. The mapping is deactivated and shown as 'Found in Square' on the product's Square sync tab.", null, link.ProductId, link.Sku ?? link.SquareVariationId);
    }

    /// <summary>
    /// Queues an adjustment only when nop's current count differs from the count Square is
    /// expected to hold after the pending changes.
    /// </summary>
    protected async Task<bool> EnqueueForLinkCoreAsync(SquareLink link, Product product, ProductAttributeCombination combination, IList<SquareStockChange> pending)
    {
        if (IsStockGivenUp(link))
            return false;

        var current = await _linkService.GetAvailableQuantityAsync(product, combination);

        if (current == null)
            return false;

        // No last confirmation and nothing queued means nobody ever told Square what this unit
        // holds, so an adjustment would be relative to an unknown count.
        if (!link.SyncedQuantity.HasValue && !pending.Any())
            return false;

        var expected = SquareLinkService.GetExpectedQuantity(link, pending, current.Value);

        if (current.Value == expected)
            return false;

        var change = new SquareStockChange
        {
            LinkId = link.Id,
            ChangeType = StockChangeType.Adjustment,
            Quantity = current.Value - expected
        };

        await _linkService.InsertStockChangeAsync(change);
        pending.Add(change);

        return true;
    }

    /// <summary>
    /// Whether the link's last error carries the stock-given-up marker.
    /// </summary>
    protected static bool IsStockGivenUp(SquareLink link)
    {
        return link.LastError?.StartsWith(SquarePOSSyncDefaults.StockGivenUpErrorPrefix, StringComparison.Ordinal) ?? false;
    }

    /// <summary>
    /// Keeps the link's stock-given-up error if it has one; otherwise returns the given error.
    /// </summary>
    protected static string KeepStockGivenUpError(SquareLink link, string error)
    {
        return IsStockGivenUp(link) ? link.LastError : error;
    }

    /// <summary>
    /// Queues a physical count to nop's current count (never below zero).
    /// </summary>
    protected async Task<bool> EnqueuePhysicalCountAsync(SquareLink link, Product product, ProductAttributeCombination combination)
    {
        var current = await _linkService.GetAvailableQuantityAsync(product, combination);

        if (current == null)
            return false;

        await _linkService.InsertStockChangeAsync(new SquareStockChange
        {
            LinkId = link.Id,
            ChangeType = StockChangeType.PhysicalCount,
            Quantity = Math.Max(current.Value, 0)
        });

        return true;
    }

    /// <summary>
    /// Builds one Square inventory change from a link's queued rows: a physical count (the last one
    /// plus the adjustments queued after it) if any row is a count, else the summed adjustment.
    /// </summary>
    protected static (InventoryChange Change, bool IsPhysicalCount, int Quantity) BuildInventoryChange(SquarePOSSyncSettings settings, SquareLink link, IList<SquareStockChange> rows, DateTime occurredAt)
    {
        var referenceId = "stock-change-" + rows.First().Id.ToString(CultureInfo.InvariantCulture);
        var occurred = SquareHttpClient.ToRfc3339(occurredAt);
        var physical = rows.LastOrDefault(row => row.ChangeType == StockChangeType.PhysicalCount);

        if (physical != null)
        {
            var count = Math.Max(physical.Quantity + rows.Where(row => row.Id > physical.Id && row.ChangeType == StockChangeType.Adjustment).Sum(row => row.Quantity), 0);

            return (new InventoryChange
            {
                Type = SquarePOSSyncDefaults.ChangeTypePhysicalCount,
                PhysicalCount = new InventoryPhysicalCount
                {
                    ReferenceId = referenceId,
                    CatalogObjectId = link.SquareVariationId,
                    State = SquarePOSSyncDefaults.StateInStock,
                    LocationId = settings.LocationId,
                    Quantity = SquareCatalogBuilder.FormatQuantity(count),
                    OccurredAt = occurred
                }
            }, true, count);
        }

        var delta = rows.Sum(row => row.Quantity);

        if (delta == 0)
            return (null, false, 0);

        return (new InventoryChange
        {
            Type = SquarePOSSyncDefaults.ChangeTypeAdjustment,
            Adjustment = new InventoryAdjustment
            {
                ReferenceId = referenceId,
                CatalogObjectId = link.SquareVariationId,
                FromLocationId = settings.LocationId,
                ToLocationId = settings.LocationId,
                FromState = delta < 0 ? SquarePOSSyncDefaults.StateInStock : SquarePOSSyncDefaults.StateNone,
                ToState = delta < 0 ? SquarePOSSyncDefaults.StateSold : SquarePOSSyncDefaults.StateInStock,
                Quantity = SquareCatalogBuilder.FormatQuantity(Math.Abs(delta)),
                OccurredAt = occurred
            }
        }, false, delta);
    }
}
