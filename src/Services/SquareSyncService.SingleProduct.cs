/*
 * Exports one Nop product to Square under the shared run lock, after a license check. The public
 * entry checks the connection settings, then runs a pass that loads the product and sends it to
 * PushCatalogAsync with a Square SKU search and a local SKU counter. The export counters the pass
 * collects are summed into the run result once RunLockedAsync returns. CountNopUnitsBySkuAsync
 * counts the non-deleted simple products and attribute combinations that carry a given SKU.
 */
using MelveVo.Plugin.Misc.SquarePOSSync.Api;
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;
using Nop.Core.Domain.Catalog;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Services;

public partial class SquareSyncService
{
    /// <summary>
    /// Runs the single-product Nop product to Square export pass.
    /// </summary>
    public async Task<SquareRunResult> ExecuteSingleProductManualExportAsync(
        SquarePOSSyncSettings settings,
        int productId,
        SquareRunResult? runResult = null)
    {
        settings = settings ?? throw new ArgumentNullException(nameof(settings));
        ValidateRequiredSyncAccess(settings);

        // The pass lambda adds to this same list, and ExecuteLockedRunPassAsync reads it after the
        // pass, so the same instance must go to both.
        var counters = new List<ExportCounters>();

        return await ExecuteLockedRunPassAsync(
            SquareLogType.InitialSync,
            settings,
            runResult,
            counters,
            async (settings, runResult) =>
            {
                var product = await _productService.GetProductByIdAsync(productId);
                // A missing or deleted product ends the pass with no counters, so the result
                // totals stay unchanged.
                if (product is null || product.Deleted)
                    return;

                counters.Add(await PushCatalogAsync(
                    settings: settings,
                    products: new List<Product> { product },
                    findBySku: sku => SearchVariationsBySkuAsync(settings, sku),
                    countNopSku: CountNopUnitsBySkuAsync,
                    result: runResult,
                    idempotencyScope: GetManualExportScope(settings)));
            });
    }

    /// <summary>
    /// Throws when the settings lack the access token, location or tested connection that a sync needs.
    /// </summary>
    protected static void ValidateRequiredSyncAccess(SquarePOSSyncSettings settings)
    {
        if (!HasConnection(settings))
            throw new SquareSyncException("Square is not connected: enter the access token and location, then test the connection.");
    }

    /// <summary>
    /// Runs one pass with the given settings under the run lock (RunLockedAsync); a failure is logged
    /// under the source. The export counters the pass collects are added to the run result.
    /// </summary>
    protected async Task<SquareRunResult> ExecuteLockedRunPassAsync(SquareLogType source, SquarePOSSyncSettings settings,
        SquareRunResult? runResult, IList<ExportCounters> counters, Func<SquarePOSSyncSettings, SquareRunResult, Task> pass)
    {
        var result = runResult ?? new SquareRunResult();

        // The license is checked before the lock is taken; on failure the pass never runs and the
        // result carries only the license error.
        var licenseError = await CheckLicenseAsync();
        if (licenseError != null)
        {
            result.Errors.Add(string.Format(await GetResourceAsync("Square.License.Invalid"), licenseError));
            return result;
        }

        await RunLockedAsync(source, " run pass failed: ", settings, result, pass);

        foreach (var counter in counters)
        {
            result.Processed += counter.Processed;
            // Created and linked items both count as succeeded; for example, 2 created and 1
            // linked add 3.
            result.Succeeded += counter.Created + counter.Linked;
            result.Failed += counter.Failed;
            result.Skipped += counter.Skipped;
        }

        return result;
    }

    private async Task<int> CountNopUnitsBySkuAsync(string? sku)
    {
        if (string.IsNullOrWhiteSpace(sku))
            return 0;

        // The SKU is trimmed before comparing, so " ABC " is looked up as "ABC".
        var normalizedSku = sku.Trim();
        var simpleId = (int)ProductType.SimpleProduct;

        // A product that has any attribute combination is left out here, because its units are
        // counted from its combinations below.
        var productCount = await _productRepository.Table.CountAsync(product =>
            !product.Deleted &&
            product.ProductTypeId == simpleId &&
            product.Sku == normalizedSku &&
            !_combinationRepository.Table.Any(combination => combination.ProductId == product.Id));

        // A combination counts only when its parent product is simple and not deleted, and the
        // match is on the combination's own SKU.
        var combinationCount = await _combinationRepository.Table
            .Join(_productRepository.Table,
                combination => combination.ProductId,
                product => product.Id,
                (combination, product) => new
                {
                    combination,
                    product
                })
            .Where(join => !join.product.Deleted &&
                join.product.ProductTypeId == simpleId &&
                join.combination.Sku == normalizedSku)
            .Select(join => join.combination.Id)
            .CountAsync();

        // For example, one plain product and two combinations with SKU "X" give 1 + 2 = 3.
        return productCount + combinationCount;
    }
}
