/*
 * Admin pages for browsing and pruning the plugin's sync log, each gated on plugin-management
 * permission. List renders the search page with its filter dropdowns. LogList answers the grid's
 * POST with JSON: it converts the date filters to UTC, pages through SquareLogService, batch-loads
 * the referenced products and maps each entry to a LogModel. View shows one entry with its
 * details. Delete and DeleteSelected remove one or several entries, and ClearAll delegates to the
 * service's ClearAsync. In each filter, a value of zero means no filter.
 */
using MelveVo.Plugin.Misc.SquarePOSSync.Factories;
using MelveVo.Plugin.Misc.SquarePOSSync.Models;
using MelveVo.Plugin.Misc.SquarePOSSync.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Services;
using Nop.Services.Catalog;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Controllers;

public class SquarePOSSyncLogController : BaseAdminController
{
    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly INotificationService _notificationService;
    protected readonly IProductService _productService;
    protected readonly SquareLogService _logService;
    protected readonly SquareModelFactory _modelFactory;

    public SquarePOSSyncLogController(IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IProductService productService,
        SquareLogService logService,
        SquareModelFactory modelFactory)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _productService = productService;
        _logService = logService;
        _modelFactory = modelFactory;
    }

    /// <summary>
    /// Fills the type and level dropdowns from the SquareLogType and SquareLogLevel enums and puts
    /// an "All" item with value 0 first, which LogList turns into no filter. Calling
    /// ToSelectListAsync on Stock or Success only picks the enum type, and false keeps that value
    /// from being preselected.
    /// </summary>
    protected async Task PrepareSearchModelAsync(LogSearchModel searchModel)
    {
        // Reuses an existing catalog resource string as the label for the "All" option.
        var allText = await _localizationService.GetResourceAsync("Admin.Catalog.Products.BulkEdit.List.SearchCategory.All");

        searchModel.SetGridPageSize();

        searchModel.AvailableLogTypes = (await Domain.SquareLogType.Stock
            .ToSelectListAsync(false))
            .Select(item => new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(item.Text, item.Value))
            .ToList();
        searchModel.AvailableLogTypes.Insert(0, new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(allText, "0"));

        searchModel.AvailableLogLevels = (await Domain.SquareLogLevel.Success
            .ToSelectListAsync(false))
            .Select(item => new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(item.Text, item.Value))
            .ToList();
        searchModel.AvailableLogLevels.Insert(0, new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(allText, "0"));
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> List(int? productId = null)
    {
        // A missing productId, or one of zero or below, leaves the product filter unset, so the
        // page lists entries for all products.
        var model = new LogSearchModel { ProductId = productId > 0 ? productId : null };
        await PrepareSearchModelAsync(model);
        await _modelFactory.NotifyAboutLicenceAsync();

        return View("~/Plugins/Misc.SquarePOSSync/Areas/Admin/Views/Log/List.cshtml", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> LogList(LogSearchModel searchModel)
    {
        // Dates are entered in the admin's time zone and must be converted to UTC to compare with
        // CreatedOnUtc.
        var timeZoneInfo = await _dateTimeHelper.GetCurrentTimeZoneAsync();

        //get log items
        DateTime? createdFromValue = searchModel.CreatedFrom == null
            ? null
            : _dateTimeHelper.ConvertToUtcTime(searchModel.CreatedFrom.Value, timeZoneInfo);

        // The upper bound is moved one day later so entries from the whole chosen To day fall
        // inside the range: a To of day D becomes midnight starting D+1, in UTC.
        DateTime? createdToValue = searchModel.CreatedTo == null
            ? null
            : _dateTimeHelper.ConvertToUtcTime(searchModel.CreatedTo.Value, timeZoneInfo).AddDays(1);

        // The grid's Page is one-based while the service takes a zero-based pageIndex, hence Page
        // - 1; each id filter of zero or below becomes null, meaning unfiltered.
        var logItems = await _logService.SearchAsync(
            createdFromUtc: createdFromValue,
            createdToUtc: createdToValue,
            logTypeId: searchModel.LogTypeId > 0 ? searchModel.LogTypeId : null,
            logLevelId: searchModel.LogLevelId > 0 ? searchModel.LogLevelId : null,
            productId: searchModel.ProductId > 0 ? searchModel.ProductId : null,
            searchText: searchModel.SearchText,
            pageIndex: searchModel.Page - 1,
            pageSize: searchModel.PageSize);

        // Collects each referenced product id once so names come from one batch query rather than
        // one per row; entries with ProductId 0 have no product and are skipped.
        var productIds = logItems
            .Where(item => item.ProductId > 0)
            .Select(item => item.ProductId)
            .Distinct()
            .ToArray();

        // Keyed by Id for lookup; any id the service returns no product for is simply absent from
        // the dictionary.
        var products = (await _productService.GetProductsByIdsAsync(productIds)).ToDictionary(product => product.Id);

        //prepare grid model
        var model = await new LogListModel().PrepareToGridAsync(searchModel, logItems, () =>
        {
            // SelectAwait awaits each row's localization and time conversion one row after
            // another; PrepareToGridAsync runs this lambda to produce the rows.
            return logItems.SelectAwait(async logItem =>
            {
                return new LogModel
                {
                    Id = logItem.Id,
                    LogTypeId = logItem.LogTypeId,
                    LogType = await _localizationService.GetLocalizedEnumAsync(logItem.LogType),
                    LogLevelId = logItem.LogLevelId,
                    LogLevel = await _localizationService.GetLocalizedEnumAsync(logItem.LogLevel),
                    ProductId = logItem.ProductId,
                    ProductName = products.GetValueOrDefault(logItem.ProductId)?.Name
                        ?? (logItem.ProductId > 0 ? $"Product #{logItem.ProductId}" : null),
                    Sku = logItem.Sku,
                    Message = logItem.Message,
                    CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(logItem.CreatedOnUtc, DateTimeKind.Utc)
                };
            });
        });

        return Json(model);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> View(int id)
    {
        var logItem = await _logService.GetByIdAsync(id);
        // An unknown id sends the admin back to the list instead of showing an error page.
        if (logItem == null)
            return RedirectToAction("List");

        var product = logItem.ProductId > 0
            ? await _productService.GetProductByIdAsync(logItem.ProductId)
            : null;

        // Uses the same naming fallback as LogList; unlike the grid rows, this single-entry model
        // also carries Details.
        var model = new LogModel
        {
            Id = logItem.Id,
            LogTypeId = logItem.LogTypeId,
            LogType = await _localizationService.GetLocalizedEnumAsync(logItem.LogType),
            LogLevelId = logItem.LogLevelId,
            LogLevel = await _localizationService.GetLocalizedEnumAsync(logItem.LogLevel),
            ProductId = logItem.ProductId,
            ProductName = product?.Name ?? (logItem.ProductId > 0 ? $"Product #{logItem.ProductId}" : null),
            Sku = logItem.Sku,
            Message = logItem.Message,
            Details = logItem.Details,
            CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(logItem.CreatedOnUtc, DateTimeKind.Utc)
        };

        return View("~/Plugins/Misc.SquarePOSSync/Areas/Admin/Views/Log/View.cshtml", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Delete(int id)
    {
        var logItem = await _logService.GetByIdAsync(id);
        // A missing id is ignored, and the success notice appears only when an entry was actually
        // deleted.
        if (logItem != null)
        {
            await _logService.DeleteAsync(logItem);
            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync($"{SquarePOSSyncDefaults.ResourcePrefix}Log.Deleted"));
        }

        return RedirectToAction("List");
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> DeleteSelected(ICollection<int> selectedIds)
    {
        // A null or empty selection returns 204 with no body and touches nothing.
        if (selectedIds == null || !selectedIds.Any())
            return NoContent();

        await _logService.DeleteAsync(selectedIds.ToArray());

        return Json(new { Result = true });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> ClearAll()
    {
        await _logService.ClearAsync();

        return Json(new { Result = true });
    }
}
