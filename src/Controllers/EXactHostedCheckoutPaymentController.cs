/*
 * Runs a hosted card-payment round trip in two requests. RedirectToEXactHostedCheckout turns the
 * current cart into a POST form and hands it to RemotePostForm for the gateway page. The form
 * carries the amount, an HMAC-MD5 fingerprint, line items, tax, freight, addresses and a fresh
 * GUID as invoice number. ReceiptHandler receives the gateway's query parameters and passes them
 * to HandleResponse, which validates them, finds or places the order and marks it paid or
 * authorized. The GUID sent as x_invoice_num is what ties the second request back to the first.
 * Credentials pass through DecryptCredentials once in the constructor, and a settings flag gates
 * the extra logging.
 */
using MelveVo.Plugin.Payments.EXactHostedCheckout.Domain;
using MelveVo.Plugin.Payments.EXactHostedCheckout.Extentions;
using MelveVo.Plugin.Payments.EXactHostedCheckout.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Tax;
using Nop.Web.Framework.Controllers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Nop.Services.Logging;
using MelveVo.Plugin.Payments.EXactHostedCheckout.Models;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Tax;

namespace MelveVo.Plugin.Payments.EXactHostedCheckout.Controllers
{
    /// <summary>
    /// Only ReceiptHandler and RedirectToEXactHostedCheckout are public actions; the private
    /// members serve them, with HandleResponse and GetNewOrderAsync used only on the receipt path.
    /// </summary>
    public class EXactHostedCheckoutPaymentController : BasePaymentController
    {
        #region Nop Injector

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ILocalizationService _localizationService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IStoreContext _storeContext;
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly IProductService _productService;
        private readonly IOrderService _orderService;
        private readonly ICustomerService _customerService;
        private readonly IOrderProcessingService _orderProcessingService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly ITaxService _taxService;
        private readonly IPaymentService _paymentService;
        private readonly IEncryptionService _encryptionService;
        private readonly IPriceCalculationService _priceCalculationService;
        private readonly ICheckoutAttributeParser _checkoutAttributeParser;
        private readonly IWorkContext _workContext;
        private readonly IWebHelper _webHelper;
        private readonly ILogger _logger;
        private readonly CurrencySettings _currencySettings;
        private readonly TaxSettings _taxSettings;
        /// <summary>
        /// Holds the settings object returned by DecryptCredentials, so the ResponseKey,
        /// PaymentPageID and TransactionKey used for hashing below are read from that result, not
        /// from the injected instance.
        /// </summary>
        private readonly EXactHostedCheckoutSettings _exacthostedcheckoutPaymentSettings;

        /// <summary>
        /// Copied from the settings in the constructor; every extra debug log in this class checks
        /// it before building its text.
        /// </summary>
        bool showDebugInfo = false;

        #endregion

        #region global variables

        /// <summary>
        /// Built in the constructor with the same debug flag and used only through LogMessageAsync.
        /// </summary>
        private readonly ZENDATRALogger exactLogger;

        #endregion

        #region Ctor

        public EXactHostedCheckoutPaymentController(
            IHttpContextAccessor httpContextAccessor,
            ILocalizationService localizationService,
            IGenericAttributeService genericAttributeService,
            IStoreContext storeContext,
            IPaymentPluginManager paymentPluginManager,
            IProductService productService,
            IOrderService orderService,
            ICustomerService customerService,
            IOrderProcessingService orderProcessingService,
            IOrderTotalCalculationService orderTotalCalculationService,
            IShoppingCartService shoppingCartService,
            ITaxService taxService,
            IPaymentService paymentService,
            IEncryptionService encryptionService,
            IPriceCalculationService priceCalculationService,
            ICheckoutAttributeParser checkoutAttributeParser,
            IWorkContext workContext,
            IWebHelper webHelper,
            ILogger logger,
            CurrencySettings currencySettings,
            TaxSettings taxSettings,
            EXactHostedCheckoutSettings eXactHostedCheckoutSettings)
        {
            _httpContextAccessor = httpContextAccessor;
            _localizationService = localizationService;
            _genericAttributeService = genericAttributeService;
            _storeContext = storeContext;
            _paymentPluginManager = paymentPluginManager;
            _productService = productService;
            _orderService = orderService;
            _customerService = customerService;
            _orderProcessingService = orderProcessingService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _shoppingCartService = shoppingCartService;
            _taxService = taxService;
            _paymentService = paymentService;
            _encryptionService = encryptionService;
            _priceCalculationService = priceCalculationService;
            _checkoutAttributeParser = checkoutAttributeParser;
            _workContext = workContext;
            _webHelper = webHelper;
            _logger = logger;
            _currencySettings = currencySettings;
            _taxSettings = taxSettings;
            // Every later read of credentials goes through this field, so the MD5 check and the
            // outbound fingerprint both depend on what DecryptCredentials returns.
            _exacthostedcheckoutPaymentSettings = eXactHostedCheckoutSettings.DecryptCredentials();

            // The flag is read before the logger is created because the logger is constructed with
            // it.
            showDebugInfo = _exacthostedcheckoutPaymentSettings.showDebugInfo;
            exactLogger = new ZENDATRALogger(showDebugInfo);

        }

        #endregion

        #region Methods

        /// <summary>
        /// Does nothing unless debug output is on and the logger exists; callers still check
        /// showDebugInfo first so they skip building the log text when it would be dropped.
        /// </summary>
        private async Task LogMessageAsync(string message)
        {
            if (showDebugInfo && exactLogger != null)
                await exactLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Builds an app-relative view path, e.g. "ExactWarning.cshtml" becomes
        /// "~/Plugins/Payments.EXactHostedCheckout/Views/ExactWarning.cshtml".
        /// </summary>
        private string GetPath(string path)
        {
            return "~/Plugins/Payments.EXactHostedCheckout/Views/" + path;
        }

        /// <summary>
        /// Looks in the given collection first and falls back to the web helper's query string; the
        /// result is an empty string instead of null, so callers can test with IsNullOrEmpty alone.
        /// </summary>
        private string GetStringParameter(string ParameterName, IQueryCollection parameters)
        {
            var returnResult = (parameters.Keys.Contains(ParameterName)) ? parameters[ParameterName].ToString() : _webHelper.QueryString<string>(ParameterName);

            //can be null if "useRewriteUrl" is set to true
            if (returnResult == null)
                returnResult = string.Empty;

            return returnResult;
        }

        /// <summary>
        /// Returns the warnings and an order id. A non-zero id means the order was saved and
        /// marked; zero with warnings is a failure. Zero with no warnings, from a repeated
        /// transaction or an order that cannot be marked as paid, makes ReceiptHandler redirect to
        /// the home page.
        /// </summary>
        private async Task<(IList<string>, int)> HandleResponse(IQueryCollection parameters)
        {
            var warnings = new List<string>();

            var builder = new StringBuilder();

            // Dumps every incoming parameter as "key - value" lines before any validation, so
            // rejected responses can still be inspected.
            if (showDebugInfo)
            {
                builder.AppendLine("Parameters Collection");

                foreach (var parameter in parameters)
                    builder.AppendLine($"{parameter.Key} - {parameter.Value}");

                await LogMessageAsync(builder.ToString());
            }

            // Any exception below is caught and turned into a single warning, so ReceiptHandler
            // always gets a result tuple back.
            try
            {
                // Six fields must be non-empty before anything is checked; x_amount is not among
                // them, and an empty amount is caught later by the decimal parse.
                if (string.IsNullOrEmpty(GetStringParameter("x_response_code", parameters)) ||
                    string.IsNullOrEmpty(GetStringParameter("x_response_reason_text", parameters)) ||
                    string.IsNullOrEmpty(GetStringParameter("x_response_reason_code", parameters)) ||
                    string.IsNullOrEmpty(GetStringParameter("x_trans_id", parameters)) ||
                    string.IsNullOrEmpty(GetStringParameter("x_MD5_hash", parameters)) ||
                    string.IsNullOrEmpty(GetStringParameter("x_invoice_num", parameters)))
                {
                    // When required fields are missing, the gateway's own x_error text is
                    // preferred; only if it is blank does the generic localized error apply.
                    var errstring = GetStringParameter("x_error", parameters);

                    if (!string.IsNullOrWhiteSpace(errstring))
                    {
                        warnings.Add(errstring);

                        return (warnings, 0);
                    }

                    warnings.Add(await _localizationService.GetResourceAsync("ZENDATRA.EXact.Valid.Error"));
                    return (warnings, 0);
                }

                // Read again after the presence check; every value other than "1" is rejected,
                // e.g. "2" yields the Response.Code warning formatted with "2".
                var responseCode = GetStringParameter("x_response_code", parameters);

                // 1 – This transaction has been approved.
                if (responseCode != "1")
                {
                    warnings.Add(string.Format(await _localizationService.GetResourceAsync("ZENDATRA.EXact.Response.Code"), responseCode));

                    return (warnings, 0);
                }

                var reasonText = GetStringParameter("x_response_reason_text", parameters);
                var reasonCode = GetStringParameter("x_response_reason_code", parameters);
                var transactionId = GetStringParameter("x_trans_id", parameters);

                var hash = GetStringParameter("x_MD5_hash", parameters);
                var amount = GetStringParameter("x_amount", parameters);
                // The hash input is ResponseKey, PaymentPageID, transaction id and amount joined
                // with no separators, e.g. a transaction "123" with amount "10.00" appends
                // "12310.00" after the key and page ID.
                var hashSource = string.Concat(_exacthostedcheckoutPaymentSettings.ResponseKey, _exacthostedcheckoutPaymentSettings.PaymentPageID,
                                               transactionId, amount);
                // Lower-casing only affects the logged value, since the comparison below ignores
                // case.
                var createMD5 = MD5Extensions.CreateMD5(hashSource).ToLower();

                if (!createMD5.Equals(hash, StringComparison.InvariantCultureIgnoreCase))
                {
                    // On mismatch both the received and the computed hash are logged to help
                    // compare them.
                    if (showDebugInfo)
                    {
                        builder = new StringBuilder();
                        builder.AppendLine($"{nameof(HandleResponse)}.MD5Hash Failure: ");
                        builder.AppendLine($"   MD5Hash passed in: {hash} ");
                        builder.AppendLine($"   MD5Hash computed: {createMD5} ");

                        await LogMessageAsync(builder.ToString());
                    }

                    warnings.Add(await _localizationService.GetResourceAsync("ZENDATRA.EXact.Invalid.Data"));

                    return (warnings, 0);
                }

                //a transaction pays for one order only
                if (await _orderService.GetOrderByAuthorizationTransactionIdAndPaymentMethodAsync(transactionId, EXactHostedCheckoutDefaults.SystemName) != null)
                    return (warnings, 0);

                // Carries the GUID generated in RedirectToEXactHostedCheckout, which becomes or
                // identifies the order GUID.
                var orderGUIDString = GetStringParameter("x_invoice_num", parameters);

                if (!Guid.TryParse(orderGUIDString, out var orderGUID))
                {
                    warnings.Add(string.Format(await _localizationService.GetResourceAsync("ZENDATRA.EXact.Unable.Parse"), orderGUIDString));

                    return (warnings, 0);
                }

                Order order = null;

                // In BeforePayment mode the order must already exist under the GUID; otherwise it
                // is placed now from the current customer's cart, and any placement warnings are
                // returned unchanged.
                if (_exacthostedcheckoutPaymentSettings.CreateOrderMode == CreateOrderMode.BeforePayment)
                {
                    order = await _orderService.GetOrderByGuidAsync(orderGUID);
                }
                else
                {
                    var (newOrder, pullingErrors) = await GetNewOrderAsync(orderGUID);

                    if (pullingErrors.Any())
                        return (pullingErrors, 0);

                    order = newOrder;
                }

                // Reached when the GUID lookup finds no order; the same Unable.Parse message as a
                // bad GUID is reused.
                if (order == null)
                {
                    warnings.Add(string.Format(await _localizationService.GetResourceAsync("ZENDATRA.EXact.Unable.Parse"), orderGUIDString));

                    return (warnings, 0);
                }

                // If the order cannot be marked as paid, nothing is changed and the tuple has no
                // warnings and a zero id.
                if (_orderProcessingService.CanMarkOrderAsPaid(order))
                {
                    // The order total goes through the same currency helper used when posting the
                    // form, then is rounded to two places. For example, 10.005 rounds to 10.00
                    // under the default midpoint-to-even rule.
                    var total = await EXactHostedCheckoutHelper.GetOrderTotalAsync(order.OrderTotal, _currencySettings.PrimaryStoreCurrencyId);

                    total = Math.Round(total, 2);

                    // The returned amount is parsed with en-US number rules, so "1,234.50" is
                    // accepted. It must equal the rounded total exactly: a total of 10.00 against
                    // "10.01" produces the Amount.Error warning with both values.
                    if (!decimal.TryParse(amount, NumberStyles.Number, new CultureInfo("en-US").NumberFormat, out var OrderAmount) || total != OrderAmount)
                    {
                        warnings.Add(string.Format(await _localizationService.GetResourceAsync("ZENDATRA.EXact.Amount.Error"), total, amount));

                        return (warnings, 0);
                    }

                    var responseText = GetStringParameter("x_response_reason_text", parameters);
                    var cardNumber = GetStringParameter("x_account_number", parameters);
                    var expirationDate = GetStringParameter("x_exp_date", parameters);
                    var cardType = GetStringParameter("x_card_type", parameters);

                    //note                
                    var orderNote = new OrderNote
                    {
                        OrderId = order.Id,
                        Note = new StringBuilder()
                               .AppendLine("eWay Shared Payment:")
                               .AppendLine($"PaymentPageID: {_exacthostedcheckoutPaymentSettings.PaymentPageID}")
                               .AppendLine($"ResponseCode: {responseCode}")
                               .AppendLine($"reasonText: {reasonText}")
                               .AppendLine($"reasonCode: {reasonCode}")
                               .AppendLine($"TransactionID: {transactionId}")
                               .AppendLine($"Amount: {amount}")
                               .AppendLine($"OrderGUID: {orderGUIDString}")
                               .AppendLine($"expirationDate: {expirationDate}")
                               .AppendLine($"cardNumber: {cardNumber}")
                               .AppendLine($"responseText: {responseText}")
                               .AppendLine($"cardType: {cardType}").ToString(),
                        DisplayToCustomer = false,
                        CreatedOnUtc = DateTime.UtcNow
                    };

                    // The note is inserted before the order update, so it remains even if a later
                    // step throws.
                    await _orderService.InsertOrderNoteAsync(orderNote);

                    // Card details are stored only when an account number came back; each stored
                    // value passes through EncryptText first.
                    if (!string.IsNullOrWhiteSpace(cardNumber))
                    {
                        order.CardNumber = _encryptionService.EncryptText(cardNumber);
                        order.MaskedCreditCardNumber = order.CardNumber;
                        order.AllowStoringCreditCardNumber = true;
                        if (!string.IsNullOrWhiteSpace(cardType))
                            order.CardType = _encryptionService.EncryptText(cardType);
                        if (!string.IsNullOrWhiteSpace(expirationDate))
                            order.CardName = _encryptionService.EncryptText(expirationDate);
                    }

                    // The transaction id is recorded in one of three ways. If any product in the
                    // order is recurring, it goes to SubscriptionTransactionId. In Authorize mode
                    // it becomes the authorization id. In any other mode it is written as both the
                    // authorization and the capture id.
                    if (!string.IsNullOrWhiteSpace(transactionId))
                    {
                        // Order items are loaded so their products can be checked for recurring
                        // ones.
                        var orderItems = await _orderService.GetOrderItemsAsync(order.Id);

                        var products = await _productService.GetProductsByIdsAsync(orderItems.Select(o => o.ProductId).ToArray());

                        if (products.Any(p => p.IsRecurring))
                            order.SubscriptionTransactionId = transactionId;
                        else if (_exacthostedcheckoutPaymentSettings.TransactMode == TransactMode.Authorize)
                        {
                            order.AuthorizationTransactionId = transactionId;
                            order.AuthorizationTransactionResult = responseCode;
                            order.AuthorizationTransactionCode = reasonCode;
                        }
                        else
                        {
                            order.AuthorizationTransactionId = transactionId;
                            order.CaptureTransactionId = transactionId;
                            order.CaptureTransactionResult = responseCode;
                            order.AuthorizationTransactionCode = reasonCode;
                        }
                    }

                    // Transaction ids and card fields are saved before the status change that
                    // follows.
                    await _orderService.UpdateOrderAsync(order);

                    // Authorize mode marks the order authorized; every other mode marks it paid.
                    if (responseCode == "1")
                    {
                        if (_exacthostedcheckoutPaymentSettings.TransactMode == TransactMode.Authorize)
                        {
                            await _orderProcessingService.MarkAsAuthorizedAsync(order);
                        }
                        else
                        {
                            await _orderProcessingService.MarkOrderAsPaidAsync(order);
                        }
                    }

                    // The order id lets ReceiptHandler redirect to the CheckoutCompleted route.
                    return (warnings, order.Id);
                }

                return (warnings, 0);

            }
            catch (Exception ex)
            {
                // The warning prefers the inner exception's message when there is one, since it
                // usually carries the underlying cause.
                if (showDebugInfo)
                    await LogMessageAsync($"Error while processing payment: {ex.Message}");

                warnings.Add(string.Format(await _localizationService.GetResourceAsync("ZENDATRA.EXact.ExceptionError"),
                    ex.InnerException != null ? ex.InnerException.Message : ex.Message));

                return (warnings, 0);
            }
        }

        /// <summary>
        /// Places an order from the current customer's cart under the given GUID, so it relies on
        /// the receipt request resolving to the same customer and store that started checkout.
        /// Returns the order, or null with at least one warning.
        /// </summary>
        private async Task<(Order newOrder, IList<string> warnings)> GetNewOrderAsync(Guid orderGuid)
        {
            var warnings = new List<string>();

            if (showDebugInfo)
                await LogMessageAsync($"{nameof(GetNewOrderAsync)} - Try to get order");

            var currentCustomer = await _workContext.GetCurrentCustomerAsync();
            var currentStore = await _storeContext.GetCurrentStoreAsync();

            var cartitems = await _shoppingCartService.GetShoppingCartAsync(currentCustomer, ShoppingCartType.ShoppingCart, currentStore.Id);

            // An empty cart, for example after it was already turned into an order, ends here with
            // a warning and no order.
            if (!cartitems.Any())
            {
                warnings.Add(await _localizationService.GetResourceAsync("Errors while cart items obtained for current user"));

                return (null, warnings);
            }

            // A null total means the cart total could not be calculated, and no order is
            // attempted.
            var cartCondition = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cartitems);

            if (!cartCondition.shoppingCartTotal.HasValue)
            {
                warnings.Add(await _localizationService.GetResourceAsync("Errors while cart subtotal calculation"));

                return (null, warnings);
            }

            try
            {
                // Stores this plugin as the customer's selected payment method for the current
                // store before placing the order.
                await _genericAttributeService.SaveAttributeAsync(await _workContext.GetCurrentCustomerAsync(), NopCustomerDefaults.SelectedPaymentMethodAttribute, EXactHostedCheckoutDefaults.SystemName, (await _storeContext.GetCurrentStoreAsync()).Id);

                // The request carries only store, customer, method name and GUID; the order
                // processing service builds the order from the cart.
                var paymentInfo = new ProcessPaymentRequest
                {
                    StoreId = (await _storeContext.GetCurrentStoreAsync()).Id,
                    CustomerId = (await _workContext.GetCurrentCustomerAsync()).Id,
                    PaymentMethodSystemName = EXactHostedCheckoutDefaults.SystemName,
                    OrderGuid = orderGuid
                };

                //Place order
                var placeOrderResult = await _orderProcessingService.PlaceOrderAsync(paymentInfo);

                // On failure a generic warning is added first, then one formatted warning per
                // placement error.
                if (placeOrderResult.Success)
                    return (placeOrderResult.PlacedOrder, warnings);

                warnings.Add(await _localizationService.GetResourceAsync("ZENDATRA.EXact.PullingPayment.Error.Empty"));

                foreach (var innermostException in placeOrderResult.Errors)
                    warnings.Add(string.Format(await _localizationService.GetResourceAsync("ZENDATRA.EXact.PullingPayment.Error.Parse.Exception"), innermostException));
            }
            catch (Exception exc)
            {
                warnings.Add(string.Format(await _localizationService.GetResourceAsync("ZENDATRA.EXact.PullingPayment.Error.Parse"),
                    exc.InnerException != null ? exc.InnerException.Message : exc.Message));
            }

            // Reached only after a failed placement or an exception; the success path returns
            // earlier.
            return (null, warnings);
        }

        //when return from exacthostedcheckout
        public async Task<IActionResult> ReceiptHandler()
        {
            // Rejects the request with an exception if this payment plugin cannot be loaded or is
            // not active.
            var processor = await _paymentPluginManager.LoadPluginBySystemNameAsync(EXactHostedCheckoutDefaults.SystemName) as EXactHostedCheckoutProcessor;
            if (processor == null || !_paymentPluginManager.IsPluginActive(processor))
                throw new NopException("ZENDATRA.EXact.Process.Error");

            //handling
            var (warnings, orderId) = await HandleResponse(Request.Query);

            //redirectUrl
            if (orderId != 0)
                return RedirectToRoute("CheckoutCompleted", new { orderId });

            // No order and no warnings, from a repeated transaction or an order that cannot be
            // paid, redirects home without showing anything.
            if (!warnings.Any())
                return RedirectToAction("Index", "Home", new { area = "" });

            //error
            var builder = new StringBuilder();

            foreach (var warning in warnings)
                builder.AppendLine($"Warning: {warning}");

            // Warnings always go to the store's error log; the plugin's own debug log gets a copy
            // only when debug output is on.
            await _logger.ErrorAsync(builder.ToString());

            if (showDebugInfo)
            {
                builder = new StringBuilder();
                builder.AppendLine($"{nameof(ReceiptHandler)} - details:");

                foreach (var warning in warnings)
                    builder.AppendLine($"Warning: {warning}");

                await LogMessageAsync(builder.ToString());
            }

            var model = new ErrorMessageModel
            {
                Warnings = warnings
            };

            // The warning view receives the collected messages as its model.
            return View(GetPath("ExactWarning.cshtml"), model);
        }

        /// <summary>
        /// Starts payment: validates the plugin and cart, gathers amounts in the primary store
        /// currency and adds the gateway fields to a RemotePostForm. It then calls PostAsync on the
        /// form and returns EmptyResult, leaving the response to the form.
        /// </summary>
        public async Task<IActionResult> RedirectToEXactHostedCheckout()
        {
            var processor = await _paymentPluginManager.LoadPluginBySystemNameAsync(EXactHostedCheckoutDefaults.SystemName) as EXactHostedCheckoutProcessor;

            if (processor == null || !_paymentPluginManager.IsPluginActive(processor))
                throw new NopException("ZENDATRA.EXact.Process.Error");

            var currentCustomer = await _workContext.GetCurrentCustomerAsync();
            var currentStore = await _storeContext.GetCurrentStoreAsync();

            var cart = await _shoppingCartService.GetShoppingCartAsync(currentCustomer, ShoppingCartType.ShoppingCart, currentStore.Id);

            // An empty cart sends the customer back to the cart page instead of the gateway.
            if (!cart.Any())
                return RedirectToRoute("ShoppingCart");

            var cartCondition = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);

            // Without a computable total no form is built and the warning view is shown.
            if (!cartCondition.shoppingCartTotal.HasValue)
            {
                var errormodel = new ErrorMessageModel();
                errormodel.Warnings.Add("ZENDATRA.EXact.NoConnection.Error");

                return View(GetPath("ExactWarning.cshtml"), errormodel);
            }

            // The converted total is used for both x_amount and the fingerprint, always formatted
            // "F2" with invariant culture, e.g. 12.5 becomes "12.50".
            cartCondition.shoppingCartTotal = await EXactHostedCheckoutHelper.GetOrderTotalAsync(cartCondition.shoppingCartTotal.Value, _currencySettings.PrimaryStoreCurrencyId);

            // UseSandbox chooses which payment URL the helper returns.
            var sourceUri = new Uri(EXactHostedCheckoutHelper.GetPaymentUrl(_exacthostedcheckoutPaymentSettings.UseSandbox));

            var form = new RemotePostForm()
            {
                Url = sourceUri.ToString(),
                Method = "POST",
            };

            // A new GUID is made on every call; it serves as invoice number, fingerprint sequence,
            // subscription id and later the order GUID.
            var orderGUIDString = Guid.NewGuid().ToString();

            //formitems
            form.Add("x_login", _exacthostedcheckoutPaymentSettings.PaymentPageID);

            //unique id
            form.Add("x_invoice_num", orderGUIDString);
            form.Add("x_fp_sequence", orderGUIDString);

            //amount
            form.Add("x_amount", cartCondition.shoppingCartTotal.Value.ToString("F2", CultureInfo.InvariantCulture));

            //fp_timestamp
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();

            // Unix time in seconds; it is also part of the fingerprint, so both must use this same
            // string.
            form.Add("x_fp_timestamp", timestamp);

            //fp_hash
            var fingerprint = MD5Extensions.GetHMACMD5(_exacthostedcheckoutPaymentSettings.PaymentPageID + "^" +
                                                       orderGUIDString + "^" +
                                                       timestamp + "^" +
                                                       cartCondition.shoppingCartTotal.Value.ToString("F2", CultureInfo.InvariantCulture) + "^",
                                                           _exacthostedcheckoutPaymentSettings.TransactionKey);
            form.Add("x_fp_hash", fingerprint);

            //constant values
            form.Add("x_version", "3.1");
            // The boolean prints as "True" or "False" and is upper-cased to "TRUE" or "FALSE".
            form.Add("x_test_request", _exacthostedcheckoutPaymentSettings.TestMode.ToString().ToUpper());
            // AuthorizeAndCapture sends AUTH_CAPTURE; any other mode sends AUTH_ONLY.
            form.Add("x_type", (_exacthostedcheckoutPaymentSettings.TransactMode == TransactMode.AuthorizeAndCapture) ? "AUTH_CAPTURE" : "AUTH_ONLY");
            form.Add("x_method", "CC");
            // The relay URL is absolute, built from the named route with the current request's
            // protocol.
            form.Add("x_relay_url", Url.RouteUrl("ExactHostedCheckoutDRCHandler", null, _webHelper.GetCurrentRequestProtocol()));

            //for subscription mode
            if (await _shoppingCartService.ShoppingCartIsRecurringAsync(cart))
            {
                // A recurring cart reuses the GUID as subscription id, and a cycle-info error
                // aborts the redirect with an exception.
                form.Add("x_recurring_billing", "TRUE");
                form.Add("x_subscription_id", orderGUIDString);

                var (error, cycleLength, cyclePeriod, _) = await _shoppingCartService.GetRecurringCycleInfoAsync(cart);

                if (!string.IsNullOrEmpty(error))
                    throw new NopException(error);

                form.Add("x_subscription_amount", cartCondition.shoppingCartTotal.Value.ToString("F2", CultureInfo.InvariantCulture));
                // Start and end dates come from RecurringProductExtensions, the end date from the
                // cart's cycle period and length.
                form.Add("x_subscription_start_date", RecurringProductExtensions.GetStartDate());
                form.Add("x_subscription_end_date", RecurringProductExtensions.GetEndDate(cyclePeriod, cycleLength));
            }
            else
                form.Add("x_recurring_billing", "FALSE");

            //customer ID
            form.Add("x_cust_id", currentCustomer.Id.ToString());

            var billingAddress = await _customerService.GetCustomerBillingAddressAsync(currentCustomer);
            var shippingAddress = await _customerService.GetCustomerShippingAddressAsync(currentCustomer);

            // Email is sent only when a billing address exists; the customer's last IP address is
            // always sent.
            if (billingAddress != null)
                form.Add("x_email", billingAddress.Email);
            form.Add("x_customer_ip", currentCustomer.LastIpAddress);

            //set tax
            var (taxTotal, _) = await _orderTotalCalculationService.GetTaxTotalAsync(cart);

            // Tax is added only when positive, converted with the same currency helper as the
            // total.
            if (taxTotal > decimal.Zero)
            {
                var tax = await EXactHostedCheckoutHelper.GetOrderTotalAsync(taxTotal, _currencySettings.PrimaryStoreCurrencyId);

                form.Add("x_tax", tax.ToString("F2", CultureInfo.InvariantCulture));
            }

            decimal? shippingTotal;

            // Shipping is taken with or without tax to match the store's PricesIncludeTax setting;
            // a null shipping total aborts with an exception.
            if (_taxSettings.PricesIncludeTax)
                shippingTotal = (await _orderTotalCalculationService.GetShoppingCartShippingTotalAsync(cart, true)).shippingTotal;
            else
                shippingTotal = (await _orderTotalCalculationService.GetShoppingCartShippingTotalAsync(cart, false)).shippingTotal;

            if (!shippingTotal.HasValue)
                throw new NopException("ZENDATRA.EXact.Shipping.Error");

            // Freight is sent only when shipping is above zero.
            if (shippingTotal.HasValue && shippingTotal.Value > decimal.Zero)
            {
                var shipping = await EXactHostedCheckoutHelper.GetOrderTotalAsync(shippingTotal.Value, _currencySettings.PrimaryStoreCurrencyId);

                form.Add("x_freight", shipping.ToString("F2", CultureInfo.InvariantCulture));
            }

            form.Add("x_ship_to_address", $"ZENDATRA.EXact.ShipFrom {currentStore.Name}");

            //line items
            var pricesIncludeTax = _taxSettings.PricesIncludeTax;

            // This suffix is the last field of every line item, e.g. " (Excl. Tax)".
            var taxTitle = pricesIncludeTax ? " (Incl. Tax)" : " (Excl. Tax)";

            // One counter numbers products, checkout attributes and the payment fee in sequence,
            // starting at 1.
            var lineItemid = 1;

            foreach (var item in cart)
            {
                var product = await _productService.GetProductByIdAsync(item.ProductId);

                // Ampersands are removed and the name trimmed and cut to 255 characters; the same
                // text is used for both name fields of the line item.
                var itemNameVal = product.Name.Replace("&", "").Trim();

                if (itemNameVal.Length > 255)
                    itemNameVal = itemNameVal.Substring(0, 255);

                // The cart unit price is run through the tax service, with or without tax per
                // PricesIncludeTax.
                var productPriceCondition = await _shoppingCartService.GetUnitPriceAsync(item, true);

                var price = productPriceCondition.unitPrice;

                if (pricesIncludeTax)
                    price = (await _taxService.GetProductPriceAsync(product, price, true, currentCustomer)).price;
                else
                    price = (await _taxService.GetProductPriceAsync(product, price, false, currentCustomer)).price;

                var itemPriceVal = Math.Round(await EXactHostedCheckoutHelper.GetOrderTotalAsync(price, _currencySettings.PrimaryStoreCurrencyId), 2).ToString("F2", CultureInfo.InvariantCulture);

                var itemQtyVal = item.Quantity.ToString(CultureInfo.InvariantCulture);

                // Produces e.g. "1<|>Shirt<|>Shirt<|>2<|>19.99<|> (Excl. Tax)": id, name twice,
                // quantity, unit price, tax label.
                form.Add("x_line_item", $"{lineItemid}<|>{itemNameVal}<|>{itemNameVal}<|>{itemQtyVal}<|>{itemPriceVal}<|>{taxTitle}");

                lineItemid++;
            }

            //checkout attributes LI
            var checkoutAttributesXml = await _genericAttributeService.GetAttributeAsync<string>(currentCustomer,
                NopCustomerDefaults.CheckoutAttributes, currentStore.Id);

            // Checkout attribute values come from the XML stored on the customer for this store;
            // each priced value becomes its own line with quantity 1.
            var checkoutAttributeValues = _checkoutAttributeParser.ParseCheckoutAttributeValues(checkoutAttributesXml);
            if (checkoutAttributeValues != null)
            {
                await foreach (var (attribute, values) in checkoutAttributeValues)
                    await foreach (var value in values)
                    {
                        var updatedPrice = pricesIncludeTax
                            ? (await _taxService.GetCheckoutAttributePriceAsync(attribute, value, true,
                                currentCustomer)).price
                            : (await _taxService.GetCheckoutAttributePriceAsync(attribute, value, false,
                                currentCustomer)).price;

                        // Attribute values whose price is zero get no line item and do not advance
                        // the counter.
                        if (updatedPrice == decimal.Zero)
                            continue;

                        var price = Math.Round(await EXactHostedCheckoutHelper.GetOrderTotalAsync(updatedPrice, _currencySettings.PrimaryStoreCurrencyId), 2);

                        var qty = 1;
                        var name = string.Format("ZENDATRA.EXact.Attribute", value.Name, attribute.Name);

                        form.Add("x_line_item", $"{lineItemid}<|>{name}<|>{name}<|>{qty}<|>{price.ToString("F2", CultureInfo.InvariantCulture)}<|>{taxTitle}");

                        lineItemid++;
                    }
            }

            //payment fee LI
            var paymentMethodAdditionalFee = await _paymentService.GetAdditionalHandlingFeeAsync(cart, EXactHostedCheckoutDefaults.SystemName);

            decimal paymentFeeAmount;

            if (pricesIncludeTax)
                paymentFeeAmount = (await _taxService.GetPaymentMethodAdditionalFeeAsync(paymentMethodAdditionalFee, true,
                    currentCustomer)).price;
            else
                paymentFeeAmount = (await _taxService.GetPaymentMethodAdditionalFeeAsync(paymentMethodAdditionalFee, false,
                    currentCustomer)).price;

            paymentFeeAmount = Math.Round(await EXactHostedCheckoutHelper.GetOrderTotalAsync(paymentFeeAmount, _currencySettings.PrimaryStoreCurrencyId), 2);

            if (paymentFeeAmount > decimal.Zero)
            {
                var paymentFeeQty = 1;
                var paymentFeeDescription = "ZENDATRA.EXact.PaymentMethodFee";

                form.Add("x_line_item", $"{lineItemid}<|>{paymentFeeDescription}<|>{paymentFeeDescription}<|>{paymentFeeQty}<|>{paymentFeeAmount.ToString("F2", CultureInfo.InvariantCulture)}<|>{taxTitle}");

                lineItemid++;
            }

            //add Billing Address
            await EXactHostedCheckoutHelper.AddBillingAddressAsync(form, billingAddress);

            //add Shipping Address
            await EXactHostedCheckoutHelper.AddShippingAddressAsync(form, shippingAddress);

            //create forms
            if (showDebugInfo)
                await LogMessageAsync(form.SaveDebug());

            // Called only after every field is added; nothing is added to the form after this
            // point.
            await form.PostAsync();

            return new EmptyResult();
        }

        #endregion      
    }
}
