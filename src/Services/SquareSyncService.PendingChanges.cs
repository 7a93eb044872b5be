/*
 * Gathers the queued stock changes that are ready to send to Square. It splits them into rows
 * blocked by their link's state, rows to batch now, and rows whose link is still waiting on
 * resolution. Each group is reduced to one coalesced change per link, and null means nothing is
 * queued at all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.SquarePOSSync.Api;
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;
using MelveVo.Plugin.Misc.SquarePOSSync.Models;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Services;

public partial class SquareSyncService
{
    /// <summary>
    /// With eventLinkId set, only that link's rows are loaded, ordered by id. Otherwise every
    /// unsynced row is loaded.
    /// </summary>
    private async Task<SquarePendingChanges?> LoadPendingChangesAsync(int? eventLinkId)
    {
        async Task<IList<SquareStockChange>> GetPendingRowsAsync()
        {
            return eventLinkId.HasValue
                ? (await _linkService.GetStockChangesByLinksAsync(new List<int> { eventLinkId.Value })).OrderBy(row => row.Id).ToList()
                : await _linkService.GetUnsyncedStockChangesAsync();
        }

        var allRows = await GetPendingRowsAsync();
        if (allRows.Count == 0)
            return null;

        var links = (await _linkService.SearchLinksAsync()).ToDictionary(link => link.Id);
        // Only rows not yet in a batch are judged. A row is blocked when its link is missing,
        // inactive, not stock-synced or has no variation id. A given-up link blocks only its
        // adjustments, so its physical counts still go out.
        var blockedRows = allRows
            .Where(row => row.BatchKey == null && (!links.TryGetValue(row.LinkId, out var link)
                || !link.Active || !link.SyncStock || string.IsNullOrEmpty(link.SquareVariationId)
                || IsStockGivenUp(link) && row.ChangeType == StockChangeType.Adjustment))
            .ToList();
        // Rows that already have a BatchKey are left out of both lists. Blocked rows are removed
        // by instance from the unbatched rows.
        var batchRows = allRows
            .Where(row => row.BatchKey == null)
            .Except(blockedRows)
            .ToList();
        ApplyCoalescing(batchRows);

        var unresolved = (await _linkService.GetPendingUnresolvedLinkIdsAsync()).ToHashSet();
        // Rows can appear both here and in batchRows; this list only requires an active,
        // stock-synced link whose id is unresolved.
        var waitingRows = allRows
            .Where(row => row.BatchKey == null && unresolved.Contains(row.LinkId)
                && links.TryGetValue(row.LinkId, out var link) && link.Active && link.SyncStock)
            .ToList();
        ApplyCoalescing(waitingRows);

        return new SquarePendingChanges
        {
            Rows = batchRows,
            WaitingForResolutionRows = waitingRows,
            TotalPendingCount = allRows.Count
        };
    }

    /// <summary>
    /// Coalesces the queued changes of each link into one change that carries the newest row: the last
    /// physical count plus the adjustments queued after it, or else the summed adjustments, as
    /// BuildInventoryChange sends them. The queued rows themselves are left unchanged.
    /// </summary>
    private static void ApplyCoalescing(List<SquareStockChange> rows)
    {
        // Worked example for one link: rows 10 Adjustment +2, 11 PhysicalCount 20, 12 Adjustment
        // -3. These give one PhysicalCount of 17 (20 - 3) with Id 12. Without row 11, the result
        // would be an Adjustment of -1.
        var coalesced = rows.GroupBy(row => row.LinkId).Select(group =>
        {
            var linkRows = group.OrderBy(row => row.Id).ToList();
            var newest = linkRows.Last();
            if (linkRows.Count == 1)
                return newest;

            var physical = linkRows.LastOrDefault(row => row.ChangeType == StockChangeType.PhysicalCount);

            return new SquareStockChange
            {
                Id = newest.Id,
                LinkId = newest.LinkId,
                ChangeType = physical?.ChangeType ?? StockChangeType.Adjustment,
                Quantity = linkRows.Where(row => physical == null || row.Id >= physical.Id).Sum(row => row.Quantity),
                BatchKey = newest.BatchKey,
                SentOnUtc = newest.SentOnUtc,
                Attempts = newest.Attempts,
                LastError = newest.LastError,
                CreatedOnUtc = newest.CreatedOnUtc
            };
        }).OrderBy(row => row.Id).ToList();

        // The caller's list is replaced in place, so callers must not expect the original rows in
        // it afterwards.
        rows.Clear();
        rows.AddRange(coalesced);
    }
}
