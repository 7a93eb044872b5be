/*
 * Runs the manual actions on a chosen set of Square links: unlinking, relinking, pushing or
 * pulling stock, pushing prices, and sending one product's item data to Square. Most actions run
 * inside RunManualAsync, which passes each one the settings and a SquareRunResult to fill in. The
 * two unlink methods take the shared _runLock themselves and return null when it is not free
 * within ManualRunWait. The stock actions first delete each link's unsent stock changes, then hand
 * off to the shared core helpers for the actual Square calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.SquarePOSSync.Api;
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;
using Nop.Core;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Services;

public partial class SquareSyncService
{
    /// <summary>
    /// Deletes every link row and returns how many were removed. It returns null when another run
    /// holds _runLock, so callers can tell "busy" apart from "nothing to delete" (0).
    /// </summary>
    public virtual async Task<int?> UnlinkAllAsync()
    {
        // Waits at most ManualRunWait for the lock; a timeout skips the release in finally,
        // because the lock was never taken.
        if (!await _runLock.WaitAsync(SquarePOSSyncDefaults.ManualRunWait))
            return null;

        try
        {
            var count = await _linkService.DeleteAllLinksAsync();
            await _logService.LogAsync(SquareLogType.Maintenance, SquareLogLevel.Warning, count + SquarePOSSyncDefaults.AllLinksRemovedLogSuffix);
            return count;
        }
        finally
        {
            // The lock is released on both success and exception, so a failed delete or log call
            // cannot block later runs.
            _runLock.Release();
        }
    }

    /// <summary>
    /// Replaces the queued stock changes of each active, stock-synced link with a fresh physical
    /// count, then flushes the queue in the same run.
    /// </summary>
    public virtual async Task<SquareRunResult> PushStockAsync(IList<SquareLink> links)
    {
        return await RunManualAsync(async (settings, result) =>
        {
            foreach (var link in links.Where(i => i.Active && i.SyncStock))
            {
                var (product, combination) = await GetLinkEntitiesAsync(link);
                // Links whose product can no longer be loaded are skipped silently and add nothing
                // to the result.
                if (product == null)
                    continue;

                // Unsent rows are deleted before the new count is enqueued, so the count becomes
                // the only pending change for the link.
                await _linkService.DeleteUnsentStockChangesByLinkAsync(link.Id);
                await EnqueuePhysicalCountAsync(link, product, combination);
            }

            // eventPath is false, so the flush treats this as a manual run rather than an
            // event-triggered one.
            await FlushStockQueueCoreAsync(settings, eventPath: false, result);
        });
    }

    /// <summary>
    /// Takes Square's stock as the absolute value for the selected active, stock-synced links,
    /// after discarding their unsent local changes.
    /// </summary>
    public virtual async Task<SquareRunResult> PullStockAsync(IList<SquareLink> links)
    {
        return await RunManualAsync(async (settings, result) =>
        {
            var stockLinks = links.Where(link => link.Active && link.SyncStock).ToList();

            foreach (var link in stockLinks)
                await _linkService.DeleteUnsentStockChangesByLinkAsync(link.Id);

            // Square is called only when at least one link qualifies; an empty selection returns
            // an empty result.
            if (stockLinks.Any())
                await PullSquareStockCoreAsync(settings, stockLinks.Select(link => link.SquareVariationId).ToList(), absolute: true, result);
        });
    }

    public virtual async Task<SquareRunResult> PushPriceAsync(IList<SquareLink> links)
    {
        return await RunManualAsync(async (settings, result) =>
        {
            await PushPricesCoreAsync(settings, links, result);
        });
    }

    /// <summary>
    /// Writes the product's name, HTML description, tax flag and, optionally, its first category
    /// onto every Square item linked to it. It then stores the returned item versions and can
    /// upload the product picture.
    /// </summary>
    public virtual async Task<SquareRunResult> SendProductDataAsync(int productId)
    {
        return await RunManualAsync(async (settings, result) =>
        {
            var product = await _productService.GetProductByIdAsync(productId);
            // Several variations can share one item, so item ids are made distinct; inactive links
            // and links without an item id are left out.
            var itemIds = (await _linkService.GetLinksByProductAsync(productId))
            .Where(link => link.Active && !string.IsNullOrEmpty(link.SquareItemId))
            .Select(link => link.SquareItemId)
            .Distinct()
            .ToList();
            // A missing product or no linked items ends the run with all counts still at zero.
            if (product == null || !itemIds.Any())
                return;

            // Items are read back first so the upsert sends Square's current objects with only the
            // fields changed below.
            var retrieved = await _httpClient.BatchRetrieveCatalogObjectsAsync(itemIds, false);
            if (!retrieved.IsSuccess)
                throw new SquareSyncException(SquarePOSSyncDefaults.SquareSendDeniedErrorMessage + retrieved.Error, retrieved.FormatDetails(), retrieved.OutcomeUnknown);

            // Only live item objects with ItemData are kept. If all were deleted or missing in
            // Square, the action fails instead of reporting success with nothing sent.
            var items = (retrieved.Data?.Objects ?? new List<CatalogObject>()).Where(item => item.Type == SquarePOSSyncDefaults.ObjectTypeItem && item.IsDeleted != true && item.ItemData != null).ToList();
            if (!items.Any())
                throw new SquareSyncException(SquarePOSSyncDefaults.NothingToSendOnSquareErrorMessage);

            string? categoryId = null;
            // When the category cannot be resolved, categoryId stays null and the items keep their
            // existing categories.
            if (settings.ExportCategories)
            {
                var categoryName = await _catalogBuilder.GetFirstCategoryNameAsync(product);
                if (!string.IsNullOrEmpty(categoryName))
                    (await EnsureSquareCategoriesAsync(new List<string> { categoryName })).TryGetValue(categoryName, out categoryId);
            }

            foreach (var item in items)
            {
                // The trimmed name is cut to MaxNameLength. The plain-text description fields are
                // cleared so only DescriptionHtml carries the text.
                item.ItemData!.Name = CommonHelper.EnsureMaximumLength(product.Name?.Trim(), SquarePOSSyncDefaults.MaxNameLength);
                item.ItemData.DescriptionHtml = _catalogBuilder.GetDescriptionHtml(product);
                item.ItemData.Description = null;
                item.ItemData.DescriptionPlaintext = null;
                item.ItemData.IsTaxable = !product.IsTaxExempt;

                // The category is set both as the item's category list and as its reporting
                // category, and the single CategoryId field is cleared.
                if (!string.IsNullOrEmpty(categoryId))
                {
                    item.ItemData.Categories = new List<CatalogObjectCategory> { new() { Id = categoryId } };
                    item.ItemData.ReportingCategory = new CatalogObjectCategory { Id = categoryId };
                    item.ItemData.CategoryId = null;
                }
            }

            // Counts are per item. For example, two linked items give Processed 2, and either
            // Succeeded 2 or Failed 2, since the upsert succeeds or fails as a whole.
            var response = await UpsertCatalogObjectsAsync(items);
            result.Processed += items.Count;
            // On failure the error is recorded and logged, and the method returns before link
            // versions or pictures are touched.
            if (!response.IsSuccess)
            {
                result.Failed += items.Count;
                result.Errors.Add(response.Error);
                await _logService.LogAsync(SquareLogType.InitialSync, SquareLogLevel.Error, SquarePOSSyncDefaults.ProductDataSendFailedLogPrefix + response.Error, response.FormatDetails(), product.Id, product.Sku);
                return;
            }

            result.Succeeded += items.Count;
            // Maps each returned object id to its new version so links can be matched by
            // SquareItemId below.
            var versions = (response.Data?.Objects ?? new List<CatalogObject>())
            .Where(item => !string.IsNullOrEmpty(item.Id))
            .ToDictionary(item => item.Id!, item => item.Version);

            // Links are read again here. Each active link whose item came back with a version gets
            // that version stored; other links keep theirs.
            var links = await _linkService.GetLinksByProductAsync(productId);
            foreach (var link in links.Where(link => link.Active))
            {
                if (versions.TryGetValue(link.SquareItemId ?? string.Empty, out var version) && version.HasValue)
                {
                    link.SquareItemVersion = version.Value;
                    await _linkService.UpdateCatalogStateAsync(link);
                }
            }

            await _logService.LogAsync(SquareLogType.InitialSync, SquareLogLevel.Success, SquarePOSSyncDefaults.ProductDataSentLogMessage, response.FormatDetails(), product.Id, product.Sku);

            // Pictures are uploaded after the data is saved, one per item.
            // UploadProductPictureAsync only logs failures, so they do not change the result
            // counts.
            if (settings.ExportImages)
            {
                foreach (var item in items)
                    await UploadProductPictureAsync(product, item.Id!);
            }
        });
    }

    /// <summary>
    /// Deactivates the given links without deleting them and returns how many were active. It
    /// returns null when _runLock is busy.
    /// </summary>
    public virtual async Task<int?> UnlinkAsync(IList<SquareLink> links)
    {
        if (!await _runLock.WaitAsync(SquarePOSSyncDefaults.ManualRunWait))
            return null;

        try
        {
            var count = 0;
            // Links that are already inactive are neither changed, logged nor counted.
            foreach (var link in links.Where(link => link.Active))
            {
                link.Active = false;
                link.PriceDirty = false;
                await _linkService.UpdateLinkStateAsync(link);
                await _linkService.DeleteUnsentStockChangesByLinkAsync(link.Id);
                await _logService.LogAsync(SquareLogType.Maintenance, SquareLogLevel.Warning, SquarePOSSyncDefaults.UnlinkedVariationLogPrefix + link.SquareVariationId + SquarePOSSyncDefaults.VariationLogSuffix, null, link.ProductId, link.Sku);
                count += 1;
            }

            return count;
        }
        finally
        {
            _runLock.Release();
        }
    }

    /// <summary>
    /// Reactivates inactive links whose Square variation still exists, and deletes those whose
    /// variation is gone.
    /// </summary>
    public virtual async Task<SquareRunResult> RelinkAsync(IList<SquareLink> links)
    {
        return await RunManualAsync(async (settings, result) =>
        {
            // Links without a variation id cannot be checked in Square, so they are ignored and
            // not counted.
            var inactive = links.Where(link => !link.Active && !string.IsNullOrEmpty(link.SquareVariationId)).ToList();
            if (!inactive.Any())
                return;

            var response = await _httpClient.BatchRetrieveCatalogObjectsAsync(inactive.Select(link => link.SquareVariationId!).ToList(), includeRelatedObjects: false);
            if (!response.IsSuccess)
                throw new SquareSyncException(SquarePOSSyncDefaults.SquareRelinkDeniedErrorMessage + response.Error, response.FormatDetails(), response.OutcomeUnknown);

            // Ordinal comparison matches Square ids exactly. Objects marked deleted are left out,
            // so their links are treated as missing.
            var existing = (response.Data?.Objects ?? new List<CatalogObject>())
            .Where(item => item.IsDeleted != true && !string.IsNullOrEmpty(item.Id))
            .Select(item => item.Id!)
            .ToHashSet(StringComparer.Ordinal);

            var relinked = new List<SquareLink>();
            foreach (var link in inactive)
            {
                result.Processed += 1;

                // A missing or deleted variation removes the link row entirely; it counts as
                // Skipped, not Failed.
                if (!existing.Contains(link.SquareVariationId!))
                {
                    await _linkService.DeleteLinkAsync(link);
                    result.Skipped += 1;
                    await _logService.LogAsync(SquareLogType.Maintenance, SquareLogLevel.Warning, SquarePOSSyncDefaults.StaleRelinkMissingLogPrefix + link.SquareVariationId + SquarePOSSyncDefaults.StaleRelinkMissingLogSuffix, null, link.ProductId, link.Sku);
                }
                else
                {
                    link.Active = true;
                    link.LastError = null;
                    // A price push is queued only when nopCommerce is price master and the link
                    // syncs price. Price attempts restart at zero so earlier failures do not count
                    // against the relinked link.
                    link.PriceDirty = settings.PriceMaster == PriceMaster.NopCommerce && link.SyncPrice;
                    link.PriceAttempts = 0;
                    await _linkService.UpdateLinkStateAsync(link);
                    result.Succeeded += 1;
                    relinked.Add(link);
                    await _logService.LogAsync(SquareLogType.Maintenance, SquareLogLevel.Success, SquarePOSSyncDefaults.RelinkedVariationLogPrefix + link.SquareVariationId + SquarePOSSyncDefaults.VariationLogSuffix, null, link.ProductId, link.Sku);
                }
            }

            // Stock is pulled only for relinked stock links when the sync direction is Square to
            // nop. The pull is relative and fills a separate result, so this run's counts reflect
            // only the relink decisions.
            var stockIds = relinked.Where(link => link.SyncStock).Select(link => link.SquareVariationId).ToList();
            if (stockIds.Any() && IsSquareToNop(settings))
                await PullSquareStockCoreAsync(settings, stockIds, absolute: false, new SquareRunResult());
        });
    }
}
