using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Payments.EXactHostedCheckout.Infrastructure
{
    /// <summary>
    /// Represents plugin route provider
    /// </summary>
    public class RouteProvider : IRouteProvider
    {
        /// <summary>
        /// Register routes
        /// </summary>
        /// <param name="endpointRouteBuilder">Route builder</param>
        public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
        {
            //return from the hosted payment page (x_relay_url)
            endpointRouteBuilder.MapControllerRoute(EXactHostedCheckoutDefaults.CALLBACK_ROUTE_NAME, EXactHostedCheckoutDefaults.ReceiptHandlerRoute,
                new { controller = "EXactHostedCheckoutPayment", action = "ReceiptHandler" });

            //post the cart to the hosted payment page
            endpointRouteBuilder.MapControllerRoute(EXactHostedCheckoutDefaults.RedirectToEXactHostedCheckoutRoute, EXactHostedCheckoutDefaults.RedirectToEXactHostedCheckoutRoute,
                new { controller = "EXactHostedCheckoutPayment", action = "RedirectToEXactHostedCheckout" });
        }

        /// <summary>
        /// Gets a priority of route provider
        /// </summary>
        public int Priority => 0;
    }
}
