// The host's admin pages that the plugin's jobs start from, standing in for nopCommerce's admin area.
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Common;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.StandIn;

namespace Example.Controllers
{
    /// <summary>
    /// The plugin list page with install and uninstall actions. The Installed flag on each
    /// descriptor in NopData is the only install state these actions read and write.
    /// </summary>
    [Area("Admin")]
    public class PluginController : Controller
    {
        private readonly NopData _data;
        private readonly PaymentPluginManager _paymentPluginManager;

        public PluginController(NopData data, PaymentPluginManager paymentPluginManager)
        {
            _data = data;
            _paymentPluginManager = paymentPluginManager;
        }

        /// <summary>
        /// Static so that any service provider can be passed, as Install passes the request's
        /// services. The flag is set only after the plugin's InstallAsync returns, so a throwing
        /// install leaves the descriptor marked as not installed.
        /// </summary>
        public static async Task InstallAsync(IServiceProvider services, PluginDescriptor descriptor)
        {
            await services.GetRequiredService<PaymentPluginManager>().Instance(descriptor).InstallAsync();
            descriptor.Installed = true;
        }

        /// <summary>
        /// First throws when no plugin has this system name. With duplicate names, the earliest
        /// entry wins.
        /// </summary>
        private PluginDescriptor Descriptor(string systemName) => _data.Plugins.First(p => p.SystemName == systemName);

        public IActionResult List()
        {
            var html = new StringBuilder("<h1>Plugins</h1>");
            foreach (var plugin in _data.Plugins)
            {
                // Each plugin gets one form that posts the opposite of its current state, so an
                // installed plugin shows Uninstall.
                var action = plugin.Installed ? "Uninstall" : "Install";
                html.Append($"<form method=\"post\" action=\"/Admin/Plugin/{action}?systemName={plugin.SystemName}\">{WebUtility.HtmlEncode(plugin.FriendlyName)} <button>{action}</button></form>");
                // Only an installed plugin gets a Configure link, taken from its own configuration
                // URL.
                if (plugin.Installed)
                    html.Append($"<a href=\"{_paymentPluginManager.Instance(plugin).GetConfigurationPageUrl()}\">Configure</a>");
            }
            return Content(html.ToString(), "text/html");
        }

        [HttpPost]
        public async Task<IActionResult> Install(string systemName)
        {
            await InstallAsync(HttpContext.RequestServices, Descriptor(systemName));
            return RedirectToAction(nameof(List));
        }

        [HttpPost]
        public async Task<IActionResult> Uninstall(string systemName)
        {
            // The plugin's UninstallAsync runs before the flag is cleared, so a throwing uninstall
            // leaves the plugin listed as installed.
            var descriptor = Descriptor(systemName);
            await _paymentPluginManager.Instance(descriptor).UninstallAsync();
            descriptor.Installed = false;
            return RedirectToAction(nameof(List));
        }
    }

    [Area("Admin")]
    public class SettingController : Controller
    {
        /// <summary>
        /// Sets the store whose settings the admin pages show and save (0: all stores)
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> ChangeStoreScopeConfiguration(int storeid, string returnUrl, [FromServices] NopData data, [FromServices] IGenericAttributeService genericAttributeService)
        {
            // The scope is saved on the first customer in NopData, and the indexer throws when
            // there are no customers. That customer's attribute is what later admin pages read
            // through WorkContext.StoreScopeAttribute.
            await genericAttributeService.SaveAttributeAsync(data.Customers[0], WorkContext.StoreScopeAttribute, storeid);
            // A null returnUrl goes to "/". LocalRedirect throws for a URL that is not local.
            return LocalRedirect(returnUrl ?? "/");
        }
    }

    [Area("Admin")]
    public class LogController : Controller
    {
        /// <summary>
        /// Fixed text; no log is read.
        /// </summary>
        public IActionResult List() => Content("System log: no entries.");
    }

    /// <summary>
    /// The order page's payment actions, the result applied to the order as nopCommerce does
    /// </summary>
    [Area("Admin")]
    public class OrderController : Controller
    {
        private readonly NopData _data;
        private readonly IPaymentPluginManager _paymentPluginManager;

        public OrderController(NopData data, IPaymentPluginManager paymentPluginManager)
        {
            _data = data;
            _paymentPluginManager = paymentPluginManager;
        }

        /// <summary>
        /// Throws when no order has this id.
        /// </summary>
        private Order Find(int id) => _data.Orders.First(o => o.Id == id);

        /// <summary>
        /// Loads the payment method by the system name stored on the order, not by the installed
        /// plugin list.
        /// </summary>
        private Task<IPaymentMethod> PaymentMethod(Order order) => _paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);

        public IActionResult Edit(int id) => Page(Find(id), new List<string>());

        private IActionResult Page(Order order, IList<string> errors)
        {
            var html = new StringBuilder($"<h1>Order #{order.Id}</h1><dl>");
            // Each label becomes the dd's id in lower case with spaces as dashes, so "Payment
            // status" gives "payment-status". Amounts use F2, so 12.5 shows as "12.50" in the
            // current culture.
            foreach (var (name, value) in new[] { ("Payment status", $"{order.PaymentStatus}"), ("Order total", $"{order.OrderTotal:F2}"), ("Refunded amount", $"{order.RefundedAmount:F2}"),
                ("Authorization transaction", order.AuthorizationTransactionId), ("Capture transaction", order.CaptureTransactionId) })
                html.Append($"<dt>{name}</dt><dd id=\"{name.Replace(' ', '-').ToLowerInvariant()}\">{WebUtility.HtmlEncode(value)}</dd>");
            html.Append("</dl>");
            foreach (var error in errors)
                html.Append($"<p class=\"error\">{WebUtility.HtmlEncode(error)}</p>");
            return Content(html.ToString(), "text/html");
        }

        private IActionResult Apply(Order order, IList<string> errors, string operation)
        {
            // Writes an order note after every operation, whether it failed or not. With errors
            // ["Declined"] and "capture", the note reads "Unable to capture. Declined"; with no
            // errors it reads "Order has been captured".
            _data.Add(_data.OrderNotes, new OrderNote { OrderId = order.Id, CreatedOnUtc = DateTime.UtcNow, Note = errors.Any() ? $"Unable to {operation}. {string.Join(" ", errors)}" : $"Order has been {operation}d" });
            return Page(order, errors);
        }

        [HttpPost]
        public async Task<IActionResult> Capture(int id)
        {
            var order = Find(id);
            var result = await (await PaymentMethod(order)).CaptureAsync(new CapturePaymentRequest { Order = order });
            // On failure the order keeps its transaction fields and status, and only the note and
            // the errors show the outcome.
            if (result.Success)
            {
                order.CaptureTransactionId = result.CaptureTransactionId;
                order.CaptureTransactionResult = result.CaptureTransactionResult;
                order.PaymentStatus = result.NewPaymentStatus;
            }
            return Apply(order, result.Errors, "capture");
        }

        /// <summary>
        /// Refunds the amount given, else the whole order
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Refund(int id, decimal? amount)
        {
            var order = Find(id);
            // With no amount, the whole OrderTotal is refunded and IsPartialRefund is false. With
            // amount 5 on a total of 20, 5 is sent as a partial refund.
            var amountToRefund = amount ?? order.OrderTotal;
            var result = await (await PaymentMethod(order)).RefundAsync(new RefundPaymentRequest { Order = order, AmountToRefund = amountToRefund, IsPartialRefund = amount.HasValue });
            if (result.Success)
            {
                // Adds the requested amount, not an amount taken from the result, so two
                // successful refunds of 5 give RefundedAmount 10.
                order.RefundedAmount += amountToRefund;
                order.PaymentStatus = result.NewPaymentStatus;
            }
            return Apply(order, result.Errors, "refund");
        }

        [HttpPost]
        public async Task<IActionResult> Void(int id)
        {
            var order = Find(id);
            var result = await (await PaymentMethod(order)).VoidAsync(new VoidPaymentRequest { Order = order });
            // Only the status changes on success, since a void result carries no transaction id
            // here.
            if (result.Success)
                order.PaymentStatus = result.NewPaymentStatus;
            return Apply(order, result.Errors, "void");
        }

        /// <summary>
        /// The recurring payment page's "process next payment" and "cancel"
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> RecurringPayment(int id, bool cancel)
        {
            var order = Find(id);
            var paymentMethod = await PaymentMethod(order);
            // Cancelling passes the order itself. Processing builds a new request from the order's
            // store, customer and method with a fresh order GUID.
            var errors = cancel
                ? (await paymentMethod.CancelRecurringPaymentAsync(new CancelRecurringPaymentRequest { Order = order })).Errors
                : (await paymentMethod.ProcessRecurringPaymentAsync(new ProcessPaymentRequest { StoreId = order.StoreId, CustomerId = order.CustomerId, OrderGuid = Guid.NewGuid(), PaymentMethodSystemName = order.PaymentMethodSystemName })).Errors;
            // Unlike capture, refund and void, neither branch writes an order note or changes the
            // order; only the errors are shown.
            return Page(order, errors);
        }
    }
}
