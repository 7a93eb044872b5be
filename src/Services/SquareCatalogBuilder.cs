/*
 * Translates between nopCommerce products and Square catalog objects in both directions. Static
 * helpers convert money to and from minor units, parse and format stock quantities, resolve
 * per-location presence, tracking and price from a variation's location overrides, and clean text,
 * GTIN and SKU values. The instance methods either build one Square item with one variation per
 * export unit, linked by temporary ids, or create a nopCommerce product, category, attribute
 * values, combinations and pictures from a Square item. The only shared state is the injected
 * services and two precompiled regexes.
 */
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.SquarePOSSync.Api;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;
using Nop.Services.Catalog;
using Nop.Services.Media;
using Nop.Services.Seo;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Services;

/// <summary>
/// Provides methods to build catalog objects and create nopCommerce entities
/// </summary>
public class SquareCatalogBuilder
{
    #region Fields

    /// <summary>
    /// Injected nopCommerce services; the builder holds no other per-instance state, so one
    /// instance can serve repeated calls.
    /// </summary>
    protected readonly CatalogSettings _catalogSettings;
    protected readonly ICategoryService _categoryService;
    protected readonly ICategoryTemplateService _categoryTemplateService;
    protected readonly IPictureService _pictureService;
    protected readonly IProductAttributeParser _productAttributeParser;
    protected readonly IProductAttributeService _productAttributeService;
    protected readonly IProductService _productService;
    protected readonly IProductTemplateService _productTemplateService;
    protected readonly IUrlRecordService _urlRecordService;

    /// <summary>
    /// Matches from a '&lt;' to the next '&gt;', so each tag, including attributes, becomes one
    /// match; a lone '&lt;' with no closing '&gt;' is left in the text.
    /// </summary>
    private static readonly Regex HtmlTagRegex = new("<[^>]*>", RegexOptions.Compiled);
    private static readonly Regex WhitespaceRegex = new(@"\s+", RegexOptions.Compiled);

    #endregion

    #region Ctor

    /// <summary>
    /// Ctor
    /// </summary>
    public SquareCatalogBuilder(CatalogSettings catalogSettings,
        ICategoryService categoryService,
        ICategoryTemplateService categoryTemplateService,
        IPictureService pictureService,
        IProductAttributeParser productAttributeParser,
        IProductAttributeService productAttributeService,
        IProductService productService,
        IProductTemplateService productTemplateService,
        IUrlRecordService urlRecordService)
    {
        _catalogSettings = catalogSettings;
        _categoryService = categoryService;
        _categoryTemplateService = categoryTemplateService;
        _pictureService = pictureService;
        _productAttributeParser = productAttributeParser;
        _productAttributeService = productAttributeService;
        _productService = productService;
        _productTemplateService = productTemplateService;
        _urlRecordService = urlRecordService;
    }

    #endregion

    #region Static utilities

    /// <summary>
    /// Returns 1 for currencies listed in SquarePOSSyncDefaults.ZeroDecimalCurrencies and 100 for
    /// all others, after trimming and upper-casing the code, so "usd " and "USD" get the same
    /// factor.
    /// </summary>
    protected static decimal GetMinorUnitFactor(string currency)
    {
        return SquarePOSSyncDefaults.ZeroDecimalCurrencies
            .Contains(currency?.Trim().ToUpperInvariant()) ? 1m : 100m;
    }

    /// <summary>
    /// Converts a decimal amount to the minor-unit integer required by the Square API
    /// </summary>
    /// <param name="price">Decimal amount</param>
    /// <param name="currency">ISO 4217 currency code</param>
    /// <returns>Amount in minor units</returns>
    public static long ToMinorUnits(decimal price, string currency)
    {
        // Rounds half away from zero after scaling: 12.345 in a 100-factor currency gives 1234.5,
        // which becomes 1235, and -0.005 becomes -1.
        return (long)Math.Round(price * GetMinorUnitFactor(currency), MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Converts a minor-unit integer to a decimal amount
    /// </summary>
    /// <param name="amount">Amount in minor units</param>
    /// <param name="currency">ISO 4217 currency code</param>
    /// <returns>Decimal amount</returns>
    public static decimal FromMinorUnits(long amount, string currency)
    {
        // Decimal division keeps the cents exactly: 1299 in a 100-factor currency gives 12.99, and
        // in a zero-decimal currency it stays 1299.
        return amount / GetMinorUnitFactor(currency);
    }

    /// <summary>
    /// Parses a stock quantity reported by Square as an unsigned decimal string
    /// </summary>
    /// <param name="quantity">Value reported by Square</param>
    /// <returns>Rounded down quantity; null if the value can not be parsed</returns>
    public static int? ParseQuantity(string quantity)
    {
        // NumberStyles.Number accepts a sign, a decimal point, thousands separators and
        // surrounding whitespace, read with invariant culture; any other text, null included,
        // gives null instead of an exception.
        if (!decimal.TryParse(quantity, NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
            return null;

        // Floor rounds toward negative infinity: "3.75" gives 3, and "-0.5" gives -1.
        return (int)Math.Floor(value);
    }

    /// <summary>
    /// Formats a stock quantity as an unsigned decimal integer string without exponent notation
    /// </summary>
    /// <param name="quantity">Store quantity</param>
    /// <returns>Square quantity text</returns>
    public static string FormatQuantity(int quantity)
    {
        // Invariant culture keeps the digits free of locale-specific signs or grouping.
        return quantity.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Checks whether a catalog object is present at the given location
    /// </summary>
    public static bool IsPresentAt(CatalogObject catalogObject, string locationId)
    {
        if (catalogObject == null)
            return false;

        // A missing PresentAtAllLocations counts as true. In that mode the object is present
        // unless the location is listed as absent; otherwise it is present only if explicitly
        // listed.
        if (catalogObject.PresentAtAllLocations ?? true)
            return catalogObject.AbsentAtLocationIds?.Contains(locationId) != true;

        return catalogObject.PresentAtLocationIds?.Contains(locationId) ?? false;
    }

    /// <summary>
    /// Gets a value indicating whether a variation tracks inventory at the given location
    /// </summary>
    public static bool IsTracked(CatalogItemVariation variation, string locationId)
    {
        if (variation == null)
            return false;

        // The override for this location wins only when its TrackInventory is set. An override
        // with a null value falls back to the variation-level flag, and no flag at all means not
        // tracked.
        return variation.LocationOverrides
            ?.FirstOrDefault(item => item.LocationId == locationId)?.TrackInventory
            ?? variation.TrackInventory
            ?? false;
    }

    /// <summary>
    /// Gets the effective price money for the given location
    /// </summary>
    public static Money GetPriceMoney(CatalogItemVariation variation, string locationId)
    {
        if (variation == null)
            return null;

        // Only the first override matching the location is considered.
        var locationPrice = variation.LocationOverrides
            ?.FirstOrDefault(item => item.LocationId == locationId)?.PriceMoney;

        // An override with no amount does not count as a price, so the variation-level price is
        // used instead.
        if (locationPrice?.Amount != null)
            return locationPrice;

        // A variation price object without an amount is treated as no price at all.
        return variation.PriceMoney?.Amount != null ? variation.PriceMoney : null;
    }

    /// <summary>
    /// Gets the effective decimal price for the given location
    /// </summary>
    public static decimal? GetPrice(CatalogItemVariation variation, string locationId, string currency)
    {
        var money = GetPriceMoney(variation, locationId);
        // The currency match is case-insensitive. A price in another currency gives null rather
        // than a converted value, so callers cannot mix currencies.
        return money?.Amount != null && string.Equals(money.Currency, currency, StringComparison.InvariantCultureIgnoreCase)
            ? FromMinorUnits(money.Amount.Value, currency)
            : null;
    }

    /// <summary>
    /// Sets the price for the given location on the variation
    /// </summary>
    public static void SetPrice(CatalogItemVariation variation, string locationId, decimal price, string currency)
    {
        // Precondition: variation must not be null, since its override list is read directly.
        var amount = ToMinorUnits(price, currency);
        var locationOverride = variation.LocationOverrides
            ?.FirstOrDefault(item => item.LocationId == locationId);

        // The price is written back where GetPriceMoney would read it. A location override that
        // already holds an amount is updated in place; otherwise the variation-level price is set
        // or created. Round-tripping through GetPrice therefore returns the new value.
        if (locationOverride?.PriceMoney?.Amount != null)
        {
            locationOverride.PriceMoney.Amount = amount;
            locationOverride.PriceMoney.Currency = currency;
            locationOverride.PricingType = SquarePOSSyncDefaults.PricingTypeFixed;

            return;
        }

        // Setting the fixed pricing type alongside the amount makes the amount authoritative for
        // the variation.
        variation.PricingType = SquarePOSSyncDefaults.PricingTypeFixed;
        variation.PriceMoney ??= new Money();
        variation.PriceMoney.Amount = amount;
        variation.PriceMoney.Currency = currency;
    }

    /// <summary>
    /// Gets the id of the first category assigned to a catalog item
    /// </summary>
    public static string GetFirstCategoryId(CatalogItem item)
    {
        // Precedence runs from the first category with a non-empty id, to the reporting category,
        // to CategoryId. The ?? operator skips only nulls, so an empty reporting category id is
        // still returned.
        return item?.Categories?.FirstOrDefault(category => !string.IsNullOrEmpty(category.Id))?.Id
            ?? item?.ReportingCategory?.Id
            ?? item?.CategoryId;
    }

    /// <summary>
    /// Strips HTML tags and decodes entities from a string
    /// </summary>
    /// <param name="html">HTML string</param>
    /// <returns>Plain text</returns>
    public static string StripHtml(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
            return string.Empty;

        // Tags are replaced by a space rather than removed, so "<p>A</p><p>B</p>" does not merge
        // into "AB".
        var text = HtmlTagRegex.Replace(html, " ");
        // Decoding runs after tag removal, so an encoded "&lt;b&gt;" survives as literal text
        // instead of being stripped as a tag.
        text = WebUtility.HtmlDecode(text);

        // Collapses runs of whitespace, including newlines and the spaces left by tags. For
        // example, " A&B  C " becomes "A&B C".
        return WhitespaceRegex.Replace(text, " ").Trim();
    }

    /// <summary>
    /// Gets the GTIN when it has 12 to 14 digits (UPC-A, EAN-13 or GTIN-14)
    /// </summary>
    public static string GetUpc(string gtin)
    {
        const int minLength = 12;
        const int maxLength = 14;

        var code = gtin?.Trim();
        // Only length and digits are checked; the check digit is not verified. An 11-digit code or
        // one with an inner space gives null.
        if (string.IsNullOrEmpty(code) || code.Length < minLength || code.Length > maxLength)
            return null;

        return code.All(char.IsAsciiDigit) ? code : null;
    }

    /// <summary>
    /// Gets the match key used for a nopCommerce SKU
    /// </summary>
    public static string GetSkuKey(string sku)
    {
        // Null and whitespace-only SKUs both map to the empty key, so every product without a SKU
        // shares one key.
        return sku?.Trim().ToLowerInvariant() ?? string.Empty;
    }

    #endregion
    #region Build methods

    /// <summary>
    /// Gets the variation name generated from product attribute combination values
    /// </summary>
    public virtual async Task<string> GetVariationNameAsync(ProductAttributeCombination combination)
    {
        // A null combination or empty attribute XML yields an empty name, which BuildItem replaces
        // with the default variation name.
        if (string.IsNullOrEmpty(combination?.AttributesXml))
            return string.Empty;

        var attributeValues = await _productAttributeParser.ParseProductAttributeValuesAsync(combination.AttributesXml);
        // Value names are trimmed and blank ones dropped, so "Red" and "Large" give "Red / Large",
        // truncated to the maximum variation name length.
        var name = string.Join(" / ", attributeValues
            .Select(value => value.Name?.Trim())
            .Where(value => !string.IsNullOrEmpty(value)));

        return CommonHelper.EnsureMaximumLength(name, SquarePOSSyncDefaults.MaxVariationNameLength);
    }

    /// <summary>
    /// Gets the Square catalog item description as HTML
    /// </summary>
    public virtual string GetDescriptionHtml(Product product)
    {
        // The short description is preferred; the full description is used only when the short one
        // strips to nothing.
        var text = StripHtml(product.ShortDescription);
        if (string.IsNullOrEmpty(text))
            text = StripHtml(product.FullDescription);
        if (string.IsNullOrEmpty(text))
            return null;
        // The length limit applies to the plain text before encoding, so characters such as '&'
        // can make the returned HTML longer than the limit.
        text = CommonHelper.EnsureMaximumLength(text, SquarePOSSyncDefaults.MaxDescriptionLength);

        // The result is one paragraph of encoded text. The source markup is never passed through,
        // only its visible text.
        return "<p>" + WebUtility.HtmlEncode(text) + "</p>";
    }

    /// <summary>
    /// Gets the product's first mapped category name
    /// </summary>
    public virtual async Task<string> GetFirstCategoryNameAsync(Product product)
    {
        // Hidden mappings are included. Only the first mapping returned is tried, so a deleted or
        // unnamed first category gives null even if later mappings are valid.
        var mapping = (await _categoryService.GetProductCategoriesByProductIdAsync(product.Id, true)).FirstOrDefault();
        if (mapping == null)
            return null;

        var category = await _categoryService.GetCategoryByIdAsync(mapping.CategoryId);
        var name = category?.Deleted == false ? category.Name?.Trim() : null;

        return string.IsNullOrEmpty(name) ? null : name;
    }

    /// <summary>
    /// Builds the Square catalog item to be sent for an unknown store product
    /// </summary>
    public virtual CatalogObject BuildItem(Product product, IList<ExportUnit> units, string categoryId, string locationId, string currency)
    {
        // The temporary item id is also stored as ItemId on every variation, which lets the item
        // and its variations reference each other before Square assigns real ids.
        var itemId = GetTemporaryItemId(product.Id);
        var item = new CatalogObject
        {
            Type = SquarePOSSyncDefaults.ObjectTypeItem,
            Id = itemId,
            PresentAtAllLocations = true,
            ItemData = new CatalogItem
            {
                Name = CommonHelper.EnsureMaximumLength(product.Name?.Trim(), SquarePOSSyncDefaults.MaxNameLength),
                DescriptionHtml = GetDescriptionHtml(product),
                IsTaxable = !product.IsTaxExempt,
                ProductType = SquarePOSSyncDefaults.ProductTypeRegular,
                Variations = new List<CatalogObject>()
            }
        };

        // The same category id is sent as both the item category and the reporting category; with
        // no id, neither is set.
        if (!string.IsNullOrEmpty(categoryId))
        {
            item.ItemData.Categories = new List<CatalogObjectCategory> { new() { Id = categoryId } };
            item.ItemData.ReportingCategory = new CatalogObjectCategory { Id = categoryId };
        }

        // Ordinals follow the order of units, starting at 0. An empty units list produces an item
        // with no variations.
        var ordinal = 0;
        foreach (var unit in units)
        {
            // Variation ids are built from the product id and CombinationId, so units must have
            // distinct CombinationId values or the ids collide.
            item.ItemData.Variations.Add(new CatalogObject
            {
                Type = SquarePOSSyncDefaults.ObjectTypeVariation,
                Id = GetTemporaryVariationId(product.Id, unit.CombinationId),
                PresentAtAllLocations = true,
                ItemVariationData = new CatalogItemVariation
                {
                    ItemId = itemId,
                    Name = string.IsNullOrEmpty(unit.VariationName) ? SquarePOSSyncDefaults.DefaultVariationName : unit.VariationName,
                    Sku = string.IsNullOrEmpty(unit.Sku) ? null : unit.Sku,
                    Upc = GetUpc(unit.Gtin),
                    Ordinal = ordinal++,
                    PricingType = SquarePOSSyncDefaults.PricingTypeFixed,
                    PriceMoney = new Money { Amount = ToMinorUnits(unit.Price, currency), Currency = currency },
                    TrackInventory = unit.TrackStock,
                    LocationOverrides = new List<ItemVariationLocationOverrides>
                    {
                        new()
                        {
                            // The override for the target location carries only the tracking flag;
                            // the price is always sent at variation level.
                            LocationId = locationId,
                            TrackInventory = unit.TrackStock
                        }
                    }
                }
            });
        }

        return item;
    }

    /// <summary>
    /// Gets a temporary item id used to reference a not yet persisted catalog object
    /// </summary>
    public static string GetTemporaryItemId(int productId)
    {
        // Invariant formatting keeps the id stable regardless of the server culture.
        return SquarePOSSyncDefaults.TemporaryItemIdPrefix + productId.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Gets a temporary variation id used to reference a not yet persisted catalog object
    /// </summary>
    public static string GetTemporaryVariationId(int productId, int combinationId)
    {
        // For example, product 42 and combination 7 give the variation prefix followed by "42-7".
        // The dash keeps product 4 with combination 27 apart from product 42 with combination 7.
        return SquarePOSSyncDefaults.TemporaryVariationIdPrefix +
               productId.ToString(CultureInfo.InvariantCulture) + "-" +
               combinationId.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Gets the product's first downloadable image
    /// </summary>
    /// <param name="product">Product</param>
    /// <returns>Image bytes, file name and mime type</returns>
    public virtual async Task<(byte[] bytes, string fileName, string mimeType)> GetFirstPictureAsync(Product product)
    {
        // Only one picture is requested, so if it fails any check below, no other picture is
        // tried.
        var pictures = await _pictureService.GetPicturesByProductIdAsync(product.Id, 1);
        var picture = pictures.FirstOrDefault();
        if (picture == null)
            return (null, null, null);

        // MIME type aliases are folded into three extensions. Any other type, such as WebP, or a
        // missing type, ends with an all-null result.
        var extension = picture.MimeType?.Trim().ToLowerInvariant() switch
        {
            "image/jpeg" or "image/jpg" or "image/pjpeg" => "jpg",
            "image/png" or "image/x-png" => "png",
            "image/gif" => "gif",
            _ => null
        };
        if (extension == null)
            return (null, null, null);

        var bytes = await _pictureService.LoadPictureBinaryAsync(picture);
        // Empty binaries and images larger than MaxImageBytes are rejected. Callers can detect
        // every failure path by checking for null bytes.
        if (bytes == null || bytes.Length == 0 || bytes.Length > SquarePOSSyncDefaults.MaxImageBytes)
            return (null, null, null);

        // The picture's SEO file name is used when present; otherwise the name is "product-{id}",
        // with the extension from the normalized type appended.
        var baseName = string.IsNullOrEmpty(picture.SeoFilename)
            ? $"product-{product.Id}"
            : picture.SeoFilename;

        // The returned MIME type is the canonical form, so "image/pjpeg" comes back as
        // "image/jpeg".
        return (bytes, baseName + "." + extension,
            extension == "jpg" ? "image/jpeg" : "image/" + extension);
    }

    /// <summary>
    /// Gets an existing category with the given name or creates one
    /// </summary>
    public virtual async Task<Category> EnsureCategoryAsync(string name)
    {
        // A blank or null name creates nothing and returns null.
        name = name?.Trim();
        if (string.IsNullOrEmpty(name))
            return null;

        // Each call loads every category, including hidden ones, and matches on the trimmed name
        // case-insensitively while ignoring deleted categories. The first match wins.
        var categories = await _categoryService.GetAllCategoriesAsync(showHidden: true);
        var category = categories.FirstOrDefault(item => !item.Deleted && 
            string.Equals(item.Name?.Trim(), name, StringComparison.InvariantCultureIgnoreCase));

        if (category != null)
            return category;

        // Falls back to template id 1 when no category template exists, and to page size 6 when
        // the setting is not positive.
        var template = (await _categoryTemplateService.GetAllCategoryTemplatesAsync()).FirstOrDefault();

        category = new Category
        {
            Name = CommonHelper.EnsureMaximumLength(name, 400),
            CategoryTemplateId = template?.Id ?? 1,
            PageSize = _catalogSettings.DefaultCategoryPageSize > 0 ? _catalogSettings.DefaultCategoryPageSize : 6,
            PageSizeOptions = _catalogSettings.DefaultCategoryPageSizeOptions,
            AllowCustomersToSelectPageSize = true,
            PriceRangeFiltering = true,
            Published = true,
            CreatedOnUtc = DateTime.UtcNow,
            UpdatedOnUtc = DateTime.UtcNow
        };
        // The category must be inserted first because slug validation and saving use its assigned
        // id.
        await _categoryService.InsertCategoryAsync(category);

        // ValidateSeNameAsync derives a unique slug from the name, which is then saved for the
        // standard language (0).
        var seName = await _urlRecordService.ValidateSeNameAsync(category, null, category.Name, true);
        await _urlRecordService.SaveSlugAsync(category, seName, 0);

        return category;
    }

    /// <summary>
    /// Creates a new nopCommerce product, its product attribute and all combinations
    /// </summary>
    public virtual async Task<(Product product, IList<(CatalogObject variation, ProductAttributeCombination combination)> combinations)>
        CreateProductAsync(CatalogObject item, IList<CatalogObject> variations, string locationId, string currency, bool published)
    {
        // Precondition: variations must not be empty, since First() is called on it. Exactly one
        // variation gives a plain product; two or more give one required attribute with one
        // combination per variation.
        var isSimpleProduct = variations.Count == 1;
        // Prices are index-aligned with variations; a variation without a price in this location
        // and currency gets null.
        var prices = variations.Select(variation => GetPrice(variation.ItemVariationData, locationId, currency)).ToList();
        // Stock is managed if any variation tracks inventory at the location.
        var isTracked = variations.Any(variation => IsTracked(variation.ItemVariationData, locationId));
        var square = item.ItemData;
        var description = square?.DescriptionPlaintext;

        // Plain text is preferred. Otherwise HTML, or the Description field, is stripped to text
        // and later re-encoded into a single paragraph.
        if (string.IsNullOrWhiteSpace(description))
            description = StripHtml(square?.DescriptionHtml ?? square?.Description);

        var productTemplates = await _productTemplateService.GetAllProductTemplatesAsync();
        // Looks for the simple product template by view path and falls back to template id 1.
        var productTemplate = productTemplates
            .FirstOrDefault(productTemplate => string.Equals(productTemplate.ViewPath, "ProductTemplate.Simple", StringComparison.InvariantCultureIgnoreCase));
        var productName = square?.Name?.Trim();
        // When the item has no name, the first variation's name is used, and then the Square item
        // id.
        if (string.IsNullOrEmpty(productName))
            productName = variations.First().ItemVariationData?.Name ?? item.Id;
        var firstVariation = variations.First().ItemVariationData;

        // For multiple variations the base price is the lowest known price, or 0 if none is known.
        // For example, prices 5, null and 3 give 3. The product stays unpublished unless every
        // variation has a price. It is tax-exempt only when Square explicitly marks the item as
        // not taxable.
        var product = new Product
        {
            ProductType = ProductType.SimpleProduct,
            VisibleIndividually = true,
            Name = CommonHelper.EnsureMaximumLength(productName, SquarePOSSyncDefaults.MaxProductNameLength),
            FullDescription = string.IsNullOrWhiteSpace(description)
                ? null
                : "<p>" + WebUtility.HtmlEncode(description.Trim()) + "</p>",
            Sku = isSimpleProduct
                ? CommonHelper.EnsureMaximumLength(firstVariation?.Sku?.Trim(), 400)
                : null,
            Gtin = isSimpleProduct
                ? CommonHelper.EnsureMaximumLength(firstVariation?.Upc?.Trim(), 400)
                : null,
            Price = isSimpleProduct
                ? prices[0].GetValueOrDefault()
                : prices.Where(price => price.HasValue).Select(price => price.Value).DefaultIfEmpty(0).Min(),
            Published = published && prices.All(price => price.HasValue),
            ProductTemplateId = productTemplate?.Id ?? 1,
            ManageInventoryMethod = isSimpleProduct
                ? isTracked ? ManageInventoryMethod.ManageStock : ManageInventoryMethod.DontManageStock
                : isTracked ? ManageInventoryMethod.ManageStockByAttributes : ManageInventoryMethod.DontManageStock,
            StockQuantity = 0,
            NotifyAdminForQuantityBelow = 1,
            OrderMinimumQuantity = 1,
            OrderMaximumQuantity = 10000,
            AllowCustomerReviews = true,
            IsShipEnabled = true,
            IsTaxExempt = item.ItemData?.IsTaxable == false,
            CreatedOnUtc = DateTime.UtcNow,
            UpdatedOnUtc = DateTime.UtcNow
        };

        // Inserting before saving the slug gives the product the id the slug needs.
        await _productService.InsertProductAsync(product);

        var productSeName = await _urlRecordService.ValidateSeNameAsync(product, null, product.Name, true);
        await _urlRecordService.SaveSlugAsync(product, productSeName, 0);

        var combinations = new List<(CatalogObject variation, ProductAttributeCombination combination)>();

        if (isSimpleProduct)
        {
            // A single variation is paired with a null combination, because its SKU, GTIN and
            // price live on the product itself.
            combinations.Add((variations[0], null));

            return (product, combinations);
        }

        var attributeName = SquarePOSSyncDefaults.VariationAttributeName;
        // The attribute is matched again on the trimmed name, case-insensitively, and created if
        // missing, so all multi-variation products share one attribute.
        var productAttributes = await _productAttributeService.GetAllProductAttributesAsync(attributeName);
        var productAttribute = productAttributes.FirstOrDefault(productAttribute =>
            string.Equals(productAttribute.Name?.Trim(), attributeName, StringComparison.InvariantCultureIgnoreCase));

        if (productAttribute == null)
        {
            productAttribute = new ProductAttribute { Name = attributeName };
            await _productAttributeService.InsertProductAttributeAsync(productAttribute);
        }

        // The attribute is shown as a required dropdown, so a shopper must pick a variation.
        var productAttributeMapping = new ProductAttributeMapping
        {
            ProductId = product.Id,
            ProductAttributeId = productAttribute.Id,
            AttributeControlType = AttributeControlType.DropdownList,
            IsRequired = true,
            DisplayOrder = 0
        };
        await _productAttributeService.InsertProductAttributeMappingAsync(productAttributeMapping);

        for (var index = 0; index < variations.Count; index++)
        {
            var variation = variations[index];
            var variationData = variation.ItemVariationData;

            // The value name falls back from the variation name to its SKU to a numbered label.
            // For example, a third variation with neither gives "{attributeName} 3".
            var valueName = variationData?.Name?.Trim();
            if (string.IsNullOrEmpty(valueName))
                valueName = !string.IsNullOrEmpty(variationData?.Sku)
                    ? variationData.Sku.Trim()
                    : $"{attributeName} {index + 1}";

            var value = new ProductAttributeValue
            {
                ProductAttributeMappingId = productAttributeMapping.Id,
                AttributeValueType = AttributeValueType.Simple,
                Name = CommonHelper.EnsureMaximumLength(valueName, 400),
                DisplayOrder = variationData?.Ordinal ?? index,
                IsPreSelected = false
            };
            // The value is inserted before the combination so its id can go into the attributes
            // XML.
            await _productAttributeService.InsertProductAttributeValueAsync(value);

            // Each combination selects exactly one value. A null price leaves OverriddenPrice
            // unset so the product price applies. Untracked variations allow out-of-stock orders.
            // Stock starts at 0.
            var combination = new ProductAttributeCombination
            {
                ProductId = product.Id,
                AttributesXml = _productAttributeParser.AddProductAttribute(string.Empty, productAttributeMapping, value.Id.ToString(CultureInfo.InvariantCulture), null),
                Sku = CommonHelper.EnsureMaximumLength(variationData?.Sku?.Trim(), 400),
                Gtin = CommonHelper.EnsureMaximumLength(variationData?.Upc?.Trim(), 400),
                OverriddenPrice = prices[index],
                StockQuantity = 0,
                AllowOutOfStockOrders = !IsTracked(variationData, locationId),
                MinStockQuantity = 0,
                NotifyAdminForQuantityBelow = 1
            };
            await _productAttributeService.InsertProductAttributeCombinationAsync(combination);

            combinations.Add((variation, combination));
        }

        return (product, combinations);
    }

    /// <summary>
    /// Inserts the primary category mapping for a product
    /// </summary>
    public virtual async Task AddProductCategoryAsync(Product product, Category category)
    {
        // A null category is a no-op. No check is made for an existing mapping, so repeated calls
        // insert duplicate mappings.
        if (category == null)
            return;

        await _categoryService.InsertProductCategoryAsync(new ProductCategory
        {
            ProductId = product.Id,
            CategoryId = category.Id,
            DisplayOrder = 1
        });
    }

    /// <summary>
    /// Inserts a downloaded image as a product picture
    /// </summary>
    public virtual async Task InsertProductPictureAsync(Product product, byte[] bytes, string mimeType, string url)
    {
        // A missing or non-image MIME type is inferred from the URL path with the query removed,
        // for example "photo.PNG?v=2" gives "image/png". Anything unrecognized, or a null URL,
        // defaults to "image/jpeg".
        mimeType = mimeType?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(mimeType) || !mimeType.StartsWith("image/"))
        {
            var path = url?.Split('?', StringSplitOptions.None)[0].ToLowerInvariant() ?? string.Empty;
            mimeType = path.EndsWith(".png") ? "image/png" : path.EndsWith(".gif") ? "image/gif"
                : "image/jpeg";
        }

        // The picture file name comes from the product's active slug for the standard language, so
        // the slug must already be saved; otherwise "product-{id}" is used.
        var seName = await _urlRecordService.GetActiveSlugAsync(product.Id, "Product", 0);
        var picture = await _pictureService.InsertPictureAsync(bytes, mimeType,
            !string.IsNullOrEmpty(seName) ? seName : $"product-{product.Id}");

        // The image is first stored as a picture and then linked to the product with display order
        // 1. The bytes are passed through without size or format checks.
        await _productService.InsertProductPictureAsync(new ProductPicture
        {
            ProductId = product.Id,
            PictureId = picture.Id,
            DisplayOrder = 1
        });
    }

    #endregion
}
