using MelveVo.Plugin.Misc.SquarePOSSync.Api;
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
        SquareSyncRunResult? runResult = null)
    {
        settings = settings ?? throw new ArgumentNullException(nameof(settings));
        ValidateRequiredSyncAccess(settings);

        var counters = new List<ExportCounters>();

        return await ExecuteLockedRunPassAsync(
            SquareSyncSourceTypes.ManualProductExport,
            settings,
            runResult,
            counters,
            async (settings, runResult) =>
            {
                var product = await _productService.GetProductByIdAsync(productId);
                if (product is null || product.Deleted)
                    return;

                counters.Add(await ExportProductsCoreAsync(
                    settings,
                    new List<Product> { product },
                    sku => SearchVariationsBySkuAsync(settings, sku),
                    CountNopUnitsBySkuAsync,
                    runResult,
                    GetManualExportScope(settings)));
            });
    }

    private async Task<int> CountNopUnitsBySkuAsync(string? sku)
    {
        if (string.IsNullOrWhiteSpace(sku))
            return 0;

        var normalizedSku = sku.Trim();
        var simpleId = (int)ProductType.SimpleProduct;

        var productCount = await _productRepository.Table.CountAsync(product =>
            !product.Deleted &&
            product.ProductTypeId == simpleId &&
            product.Sku == normalizedSku &&
            !_combinationRepository.Table.Any(combination => combination.ProductId == product.Id));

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

        return productCount + combinationCount;
    }
}
