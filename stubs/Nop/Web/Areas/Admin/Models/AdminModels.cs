// Stand-in for nopCommerce's admin models: the product model and the system warnings.
using Nop.Web.Framework.Models;

namespace Nop.Web.Areas.Admin.Models.Catalog
{
    /// <summary>
    /// Product model of the admin product page (the fields the stand-in's page edits).
    /// </summary>
    public record ProductModel : BaseNopEntityModel
    {
        public string Name { get; set; }

        public string Sku { get; set; }

        public decimal Price { get; set; }

        public int StockQuantity { get; set; }

        public bool Published { get; set; }
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    /// <summary>
    /// Level of a system warning.
    /// </summary>
    public enum SystemWarningLevel
    {
        CopyrightRemovalKey = 1
    }

    /// <summary>
    /// A system warning shown on the admin index page.
    /// </summary>
    public record SystemWarningModel : BaseNopModel
    {
        public SystemWarningLevel Level { get; set; }

        public string Text { get; set; }

        public bool DontEncode { get; set; }
    }

    /// <summary>
    /// Published when the system warnings are built; consumers add to the list.
    /// </summary>
    public class SystemWarningCreatedEvent
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>();
    }
}
