// Stand-in for nopCommerce's installation: the host's tables and the data a new store starts with.
using FluentMigrator;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Shipping;
using Nop.Data.Extensions;
using Nop.Data.Migrations;

namespace Nop.Data
{
    /// <summary>
    /// Creates the host's tables; a new store gets its primary currency (USD), the simple product template and the administrator.
    /// </summary>
    [NopMigration("2020/01/01 00:00:00:0000000", "Nop stand-in base schema")]
    public class HostSchemaMigration : Migration
    {
        public override void Up()
        {
            Create.TableFor<Setting>();
            Create.TableFor<GenericAttribute>();
            Create.TableFor<LocaleStringResource>();
            Create.TableFor<Customer>();
            Create.TableFor<Currency>();
            Create.TableFor<ScheduleTask>();
            Create.TableFor<Warehouse>();
            Create.TableFor<Picture>();
            Create.TableFor<Product>();
            Create.TableFor<ProductTemplate>();
            Create.TableFor<ProductPicture>();
            Create.TableFor<ProductWarehouseInventory>();
            Create.TableFor<StockQuantityHistory>();
            Create.TableFor<ProductAttribute>();
            Create.TableFor<ProductAttributeMapping>();
            Create.TableFor<ProductAttributeValue>();
            Create.TableFor<ProductAttributeCombination>();
            Create.TableFor<Category>();
            Create.TableFor<CategoryTemplate>();
            Create.TableFor<ProductCategory>();

            Insert.IntoTable(nameof(Currency)).Row(new { Name = "US Dollar", CurrencyCode = "USD" });
            // Only one currency, USD, is seeded, whereas a nopCommerce install seeds several. The
            // primary currency setting points at id 1, the first identity value of the Currency
            // table created just above.
            Insert.IntoTable(nameof(Setting)).Row(new { Name = "currencysettings.primarystorecurrencyid", Value = "1", StoreId = 0 });
            Insert.IntoTable(nameof(ProductTemplate)).Row(new { Name = "Simple product", ViewPath = "ProductTemplate.Simple" });
            Insert.IntoTable(nameof(CategoryTemplate)).Row(new { Name = "Products in Grid or Lines" });
            Insert.IntoTable(nameof(Customer)).Row(new { Email = "admin@127.0.0.1" });
            Insert.IntoTable(nameof(LocaleStringResource)).Row(new { ResourceName = "admin.catalog.products.bulkedit.list.searchcategory.all", ResourceValue = "All" });
        }

        public override void Down()
        {
        }
    }
}
