// Stand-in for nopCommerce's BaseAdminController: the base of the admin area controllers.
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Framework;

namespace Nop.Web.Areas.Admin.Controllers;

/// <summary>
/// Base controller of the admin area.
/// </summary>
[Area(AreaNames.ADMIN)]
public abstract class BaseAdminController : Controller
{
}
