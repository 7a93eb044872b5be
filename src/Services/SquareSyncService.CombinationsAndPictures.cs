/*
 * Two helpers of the sync service. The first gathers the SKU keys that belong to products flagged
 * as having too many attribute combinations. The second attaches each imported product's first
 * Square image as a nopCommerce picture. The SKU helper reads combination SKUs straight from the
 * combination repository. The picture helper fetches image objects from Square in batches, then
 * downloads and stores each image, logging and skipping failures so one bad image or batch does
 * not stop the rest.
 */
using System.Globalization;
using MelveVo.Plugin.Misc.SquarePOSSync.Api;
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;
using MelveVo.Plugin.Misc.SquarePOSSync.Models;
using Nop.Core;
using Nop.Core.Domain.Catalog;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Services;

/// <summary>
/// Orchestrates high-level Square synchronisation flows.
/// </summary>
public partial class SquareSyncService
{
    /// <summary>
    /// Returns the SKU keys of every flagged unit plus the keys of all attribute combinations of
    /// the flagged products. For example, flagged product 7 with SKU A and combinations A-RED and
    /// A-BLUE gives the keys of A, A-RED and A-BLUE.
    /// </summary>
    private async Task<ISet<string>> GetTooManyCombinationSkuKeysAsync(IEnumerable<NopUnitInfo> units)
    {
        var unitList = units.Where(unit => unit.TooManyCombinations).ToList();
        var oversizedSkus = unitList
            .Where(unit => !string.IsNullOrEmpty(unit.Sku))
            .Select(unit => SquareCatalogBuilder.GetSkuKey(unit.Sku))
            .ToHashSet(StringComparer.Ordinal);

        // With no flagged unit, the repository query is skipped and an empty set is returned.
        if (!unitList.Any())
            return oversizedSkus;

        // Distinct ids keep the query's id list short. Combinations with a null or empty SKU are
        // filtered out in the database.
        var productIds = unitList.Select(unit => unit.ProductId).Distinct().ToArray();
        var skusWithCombination = await _combinationRepository.Table
            .Where(pac =>
                productIds.Contains(pac.ProductId) &&
                pac.Sku != null &&
                pac.Sku != string.Empty)
            .Select(pac => pac.Sku)
            .ToListAsync();

        foreach (var sku in skusWithCombination)
        {
            // Combination SKUs are passed through GetSkuKey like unit SKUs, and an empty key is
            // not added.
            var key = SquareCatalogBuilder.GetSkuKey(sku);
            if (!string.IsNullOrEmpty(key))
                oversizedSkus.Add(key);
        }

        return oversizedSkus;
    }

    private async Task ImportPicturesAsync(IList<(Product Product, CatalogObject Entry)> products)
    {
        // Only the first image id of each Square item is used. Items that share an image id cause
        // one retrieval but separate downloads and pictures.
        var imageIds = products
            .Select(entry => entry.Entry.ItemData?.ImageIds?.FirstOrDefault())
            .Where(id => !string.IsNullOrEmpty(id))
            .Distinct()
            .ToList();

        if (!imageIds.Any())
            return;

        var imageObjects = new Dictionary<string, CatalogObject>(StringComparer.Ordinal);
        var unreadImageIds = new HashSet<string>(StringComparer.Ordinal);

        // Chunk splits the ids into batches of at most RetrieveIdsPerRequest, with the last batch
        // holding the remainder. Related objects are not requested.
        foreach (var batch in imageIds.Chunk(SquarePOSSyncDefaults.RetrieveIdsPerRequest))
        {
            var batchResponse = await _httpClient.BatchRetrieveCatalogObjectsAsync(batch.ToList(), includeRelatedObjects: false);

            // A failed batch is logged and its ids are remembered so the affected products can be
            // reported below. The remaining batches still run.
            if (!batchResponse.IsSuccess)
            {
                unreadImageIds.UnionWith(batch);
                await _logService.LogAsync(
                    SquareLogType.InitialSync,
                    SquareLogLevel.Warning,
                    $"Failed to retrieve Square image objects for progress images: {batchResponse.Error}",
                    batchResponse.FormatDetails());
                continue;
            }

            // A missing object list counts as empty, and objects without an id are ignored.
            foreach (var imageObject in batchResponse.Data?.Objects ?? [])
            {
                if (!string.IsNullOrEmpty(imageObject.Id))
                    imageObjects[imageObject.Id] = imageObject;
            }
        }

        // Products whose image id was in a failed batch are reported together in one Information
        // entry that names each product id and name.
        var productsWithMissingImageData = products
            .Where(entry =>
            {
                var imageId = entry.Entry.ItemData?.ImageIds?.FirstOrDefault();

                return !string.IsNullOrEmpty(imageId) &&
                    unreadImageIds.Contains(imageId);
            })
            .ToList();

        if (productsWithMissingImageData.Any())
        {
            await _logService.LogAsync(
                SquareLogType.InitialSync,
                SquareLogLevel.Information,
                $"{productsWithMissingImageData.Count} Square products." +
                string.Join("; ", productsWithMissingImageData.Select(entry =>
                    $"Product {entry.Product.Id.ToString(CultureInfo.InvariantCulture)}: {entry.Product.Name}")),
                null);
        }

        foreach (var (product, entry) in products)
        {
            var imageId = entry.ItemData?.ImageIds?.FirstOrDefault();
            // A product gets no picture when it has no image id, its image object was not
            // retrieved, or that object has no URL.
            if (string.IsNullOrEmpty(imageId) || !imageObjects.TryGetValue(imageId, out var imageObject) ||
                string.IsNullOrEmpty(imageObject.ImageData?.Url))
                continue;

            try
            {
                var (data, mimeType, error) = await _httpClient.DownloadAsync(imageObject.ImageData.Url);

                // A null payload means the download failed. The returned error text is logged
                // against the product, and the loop moves on to the next product.
                if (data == null)
                {
                    await _logService.LogAsync(
                        SquareLogType.InitialSync,
                        SquareLogLevel.Warning,
                        $"Failed to download Square progress image: {error}",
                        imageObject.ImageData.Url,
                        product.Id,
                        product.Sku);

                    continue;
                }

                await _catalogBuilder.InsertProductPictureAsync(product, data, mimeType, imageObject.ImageData.Url);
            }
            catch (Exception exception)
            {
                await _logService.LogAsync(
                    SquareLogType.InitialSync,
                    SquareLogLevel.Warning,
                    $"Failed to download Square progress image: {exception.Message}",
                    imageObject.ImageData.Url,
                    product.Id,
                    product.Sku);
            }
        }
    }
}
