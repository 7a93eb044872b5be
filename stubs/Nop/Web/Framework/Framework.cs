// Stand-in for nopCommerce's web framework basics: area names, widget zones, view component base, menu and menu event.
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Framework.Menu;

namespace Nop.Web.Framework
{
    /// <summary>
    /// Area names.
    /// </summary>
    public static class AreaNames
    {
        public const string ADMIN = "Admin";
    }
}

namespace Nop.Web.Framework.Infrastructure
{
    /// <summary>
    /// Widget zones of the admin area.
    /// </summary>
    public static class AdminWidgetZones
    {
        public const string ProductDetailsBlock = "admin_product_details_block";
    }
}

namespace Nop.Web.Framework.Components
{
    /// <summary>
    /// Base view component.
    /// </summary>
    public abstract class NopViewComponent : ViewComponent
    {
    }
}

namespace Nop.Web.Framework.Menu
{
    /// <summary>
    /// An item of the admin menu.
    /// </summary>
    public class AdminMenuItem
    {
        public string SystemName { get; set; }

        public string Title { get; set; }

        public string Url { get; set; }

        public string IconClass { get; set; }

        public bool Visible { get; set; }

        public List<AdminMenuItem> ChildNodes { get; set; } = new();
    }
}

namespace Nop.Web.Framework.Events
{
    /// <summary>
    /// Published when the admin menu is built; consumers add items under the root.
    /// </summary>
    public class AdminMenuCreatedEvent
    {
        public AdminMenuCreatedEvent(AdminMenuItem rootMenuItem)
        {
            RootMenuItem = rootMenuItem;
        }

        public AdminMenuItem RootMenuItem { get; }
    }
}
