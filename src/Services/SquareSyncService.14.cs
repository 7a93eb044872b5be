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
    private async Task<SquarePendingChanges?> LoadPendingChangesAsync(int? eventLinkId)
    {
        async Task<IList<SquareStockChange>> GetPendingRowsAsync()
        {
            return eventLinkId.HasValue
                ? (await _linkService.GetStockChangesByLinksAsync(new List<int> { eventLinkId.Value })).OrderBy(row => row.Id).ToList()
                : await _linkService.GetAllStockChangesAsync();
        }

        var allRows = await GetPendingRowsAsync();
        if (allRows.Count == 0)
            return null;

        var links = (await _linkService.GetAllLinksAsync()).ToDictionary(link => link.Id);
        var blockedRows = allRows
            .Where(row => row.BatchKey == null && (!links.TryGetValue(row.LinkId, out var link)
                || !link.Active || !link.SyncStock || string.IsNullOrEmpty(link.SquareVariationId)
                || IsStockGivenUp(link) && row.ChangeType == StockChangeType.Adjustment))
            .ToList();
        var batchRows = allRows
            .Where(row => row.BatchKey == null)
            .Except(blockedRows)
            .ToList();
        ApplyCoalescing(batchRows);

        var unresolved = (await _linkService.GetPendingUnresolvedLinkIdsAsync()).ToHashSet();
        var waitingRows = allRows
            .Where(row => row.BatchKey == null && !unresolved.Contains(row.LinkId)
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
}
