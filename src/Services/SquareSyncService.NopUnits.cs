/*
 * Builds the list of sync units for nopCommerce: one entry per attribute combination of each
 * non-deleted simple product, optionally limited to published ones. Products and combinations are
 * read in two queries and grouped in memory.
 */
using System.Linq.Expressions;
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;
using LinqToDB;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Logging;
using Nop.Services.Plugins;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Services;

/// <summary>
/// Orchestrates sync between NopCommerce and Square.
/// </summary>
public partial class SquareSyncService
{
    public async Task<IList<NopUnitInfo>> ReadNopUnitsAsync(bool onlyPublished)
    {
        // The product type is compared as its int id, the column the query filters on.
        var simpleId = (int)ProductType.SimpleProduct;
        var productsData = await _productRepository.Table
            .Where(product => !product.Deleted && product.ProductTypeId == simpleId && (!onlyPublished || product.Published))
            .Select(product => new { product.Id, product.Name, product.Sku })
            .ToListAsync();

        // Combinations are joined to their product so the deleted, type and published filters
        // apply to them too.
        var combinationsData = await _combinationRepository.Table
            .Join(_productRepository.Table, combination => combination.ProductId, product => product.Id, (combination, product) => new { combination, product })
            .Where(productCombination => !productCombination.product.Deleted && productCombination.product.ProductTypeId == simpleId && (!onlyPublished || productCombination.product.Published))
            .Select(productCombination => new { Id = productCombination.combination.Id, ProductId = productCombination.combination.ProductId, Sku = productCombination.combination.Sku, AttributesXml = productCombination.combination.AttributesXml })
            .ToListAsync();

        // Combinations are grouped per product and ordered by id, so the unit order is stable
        // between calls.
        var combinationsByProductId = combinationsData
            .GroupBy(combination => combination.ProductId)
            .ToDictionary(group => group.Key, group => group.OrderBy(combination => combination.Id).ToList());

        var nopUnits = new List<NopUnitInfo>();
        foreach (var product in productsData.OrderBy(product => product.Id))
        {
            // A product without any combination row yields a single product-level unit with no
            // CombinationId.
            if (!combinationsByProductId.TryGetValue(product.Id, out var combinations))
            {
                nopUnits.Add(new NopUnitInfo { ProductId = product.Id, ProductName = product.Name, Sku = product.Sku?.Trim(), HasAttributes = true });
                continue;
            }

            // A product with more than MaxCombinationsPerProduct combinations yields one flagged
            // product-level unit instead of one unit per combination.
            if (combinations.Count > SquarePOSSyncDefaults.MaxCombinationsPerProduct)
            {
                nopUnits.Add(new NopUnitInfo { ProductId = product.Id, ProductName = product.Name, Sku = product.Sku?.Trim(), TooManyCombinations = true });
                continue;
            }

            // SKUs are trimmed. HasAttributes is true only when the combination has attribute XML.
            nopUnits.AddRange(combinations.Select(combination => new NopUnitInfo { ProductId = product.Id, ProductName = product.Name, CombinationId = combination.Id, AttributesXml = combination.AttributesXml, Sku = combination.Sku?.Trim(), HasAttributes = !string.IsNullOrEmpty(combination.AttributesXml) }));
        }

        return nopUnits;
    }
}
