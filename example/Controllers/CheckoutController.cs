// The host's checkout pages that the plugin's jobs start from, standing in for nopCommerce's one-page checkout.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.StandIn;

namespace Example.Controllers
{
    /// <summary>
    /// Payment must run before Confirm for the same customer and store, because Confirm reads back
    /// the payment method that Payment saves as a customer attribute.
    /// </summary>
    public class CheckoutController : Controller
    {
        private readonly NopData _data;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly IOrderProcessingService _orderProcessingService;

        public CheckoutController(NopData data, IWorkContext workContext, IStoreContext storeContext, IGenericAttributeService genericAttributeService,
            IPaymentPluginManager paymentPluginManager, IOrderProcessingService orderProcessingService)
        {
            _data = data;
            _workContext = workContext;
            _storeContext = storeContext;
            _genericAttributeService = genericAttributeService;
            _paymentPluginManager = paymentPluginManager;
            _orderProcessingService = orderProcessingService;
        }

        /// <summary>
        /// The payment step: the shopper's method is the (only) payment plugin
        /// </summary>
        public async Task<IActionResult> Payment([FromServices] IShoppingCartService shoppingCartService, [FromServices] IPaymentService paymentService)
        {
            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            // Takes the first installed plugin and throws when none is installed.
            var systemName = _data.Plugins.First(p => p.Installed).SystemName;
            // Saved per store, which is the scope Confirm reads it back with.
            await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, systemName, store.Id);

            var cart = await shoppingCartService.GetShoppingCartAsync(customer, Nop.Core.Domain.Orders.ShoppingCartType.ShoppingCart, store.Id);
            // The fee is computed for the current cart and the chosen method, and the view reads
            // it from ViewBag.
            ViewBag.Fee = await paymentService.GetAdditionalHandlingFeeAsync(cart, systemName);
            // The loaded payment plugin itself is the view's model.
            return View(await _paymentPluginManager.LoadPluginBySystemNameAsync(systemName));
        }

        /// <summary>
        /// Places the order, then hands it to the payment method
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Confirm()
        {
            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            // Reads the method saved by Payment for this store.
            var systemName = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, store.Id);

            // Each confirmation places a new order with a fresh GUID.
            var result = await _orderProcessingService.PlaceOrderAsync(new ProcessPaymentRequest { StoreId = store.Id, CustomerId = customer.Id, OrderGuid = Guid.NewGuid(), PaymentMethodSystemName = systemName });
            if (!result.Success)
                return Content(string.Join("\n", result.Errors));

            // PostProcessPaymentAsync may write a page straight to the response, for example a
            // form that submits itself to a hosted payment page.
            await (await _paymentPluginManager.LoadPluginBySystemNameAsync(systemName)).PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = result.PlacedOrder });
            // Once the response has started, headers are sent and a redirect can no longer be
            // written, so the page already written is left as it is.
            if (Response.HasStarted)
                return new EmptyResult();

            // Reached when the payment method wrote nothing, as with methods that need no
            // redirect.
            return RedirectToRoute("CheckoutCompleted", new { orderId = result.PlacedOrder.Id });
        }

        /// <summary>
        /// The order details page's "retry payment", where the method allows it
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> RePostPayment(int id)
        {
            // Throws when no order has this id.
            var order = _data.Orders.First(o => o.Id == id);
            var paymentMethod = await _paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
            // When the method declines a retry, the shopper is sent to the completion page
            // instead.
            if (!await paymentMethod.CanRePostProcessPaymentAsync(order))
                return RedirectToRoute("CheckoutCompleted", new { orderId = order.Id });

            await paymentMethod.PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = order });
            // Returns nothing itself, so the page the shopper sees is whatever
            // PostProcessPaymentAsync wrote.
            return new EmptyResult();
        }

        public IActionResult Completed(int orderId) => Content($"Your order #{orderId} has been placed.");

        public IActionResult Cart() => Content("Your shopping cart is empty.");
    }

    public class HomeController : Controller
    {
        public IActionResult Index() => Content("Welcome to our store.");
    }
}
