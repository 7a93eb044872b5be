// Stand-in for nopCommerce's MVC helpers: form button selector, permission filter, display-name attributes, routing.
using System.ComponentModel;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;
using Nop.Services.Security;

namespace Nop.Web.Framework.Controllers
{
    /// <summary>
    /// Chooses the action when the posted form holds one of the named submit buttons.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class FormValueRequiredAttribute : ActionMethodSelectorAttribute
    {
        private readonly string[] _submitButtonNames;

        public FormValueRequiredAttribute(params string[] submitButtonNames)
        {
            _submitButtonNames = submitButtonNames;
        }

        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            // The stub matches each button name only as an exact form key, unlike nopCommerce's
            // attribute, which can also match keys that start with a given name.
            return HttpMethods.IsPost(request.Method) && request.HasFormContentType &&
                _submitButtonNames.Any(name => request.Form.ContainsKey(name));
        }
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>
    /// Answers 403 unless the current customer holds the permission.
    /// </summary>
    public class CheckPermissionAttribute : TypeFilterAttribute
    {
        public CheckPermissionAttribute(string permissionSystemName) : base(typeof(CheckPermissionFilter))
        {
            Arguments = new object[] { permissionSystemName };
        }

        private class CheckPermissionFilter : IAsyncAuthorizationFilter
        {
            private readonly string _permissionSystemName;
            private readonly IPermissionService _permissionService;

            public CheckPermissionFilter(string permissionSystemName, IPermissionService permissionService)
            {
                _permissionSystemName = permissionSystemName;
                _permissionService = permissionService;
            }

            public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
            {
                if (!await _permissionService.AuthorizeAsync(_permissionSystemName))
                    context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
            }
        }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>
    /// Display name read from the locale resource of the given key.
    /// </summary>
    public class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey)
        {
            ResourceKey = resourceKey;
        }

        public string ResourceKey { get; }

        public override string DisplayName =>
            EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(ResourceKey).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Marks a string property whose value is bound without trimming.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NoTrimAttribute : Attribute
    {
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    /// <summary>
    /// Registers a plug-in's routes.
    /// </summary>
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);

        int Priority { get; }
    }

    /// <summary>
    /// Builds URLs from route names.
    /// </summary>
    public interface INopUrlHelper
    {
        string RouteUrl(string routeName, object values = null);
    }

    /// <summary>
    /// Builds URLs through the endpoint link generator.
    /// </summary>
    public class NopUrlHelper : INopUrlHelper
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly LinkGenerator _linkGenerator;

        public NopUrlHelper(IHttpContextAccessor httpContextAccessor, LinkGenerator linkGenerator)
        {
            _httpContextAccessor = httpContextAccessor;
            _linkGenerator = linkGenerator;
        }

        public string RouteUrl(string routeName, object values = null)
        {
            var httpContext = _httpContextAccessor.HttpContext;
            return httpContext != null
                ? _linkGenerator.GetPathByRouteValues(httpContext, routeName, values)
                : _linkGenerator.GetPathByRouteValues(routeName, values);
        }
    }
}

namespace Nop.Web.Framework.Infrastructure.Extensions
{
    /// <summary>
    /// HTTP client extensions of the host.
    /// </summary>
    public static class HttpClientBuilderExtensions
    {
        /// <summary>
        /// Sends every request of the client to configuration["Square:ProxyUrl"] (scheme, host and port) when that is set.
        /// </summary>
        public static IHttpClientBuilder WithProxy(this IHttpClientBuilder builder)
        {
            return builder.AddHttpMessageHandler(services =>
                new ProxyHandler(services.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>()["Square:ProxyUrl"]));
        }

        private class ProxyHandler : DelegatingHandler
        {
            private readonly Uri _proxyUrl;

            public ProxyHandler(string proxyUrl)
            {
                _proxyUrl = string.IsNullOrEmpty(proxyUrl) ? null : new Uri(proxyUrl);
            }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // Redirects the call by rewriting the request URI's scheme, host and port, keeping
                // its path and query, unlike nopCommerce's WithProxy, which sets a web proxy on
                // the client's primary handler from its proxy settings.
                if (_proxyUrl != null && request.RequestUri != null)
                    request.RequestUri = new UriBuilder(request.RequestUri)
                    {
                        Scheme = _proxyUrl.Scheme,
                        Host = _proxyUrl.Host,
                        Port = _proxyUrl.Port
                    }.Uri;

                return base.SendAsync(request, cancellationToken);
            }
        }
    }
}
