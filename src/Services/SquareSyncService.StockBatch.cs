using MelveVo.Plugin.Misc.SquarePOSSync.Api;
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Services;

public partial class SquareSyncService
{
    #region Methods

    /// <summary>
    /// Sends one batch of inventory count changes for the given link rows;
    /// all rows must share one idempotency key, so the caller must not mix batch groups
    /// </summary>
    /// <param name="settings">Synchronization settings</param>
    /// <param name="rows">Pending stock-change rows sharing one idempotency key</param>
    /// <param name="links">Links mapped by link id</param>
    /// <param name="eventPath">True when called from a store stock-change event (one direct send)</param>
    /// <param name="resend">True when re-sending an earlier batch</param>
    /// <param name="result">Accumulates processed and failed counts</param>
    protected async Task SendStockBatchAsync(SquarePOSSyncSettings settings,
        IList<SquareStockChange> rows, IDictionary<int, SquareLink> links, bool eventPath,
        bool resend, SquareRunResult result)
    {
        var batchKey = rows.First().BatchKey!;

        var occurredAt = rows.Min(row => row.SentOnUtc) ?? DateTime.UtcNow;

        //build one change per link; rows of unknown links or without a change are removed
        var changes = new List<(SquareLink link, InventoryChange change, bool isPhysicalCount, int quantity, List<SquareStockChange> linkRows)>();
        var stranded = new List<SquareStockChange>();
        foreach (var group in rows.GroupBy(row => row.LinkId).OrderBy(group => group.Min(row => row.Id)))
        {
            var linkRows = group.OrderBy(row => row.Id).ToList();

            if (!links.TryGetValue(group.Key, out var link))
            {
                stranded.AddRange(linkRows);

                continue;
            }

            var (change, isPhysicalCount, quantity) = BuildInventoryChange(settings, link, linkRows, occurredAt);

            if (change == null)
            {
                stranded.AddRange(linkRows);

                continue;
            }

            changes.Add((link, change, isPhysicalCount, quantity, linkRows));
        }

        await _linkService.DeleteStockChangesAsync(stranded);

        if (!changes.Any())
            return;

        var response = await _httpClient.BatchChangeInventoryAsync(new BatchChangeInventoryRequest
        {
            IdempotencyKey = batchKey,
            Changes = changes.Select(item => item.change).ToList(),
            IgnoreUnchangedCounts = true
        }, eventPath ? SquarePOSSyncDefaults.EventRequestTimeout : null,
            eventPath ? 1 : 0);

        var keyReused = !response.IsSuccess && response.Errors.Any(error => error.Code == SquarePOSSyncDefaults.IdempotencyKeyReusedCode);

        //a reused-key conflict means the identical batch was applied under an earlier attempt
        if (response.IsSuccess || keyReused)
        {
            var counts = resend || keyReused
                ? await ReadSquareCountsAsync(settings, changes.Select(item => item.link.SquareVariationId).ToList())
                : GetCountsByVariation(settings, response.Data?.Counts ?? []);

            if (keyReused)
            {
                await _logService.LogAsync(SquareLogType.Stock, SquareLogLevel.Information,
                    $"Event batch key {batchKey} was already applied by an earlier attempt; recovered its counts for {changes.Count} changed variations.",
                    response.FormatDetails());
            }

            await ApplyBatchSuccessAsync(settings, changes, counts, eventPath, result, response.FormatDetails());

            return;
        }

        //a split payload gets fresh keys so that a failing variation cannot key-poison the others
        if (!response.OutcomeUnknown && !eventPath && changes.Count > 1)
        {
            foreach (var group in changes)
            {
                var linkRows = group.linkRows;

                //the key always travels on the stock rows
                var resplitKey = SquareHttpClient.NewIdempotencyKey();

                foreach (var row in linkRows)
                    row.BatchKey = resplitKey;

                await _linkService.UpdateStockChangesAsync(linkRows);

                await SendStockBatchAsync(settings, linkRows, links, false, false, result);
            }

            return;
        }

        var allRows = changes.SelectMany(item => item.linkRows).ToList();

        var givenUpLinkIds = new HashSet<int>();

        foreach (var row in allRows)
        {
            if (!eventPath || response.OutcomeUnknown)
            {
                row.Attempts++;
            }

            row.LastError = response.Error;

            if (!response.OutcomeUnknown)
            {
                row.BatchKey = null;
                row.SentOnUtc = null;

                if (row.Attempts >= SquarePOSSyncDefaults.MaxStockAttempts)
                    givenUpLinkIds.Add(row.LinkId);
            }
        }

        //the given-up rows are deleted rather than merely flagged
        var abandoned = allRows.Where(row => givenUpLinkIds.Contains(row.LinkId)).ToList();

        await _linkService.UpdateStockChangesAsync(allRows.Except(abandoned).ToList());
        await _linkService.DeleteStockChangesAsync(abandoned);

        foreach (var (link, _, _, _, _) in changes)
        {
            link.LastError = givenUpLinkIds.Contains(link.Id)
                ? $"{SquarePOSSyncDefaults.StockGivenUpErrorPrefix} {SquarePOSSyncDefaults.MaxStockAttempts} times: {response.Error}"
                : KeepStockGivenUpError(link, response.Error);

            await _linkService.UpdateStockStateAsync(link);
        }

        result.Processed += changes.Count;
        result.Failed += changes.Count;

        if (response.RateLimited)
            result.RateLimited = true;

        if (response.OutcomeUnknown)
            result.OutcomeUnknown = true;

        await _logService.LogAsync(SquareLogType.Stock,
            allRows.Any(row => givenUpLinkIds.Contains(row.LinkId)) || !eventPath
                ? SquareLogLevel.Warning : SquareLogLevel.Information,
            $"{changes.Count} variations in the Square inventory batch{(eventPath || response.OutcomeUnknown ? " (deferred to the polling path)" : "")}: {response.Error}",
            response.FormatDetails(),
            changes.Count == 1 ? changes[0].link.ProductId : 0,
            changes.Count == 1 ? changes[0].link.Sku : null);
    }

    #endregion
}
