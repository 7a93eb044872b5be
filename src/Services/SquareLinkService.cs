using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;
using Nop.Core;
using Nop.Data;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;
using Nop.Data.Extensions;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Services
{
    /// <summary>
    /// Service for managing Square links
    /// </summary>
    public class SquareLinkService
    {
        #region Fields

        protected readonly IProductAttributeParser _productAttributeParser;
        protected readonly IProductService _productService;
        protected readonly IRepository<Product> _productRepository;
        protected readonly IRepository<SquareLink> _linkRepository;
        protected readonly IRepository<SquareStockChange> _stockChangeRepository;

        #endregion

        #region Ctor

        public SquareLinkService( IProductAttributeParser productAttributeParser,
            IProductService productService,
            IRepository<Product> productRepository,
            IRepository<SquareLink> linkRepository,
            IRepository<SquareStockChange> stockChangeRepository)
        {
            _productAttributeParser = productAttributeParser;
            _productService = productService;
            _productRepository = productRepository;
            _linkRepository = linkRepository;
            _stockChangeRepository = stockChangeRepository;
        }

        #endregion

        #region Links

        /// <summary>
        /// Gets a link by its identifier
        /// </summary>
        /// <param name="linkId">Link identifier</param>
        /// <returns>The link, or null if it does not exist</returns>
        public virtual async Task<SquareLink> GetLinkByIdAsync(int linkId)
        {
            return linkId > 0
                ? await _linkRepository.GetByIdAsync(linkId)
                : null;
        }

        /// <summary>
        /// Gets links by their identifiers
        /// </summary>
        /// <param name="linkIds">Link identifiers</param>
        /// <returns>The links</returns>
        public virtual async Task<IList<SquareLink>> GetLinksByIdsAsync(ICollection<int> linkIds)
        {
            if (linkIds == null || !linkIds.Any())
                return new List<SquareLink>();

            var ids = linkIds.Distinct().ToArray();

            return await _linkRepository.Table
                .Where(l => ids.Contains(l.Id))
                .ToListAsync();
        }

        /// <summary>
        /// Gets the link for a nopCommerce product and variation (or null if not linked)
        /// </summary>
        /// <param name="productId">Product identifier</param>
        /// <param name="combinationId">Variation (combination) identifier; 0 for the main SKU</param>
        /// <returns>The link, or null if the product is not linked</returns>
        public virtual async Task<SquareLink> GetLinkAsync(int productId, int combinationId)
        {
            return await _linkRepository.Table
                .FirstOrDefaultAsync(l => l.ProductId == productId && l.CombinationId == combinationId);
        }

        /// <summary>
        /// Gets the links by product
        /// </summary>
        /// <param name="productId">Product identifier</param>
        /// <returns>The product links</returns>
        public virtual async Task<IList<SquareLink>> GetLinksByProductAsync(int productId)
        {
            return await _linkRepository.Table
                .Where(l => l.ProductId == productId)
                .OrderBy(l => l.CombinationId)
                .ToListAsync();
        }

        /// <summary>
        /// Gets the active links matching Square variation identifiers
        /// </summary>
        /// <param name="variationIds">Square variation identifiers</param>
        /// <returns>The matching links</returns>
        public virtual async Task<IList<SquareLink>> GetActiveLinksByVariationIdsAsync(ICollection<string> variationIds)
        {
            if (variationIds == null || !variationIds.Any())
                return new List<SquareLink>();

            var ids = variationIds.Distinct().ToArray();

            return await _linkRepository.Table
                .Where(l => l.Active && ids.Contains(l.SquareVariationId))
                .ToListAsync();
        }

        /// <summary>
        /// Gets the units (product + variation) that already have a link, whether active or
        /// paused, each with its active state. Used when switching the SKU matching mode to skip
        /// units that are already connected without rebuilding the whole mapping (or losing
        /// stored quantities, errors and the enable/disable state of paused links).
        /// </summary>
        /// <returns>A lookup keyed by (product, variation) holding whether that link is active</returns>
        public virtual async Task<IDictionary<(int, int), bool>> GetLinkedUnitsAsync()
        {
            var rows = await _linkRepository.Table
                .Select(l => new { l.ProductId, l.CombinationId, l.Active })
                .ToListAsync();

            return rows
                .GroupBy(row => (row.ProductId, row.CombinationId))
                .ToDictionary(
                    group => group.Key,
                    group => group.Any(row => row.Active));
        }

        /// <summary>
        /// Gets the Square variation identifiers of all the links (active or paused), used to
        /// keep a paused link out of the SKU match that reconnects the others.
        /// </summary>
        /// <returns>The linked Square variation identifiers</returns>
        public virtual async Task<ISet<string>> GetLinkedVariationIdsAsync()
        {
            var variationIds = await _linkRepository.Table
                .Where(l => l.SquareVariationId != null)
                .Select(l => l.SquareVariationId)
                .ToListAsync();

            return new HashSet<string>(variationIds, StringComparer.Ordinal);
        }

        /// <summary>
        /// Gets the identifiers of the links with unresolved stock edits awaiting a physical
        /// count — the sync leaves them alone as the count that resolves them may not have
        /// arrived yet, and a count clears the mark before any new edit marks it again.
        /// </summary>
        /// <returns>The link identifiers</returns>
        public virtual async Task<ISet<int>> GetLinksBlockedForPullAsync()
        {
            const int physicalCountId = (int)StockChangeType.PhysicalCount;

            var linkIds = await _stockChangeRepository.Table
                .Where(change => change.BatchKey != null || change.ChangeTypeId == physicalCountId)
                .Select(change => change.LinkId)
                .Distinct()
                .ToListAsync();

            return new HashSet<int>(linkIds);
        }

        /// <summary>
        /// Gets the identifiers of the links with stock journal entries belonging to a batch
        /// that has not been resolved yet
        /// </summary>
        /// <returns>The link identifiers</returns>
        public virtual async Task<ISet<int>> GetPendingUnresolvedLinkIdsAsync()
        {
            var linkIds = await _stockChangeRepository.Table
                .Where(change => change.BatchKey != null)
                .Select(change => change.LinkId)
                .Distinct()
                .ToListAsync();

            return new HashSet<int>(linkIds);
        }

        /// <summary>
        /// Gets the number of stock journal entries per link
        /// </summary>
        /// <param name="linkIds">Link identifiers</param>
        /// <returns>The number of entries per link</returns>
        public virtual async Task<IDictionary<int, int>> CountStockChangesByLinksAsync(ICollection<int> linkIds)
        {
            var changes = await GetStockChangesByLinksAsync(linkIds);

            return changes
                .GroupBy(change => change.LinkId)
                .ToDictionary(group => group.Key, group => group.Count());
        }

        /// <summary>
        /// Projects the stock a linked unit is believed to hold from a stored baseline and its
        /// unsent journal entries (PhysicalCount resets — the physical count is authoritative),
        /// so a catalogue rebuild that resets synced state does not discard count corrections,
        /// and a count does not "un-sell" units already committed locally by later sales.
        /// </summary>
        /// <param name="link">Link holding the stored baseline</param>
        /// <param name="changes">Unsent stock journal entries of the link</param>
        /// <param name="fallback">Quantity to project from when there is no stored baseline</param>
        /// <returns>The projected stock figure</returns>
        public static int GetExpectedQuantity(SquareLink link, IEnumerable<SquareStockChange> changes, int fallback)
        {
            var expected = link.SyncedQuantity ?? fallback;

            foreach (var change in changes.OrderBy(change => change.Id))
            {
                if (change.ChangeType == StockChangeType.PhysicalCount)
                    expected = change.Quantity;
                else
                    expected += change.Quantity;
            }

            return expected;
        }

        /// <summary>
        /// Gets the links still waiting for a price push
        /// </summary>
        /// <param name="maxCount">Maximum number of links</param>
        /// <returns>The pending links</returns>
        public virtual async Task<IList<SquareLink>> GetDirtyPriceLinksAsync(int maxCount)
        {
            return await _linkRepository.Table
                .Where(l => l.Active && l.SyncPrice && l.PriceDirty)
                .OrderBy(l => l.Id)
                .Take(maxCount)
                .ToListAsync();
        }

        /// <summary>
        /// Clears the price-dirty flags of all the links (used when no side is price master,
        /// so the flags do not pile up)
        /// </summary>
        public virtual async Task ClearPriceDirtyAsync()
        {
            var links = await _linkRepository.Table
                .Where(l => l.PriceDirty)
                .ToListAsync();

            foreach (var link in links)
            {
                link.PriceDirty = false;
                link.PriceAttempts = 0;
            }

            if (links.Any())
                await _linkRepository.UpdateAsync(links, false);
        }

        /// <summary>
        /// Gets links with paging support for UI display
        /// </summary>
        /// <param name="searchText">Search text to filter by product name, SKU, or Square ID</param>
        /// <param name="activeOnly">Whether to show only active links</param>
        /// <param name="withErrorsOnly">Whether to show only links with errors</param>
        /// <param name="pageIndex">Page index (0-based)</param>
        /// <param name="pageSize">Page size</param>
        /// <returns>Paged list of links</returns>
        public virtual async Task<IPagedList<SquareLink>> SearchLinksAsync(
            string searchText = null,
            bool activeOnly = false,
            bool withErrorsOnly = false,
            int pageIndex = 0,
            int pageSize = int.MaxValue)
        {
            var query = from link in _linkRepository.Table
                        join product in _productRepository.Table on link.ProductId equals product.Id into products
                        from product in products.DefaultIfEmpty()
                        select new { Link = link, ProductName = product.Name };

            if (activeOnly)
                query = query.Where(x => x.Link.Active);

            if (withErrorsOnly)
                query = query.Where(x => x.Link.LastError != null && x.Link.LastError != string.Empty);

            if (!string.IsNullOrWhiteSpace(searchText))
            {
                var search = searchText.Trim();
                query = query.Where(x =>
                    x.ProductName.Contains(search) ||
                    x.Link.Sku.Contains(search) ||
                    x.Link.SquareItemId.Contains(search) ||
                    x.Link.SquareVariationId.Contains(search));
            }

            // Order by product ID then combination ID to keep combinations together
            var sortedQuery = query
                .OrderBy(x => x.Link.ProductId)
                .ThenBy(x => x.Link.CombinationId);

            return await sortedQuery
                .Select(x => x.Link)
                .ToPagedListAsync(pageIndex, pageSize);
        }

        /// <summary>
        /// Gets the number of links
        /// </summary>
        /// <param name="activeOnly">Whether to count only active links</param>
        /// <returns>Number of links</returns>
        public virtual async Task<int> CountLinksAsync(bool activeOnly)
        {
            return activeOnly
                ? await _linkRepository.Table.CountAsync(l => l.Active)
                : await _linkRepository.Table.CountAsync();
        }

        /// <summary>
        /// Inserts a link
        /// </summary>
        /// <param name="link">The link</param>
        public virtual async Task InsertLinkAsync(SquareLink link)
        {
            link.CreatedOnUtc = link.UpdatedOnUtc = DateTime.UtcNow;

            link.Sku = CommonHelper.EnsureMaximumLength(link.Sku, 400);
            link.LastError = CommonHelper.EnsureMaximumLength(link.LastError, 4000);

            await _linkRepository.InsertAsync(link, false);
        }

        /// <summary>
        /// Updates a link
        /// </summary>
        /// <param name="link">The link</param>
        public virtual async Task UpdateLinkAsync(SquareLink link)
        {
            link.UpdatedOnUtc = DateTime.UtcNow;

            link.Sku = CommonHelper.EnsureMaximumLength(link.Sku, 400);
            link.LastError = CommonHelper.EnsureMaximumLength(link.LastError, 4000);

            await _linkRepository.UpdateAsync(link, false);
        }

        /// <summary>
        /// Updates a link with the stock state set by a stock pull or push, leaving the other fields
        /// untouched. The link is re-read first: the pass may run for longer than a couple of inventory
        /// re-scans, and updating the stale entity would silently undo writes made meanwhile.
        /// </summary>
        /// <param name="link">The link carrying the new stock state</param>
        public virtual async Task UpdateStockStateAsync(SquareLink link)
        {
            var current = await GetLinkByIdAsync(link.Id);
            if (current == null)
                return;

            current.SyncedQuantity = link.SyncedQuantity;
            current.LastSquareQuantity = link.LastSquareQuantity;
            current.LastNopQuantity = link.LastNopQuantity;
            current.LastStockSyncUtc = link.LastStockSyncUtc;
            current.LastError = link.LastError;

            await UpdateLinkAsync(current);
        }

        /// <summary>
        /// Updates a link with the price state set by a price push or catalog pull (SKU, variation version,
        /// synced price, price-dirty flag, attempts, last price sync, last error). The link is re-read first,
        /// so that fields changed concurrently are kept.
        /// </summary>
        /// <param name="link">The link carrying the new price state</param>
        public virtual async Task UpdatePriceStateAsync(SquareLink link)
        {
            var current = await GetLinkByIdAsync(link.Id);
            if (current == null)
                return;
            
            current.Sku = link.Sku;
            current.SquareVariationVersion = link.SquareVariationVersion;

            current.SyncedPrice = link.SyncedPrice;
            current.PriceDirty = link.PriceDirty;
            current.PriceAttempts = link.PriceAttempts;
            current.LastPriceSyncUtc = link.LastPriceSyncUtc;
            current.LastError = link.LastError;

            await UpdateLinkAsync(current);
        }

        /// <summary>
        /// Updates the active state, price-dirty flag, price attempts and last error of a link (used when
        /// a link is deactivated, unlinked or relinked)
        /// </summary>
        /// <param name="link">The link carrying the new state</param>
        public virtual async Task UpdateLinkStateAsync(SquareLink link)
        {
            var current = await GetLinkByIdAsync(link.Id);
            if (current == null)
                return;

            current.Active = link.Active;
            current.PriceDirty = link.PriceDirty;
            current.PriceAttempts = link.PriceAttempts;
            current.LastError = link.LastError;

            await UpdateLinkAsync(current);
        }

        /// <summary>
        /// Marks a link's price as dirty, reading the current state first so that it is safe to
        /// call from nopCommerce event consumers where the in-memory product may already have been
        /// modified (or may be a detached copy)
        /// </summary>
        /// <param name="linkId">The link identifier</param>
        public virtual async Task MarkPriceDirtyAsync(int linkId)
        {
            var link = await GetLinkByIdAsync(linkId);
            if (link == null || !link.Active || !link.SyncPrice || link.PriceDirty)
                return;

            link.PriceDirty = true;
            link.PriceAttempts = 0;
            await UpdateLinkAsync(link);
        }

        /// <summary>
        /// Updates the catalogue identity of a link (item version, variation version and the SKU
        /// observed in the catalogue) after reading the current link state first
        /// </summary>
        /// <param name="link">The link carrying the new catalogue state</param>
        public virtual async Task UpdateCatalogStateAsync(SquareLink link)
        {
            var current = await GetLinkByIdAsync(link.Id);
            if (current == null)
                return;

            current.Sku = link.Sku;
            current.SquareItemVersion = link.SquareItemVersion;
            current.SquareVariationVersion = link.SquareVariationVersion;

            await UpdateLinkAsync(current);
        }

        /// <summary>
        /// Deletes a link and the stock journal entries pending on it
        /// </summary>
        /// <param name="link">The link</param>
        public virtual async Task DeleteLinkAsync(SquareLink link)
        {
            await _stockChangeRepository.DeleteAsync(change => change.LinkId == link.Id);

            await _linkRepository.DeleteAsync(link, false);
        }

        /// <summary>
        /// Deletes all links and stock changes
        /// </summary>
        /// <returns>Number of deleted links</returns>
        public virtual async Task<int> DeleteAllLinksAsync()
        {
            await _stockChangeRepository.DeleteAsync(change => true);

            return await _linkRepository.DeleteAsync(link => true);
        }

        /// <summary>
        /// Inserts a stock change entry
        /// </summary>
        /// <param name="change">The stock change</param>
        public virtual async Task InsertStockChangeAsync(SquareStockChange change)
        {
            change.CreatedOnUtc = DateTime.UtcNow;

            await _stockChangeRepository.InsertAsync(change, false);
        }

        /// <summary>
        /// Updates pending stock change entries after a push attempt
        /// </summary>
        /// <param name="changes">The stock changes</param>
        public virtual async Task UpdateStockChangesAsync(IList<SquareStockChange> changes)
        {
            foreach (var change in changes)
            {
                change.LastError = CommonHelper.EnsureMaximumLength(change.LastError, 4000);
            }

            if (changes.Any())
                await _stockChangeRepository.UpdateAsync(changes, false);
        }

        /// <summary>
        /// Deletes the given stock change entries
        /// </summary>
        /// <param name="changes">The stock changes</param>
        public virtual async Task DeleteStockChangesAsync(IList<SquareStockChange> changes)
        {
            if (!changes.Any())
                return;

            var ids = changes.Select(change => change.Id).ToArray();

            await _stockChangeRepository.DeleteAsync(change => ids.Contains(change.Id));
        }

        /// <summary>
        /// Deletes the unsent stock change entries of a link, used when Square is newer and
        /// local edits are superseded by the new Square stock
        /// </summary>
        /// <param name="linkId">Link identifier</param>
        public virtual async Task DeleteUnsentStockChangesByLinkAsync(int linkId)
        {
            await _stockChangeRepository.DeleteAsync(
                change => change.LinkId == linkId && change.BatchKey == null);
        }

        /// <summary>
        /// Gets the unsynced stock change entries (an entry is deleted once Square has it)
        /// </summary>
        /// <returns>The stock changes</returns>
        public virtual async Task<IList<SquareStockChange>> GetUnsyncedStockChangesAsync()
        {
            return await _stockChangeRepository.Table
                .OrderBy(change => change.Id)
                .ToListAsync();
        }

        /// <summary>
        /// Gets stock change entries of the given links
        /// </summary>
        /// <param name="linkIds">Link identifiers</param>
        /// <returns>The stock changes</returns>
        public virtual async Task<IList<SquareStockChange>> GetStockChangesByLinksAsync(ICollection<int> linkIds)
        {
            if (linkIds == null || !linkIds.Any())
                return new List<SquareStockChange>();

            var ids = linkIds.Distinct().ToArray();

            return await _stockChangeRepository.Table
                .Where(change => ids.Contains(change.LinkId))
                .OrderBy(change => change.Id)
                .ToListAsync();
        }

        /// <summary>
        /// Gets stock links with a paged mode: each page re-reads after the previous last ID
        /// and writes nothing, so walking the whole table in small pages cannot conflict with a
        /// pull cycle removing links the reconcile has not visited yet
        /// </summary>
        /// <param name="afterLinkId">Last processed link ID (0 to start)</param>
        /// <param name="pageSize">Maximum rows per page</param>
        /// <returns>The next page</returns>
        public virtual async Task<IList<SquareLink>> GetStockLinksPageAsync(int afterLinkId, int pageSize)
        {
            return await _linkRepository.Table
                .Where(l => l.Active && l.SyncStock && l.Id > afterLinkId)
                .OrderBy(l => l.Id)
                .Take(pageSize)
                .ToListAsync();
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Gets a value indicating whether the stock of a product unit is tracked by nopCommerce
        /// </summary>
        /// <param name="product">The product</param>
        /// <param name="combination">The combination, or null for the main product</param>
        /// <returns>True if the stock is tracked</returns>
        public static bool IsStockTracked(Product product, ProductAttributeCombination combination)
        {
            if (product == null || product.Deleted)
                return false;

            return combination != null
                ? product.ManageInventoryMethod == ManageInventoryMethod.ManageStockByAttributes
                : product.ManageInventoryMethod == ManageInventoryMethod.ManageStock;
        }

        /// <summary>
        /// Gets the current available stock of a product unit
        /// </summary>
        /// <param name="product">The product</param>
        /// <param name="combination">The combination, or null for the main product</param>
        /// <returns>The available stock, or null if the stock is not tracked</returns>
        public virtual async Task<int?> GetAvailableQuantityAsync(Product product, ProductAttributeCombination combination)
        {
            if (!IsStockTracked(product, combination))
                return null;

            return combination == null
                ? await _productService.GetTotalStockQuantityAsync(product, true)
                : combination.StockQuantity;
        }

        /// <summary>Calculates the product price</summary>
        /// <param name="product">The product</param>
        /// <param name="combination">The combination, or null for the master SKU</param>
        /// <returns>The product price</returns>
        public virtual async Task<decimal> GetLinkPriceAsync(Product product, ProductAttributeCombination combination)
        {
            var price = product.Price;

            if (combination == null)
                return price;

            // Using an overriden combination price
            if (combination.OverriddenPrice != null)
                return combination.OverriddenPrice.Value;

            // Modifying the product price based on the attributes
            if (!string.IsNullOrEmpty(combination.AttributesXml))
            {
                var attributeValues = await _productAttributeParser.ParseProductAttributeValuesAsync(combination.AttributesXml);

                foreach (var value in attributeValues)
                {
                    // Grouped attributes are contributed by their associated products, priced just
                    // like in ProductService.AdjustPrice (carrying no adjustment of their own)
                    if (value.AttributeValueType == AttributeValueType.AssociatedToProduct)
                    {
                        var associatedProduct = await _productService.GetProductByIdAsync(value.AssociatedProductId);
                        if (associatedProduct != null)
                            price += associatedProduct.Price * value.Quantity;
                        continue;
                    }

                    price += value.PriceAdjustmentUsePercentage
                        ? product.Price * value.PriceAdjustment / 100
                        : value.PriceAdjustment;
                }
            }

            // Round price (like ProductService.AdjustPrice)
            return Math.Round(price, 4, MidpointRounding.AwayFromZero);
        }

        #endregion
    }
}
