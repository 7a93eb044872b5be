using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;
using MelveVo.Plugin.Misc.SquarePOSSync.Models;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Seo;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Services
{
    /// <summary>
    /// Orchestrates the nopCommerce-to-Square product and inventory sync.
    /// </summary>
    public partial class SquareSyncService
    {
        /// <summary>
        /// Pushes the unsynced stock changes to Square.
        /// </summary>
        /// <param name="settings">The resolved settings.</param>
        /// <param name="eventPath">Whether this is the direct send of a store stock-change event.</param>
        /// <param name="result">A tally across both paths.</param>
        /// <param name="eventLinkId">The link that triggered the event flush, if any.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        protected async Task FlushStockQueueCoreAsync(SquarePOSSyncSettings settings, bool eventPath,
            SquareRunResult result, int? eventLinkId = null)
        {
            var rows = await _linkService.GetUnsyncedStockChangesAsync();

            if (!rows.Any())
            {
                return;
            }

            var links = await _linkService.GetLinksByIdsAsync(rows.Select(row => row.LinkId).Distinct().ToList());
            var linksById = links.ToDictionary(link => link.Id);

            //changes on unlinked products are orphans, nothing to send them to
            var orphans = rows.Where(row => !linksById.ContainsKey(row.LinkId)).ToList();
            await _linkService.DeleteStockChangesAsync(orphans);
            rows = rows.Except(orphans).ToList();

            if (eventPath && rows.Any(row => row.BatchKey != null))
            {
                //claimed groups are still pending; they are left to the scheduled flush
                return;
            }

            //claims left unsent past the stale age are restamped as this run's own
            var stale = rows.Where(row => row.BatchKey != null
                && row.SentOnUtc < DateTime.UtcNow - SquarePOSSyncDefaults.StaleBatchAge).ToList();
            if (stale.Any())
            {
                var now = DateTime.UtcNow;
                var claimedOn = new DateTime(now.Ticks - (now.Ticks % TimeSpan.TicksPerSecond), DateTimeKind.Utc);

                foreach (var row in stale)
                {
                    row.SentOnUtc = claimedOn;
                }

                await _linkService.UpdateStockChangesAsync(stale);
                await _logService.LogAsync(SquareLogType.Warning, SquareLogLevel.Information,
                    $"{stale.Count} older than an hour by this run; resending them has no ordering cost.");
            }

            //claimed groups are resent under their own key, oldest first
            foreach (var claimedGroup in rows.Where(row => row.BatchKey != null)
                .GroupBy(row => row.BatchKey!).OrderBy(group => group.Min(row => row.Id)).ToList())
            {
                await SendStockBatchAsync(
                    settings, claimedGroup.ToList(), linksById, false, true, result);
            }

            //links with claimed groups still unsent hold back their fresh rows
            rows = await _linkService.GetUnsyncedStockChangesAsync();
            linksById = (await _linkService.GetLinksByIdsAsync(rows.Select(row => row.LinkId).Distinct().ToList())).ToDictionary(link => link.Id);
            var unresolved = rows.Where(row => row.BatchKey != null).Select(row => row.LinkId).ToHashSet();

            //unclaimed rows go out in chunks of links, oldest first; with a triggering link only its rows go
            var fresh = rows.Where(row => row.BatchKey == null && !unresolved.Contains(row.LinkId)
                && (eventLinkId == null || row.LinkId == eventLinkId)).ToList();

            foreach (var chunk in fresh
                .GroupBy(row => row.LinkId).OrderBy(group => group.Min(row => row.Id))
                .Chunk(SquarePOSSyncDefaults.InventoryChangesPerRequest))
            {
                var chunkRows = chunk.SelectMany(group => group).ToList();

                //claimed and stamped before the send
                var batchKey = SquareHttpClient.NewIdempotencyKey();
                var now = DateTime.UtcNow;
                var claimedOn = new DateTime(now.Ticks - (now.Ticks % TimeSpan.TicksPerSecond), DateTimeKind.Utc);
                foreach (var row in chunkRows)
                {
                    row.BatchKey = batchKey;
                    row.SentOnUtc = claimedOn;
                }

                await _linkService.UpdateStockChangesAsync(chunkRows);
                await SendStockBatchAsync(settings, chunkRows, linksById, eventPath, false, result);

                if (eventPath)
                {
                    return; //one send per event
                }
            }
        }
    }
}
