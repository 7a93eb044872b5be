// Stand-in for nopCommerce's Nop.Services.Catalog: products, stock, attributes, categories and templates on the repositories.
using System.Xml.Linq;
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace Nop.Services.Catalog
{
    /// <summary>
    /// Product service.
    /// </summary>
    public interface IProductService
    {
        Task<Product> GetProductByIdAsync(int productId);

        Task<IList<Product>> GetProductsByIdsAsync(int[] productIds);

        Task InsertProductAsync(Product product);

        Task UpdateProductAsync(Product product);

        Task InsertProductPictureAsync(ProductPicture productPicture);

        Task<IList<ProductWarehouseInventory>> GetAllProductWarehouseInventoryRecordsAsync(int productId);

        Task UpdateProductWarehouseInventoryAsync(ProductWarehouseInventory pwi);

        /// <returns>The product's stock: its warehouses' total when it uses several, else its own quantity</returns>
        Task<int> GetTotalStockQuantityAsync(Product product, bool useReservedQuantity = true);

        /// <summary>
        /// Changes the stock of a product (or of its combination matching the attributes) and records the history;
        /// products whose stock is not managed are left as they are.
        /// </summary>
        Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml = "", string message = "");

        Task AddStockQuantityHistoryEntryAsync(Product product, int quantityAdjustment, int stockQuantity, int warehouseId = 0, string message = "", int? combinationId = null);
    }

    /// <summary>
    /// Product service.
    /// </summary>
    public class ProductService : IProductService
    {
        private readonly IRepository<Product> _productRepository;
        private readonly IRepository<ProductAttributeCombination> _combinationRepository;
        private readonly IRepository<ProductPicture> _productPictureRepository;
        private readonly IRepository<ProductWarehouseInventory> _warehouseInventoryRepository;
        private readonly IRepository<StockQuantityHistory> _stockQuantityHistoryRepository;

        public ProductService(IRepository<Product> productRepository,
            IRepository<ProductAttributeCombination> combinationRepository,
            IRepository<ProductPicture> productPictureRepository,
            IRepository<ProductWarehouseInventory> warehouseInventoryRepository,
            IRepository<StockQuantityHistory> stockQuantityHistoryRepository)
        {
            _productRepository = productRepository;
            _combinationRepository = combinationRepository;
            _productPictureRepository = productPictureRepository;
            _warehouseInventoryRepository = warehouseInventoryRepository;
            _stockQuantityHistoryRepository = stockQuantityHistoryRepository;
        }

        public Task<Product> GetProductByIdAsync(int productId)
        {
            return _productRepository.GetByIdAsync(productId);
        }

        public async Task<IList<Product>> GetProductsByIdsAsync(int[] productIds)
        {
            // Results come back in database order. nopCommerce's version returns the products
            // sorted in the order of the ids passed in.
            return await _productRepository.Table.Where(product => productIds.Contains(product.Id)).ToListAsync();
        }

        public Task InsertProductAsync(Product product)
        {
            return _productRepository.InsertAsync(product);
        }

        public Task UpdateProductAsync(Product product)
        {
            return _productRepository.UpdateAsync(product);
        }

        public Task InsertProductPictureAsync(ProductPicture productPicture)
        {
            return _productPictureRepository.InsertAsync(productPicture);
        }

        public async Task<IList<ProductWarehouseInventory>> GetAllProductWarehouseInventoryRecordsAsync(int productId)
        {
            return await _warehouseInventoryRepository.Table.Where(pwi => pwi.ProductId == productId).ToListAsync();
        }

        public Task UpdateProductWarehouseInventoryAsync(ProductWarehouseInventory pwi)
        {
            return _warehouseInventoryRepository.UpdateAsync(pwi);
        }

        public async Task<int> GetTotalStockQuantityAsync(Product product, bool useReservedQuantity = true)
        {
            // Neither the inventory method nor useReservedQuantity is checked here. nopCommerce
            // returns 0 for products whose stock is not tracked, and can subtract reserved
            // quantities from the warehouse total.
            if (!product.UseMultipleWarehouses)
                return product.StockQuantity;

            return (await GetAllProductWarehouseInventoryRecordsAsync(product.Id)).Sum(pwi => pwi.StockQuantity);
        }

        public async Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml = "", string message = "")
        {
            if (quantityToChange == 0)
                return;

            if (product.ManageInventoryMethod == ManageInventoryMethod.ManageStock)
            {
                // The product's own quantity changes even when it uses several warehouses.
                // nopCommerce spreads that change across warehouse records, and it also applies
                // low-stock handling, which this stub does not.
                product.StockQuantity += quantityToChange;
                await UpdateProductAsync(product);
                await AddStockQuantityHistoryEntryAsync(product, quantityToChange, product.StockQuantity, product.WarehouseId, message);
            }
            else if (product.ManageInventoryMethod == ManageInventoryMethod.ManageStockByAttributes)
            {
                // The combination is found by exact string equality of the XML. nopCommerce
                // matches combinations by comparing their parsed attributes, so differently
                // written but equal XML finds no combination here.
                var combination = await _combinationRepository.Table
                    .FirstOrDefaultAsync(item => item.ProductId == product.Id && item.AttributesXml == attributesXml);
                if (combination == null)
                    return;

                combination.StockQuantity += quantityToChange;
                await _combinationRepository.UpdateAsync(combination);
                await AddStockQuantityHistoryEntryAsync(product, quantityToChange, combination.StockQuantity, message: message, combinationId: combination.Id);
            }
        }

        public Task AddStockQuantityHistoryEntryAsync(Product product, int quantityAdjustment, int stockQuantity, int warehouseId = 0, string message = "", int? combinationId = null)
        {
            // An entry is written even when the adjustment is 0. nopCommerce skips the history
            // entry in that case.
            return _stockQuantityHistoryRepository.InsertAsync(new StockQuantityHistory
            {
                ProductId = product.Id,
                CombinationId = combinationId,
                WarehouseId = warehouseId > 0 ? warehouseId : null,
                QuantityAdjustment = quantityAdjustment,
                StockQuantity = stockQuantity,
                Message = message,
                CreatedOnUtc = DateTime.UtcNow
            });
        }
    }

    /// <summary>
    /// Product attribute service.
    /// </summary>
    public interface IProductAttributeService
    {
        Task<IList<ProductAttribute>> GetAllProductAttributesAsync(string name);

        Task InsertProductAttributeAsync(ProductAttribute productAttribute);

        Task<ProductAttributeMapping> GetProductAttributeMappingByIdAsync(int productAttributeMappingId);

        Task InsertProductAttributeMappingAsync(ProductAttributeMapping productAttributeMapping);

        Task InsertProductAttributeValueAsync(ProductAttributeValue productAttributeValue);

        Task<IList<ProductAttributeCombination>> GetAllProductAttributeCombinationsAsync(int productId);

        Task<ProductAttributeCombination> GetProductAttributeCombinationByIdAsync(int productAttributeCombinationId);

        Task InsertProductAttributeCombinationAsync(ProductAttributeCombination combination);

        Task UpdateProductAttributeCombinationAsync(ProductAttributeCombination combination);
    }

    /// <summary>
    /// Product attribute service.
    /// </summary>
    public class ProductAttributeService : IProductAttributeService
    {
        private readonly IRepository<ProductAttribute> _productAttributeRepository;
        private readonly IRepository<ProductAttributeMapping> _mappingRepository;
        private readonly IRepository<ProductAttributeValue> _valueRepository;
        private readonly IRepository<ProductAttributeCombination> _combinationRepository;

        public ProductAttributeService(IRepository<ProductAttribute> productAttributeRepository,
            IRepository<ProductAttributeMapping> mappingRepository,
            IRepository<ProductAttributeValue> valueRepository,
            IRepository<ProductAttributeCombination> combinationRepository)
        {
            _productAttributeRepository = productAttributeRepository;
            _mappingRepository = mappingRepository;
            _valueRepository = valueRepository;
            _combinationRepository = combinationRepository;
        }

        /// <param name="name">Attribute name; empty for all</param>
        public async Task<IList<ProductAttribute>> GetAllProductAttributesAsync(string name)
        {
            return await _productAttributeRepository.Table
                .Where(attribute => string.IsNullOrEmpty(name) || attribute.Name == name)
                .OrderBy(attribute => attribute.Name)
                .ToListAsync();
        }

        public Task InsertProductAttributeAsync(ProductAttribute productAttribute)
        {
            return _productAttributeRepository.InsertAsync(productAttribute);
        }

        public Task<ProductAttributeMapping> GetProductAttributeMappingByIdAsync(int productAttributeMappingId)
        {
            return _mappingRepository.GetByIdAsync(productAttributeMappingId);
        }

        public Task InsertProductAttributeMappingAsync(ProductAttributeMapping productAttributeMapping)
        {
            return _mappingRepository.InsertAsync(productAttributeMapping);
        }

        public Task InsertProductAttributeValueAsync(ProductAttributeValue productAttributeValue)
        {
            return _valueRepository.InsertAsync(productAttributeValue);
        }

        public async Task<IList<ProductAttributeCombination>> GetAllProductAttributeCombinationsAsync(int productId)
        {
            return await _combinationRepository.Table.Where(combination => combination.ProductId == productId)
                .OrderBy(combination => combination.Id).ToListAsync();
        }

        public Task<ProductAttributeCombination> GetProductAttributeCombinationByIdAsync(int productAttributeCombinationId)
        {
            return _combinationRepository.GetByIdAsync(productAttributeCombinationId);
        }

        public Task InsertProductAttributeCombinationAsync(ProductAttributeCombination combination)
        {
            return _combinationRepository.InsertAsync(combination);
        }

        public Task UpdateProductAttributeCombinationAsync(ProductAttributeCombination combination)
        {
            return _combinationRepository.UpdateAsync(combination);
        }
    }

    /// <summary>
    /// Reads and writes the attributes XML of a combination:
    /// &lt;Attributes&gt;&lt;ProductAttribute ID="mapping id"&gt;&lt;ProductAttributeValue&gt;&lt;Value&gt;value id&lt;/Value&gt;...
    /// </summary>
    public interface IProductAttributeParser
    {
        Task<IList<ProductAttributeValue>> ParseProductAttributeValuesAsync(string attributesXml);

        string AddProductAttribute(string attributesXml, ProductAttributeMapping productAttributeMapping, string value, int? quantity = null);
    }

    /// <summary>
    /// Product attribute parser.
    /// </summary>
    public class ProductAttributeParser : IProductAttributeParser
    {
        private readonly IRepository<ProductAttributeValue> _valueRepository;

        public ProductAttributeParser(IRepository<ProductAttributeValue> valueRepository)
        {
            _valueRepository = valueRepository;
        }

        public async Task<IList<ProductAttributeValue>> ParseProductAttributeValuesAsync(string attributesXml)
        {
            if (string.IsNullOrEmpty(attributesXml))
                return new List<ProductAttributeValue>();

            var values = new List<ProductAttributeValue>();
            foreach (var attribute in XElement.Parse(attributesXml).Elements("ProductAttribute"))
            {
                // int.Parse throws on a missing or non-numeric id. nopCommerce's parser skips such
                // entries instead.
                var mappingId = int.Parse(attribute.Attribute("ID")!.Value);
                foreach (var valueId in attribute.Elements("ProductAttributeValue").Select(value => int.Parse(value.Element("Value")!.Value)))
                {
                    // Any Quantity element in the XML is not read back onto the value. nopCommerce
                    // copies it onto values associated to a product.
                    var value = await _valueRepository.GetByIdAsync(valueId);
                    if (value?.ProductAttributeMappingId == mappingId)
                        values.Add(value);
                }
            }

            return values;
        }

        public string AddProductAttribute(string attributesXml, ProductAttributeMapping productAttributeMapping, string value, int? quantity = null)
        {
            var root = string.IsNullOrEmpty(attributesXml) ? new XElement("Attributes") : XElement.Parse(attributesXml);
            var attribute = root.Elements("ProductAttribute").FirstOrDefault(item => item.Attribute("ID")?.Value == productAttributeMapping.Id.ToString());
            if (attribute == null)
            {
                attribute = new XElement("ProductAttribute", new XAttribute("ID", productAttributeMapping.Id));
                root.Add(attribute);
            }

            var valueElement = new XElement("ProductAttributeValue", new XElement("Value", value));
            if (quantity.HasValue)
                valueElement.Add(new XElement("Quantity", quantity.Value));
            attribute.Add(valueElement);

            return root.ToString(SaveOptions.DisableFormatting);
        }
    }

    /// <summary>
    /// Category service.
    /// </summary>
    public interface ICategoryService
    {
        Task<IList<Category>> GetAllCategoriesAsync(bool showHidden = false);

        Task<Category> GetCategoryByIdAsync(int categoryId);

        Task InsertCategoryAsync(Category category);

        Task<IList<ProductCategory>> GetProductCategoriesByProductIdAsync(int productId, bool showHidden = false);

        Task InsertProductCategoryAsync(ProductCategory productCategory);
    }

    /// <summary>
    /// Category service.
    /// </summary>
    public class CategoryService : ICategoryService
    {
        private readonly IRepository<Category> _categoryRepository;
        private readonly IRepository<ProductCategory> _productCategoryRepository;

        public CategoryService(IRepository<Category> categoryRepository, IRepository<ProductCategory> productCategoryRepository)
        {
            _categoryRepository = categoryRepository;
            _productCategoryRepository = productCategoryRepository;
        }

        public async Task<IList<Category>> GetAllCategoriesAsync(bool showHidden = false)
        {
            // Sorted by name. nopCommerce orders categories by parent, display order and id, and
            // arranges them as a tree.
            return await _categoryRepository.Table
                .Where(category => !category.Deleted && (showHidden || category.Published))
                .OrderBy(category => category.Name)
                .ToListAsync();
        }

        public Task<Category> GetCategoryByIdAsync(int categoryId)
        {
            return _categoryRepository.GetByIdAsync(categoryId);
        }

        public Task InsertCategoryAsync(Category category)
        {
            return _categoryRepository.InsertAsync(category);
        }

        public async Task<IList<ProductCategory>> GetProductCategoriesByProductIdAsync(int productId, bool showHidden = false)
        {
            return await _productCategoryRepository.Table
                .Where(productCategory => productCategory.ProductId == productId)
                .Where(productCategory => showHidden || _categoryRepository.Table.Any(category => category.Id == productCategory.CategoryId && category.Published && !category.Deleted))
                .OrderBy(productCategory => productCategory.DisplayOrder).ThenBy(productCategory => productCategory.Id)
                .ToListAsync();
        }

        public Task InsertProductCategoryAsync(ProductCategory productCategory)
        {
            return _productCategoryRepository.InsertAsync(productCategory);
        }
    }

    /// <summary>
    /// Category template service.
    /// </summary>
    public interface ICategoryTemplateService
    {
        Task<IList<CategoryTemplate>> GetAllCategoryTemplatesAsync();
    }

    /// <summary>
    /// Category template service.
    /// </summary>
    public class CategoryTemplateService : ICategoryTemplateService
    {
        private readonly IRepository<CategoryTemplate> _categoryTemplateRepository;

        public CategoryTemplateService(IRepository<CategoryTemplate> categoryTemplateRepository)
        {
            _categoryTemplateRepository = categoryTemplateRepository;
        }

        public async Task<IList<CategoryTemplate>> GetAllCategoryTemplatesAsync()
        {
            // Ordered by id only. nopCommerce orders templates by display order first, then by id.
            return await _categoryTemplateRepository.Table.OrderBy(template => template.Id).ToListAsync();
        }
    }

    /// <summary>
    /// Product template service.
    /// </summary>
    public interface IProductTemplateService
    {
        Task<IList<ProductTemplate>> GetAllProductTemplatesAsync();
    }

    /// <summary>
    /// Product template service.
    /// </summary>
    public class ProductTemplateService : IProductTemplateService
    {
        private readonly IRepository<ProductTemplate> _productTemplateRepository;

        public ProductTemplateService(IRepository<ProductTemplate> productTemplateRepository)
        {
            _productTemplateRepository = productTemplateRepository;
        }

        public async Task<IList<ProductTemplate>> GetAllProductTemplatesAsync()
        {
            // As with category templates, only the id decides the order here, while nopCommerce
            // sorts by display order first.
            return await _productTemplateRepository.Table.OrderBy(template => template.Id).ToListAsync();
        }
    }
}
