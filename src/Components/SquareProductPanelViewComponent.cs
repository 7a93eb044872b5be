/*
 * Renders the Square panel on the admin product edit page. The invoke path checks the widget zone
 * and model type, checks plugin-management permission and reloads the product from the catalog. It
 * then builds the panel model through SquareModelFactory and passes a per-customer hide flag in
 * ViewBag. Each failed check returns empty content, so the page renders without the panel.
 */
using MelveVo.Plugin.Misc.SquarePOSSync.Factories;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Security;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Areas.Admin.Models.Catalog;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Components;

public class SquareProductPanelViewComponent : NopViewComponent
{
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly IPermissionService _permissionService;
    protected readonly IProductService _productService;
    protected readonly IWorkContext _workContext;
    protected readonly SquareModelFactory _modelFactory;

    public SquareProductPanelViewComponent(IGenericAttributeService genericAttributeService,
        IPermissionService permissionService,
        IProductService productService,
        IWorkContext workContext,
        SquareModelFactory modelFactory)
    {
        _genericAttributeService = genericAttributeService;
        _permissionService = permissionService;
        _productService = productService;
        _workContext = workContext;
        _modelFactory = modelFactory;
    }

    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
    {
        // Only the product details block with a stored product qualifies; an Id of 0 has no
        // product to load.
        if (!widgetZone.Equals(AdminWidgetZones.ProductDetailsBlock) || additionalData is not ProductModel productModel ||
            productModel.Id == 0)
            return Content(string.Empty);

        if (!await _permissionService.AuthorizeAsync(StandardPermission.Configuration.MANAGE_PLUGINS))
            return Content(string.Empty);

        var product = await _productService.GetProductByIdAsync(productModel.Id);
        // Deleted products are treated like missing ones, so no panel appears for them.
        if (product == null || product.Deleted)
            return Content(string.Empty);

        var model = await _modelFactory.PrepareProductPanelModelAsync(product);
        // The hide flag is stored on the current customer as a generic attribute, so each admin
        // gets their own setting.
        ViewBag.HideBlock = await _genericAttributeService.GetAttributeAsync<bool>(await _workContext.GetCurrentCustomerAsync(),
            SquarePOSSyncDefaults.HideProductBlock);

        return View("~/Plugins/Misc.SquarePOSSync/Areas/Admin/Views/Shared/Components/SquareProductPanel/Default.cshtml", model);
    }
}
