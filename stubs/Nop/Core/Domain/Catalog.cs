// Stand-in for nopCommerce's Nop.Core.Domain.Catalog: the catalog entities, enums and settings the plugin uses.
using Nop.Core.Configuration;
using Nop.Core.Domain.Seo;

namespace Nop.Core.Domain.Catalog
{
    public enum ProductType
    {
        SimpleProduct = 5,
        GroupedProduct = 10
    }

    public enum ManageInventoryMethod
    {
        DontManageStock = 0,
        ManageStock = 1,
        ManageStockByAttributes = 2
    }

    public enum AttributeValueType
    {
        Simple = 0,
        AssociatedToProduct = 10
    }

    /// <summary>
    /// Only DropdownList is declared here. nopCommerce's enum has further control types, so any
    /// other stored id cast to this enum has no named member in this stub.
    /// </summary>
    public enum AttributeControlType
    {
        DropdownList = 1
    }

    /// <summary>
    /// Carries only some of nopCommerce's product columns, so a Product table built from this stub
    /// has just these columns and the Id.
    /// </summary>
    public class Product : BaseEntity, ISlugSupported
    {
        public int ProductTypeId { get; set; }
        public bool VisibleIndividually { get; set; }
        public string Name { get; set; }
        public string ShortDescription { get; set; }
        public string FullDescription { get; set; }
        public int ProductTemplateId { get; set; }
        public bool AllowCustomerReviews { get; set; }
        public string Sku { get; set; }
        public string Gtin { get; set; }
        public bool IsShipEnabled { get; set; }
        public bool IsTaxExempt { get; set; }
        public int ManageInventoryMethodId { get; set; }
        public bool UseMultipleWarehouses { get; set; }
        public int WarehouseId { get; set; }
        public int StockQuantity { get; set; }
        public int NotifyAdminForQuantityBelow { get; set; }
        public int OrderMinimumQuantity { get; set; }
        public int OrderMaximumQuantity { get; set; }
        public decimal Price { get; set; }
        public bool Published { get; set; }
        public bool Deleted { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        public DateTime UpdatedOnUtc { get; set; }

        public ProductType ProductType
        {
            get => (ProductType)ProductTypeId;
            set => ProductTypeId = (int)value;
        }

        public ManageInventoryMethod ManageInventoryMethod
        {
            get => (ManageInventoryMethod)ManageInventoryMethodId;
            set => ManageInventoryMethodId = (int)value;
        }
    }

    public class ProductAttributeCombination : BaseEntity
    {
        public int ProductId { get; set; }
        public string AttributesXml { get; set; }
        public int StockQuantity { get; set; }
        public bool AllowOutOfStockOrders { get; set; }
        public string Sku { get; set; }
        public string Gtin { get; set; }
        public decimal? OverriddenPrice { get; set; }
        public int NotifyAdminForQuantityBelow { get; set; }
        public int MinStockQuantity { get; set; }
    }

    public class ProductAttribute : BaseEntity
    {
        public string Name { get; set; }
    }

    public class ProductAttributeMapping : BaseEntity
    {
        public int ProductId { get; set; }
        public int ProductAttributeId { get; set; }
        public bool IsRequired { get; set; }
        public int AttributeControlTypeId { get; set; }
        public int DisplayOrder { get; set; }

        public AttributeControlType AttributeControlType
        {
            get => (AttributeControlType)AttributeControlTypeId;
            set => AttributeControlTypeId = (int)value;
        }
    }

    public class ProductAttributeValue : BaseEntity
    {
        public int ProductAttributeMappingId { get; set; }
        public int AttributeValueTypeId { get; set; }
        public int AssociatedProductId { get; set; }
        public string Name { get; set; }
        public decimal PriceAdjustment { get; set; }
        public bool PriceAdjustmentUsePercentage { get; set; }
        public int Quantity { get; set; }
        public bool IsPreSelected { get; set; }
        public int DisplayOrder { get; set; }

        public AttributeValueType AttributeValueType
        {
            get => (AttributeValueType)AttributeValueTypeId;
            set => AttributeValueTypeId = (int)value;
        }
    }

    /// <summary>
    /// Like Product, this holds a subset of nopCommerce's category columns. It has no parent or
    /// display order, for example.
    /// </summary>
    public class Category : BaseEntity, ISlugSupported
    {
        public string Name { get; set; }
        public int CategoryTemplateId { get; set; }
        public int PageSize { get; set; }
        public bool AllowCustomersToSelectPageSize { get; set; }
        public string PageSizeOptions { get; set; }
        public bool PriceRangeFiltering { get; set; }
        public bool Published { get; set; }
        public bool Deleted { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        public DateTime UpdatedOnUtc { get; set; }
    }

    public class ProductCategory : BaseEntity
    {
        public int ProductId { get; set; }
        public int CategoryId { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class ProductPicture : BaseEntity
    {
        public int ProductId { get; set; }
        public int PictureId { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class ProductWarehouseInventory : BaseEntity
    {
        public int ProductId { get; set; }
        public int WarehouseId { get; set; }
        public int StockQuantity { get; set; }
    }

    public class StockQuantityHistory : BaseEntity
    {
        public int ProductId { get; set; }
        public int? CombinationId { get; set; }
        public int? WarehouseId { get; set; }
        public int QuantityAdjustment { get; set; }
        public int StockQuantity { get; set; }
        public string Message { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class ProductTemplate : BaseEntity
    {
        public string Name { get; set; }
        public string ViewPath { get; set; }
    }

    public class CategoryTemplate : BaseEntity
    {
        public string Name { get; set; }
    }

    public class CatalogSettings : ISettings
    {
        public int DefaultCategoryPageSize { get; set; } = 6;
        public string DefaultCategoryPageSizeOptions { get; set; } = "6, 3, 9";
    }
}
