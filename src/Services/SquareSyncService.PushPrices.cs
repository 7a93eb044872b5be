/*
 * Pushes the current nop price of linked variations to Square. Active links that sync price are
 * handled in fixed-size groups: each group's variations are retrieved, their location price is
 * set, and they are upserted together. A success records the synced price and version. A version
 * conflict is retried once with freshly retrieved objects, and other failures may be split into
 * halves recursively from one shared request budget. Links that still fail get their attempt
 * counter and error updated.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using MelveVo.Plugin.Misc.SquarePOSSync.Api;
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Logging;
using Nop.Services.Messages;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Services;

public partial class SquareSyncService
{
    /// <summary>
    /// splitBudget is shared by reference across the recursive calls, so all halves draw from one
    /// total; callers normally omit it and get a fresh budget.
    /// </summary>
    protected async Task PushPricesCoreAsync(SquarePOSSyncSettings settings,
        IList<SquareLink> links, SquareRunResult result, StrongBox<int> splitBudget = null)
    {
        splitBudget ??= new StrongBox<int>(SquarePOSSyncDefaults.MaxPriceSplitRequests);

        foreach (var group in links
            .Where(link => link.Active && link.SyncPrice)
            .Chunk(SquarePOSSyncDefaults.RetrieveIdsPerRequest))
        {
            var chunkLinks = group.ToList();
            // Exactly one conflict retry is allowed per group; recursive halves each get their
            // own.
            var retryConflict = true;

            // The loop repeats only for the conflict retry, because every other path either breaks
            // or leaves chunkLinks empty.
            while (chunkLinks.Any())
            {
                var retrieveResponse = await _httpClient.BatchRetrieveCatalogObjectsAsync(
                    chunkLinks.Select(link => link.SquareVariationId).ToList(), false);

                // A failed retrieve throws and stops all remaining groups, unlike a failed upsert,
                // which is recorded per link.
                if (!retrieveResponse.IsSuccess)
                {
                    if (retrieveResponse.RateLimited)
                        result.RateLimited = true;
                    throw new SquareSyncException(
                        $"Cannot retrieve Square catalog objects: {retrieveResponse.Error}",
                        retrieveResponse.FormatDetails(), retrieveResponse.OutcomeUnknown);
                }

                var objects = retrieveResponse.Data?.Objects ?? new List<CatalogObject>();
                // Only variation objects are indexed, and a repeated id keeps its first object.
                var variations = objects
                    .Where(item => item.Type == SquarePOSSyncDefaults.ObjectTypeVariation)
                    .GroupBy(item => item.Id)
                    .ToDictionary(group => group.Key, group => group.First());

                var toSend = new List<(SquareLink Link, CatalogObject Variation, decimal Price)>();

                foreach (var link in chunkLinks)
                {
                    // A variation that is missing from the response, marked deleted or has no
                    // variation data is treated as deleted in Square, and its link is deactivated.
                    if (!variations.TryGetValue(link.SquareVariationId, out var variation) ||
                        variation.IsDeleted == true || variation.ItemVariationData == null)
                    {
                        await DeactivateDeletedInSquareAsync(link);
                        result.Skipped++;
                        continue;
                    }

                    var (product, combination) = await GetLinkEntitiesAsync(link);
                    if (product == null)
                    {
                        result.Skipped++;
                        continue;
                    }

                    var price = await _linkService.GetLinkPriceAsync(product, combination);

                    // The retrieved object is changed in place, so the upsert carries the version
                    // that was just retrieved.
                    SquareCatalogBuilder.SetPrice(variation.ItemVariationData, settings.LocationId,
                        price, settings.LocationCurrency);

                    toSend.Add((link, variation, price));
                }

                // chunkLinks is cleared so the loop ends unless the conflict retry refills it.
                chunkLinks = new List<SquareLink>();

                if (!toSend.Any())
                    break;

                var response = await UpsertCatalogObjectsAsync(toSend.Select(item => item.Variation).ToList());

                if (response.IsSuccess)
                {
                    var versions = response.Data?.Objects?
                        .Where(item => !string.IsNullOrEmpty(item.Id))
                        .GroupBy(item => item.Id)
                        .ToDictionary(group => group.Key, group => group.First().Version);

                    foreach (var entry in toSend)
                    {
                        var link = entry.Link;
                        var price = entry.Price;

                        var (product, combination) = await GetLinkEntitiesAsync(link);
                        // The price is read again after the upsert. If it changed in the meantime,
                        // PriceDirty stays set: for example, sending 9.99 while the price is now
                        // 10.49 leaves the link dirty.
                        var priceNow = product == null
                            ? price
                            : await _linkService.GetLinkPriceAsync(product, combination);

                        link.SyncedPrice = price;
                        link.SquareVariationVersion =
                            versions?.GetValueOrDefault(link.SquareVariationId) ?? link.SquareVariationVersion;
                        link.PriceDirty = priceNow != price;
                        link.PriceAttempts = 0;
                        link.LastPriceSyncUtc = DateTime.UtcNow;
                        link.LastError = KeepStockGivenUpError(link, null);

                        await _linkService.UpdatePriceStateAsync(link);
                    }

                    result.Processed += toSend.Count;
                    result.Succeeded += toSend.Count;
                    await _logService.LogAsync(SquareLogType.Price, SquareLogLevel.Information,
                        $"{toSend.Count} prices pushed to Square.",
                        string.Join(Environment.NewLine,
                            toSend.Select(item =>
                                $"{item.Link.Sku ?? item.Link.SquareVariationId} = {item.Price.ToString(CultureInfo.InvariantCulture)} {settings.LocationCurrency}")),
                        toSend.Count == 1 ? toSend[0].Link.ProductId : 0,
                        toSend.Count == 1 ? toSend[0].Link.Sku : null);
                    break;
                }

                // Conflict-corrected retry before any fatal handling or batch splitting.
                if (response.VersionConflict && retryConflict)
                {
                    retryConflict = false;
                    // The retry retrieves again, which picks up Square's newer versions, and
                    // recomputes the prices.
                    chunkLinks = toSend.Select(item => item.Link).ToList();
                    continue;
                }

                // Splitting is used only for failures with a known outcome and costs two from the
                // budget per split. Example: 8 links split into 4 and 4, and each half may split
                // again while the budget lasts.
                if (!response.OutcomeUnknown && !response.ReauthorizationRequired &&
                    toSend.Count > 1 && splitBudget.Value >= 2)
                {
                    splitBudget.Value -= 2;
                    var half = toSend.Count / 2;

                    await PushPricesCoreAsync(settings,
                        toSend.Take(half).Select(item => item.Link).ToList(), result, splitBudget);
                    await PushPricesCoreAsync(settings,
                        toSend.Skip(half).Select(item => item.Link).ToList(), result, splitBudget);
                    break;
                }

                foreach (var entry in toSend)
                {
                    var link = entry.Link;

                    // An indeterminate write may already have applied server-side.
                    if (!response.OutcomeUnknown)
                        link.PriceAttempts++;
                    // The error text goes through KeepStockGivenUpError here as well, as it does
                    // on success.
                    link.LastError = KeepStockGivenUpError(link, response.Error);

                    // Once the attempt limit is reached the link is no longer dirty, so it stops
                    // being retried and keeps the error for review.
                    if (link.PriceAttempts >= SquarePOSSyncDefaults.MaxPriceAttempts)
                    {
                        link.PriceDirty = false;
                        link.LastError = KeepStockGivenUpError(link,
                            $"Price push failed {SquarePOSSyncDefaults.MaxPriceAttempts} times, leaving the link flagged for manual review: {response.Error}");
                    }

                    await _linkService.UpdatePriceStateAsync(link);
                }

                if (response.RateLimited)
                    result.RateLimited = true;
                result.Processed += toSend.Count;
                result.Failed += toSend.Count;
                await _logService.LogAsync(SquareLogType.Price, SquareLogLevel.Warning,
                    $"{toSend.Count} prices failed to push to Square: {response.Error}",
                    response.FormatDetails(),
                    toSend.Count == 1 ? toSend[0].Link.ProductId : 0,
                    toSend.Count == 1 ? toSend[0].Link.Sku : null);
                break;
            }
        }
    }
}
