// Stand-in for nopCommerce 4.70 Nop.Web.Framework: only the types and members the plugin calls.
using System;
using System.ComponentModel;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string Admin = "Admin";
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract class BasePluginController : Controller
    {
        /// <summary>
        /// Answers that the current customer lacks the permission
        /// </summary>
        protected virtual IActionResult AccessDeniedView()
        {
            return StatusCode(StatusCodes.Status403Forbidden, "Access denied");
        }
    }

    public abstract class BasePaymentController : BasePluginController
    {
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>
    /// Marks an admin area controller; the stand-in host has no sign-in
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class AuthorizeAdminAttribute : Attribute
    {
    }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel
    {
    }

    public interface ISettingsModel
    {
        int ActiveStoreScopeConfiguration { get; set; }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>
    /// Display name taken from the locale resource of the key
    /// </summary>
    public class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey)
        {
        }

        public override string DisplayName => EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(DisplayNameValue).Result;
    }
}

namespace Nop.Web.Framework.Infrastructure.Extensions
{
    public static class HttpClientBuilderExtensions
    {
        /// <summary>
        /// Uses the store's proxy settings; the stand-in host has none
        /// </summary>
        public static IHttpClientBuilder WithProxy(this IHttpClientBuilder httpClientBuilder)
        {
            return httpClientBuilder;
        }
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
        int Priority { get; }
    }
}
