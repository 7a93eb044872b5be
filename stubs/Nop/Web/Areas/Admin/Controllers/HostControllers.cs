// Stand-in for nopCommerce's admin pages that the plug-in needs: the admin home (menu, warnings), products and plug-ins.
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Cms;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Cms;
using Nop.Services.Events;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Web.Areas.Admin.Models.Catalog;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Menu;

namespace Nop.Web.Areas.Admin.Controllers;

/// <summary>
/// Admin home: the admin menu and the system warnings.
/// </summary>
public class HomeController : BaseAdminController
{
    private readonly IEventPublisher _eventPublisher;

    public HomeController(IEventPublisher eventPublisher)
    {
        _eventPublisher = eventPublisher;
    }

    public async Task<IActionResult> Index()
    {
        // The admin menu here is only a root with two fixed entries before plug-ins add theirs
        // through AdminMenuCreatedEvent, whereas nopCommerce's own admin menu starts with many
        // more entries.
        var root = new AdminMenuItem { SystemName = "Home", Title = "Administration", Visible = true };
        root.ChildNodes.Add(new AdminMenuItem { SystemName = "Catalog", Title = "Products", Url = "/Admin/Product/List", Visible = true });
        root.ChildNodes.Add(new AdminMenuItem { SystemName = "Local plugins", Title = "Local plugins", Url = "/Admin/Plugin/List", Visible = true });
        await _eventPublisher.PublishAsync(new AdminMenuCreatedEvent(root));

        var warnings = new SystemWarningCreatedEvent();
        await _eventPublisher.PublishAsync(warnings);
        ViewBag.SystemWarnings = warnings.SystemWarnings;

        return View(root);
    }
}

/// <summary>
/// Admin product pages: list, create and edit; the edit page renders the product details widget zone.
/// </summary>
public class ProductController : BaseAdminController
{
    private readonly INotificationService _notificationService;
    private readonly IPluginService _pluginService;
    private readonly IProductService _productService;
    private readonly IRepository<Product> _productRepository;

    public ProductController(INotificationService notificationService, IPluginService pluginService,
        IProductService productService, IRepository<Product> productRepository)
    {
        _notificationService = notificationService;
        _pluginService = pluginService;
        _productService = productService;
        _productRepository = productRepository;
    }

    public async Task<IActionResult> List()
    {
        return View(await _productRepository.Table.Where(product => !product.Deleted).OrderBy(product => product.Id).ToListAsync());
    }

    public IActionResult Create()
    {
        return View("Edit", new ProductModel { Published = true });
    }

    public async Task<IActionResult> Edit(int id)
    {
        var product = await _productService.GetProductByIdAsync(id);
        if (product == null || product.Deleted)
            return RedirectToAction("List");

        var model = new ProductModel
        {
            Id = product.Id,
            Name = product.Name,
            Sku = product.Sku,
            Price = product.Price,
            StockQuantity = product.StockQuantity,
            Published = product.Published
        };

        // widgets of the installed and active widget plug-ins for the product details zone
        var widgetSettings = HttpContext.RequestServices.GetRequiredService<WidgetSettings>();
        var widgets = new List<Type>();
        foreach (var descriptor in HttpContext.RequestServices.GetServices<PluginDescriptor>())
        {
            if (!widgetSettings.ActiveWidgetSystemNames.Contains(descriptor.SystemName) ||
                await _pluginService.GetPluginDescriptorBySystemNameAsync<IWidgetPlugin>(descriptor.SystemName) == null)
                continue;

            var plugin = (IWidgetPlugin)HttpContext.RequestServices.GetRequiredService(descriptor.PluginType);
            if ((await plugin.GetWidgetZonesAsync()).Contains(AdminWidgetZones.ProductDetailsBlock))
                widgets.Add(plugin.GetWidgetViewComponent(AdminWidgetZones.ProductDetailsBlock));
        }
        ViewBag.Widgets = widgets;

        return View(model);
    }

    [HttpPost]
    public async Task<IActionResult> Edit(ProductModel model)
    {
        // The posted model is saved with no permission check and no ModelState validation, unlike
        // nopCommerce's product edit action. Only name, SKU, price, stock quantity and published
        // are copied over.
        var product = model.Id == 0
            ? new Product { ProductType = ProductType.SimpleProduct, VisibleIndividually = true, ManageInventoryMethod = ManageInventoryMethod.ManageStock, CreatedOnUtc = DateTime.UtcNow }
            : await _productService.GetProductByIdAsync(model.Id);
        if (product == null)
            return RedirectToAction("List");

        var previousStockQuantity = product.StockQuantity;
        product.Name = model.Name;
        product.Sku = model.Sku;
        product.Price = model.Price;
        product.StockQuantity = model.StockQuantity;
        product.Published = model.Published;
        product.UpdatedOnUtc = DateTime.UtcNow;

        if (product.Id == 0)
            await _productService.InsertProductAsync(product);
        else
            await _productService.UpdateProductAsync(product);

        if (product.StockQuantity != previousStockQuantity)
            await _productService.AddStockQuantityHistoryEntryAsync(product, product.StockQuantity - previousStockQuantity,
                product.StockQuantity, product.WarehouseId, "The stock quantity has been edited");

        _notificationService.SuccessNotification(model.Id == 0 ? "The new product has been added successfully." : "The product has been updated successfully.");

        return RedirectToAction("Edit", new { id = product.Id });
    }
}

/// <summary>
/// Admin plug-in list: install, uninstall and configure.
/// </summary>
public class PluginController : BaseAdminController
{
    private readonly INotificationService _notificationService;
    private readonly IPluginService _pluginService;

    public PluginController(INotificationService notificationService, IPluginService pluginService)
    {
        _notificationService = notificationService;
        _pluginService = pluginService;
    }

    public async Task<IActionResult> List()
    {
        var model = new List<(PluginDescriptor Descriptor, string ConfigurationUrl)>();
        foreach (var descriptor in HttpContext.RequestServices.GetServices<PluginDescriptor>())
        {
            await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(descriptor.SystemName, LoadPluginsMode.All);
            model.Add((descriptor, descriptor.Installed
                ? ((IPlugin)HttpContext.RequestServices.GetRequiredService(descriptor.PluginType)).GetConfigurationPageUrl()
                : null));
        }

        return View(model);
    }

    [HttpPost]
    public async Task<IActionResult> Install(string systemName)
    {
        var descriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(systemName, LoadPluginsMode.All);
        if (descriptor?.Installed == false)
        {
            await NopHost.InstallPluginAsync(HttpContext.RequestServices, descriptor.PluginType);
            _notificationService.SuccessNotification("The plugin has been installed.");
        }

        return RedirectToAction("List");
    }

    [HttpPost]
    public async Task<IActionResult> Uninstall(string systemName)
    {
        var descriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(systemName, LoadPluginsMode.InstalledOnly);
        if (descriptor != null)
        {
            await NopHost.UninstallPluginAsync(HttpContext.RequestServices, descriptor.PluginType);
            _notificationService.SuccessNotification("The plugin has been uninstalled.");
        }

        return RedirectToAction("List");
    }
}
