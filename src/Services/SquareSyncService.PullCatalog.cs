/*
 * Keeps links in step with the Square catalog and supports catalog export. It pages through
 * variations changed since the last pull and updates versions, SKUs and, when Square is price
 * master, prices on links and products. It then saves the pull checkpoint. Helpers build a unique
 * manual-export scope, group export units per product, and upload a product picture under the
 * shared catalog write lock.
 */
using MelveVo.Plugin.Misc.SquarePOSSync.Api;
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using System;
using System.Globalization;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Services
{
    /// <summary>
    /// Orchestrates the synchronization between the nop catalog and the Square catalog.
    /// </summary>
    public partial class SquareSyncService
    {
        #region Utilities

        /// <summary>
        /// Pulls the Square item variations changed since <c>LastCatalogPullUtc</c> and updates the linked rows:
        /// deactivates links to deleted variations, mirrors version and SKU, applies the prices when Square is the
        /// price master, and finally logs a summary of the price changes applied.
        /// </summary>
        protected async Task PullSquareCatalogCoreAsync(SquarePOSSyncSettings settings, SquareRunResult result)
        {
            // cursor drives the paging loop. latestTime keeps the last LatestTime Square returned
            // and becomes the next pull checkpoint.
            string cursor = null, latestTime = null;
            var changesLog = new List<string>();
            var lastCatalogPullUtc = await _stateService.GetAsync<DateTime?>(SquarePOSSyncDefaults.State.LastCatalogPullUtc);

            do
            {
                var response = await _httpClient.SearchCatalogObjectsAsync(new SearchCatalogObjectsRequest
                {
                    Cursor = cursor,
                    ObjectTypes = new List<string> { SquarePOSSyncDefaults.ObjectTypeVariation },
                    IncludeDeletedObjects = true,
                    BeginTime = lastCatalogPullUtc.HasValue ? SquareHttpClient.ToRfc3339(lastCatalogPullUtc.Value) : null,
                    Limit = SquarePOSSyncDefaults.CountsPerRequest
                });

                if (!response.IsSuccess)
                {
                    // The rate-limit flag is set on the result before throwing, so the caller can
                    // see why the run stopped. No checkpoint is saved on this path.
                    if (response.RateLimited)
                        result.RateLimited = true;

                    throw new SquareSyncException("Search Catalog Objects failed: " + response.Error, response.FormatDetails(), response.OutcomeUnknown);
                }

                latestTime = response.Data?.LatestTime ?? latestTime;

                // Duplicate ids within a page keep only their first object.
                var variations = (response.Data?.Objects ?? new List<CatalogObject>())
                    .Where(item => item.Type == SquarePOSSyncDefaults.ObjectTypeVariation && !string.IsNullOrEmpty(item.Id))
                    .GroupBy(item => item.Id)
                    .ToDictionary(group => group.Key, group => group.First());

                var links = await _linkService.GetActiveLinksByVariationIdsAsync(variations.Keys.ToList());

                foreach (var link in links)
                {
                    // The link lookup is keyed by this page's variation ids, so each returned
                    // link's variation is expected in the dictionary.
                    var variation = variations[link.SquareVariationId];

                    if (variation.IsDeleted == true)
                    {
                        await DeactivateDeletedInSquareAsync(link);
                        continue;
                    }

                    var changed = false;

                    // SKU mirror (the nop SKU stays principal)
                    var sku = variation.ItemVariationData?.Sku?.Trim();
                    if (!string.IsNullOrEmpty(sku) && sku != link.Sku)
                    {
                        link.Sku = sku;
                        changed = true;
                    }

                    // Any version Square reports is copied and marks the link for a catalog-state
                    // write.
                    if (variation.Version.HasValue)
                    {
                        link.SquareVariationVersion = variation.Version.Value;
                        changed = true;
                    }

                    // Switch direction: Square is the price master
                    if (settings.PriceMaster == PriceMaster.Square && link.SyncPrice)
                    {
                        var squarePrice = SquareCatalogBuilder.GetPrice(variation.ItemVariationData, settings.LocationId, settings.LocationCurrency);
                        var currency = settings.LocationCurrency;

                        // A price is applied when the link has no synced price yet, or when both
                        // prices differ after ToMinorUnits conversion in the location currency.
                        if (squarePrice.HasValue && (
                            !link.SyncedPrice.HasValue ||
                            SquareCatalogBuilder.ToMinorUnits(squarePrice.Value, currency) != SquareCatalogBuilder.ToMinorUnits(link.SyncedPrice.Value, currency)))
                        {
                            var (product, combination) = await GetLinkEntitiesAsync(link);

                            if (product != null)
                            {
                                link.SyncedPrice = squarePrice;
                                link.PriceDirty = false;
                                link.LastPriceSyncUtc = DateTime.UtcNow;
                                await _linkService.UpdatePriceStateAsync(link);
                                // After the price state is saved, changed is reset, so
                                // UpdateCatalogStateAsync is not called for this link.
                                changed = false;

                                if (combination != null)
                                {
                                    // The entity is reloaded before writing the price; the already
                                    // loaded copy is used only when the reload finds nothing.
                                    combination = await _combinationRepository.GetByIdAsync(combination.Id) ?? combination;
                                    combination.OverriddenPrice = squarePrice;
                                    await _productAttributeService.UpdateProductAttributeCombinationAsync(combination);
                                }
                                else
                                {
                                    product = await _productRepository.GetByIdAsync(product.Id) ?? product;
                                    product.Price = squarePrice.Value;
                                    product.UpdatedOnUtc = DateTime.UtcNow;

                                    await _productService.UpdateProductAsync(product);
                                }

                                // Each entry reads like "SKU: 12.5000" followed by the currency
                                // code, falling back to the variation id when the link has no SKU.
                                changesLog.Add((link.Sku ?? link.SquareVariationId) + ": " + squarePrice.Value.ToString("N4", CultureInfo.InvariantCulture) + " " + settings.LocationCurrency);

                                result.Processed++;
                                result.Succeeded++;
                            }
                        }
                    }

                    if (changed)
                        await _linkService.UpdateCatalogStateAsync(link);
                }

                cursor = response.Data?.Cursor;
            }
            while (!string.IsNullOrEmpty(cursor));

            if (changesLog.Any())
            {
                await _logService.LogAsync(SquareLogType.ProductSynchronization, SquareLogLevel.Information, changesLog.Count + " price change(s) from Square",
                    string.Join(Environment.NewLine, changesLog));
            }

            // The checkpoint is saved only after every page succeeded. If Square gave no parsable
            // LatestTime, the current time is used instead.
            await _stateService.SetAsync(SquarePOSSyncDefaults.State.LastCatalogPullUtc, SquareHttpClient.ParseRfc3339(latestTime) ?? DateTime.UtcNow);
            await _stateService.SetAsync(SquarePOSSyncDefaults.State.LastCatalogCheckUtc, DateTime.UtcNow);
        }

        /// <summary>
        /// Builds a per-run manual-export scope from the location and the current instant.
        /// </summary>
        protected static string GetManualExportScope(SquarePOSSyncSettings settings)
        {
            // The current time in round-trip format makes every call's scope different, even for
            // the same location.
            return "Manual/" + settings.LocationId + "/" + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Adds an export unit to its product's bucket in the pending-create set, creating its bucket only if absent.
        /// </summary>
        protected static void AddToCreate(IDictionary<int, (Product Product, List<ExportUnit> Units)> toCreate, Product product, ExportUnit unit)
        {
            if (!toCreate.TryGetValue(product.Id, out var bucket))
            {
                bucket = (product, new List<ExportUnit>());
                toCreate[product.Id] = bucket;
            }

            // The tuple is copied out of the dictionary, but its list is shared by reference, so
            // the unit added here lands in the stored bucket.
            bucket.Units.Add(unit);
        }

        /// <summary>
        /// Uploads the product's first picture as a Square catalog image against the product's item, serialized by the catalog write lock.
        /// A failed upload is not fatal and is only logged.
        /// </summary>
        protected async Task<bool> UploadProductPictureAsync(Product product, string itemId)
        {
            try
            {
                var (bytes, fileName, mimeType) = await _catalogBuilder.GetFirstPictureAsync(product);

                // A product without a picture returns false without calling Square or logging.
                if (bytes == null)
                    return false;

                SquareResponse<CreateCatalogImageResponse> response;

                // Only the HTTP call runs under _catalogWriteLock. The finally releases it even
                // when the call throws, and the catch below then logs the exception.
                await _catalogWriteLock.WaitAsync();
                try
                {
                    response = await _httpClient.CreateCatalogImageAsync(new CreateCatalogImageRequest
                    {
                        IdempotencyKey = SquareHttpClient.NewIdempotencyKey(),
                        ObjectId = itemId,
                        IsPrimary = true,
                        Image = new CatalogObject
                        {
                            Type = SquarePOSSyncDefaults.ObjectTypeImage,
                            Id = "#image",
                            ImageData = new CatalogImage { Caption = CommonHelper.EnsureMaximumLength(product.Name, 255) }
                        }
                    }, bytes, fileName, mimeType);
                }
                finally
                {
                    _catalogWriteLock.Release();
                }

                if (!response.IsSuccess)
                    await _logService.LogAsync(SquareLogType.InitialSync, SquareLogLevel.Warning, "Picture upload failed: " + response.Error, response.FormatDetails(), product.Id, product.Sku);

                return response.IsSuccess;
            }
            catch (Exception ex)
            {
                await _logService.LogAsync(SquareLogType.InitialSync, SquareLogLevel.Warning, "Picture upload failed: " + ex.Message, null, product.Id, product.Sku);
                return false;
            }
        }

        #endregion
    }
}
