/*
 * Walks every stock link page by page and passes each one whose product, and combination if it has
 * one, still exists to EnqueueForLinkCoreAsync together with its pending stock-change rows,
 * returning how many links that call accepted. Each page loads its products, combinations and
 * pending changes in bulk rather than once per link. The helper below saves the connection
 * settings one at a time and clears the settings cache once at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;
using Nop.Core.Domain.Catalog;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Services
{
    public partial class SquareSyncService
    {
        // Reconcile links in bounded pages so large catalogs avoid long worker passes.
        public async Task<int> ReconcileStockCoreAsync()
        {
            var processed = 0;
            // Keyset cursor: each page is requested after the Id of the last link in the previous
            // page.
            var lastLinkId = 0;

            while (true)
            {
                var links = await _linkService.GetStockLinksPageAsync(lastLinkId, SquarePOSSyncDefaults.ReconcileLinksPerPage);
                if (!links.Any())
                    break;

                lastLinkId = links.Last().Id;
                var productIds = links.Select(link => link.ProductId).Distinct().ToArray();
                var products = (await _productService.GetProductsByIdsAsync(productIds)).ToDictionary(product => product.Id);

                // CombinationId 0 or less marks a product-level link; the combination query is
                // skipped when no link in the page has one.
                var combinationIds = links.Where(link => link.CombinationId > 0).Select(link => link.CombinationId).Distinct().ToArray();
                var combinations = combinationIds.Any()
                    ? (await _combinationRepository.Table.Where(combination => combinationIds.Contains(combination.Id)).ToListAsync()).ToDictionary(combination => combination.Id)
                    : new Dictionary<int, ProductAttributeCombination>();

                var linkIds = links.Select(link => link.Id).ToList();
                var allChanges = await _linkService.GetStockChangesByLinksAsync(linkIds);
                var changesByLink = allChanges.GroupBy(change => change.LinkId).ToDictionary(group => group.Key, group => group.ToList());

                foreach (var link in links)
                {
                    // Links whose product is missing or deleted, or whose combination row is gone,
                    // are skipped and not counted.
                    if (!products.TryGetValue(link.ProductId, out var product) || product.Deleted)
                        continue;

                    ProductAttributeCombination combination = null;
                    if (link.CombinationId > 0 && !combinations.TryGetValue(link.CombinationId, out combination))
                        continue;

                    var pending = changesByLink.TryGetValue(link.Id, out var linkChanges)
                        ? linkChanges
                        : new List<SquareStockChange>();

                    if (await EnqueueForLinkCoreAsync(link, product, combination, pending))
                        processed++;
                }

                // A short page is the last one, which spares an empty query; e.g. a page size of
                // 100 and 250 links give pages of 100, 100 and 50, and the 50 ends the loop.
                if (links.Count < SquarePOSSyncDefaults.ReconcileLinksPerPage)
                    break;
            }

            return processed;
        }

        /// <summary>
        /// Persist the location, currency, merchant and connection time settings,
        /// then clear the settings cache so the new values are picked up.
        /// </summary>
        private async Task SaveConnectionStateAsync(SquarePOSSyncSettings settings)
        {
            settings.LocationId ??= string.Empty;
            settings.LocationName ??= string.Empty;
            settings.LocationCurrency ??= string.Empty;
            settings.MerchantId ??= string.Empty;

            // Each value is saved with cache clearing off, so the cache is cleared only once,
            // after all five saves.
            await _settingService.SaveSettingAsync(settings, x => x.LocationId, 0, false);
            await _settingService.SaveSettingAsync(settings, x => x.LocationName, 0, false);
            await _settingService.SaveSettingAsync(settings, x => x.LocationCurrency, 0, false);
            await _settingService.SaveSettingAsync(settings, x => x.MerchantId, 0, false);
            await _settingService.SaveSettingAsync(settings, x => x.ConnectedOnUtc, 0, false);
            await ClearSettingsCacheAsync();
        }
    }
}
