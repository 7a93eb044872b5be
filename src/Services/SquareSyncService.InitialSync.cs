using System.Globalization;
using MelveVo.Plugin.Misc.SquarePOSSync.Api;
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;
using Nop.Core.Domain.Catalog;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Services;

public partial class SquareSyncService
{
    #region Methods

    /// <summary>
    /// Processes a single batch of the initial sync, advancing the batch cursor. Returns true when the
    /// last batch was processed and the initial sync is complete. The batch counters are added to total when given.
    /// </summary>
    protected async Task<bool> ExportChunkCoreAsync(SquarePOSSyncSettings settings, SquareInitialSyncState state, SquareRunResult result, ExportCounters total = null)
    {
        var simpleId = (int)ProductType.SimpleProduct;
        var lastId = state.InitialSyncLastProductId;
        var onlyPublished = settings.ExportOnlyPublished;

        var products = await _productRepository.Table
            .Where(p => !p.Deleted && p.ProductTypeId == simpleId && (!onlyPublished || p.Published) && p.Id > lastId)
            .OrderBy(p => p.Id)
            .Take(SquarePOSSyncDefaults.ExportProductsPerRun)
            .ToListAsync();

        if (products.Any())
        {
            var snapshot = await GetSquareSnapshotAsync(settings);

            var nopSkus = GetNopUnitsBySku(await ReadNopUnitsAsync(false));
            var runId = $"initial:{(state.InitialSyncStartedUtc ?? DateTime.MinValue).Ticks.ToString(CultureInfo.InvariantCulture)}";

            var counters = await PushCatalogAsync(products, settings: settings, findBySku: sku =>
                {
                    var found = new List<(CatalogObject Item, CatalogObject ItemVariation)>();

                    foreach (var item in snapshot.Items.Values)
                    {
                        if (item.ItemData?.Variations == null)
                            continue;

                        foreach (var variation in item.ItemData.Variations)
                        {
                            if (string.Equals(variation.ItemVariationData?.Sku, sku, StringComparison.OrdinalIgnoreCase) || string.Equals(variation.CustomAttributeValues?.GetValueOrDefault(SquarePOSSyncDefaults.ProductSkuCustomAttributeName)?.StringValue, sku, StringComparison.OrdinalIgnoreCase))
                                found.Add((item, variation));
                        }
                    }

                    return Task.FromResult<IList<(CatalogObject Item, CatalogObject ItemVariation)>>(found);

                },
                countNopSku: sku => Task.FromResult(nopSkus.TryGetValue(SquareCatalogBuilder.GetSkuKey(sku), out var units) ? units.Count : 0),
                result: result, idempotencyScope: runId);
            total?.Add(counters);

            result.Processed += counters.Processed;
            result.Succeeded += counters.Created + counters.Linked;
            result.Failed += counters.Failed;
            result.Skipped += counters.Skipped;

            state.InitialSyncCreated += counters.Created;
            state.InitialSyncLinked += counters.Linked;

            if (counters.RetryFromProductId.HasValue)
            {
                state.InitialSyncLastProductId = counters.RetryFromProductId.Value - 1;
                state.InitialSyncProcessed += counters.Created + counters.Linked;
                state.InitialSyncRetries++;

                if (state.InitialSyncRetries >= SquarePOSSyncDefaults.MaxInitialSyncRetries)
                    throw new SquareSyncException($"The Square rate-limit retry budget was exhausted restarting the initial sync at product {counters.RetryFromProductId.Value} ({state.InitialSyncRetries} retries). The run was stopped before finishing everything — try again later.", null, false);

                return false;
            }

            state.InitialSyncRetries = 0;
            state.InitialSyncLastProductId = products.Last().Id;
            state.InitialSyncProcessed += counters.Processed;
            state.InitialSyncSkipped += counters.Skipped + counters.Failed;

            return products.Count < SquarePOSSyncDefaults.ExportProductsPerRun;
        }

        return true;
    }

    /// <summary>
    /// Executes a single initial-sync batch and returns its counters together with the remaining count
    /// of products not yet exported.
    /// </summary>
    public virtual async Task<(SquareRunResult Result, ExportCounters Counters, int Left)> ExportNewProductsAsync()
    {
        var counters = new ExportCounters();
        var left = 0;

        var result = await RunManualAsync(async (settings, runResult) =>
        {
            var state = await LoadInitialSyncStateAsync();

            if (state.InitialSyncStatus == InitialSyncStatus.Done)
                return;

            if (await ExportChunkCoreAsync(settings, state, runResult, counters))
            {
                state.InitialSyncStatus = InitialSyncStatus.Done;
                state.InitialSyncFinishedUtc = DateTime.UtcNow;
            }
            await SaveInitialSyncStateAsync(state);

            left = Math.Max(0, await CountExportableUnitsAsync(settings) - state.InitialSyncProcessed);
        });

        return (result, counters, left);
    }

    /// <summary>
    /// Executes the export for a single product outside the scheduled batch.
    /// </summary>
    public virtual async Task<(SquareRunResult Result, ExportCounters Counters)> ExportProductAsync(int productId)
    {
        var counters = new ExportCounters();

        var result = await RunManualAsync(async (settings, runResult) =>
        {
            await ExportProductsAsync(settings, new[] { productId }, counters, runResult);
        });

        return (result, counters);
    }

    /// <summary>
    /// Counts the nopCommerce units the initial export goes through; a product with too many combinations
    /// is left out, as the export skips it.
    /// </summary>
    protected async Task<int> CountExportableUnitsAsync(SquarePOSSyncSettings settings)
    {
        return (await ReadNopUnitsAsync(settings.ExportOnlyPublished)).Count(unit => !unit.TooManyCombinations);
    }

    /// <summary>
    /// Exports the given products: each unit is linked to the one Square variation with its SKU, or created
    /// in Square. The counters of the export are added to counters.
    /// </summary>
    protected async Task ExportProductsAsync(SquarePOSSyncSettings settings, int[] productIds, ExportCounters counters, SquareRunResult result)
    {
        var products = (await _productService.GetProductsByIdsAsync(productIds)).Where(product => !product.Deleted).ToList();
        if (!products.Any())
            return;

        counters.Add(await PushCatalogAsync(products, CountNopUnitsBySkuAsync, sku => SearchVariationsBySkuAsync(settings, sku),
            settings, GetManualExportScope(settings), result));
    }

    #endregion
}
