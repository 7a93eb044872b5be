/*
 * Reads Square's in-stock counts for a set of variations at the configured location and, after a
 * stock batch succeeds, reconciles each link's recorded quantities against them.
 * ReadSquareCountsAsync pages through the counts API per chunk of ids, and GetCountsByVariation
 * keeps the latest count per variation. ApplyBatchSuccessAsync uses that map to decide whether
 * Square drift is adopted into nopCommerce, updates each link, deletes its consumed change rows
 * and writes one summary log entry.
 */
using MelveVo.Plugin.Misc.SquarePOSSync.Api;
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;
using System.Globalization;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Services;

public partial class SquareSyncService
{
    #region Methods

    #region Stock

    protected async Task<IDictionary<string, int?>> ReadSquareCountsAsync(
        SquarePOSSyncSettings settings, IList<string> variationIds)
    {
        List<InventoryCount> counts = [];

        // Ids are deduplicated and then split, e.g. 12 distinct ids with a chunk size of 5 give
        // requests for 5, 5 and 2 ids, each paged by cursor.
        foreach (string[] chunk in variationIds.Distinct().Chunk(
            SquarePOSSyncDefaults.WebhookCountIdsPerRequest))
        {
            string? cursor = null;

            do
            {
                SquareResponse<BatchRetrieveInventoryCountsResponse> response =
                    await _httpClient.BatchRetrieveInventoryCountsAsync(
                        new BatchRetrieveInventoryCountsRequest
                        {
                            CatalogObjectIds = chunk.ToList(),
                            LocationIds = [settings.LocationId],
                            States = [SquarePOSSyncDefaults.StateInStock],
                            Cursor = cursor,
                            Limit = SquarePOSSyncDefaults.CountsPerRequest
                        });

                // Any failed page aborts the whole read, carrying the response details and its
                // OutcomeUnknown flag.
                if (!response.IsSuccess)
                {
                    throw new SquareSyncException(
                        "Square count fetch failed: " + response.Error,
                        response.FormatDetails(),
                        response.OutcomeUnknown);
                }

                counts.AddRange(response.Data?.Counts ?? []);
                cursor = response.Data?.Cursor;
            } while (!string.IsNullOrEmpty(cursor));
        }

        return GetCountsByVariation(settings, counts);
    }

    protected static IDictionary<string, int?> GetCountsByVariation(
        SquarePOSSyncSettings settings, IEnumerable<InventoryCount> counts)
    {
        // Filters on state and location again and drops counts without an object id; when a
        // variation has several counts, the latest CalculatedAt wins, and variations without any
        // count are absent from the map.
        return counts.Where(count => count.State == SquarePOSSyncDefaults.StateInStock &&
                count.LocationId == settings.LocationId &&
                !string.IsNullOrEmpty(count.CatalogObjectId))
            .GroupBy(count => count.CatalogObjectId!)
            .ToDictionary(group => group.Key, group =>
                SquareCatalogBuilder.ParseQuantity(group.OrderByDescending(count => count.CalculatedAt).First().Quantity));
    }

    protected async Task ApplyBatchSuccessAsync(
        SquarePOSSyncSettings settings,
        IList<(SquareLink Link, InventoryChange Change, bool IsPhysicalCount, int Quantity, List<SquareStockChange> Rows)> changes,
        IDictionary<string, int?> counts,
        bool eventPath, SquareRunResult result, string details)
    {
        List<string> lines = [];

        foreach ((SquareLink link, _, bool isPhysicalCount, int quantity, List<SquareStockChange> rows) in changes)
        {
            // A physical count sets the expected Square quantity outright, while an adjustment
            // adds to SyncedQuantity with an unknown baseline read as 0; e.g. synced 10 and an
            // adjustment of -3 give 7.
            int expected = isPhysicalCount ? quantity : (link.SyncedQuantity ?? 0) + quantity;
            counts.TryGetValue(link.SquareVariationId, out int? returned);
            (Product? product, ProductAttributeCombination? combination) = await GetLinkEntitiesAsync(link);
            string name = link.Sku ?? link.SquareVariationId;

            // Adjustments are signed, e.g. 3 shows as +3, -2 as -2 and 0 as 0.
            lines.Add(isPhysicalCount
                ? name + ": Square count " + quantity.ToString(CultureInfo.InvariantCulture)
                : $"{name}: {quantity:+#;-#;0}");

            if (returned.HasValue)
            {
                int difference = returned.Value - expected;
                // Drift counts only when the baseline is known; e.g. expected 7 with Square
                // returning 5 gives a difference of -2.
                bool adopted = difference != 0 && (isPhysicalCount || link.SyncedQuantity != null);

                // The difference reaches nopCommerce only off the event path, in
                // Square-to-nopCommerce mode, for an active link whose product exists; if that
                // fails, the baseline stays at expected.
                if (adopted &&
                    !eventPath &&
                    IsSquareToNop(settings) && link.Active && product != null)
                {
                    string? error = await ApplyNopDeltaAsync(
                        settings, product, combination, difference, "Square count drift");

                    lines.Add(error != null
                        ? $"{name}: {difference:+#;-#;0} adopted, Nop {error}"
                        : $"{name}: {difference:+#;-#;0} adopted");

                    link.SyncedQuantity = error == null ? returned.Value : expected;
                }
                else if (adopted && (eventPath || !IsSquareToNop(settings) || !link.Active))
                {
                    link.SyncedQuantity = expected;
                }
                else
                {
                    // Reached when there is no drift or no known baseline, and also for adopted
                    // drift on a link whose product is missing; Square's count becomes the
                    // baseline.
                    link.SyncedQuantity = returned.Value;
                }

                link.LastSquareQuantity = returned.Value;
            }
            else
            {
                // Without a returned count, physical counts and known baselines take the expected
                // value, while an unknown baseline stays unknown.
                if (isPhysicalCount || link.SyncedQuantity != null)
                {
                    link.SyncedQuantity = expected;
                    link.LastSquareQuantity = expected;
                }
            }

            link.LastNopQuantity = product == null
                ? link.LastNopQuantity
                : await GetCurrentAvailableQuantityAsync(product, combination);
            link.LastStockSyncUtc = DateTime.UtcNow;
            link.LastError = null;

            await _linkService.UpdateStockStateAsync(link);
            await _linkService.DeleteStockChangesAsync(rows);

            result.Processed++;
            result.Succeeded++;
        }

        // One log entry per batch, with product id and SKU attached only when the batch holds a
        // single change.
        await _logService.LogAsync(
            SquareLogType.Stock,
            SquareLogLevel.Information,
            $"{changes.Count} stock changes synced",
            string.Join(Environment.NewLine, lines) + Environment.NewLine + Environment.NewLine + details,
            changes.Count == 1 ? changes[0].Link.ProductId : 0,
            changes.Count == 1 ? changes[0].Link.Sku : null);
    }
    #endregion
    #endregion
}
