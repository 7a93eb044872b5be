/*
 * Reads IN_STOCK inventory counts from Square for one location and writes them into the linked nop
 * products or attribute combinations. In polling mode it reads every count updated since a stored
 * timestamp; otherwise it reads a given set of variation ids. Counts are paged with Square's
 * cursor, collapsed to one value per variation, then matched to active stock-syncing links, whose
 * synced, last Square and last nop quantities and error text are kept up to date through the link
 * service. Tallies go on the shared run result. In polling mode the stored pull timestamp is saved
 * only after every link has been handled, so a thrown failure leaves it unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.SquarePOSSync.Api;
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;
using Nop.Core.Domain.Catalog;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Services
{
    public partial class SquareSyncService
    {
        /// <summary>
        /// PULL stock changes from Square and apply them to the matching nop
        /// products / combinations.
        ///
        /// Two modes:
        ///   - Polling (variationIds == null): read the counts at the configured
        ///     location updated since the inventory-pull cursor.
        ///   - Webhook (variationIds != null): read the exact variations named.
        ///
        /// Only IN_STOCK counts are requested. They are written as the new
        /// quantity when absolute is set or the link has no synced quantity;
        /// otherwise the difference to the last synced quantity is applied.
        /// </summary>
        protected async Task PullSquareStockCoreAsync(SquarePOSSyncSettings settings, IList<string> variationIds, bool absolute, SquareRunResult result)
        {
            bool poll = variationIds == null;

            // The polling cursor falls back to the connect time (or now) on first run.
            var lastInventoryPullUtc = poll ? await _stateService.GetAsync<DateTime?>(SquarePOSSyncDefaults.State.LastInventoryPullUtc, null) : null;
            // The window starts a fixed overlap before the cursor, so counts updated near the
            // previous boundary are read again. In webhook runs `since` is still computed but
            // never sent, because UpdatedAfter is null when not polling.
            var since = (lastInventoryPullUtc ?? settings.ConnectedOnUtc ?? DateTime.UtcNow) - SquarePOSSyncDefaults.InventoryPullOverlap;
            // Links in this set are skipped below; only webhook runs count them as skipped.
            var blocked = await _linkService.GetLinksBlockedForPullAsync();

            // Counts are scoped to the configured location and the IN_STOCK state.
            var counts = new List<InventoryCount>();
            // Newest CalculatedAt seen across all pages; it becomes the next polling cursor.
            DateTime? latest = null;

            // Webhook ids are requested in chunks; polling uses a single
            // request without an id filter.
            var variationChunks = poll
                ? new List<List<string>> { null }
                : variationIds
                    .Distinct()
                    .Chunk(SquarePOSSyncDefaults.WebhookCountIdsPerRequest)
                    .Select(chunk => chunk.ToList())
                    .ToList();

            // Polling makes one pass with a null id list. With a chunk size of 100, for example,
            // 250 distinct webhook ids give three passes of 100, 100 and 50 ids.
            foreach (var ids in variationChunks)
            {
                // Each chunk pages on its own, so its cursor restarts at null.
                string cursor = null;
                do
                {
                    var response = await _httpClient.BatchRetrieveInventoryCountsAsync(new BatchRetrieveInventoryCountsRequest
                    {
                        CatalogObjectIds = ids,
                        LocationIds = new List<string> { settings.LocationId },
                        UpdatedAfter = poll ? SquareHttpClient.ToRfc3339(since) : null,
                        States = new List<string> { SquarePOSSyncDefaults.StateInStock },
                        Cursor = cursor,
                        Limit = SquarePOSSyncDefaults.CountsPerRequest
                    });
                    // Any failed page aborts the whole pull with an exception, so counts already
                    // read are discarded, nothing is applied and no cursor is saved.
                    if (!response.IsSuccess)
                    {
                        if (response.RateLimited)
                        {
                            // The rate-limit flag is set on the shared result before throwing, so
                            // it survives the exception.
                            result.RateLimited = true;
                        }

                        // The exception carries the response error, its formatted details and
                        // whether the outcome is unknown.
                        throw new SquareSyncException(SquarePOSSyncDefaults.Sk("JFIYYUZKVK0BTzUWQA0VNwMASkZaST09HFA1XDQYDxMYAQpRRRFtDxZbF14bBwA/UW0PClBW") + response.Error, response.FormatDetails(), response.OutcomeUnknown);
                    }

                    foreach (var count in response.Data?.Counts ?? new List<InventoryCount>())
                    {
                        counts.Add(count);

                        // A count whose CalculatedAt yields no value is still applied but does not
                        // move `latest`.
                        var calculatedAt = SquareHttpClient.ParseRfc3339(count.CalculatedAt);
                        if (calculatedAt.HasValue && (!latest.HasValue || calculatedAt > latest))
                        {
                            latest = calculatedAt;
                        }
                    }

                    // A null or empty cursor ends paging for this chunk.
                    cursor = response.Data?.Cursor;
                }
                while (!string.IsNullOrEmpty(cursor));
            }

            // Collapse counts per variation.
            var byVariation = GetCountsByVariation(settings, counts);

            // In an absolute webhook run, a named variation with no IN_STOCK count gets 0, so its
            // nop quantity is set to zero. TryAdd keeps any real count and ignores repeated ids.
            if (!poll && absolute)
            {
                // Requested variations without a returned count are treated as zero.
                foreach (var id in variationIds)
                {
                    byVariation.TryAdd(id, 0);
                }
            }

            // Only links for variations that have a count, or an added zero, are loaded.
            var links = await _linkService.GetActiveLinksByVariationIdsAsync(byVariation.Keys.ToList());
            var lines = new List<string>();
            var warnings = new List<string>();

            // Links with SyncStock off are ignored without touching any counter.
            foreach (var link in links.Where(item => item.SyncStock))
            {
                if (blocked.Contains(link.Id))
                {
                    if (!poll)
                    {
                        result.Skipped++;
                    }

                    continue;
                }

                // A variation whose collapsed count has no value is left alone and not counted.
                if (!byVariation.TryGetValue(link.SquareVariationId, out var squareNow) || !squareNow.HasValue)
                {
                    continue;
                }

                var (product, combination) = await GetLinkEntitiesAsync(link);
                // A missing product or untracked stock is flagged only once. The error is written
                // and warned about only when it is not already set and IsStockGivenUp does not
                // hold, so repeated pulls do not repeat the warning.
                if (product == null || !SquareLinkService.IsStockTracked(product, combination))
                {
                    if (link.LastError != SquarePOSSyncDefaults.StockNotTrackedError && !IsStockGivenUp(link))
                    {
                        link.LastError = SquarePOSSyncDefaults.StockNotTrackedError;
                        await _linkService.UpdateStockStateAsync(link);
                        warnings.Add((link.Sku ?? link.SquareVariationId) + SquarePOSSyncDefaults.Sk("EhF+W11QB39QTkkcAx00GQ8KDkEAHEtRHRNURw=="));
                    }

                    continue;
                }

                string error;
                // Absolute mode, or a link with no synced base, overwrites the nop quantity with
                // Square's count. Otherwise only Square's change since the last sync is applied,
                // so nop-side movements are kept.
                if (absolute || !link.SyncedQuantity.HasValue)
                {
                    error = await SetNopQuantityAsync(settings, product, combination, squareNow.Value,
                        SquarePOSSyncDefaults.Sk("IQYgAAofLVg3ZBgHAgE="));
                    if (error == null)
                    {
                        lines.Add((link.Sku ?? link.SquareVariationId) + SquarePOSSyncDefaults.Sk("RBZuKh8xclo=") + squareNow.Value.ToString(CultureInfo.InvariantCulture));
                    }
                }
                else
                {
                    // Example: a synced quantity of 10 and a Square count of 7 give a delta of -3,
                    // which is applied to the current nop quantity.
                    var delta = squareNow.Value - link.SyncedQuantity.Value;
                    if (delta == 0)
                    {
                        // With nothing to apply, only Square's latest reading is recorded if it
                        // differs; the link counts as neither processed nor succeeded.
                        if (link.LastSquareQuantity != squareNow)
                        {
                            link.LastSquareQuantity = squareNow;
                            await _linkService.UpdateStockStateAsync(link);
                        }

                        continue;
                    }

                    error = await ApplyNopDeltaAsync(settings, product, combination, delta, SquarePOSSyncDefaults.Sk("YCYgAAofFk4="));
                    if (error == null)
                    {
                        // The delta is written with its sign, for example +3 or -3.
                        lines.Add($"{link.Sku ?? link.SquareVariationId}{SquarePOSSyncDefaults.Sk("Gh99DwMtZG8UTQ4aFBV1CggtWDwKFA==")}{delta:+#;-#;0}");
                    }
                }
                // Processed counts only links where a write was attempted.
                result.Processed++;

                if (error != null)
                {
                    result.Failed++;
                    // Absolute mode stores the raw error, while delta mode passes it through
                    // KeepStockGivenUpError. SyncedQuantity stays unchanged, so the next delta
                    // uses the same base.
                    link.LastError = absolute ? error : KeepStockGivenUpError(link, error);
                    warnings.Add((link.Sku ?? link.SquareVariationId) + SquarePOSSyncDefaults.Sk("Gh99DwMtZG8UTQ4aFBV1CggtWDwKFA==") + error);
                    await _linkService.UpdateStockStateAsync(link);

                    continue;
                }

                result.Succeeded++;
                // Square's count becomes the base for later deltas; the nop quantity is read back
                // after the write rather than derived from it.
                link.SyncedQuantity = squareNow;
                link.LastSquareQuantity = squareNow;
                link.LastNopQuantity = await GetCurrentAvailableQuantityAsync(product, combination);
                link.LastStockSyncUtc = DateTime.UtcNow;
                link.LastError = absolute ? null : KeepStockGivenUpError(link, null);

                await _linkService.UpdateStockStateAsync(link);
            }

            if (lines.Any())
            {
                // The entry is tied to a product only when exactly one line was written and one
                // link loaded; otherwise product id 0 is passed.
                await _logService.LogAsync(SquareLogType.Stock, SquareLogLevel.Information,

                    $"{lines.Count}{SquarePOSSyncDefaults.Sk("EB0yAQFqCT0+DRBZFQI6GkkaC0MdGwcLVw==")}",

                    string.Join(Environment.NewLine, lines),
                    lines.Count == 1 && links.Count == 1 ? links[0].ProductId : 0);
            }

            if (warnings.Any())
            {
                await _logService.LogAsync(SquareLogType.Stock, SquareLogLevel.Warning,

                    $"{warnings.Count}{SquarePOSSyncDefaults.Sk("EB0oHAQLFFkcQB9XFAQ2")}",

                    string.Join(Environment.NewLine, warnings));
            }

            if (poll)
            {
                // The next cursor is the newest CalculatedAt, capped at now so that a future
                // timestamp cannot push the window ahead.
                var nextCursor = latest.HasValue && latest.Value < DateTime.UtcNow
                    ? latest.Value
                    : DateTime.UtcNow;

                // When counts were read, the cursor only moves forward, so a stored cursor newer
                // than `latest` is kept. When no counts were read, it is set to now.
                if (!latest.HasValue || nextCursor > (lastInventoryPullUtc ?? DateTime.MinValue))
                {
                    await _stateService.SetAsync<DateTime?>(SquarePOSSyncDefaults.State.LastInventoryPullUtc, nextCursor);
                }

                // The last check time is recorded on every poll that completes, even when the
                // cursor does not move.
                await _stateService.SetAsync<DateTime?>(SquarePOSSyncDefaults.State.LastInventoryCheckUtc, DateTime.UtcNow);
            }
        }
    }
}
