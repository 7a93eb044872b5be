using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;
using MelveVo.Plugin.Misc.SquarePOSSync.Factories;
using MelveVo.Plugin.Misc.SquarePOSSync.Models;
using MelveVo.Plugin.Misc.SquarePOSSync.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Framework.Models.Extensions;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Controllers;

/// <summary>
/// Admin controller for the synced products grid and the per product quick actions.
/// </summary>
public class SquarePOSSyncLinkController : BaseAdminController
{
    #region Fields

    protected readonly ILocalizationService _localizationService;
    protected readonly SquareLinkService _linkService;
    protected readonly SquareModelFactory _modelFactory;
    protected readonly SquareSyncService _syncService;

    #endregion

    #region Ctor

    public SquarePOSSyncLinkController(ILocalizationService localizationService,
        SquareLinkService linkService,
        SquareModelFactory modelFactory,
        SquareSyncService syncService)
    {
        _localizationService = localizationService;
        _linkService = linkService;
        _modelFactory = modelFactory;
        _syncService = syncService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Returns a localized resource.
    /// </summary>
    protected async Task<string> GetResourceAsync(string key)
    {
        return await _localizationService.GetResourceAsync(SquarePOSSyncDefaults.ResourcePrefix + key);
    }

    /// <summary>
    /// Resolves the links a quick action applies to: one link by id or all links of a product.
    /// </summary>
    protected async Task<IList<SquareLink>> GetLinksAsync(int linkId, int productId)
    {
        if (linkId > 0)
        {
            var link = await _linkService.GetLinkByIdAsync(linkId);
            return link != null ? new List<SquareLink> { link } : new List<SquareLink>();
        }

        return productId > 0 ? await _linkService.GetLinksByProductAsync(productId) : new List<SquareLink>();
    }

    /// <summary>
    /// Formats a run result into the {success, message} payload.
    /// </summary>
    protected async Task<IActionResult> RunResultAsync(SquareRunResult result, string resourceKey)
    {
        var (message, success) = await _modelFactory.FormatRunResultAsync(result,
            string.Format(await GetResourceAsync(resourceKey), result.Succeeded));

        return Json(new { success = success, message = message });
    }

    #endregion

    #region Methods

    /// <summary>
    /// Renders the synced products grid.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> List()
    {
        var model = new LinkSearchModel();
        model.SetGridPageSize();

        await _modelFactory.NotifyAboutLicenceAsync();

        return View("~/Plugins/Misc.SquarePOSSync/Areas/Admin/Views/SquarePOSSync/List.cshtml", model);
    }

    /// <summary>
    /// Grid data for the synced products page.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> LinkList(LinkSearchModel searchModel)
    {
        var links = await _linkService.SearchLinksAsync(
            searchModel.SearchText,
            searchModel.ActiveOnly,
            searchModel.WithErrorsOnly,
            searchModel.Page - 1,
            searchModel.PageSize);

        IList<LinkModel> models = await _modelFactory.PrepareLinkModelsAsync(links);

        var model = new LinkListModel().PrepareToGrid(searchModel, links, () => models);

        return Json(model);
    }

    /// <summary>
    /// Pushes the stock of a link, or all links of a product, to the POS.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> PushStock(int linkId = 0, int productId = 0)
    {
        var links = await GetLinksAsync(linkId, productId);
        if (!links.Any())
            return Json(new { success = false, message = await GetResourceAsync("TargetNotFound") });

        var result = await _syncService.PushStockAsync(links);

        return await RunResultAsync(result, "StockPushed");
    }

    /// <summary>
    /// Pulls the stock of a link, or all links of a product, from the POS.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> PullStock(int linkId = 0, int productId = 0)
    {
        var links = await GetLinksAsync(linkId, productId);
        if (!links.Any())
            return Json(new { success = false, message = await GetResourceAsync("TargetNotFound") });

        var result = await _syncService.PullStockAsync(links);

        return await RunResultAsync(result, "StockPulled");
    }

    /// <summary>
    /// Pushes the price of a link, or all links of a product, to the POS.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> PushPrice(int linkId = 0, int productId = 0)
    {
        var links = await GetLinksAsync(linkId, productId);
        if (!links.Any())
            return Json(new { success = false, message = await GetResourceAsync("TargetNotFound") });

        var result = await _syncService.PushPriceAsync(links);

        return await RunResultAsync(result, "PricePushed");
    }

    /// <summary>
    /// Removes a link, or all links of a product.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Unlink(int linkId = 0, int productId = 0)
    {
        var links = await GetLinksAsync(linkId, productId);
        if (!links.Any())
            return Json(new { success = false, message = await GetResourceAsync("TargetNotFound") });

        var removed = await _syncService.UnlinkAsync(links);
        if (!removed.HasValue)
            return Json(new { success = false, message = await GetResourceAsync("PartialFailure") });

        return Json(new { success = true, message = await GetResourceAsync("Unlinked") });
    }

    /// <summary>
    /// Relinks a link, or all links of a product.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Relink(int linkId = 0, int productId = 0)
    {
        var links = await GetLinksAsync(linkId, productId);
        if (!links.Any())
            return Json(new { success = false, message = await GetResourceAsync("TargetNotFound") });

        var result = await _syncService.RelinkAsync(links);

        var (message, success) = await _modelFactory.FormatRunResultAsync(result,
            string.Format(await _localizationService.GetResourceAsync(SquarePOSSyncDefaults.ResourcePrefix + "Relinked"), result.Succeeded, result.Skipped));

        return Json(new { success = success, message = message });
    }

    /// <summary>
    /// Exports a product to Square and links it.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> ExportProduct(int productId)
    {
        var (result, counters) = await _syncService.ExportProductAsync(productId);

        var (message, success) = await _modelFactory.FormatRunResultAsync(result,
            string.Format(await GetResourceAsync("ProductPushed"), counters.Created, counters.Linked, counters.Skipped + counters.Failed));

        return Json(new { success = success && counters.Failed == 0, message = message });
    }

    /// <summary>
    /// Sends the product data to the linked Square product.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> SendProductData(int productId)
    {
        var result = await _syncService.SendProductDataAsync(productId);

        var (message, success) = await _modelFactory.FormatRunResultAsync(result,
            result.Succeeded > 0 ? await GetResourceAsync("ProductDataSent") : string.Empty);

        return Json(new { success = success, message = message });
    }

    #endregion
}
