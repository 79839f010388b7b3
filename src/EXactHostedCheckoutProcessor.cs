/*
 * Connects a nopCommerce store to the E-xact hosted checkout page, and later captures, refunds or
 * voids payments through the gateway's direct API. At checkout nothing is charged:
 * ProcessPaymentAsync only marks the order Pending, and PostProcessPaymentAsync then builds a
 * signed form with the order's totals, line items and addresses and posts it to the hosted page.
 * It does this only in BeforePayment mode. Capture, refund and void each reload the plugin
 * settings for the order's store, build an EXactRequest from the stored transaction ids and turn
 * the gateway reply into a nopCommerce result. Install and uninstall manage the default settings,
 * locale resources and the active payment method list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.EXactHostedCheckout.Domain;
using MelveVo.Plugin.Payments.EXactHostedCheckout.Extentions;
using MelveVo.Plugin.Payments.EXactHostedCheckout.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.Routing;
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Tax;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Payments.EXactHostedCheckout
{
    /// <summary>
    /// Payment plugin for nopCommerce. The settings are decrypted once per instance, and both the
    /// checkout flow and the PaymentMethodType and SkipPaymentInfo properties read them.
    /// </summary>
    public class EXactHostedCheckoutProcessor : BasePlugin, IPaymentMethod
    {
        #region Fields

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IActionContextAccessor _actionContextAccessor;
        private readonly IProductService _productService;
        private readonly IOrderService _orderService;
        private readonly IAddressService _addressService;
        private readonly ICustomerService _customerService;
        private readonly ILocalizationService _localizationService;
        private readonly ISettingService _settingService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly ITaxService _taxService;
        private readonly ICheckoutAttributeParser _checkoutAttributeParser;
        private readonly IWebHelper _webHelper;
        private readonly IUrlHelperFactory _urlHelperFactory;
        private readonly IStoreContext _storeContext;
        private readonly TaxSettings _taxSettings;
        /// <summary>
        /// Copy of the settings with credentials already decrypted in the constructor.
        /// PostProcessPaymentAsync and the mode properties read it, while capture, refund and void
        /// load their own copy for the order's store.
        /// </summary>
        private readonly EXactHostedCheckoutSettings _eXactHostedCheckoutSettings;
        /// <summary>
        /// Taken from the settings at construction, so changing the debug setting only affects
        /// instances built afterwards.
        /// </summary>
        private readonly bool _showDebugInfo;
        private ZENDATRALogger _zendatraLogger;

        #endregion

        #region Ctor

        /// <summary>
        /// Stores the injected services, decrypts the credentials once, and creates the debug
        /// logger from the debug flag.
        /// </summary>
        public EXactHostedCheckoutProcessor(IHttpContextAccessor httpContextAccessor,
            IActionContextAccessor actionContextAccessor,
            IProductService productService,
            IOrderService orderService,
            IAddressService addressService,
            ICustomerService customerService,
            ILocalizationService localizationService,
            ISettingService settingService,
            IOrderTotalCalculationService orderTotalCalculationService,
            ITaxService taxService,
            ICheckoutAttributeParser checkoutAttributeParser,
            IWebHelper webHelper,
            IUrlHelperFactory urlHelperFactory,
            IStoreContext storeContext,
            TaxSettings taxSettings,
            EXactHostedCheckoutSettings eXactHostedCheckoutSettings)
        {
            this._httpContextAccessor = httpContextAccessor;
            this._actionContextAccessor = actionContextAccessor;
            this._productService = productService;
            this._orderService = orderService;
            this._addressService = addressService;
            this._customerService = customerService;
            this._localizationService = localizationService;
            this._settingService = settingService;
            this._orderTotalCalculationService = orderTotalCalculationService;
            this._taxService = taxService;
            this._checkoutAttributeParser = checkoutAttributeParser;
            this._webHelper = webHelper;
            this._urlHelperFactory = urlHelperFactory;
            this._storeContext = storeContext;
            this._taxSettings = taxSettings;
            this._eXactHostedCheckoutSettings = eXactHostedCheckoutSettings.DecryptCredentials();
            this._showDebugInfo = this._eXactHostedCheckoutSettings.showDebugInfo;

            _zendatraLogger = new ZENDATRALogger(this._showDebugInfo);
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Writes to the debug log only when debug info is enabled and a logger exists; otherwise
        /// the message is dropped without error.
        /// </summary>
        public async Task LogMessageAsync(string message)
        {
            if (_showDebugInfo)
            {
                if (_zendatraLogger != null)
                    await _zendatraLogger.LogMessageAsync(message);
            }
        }

        /// <summary>
        /// Builds a URL helper from the current action context, so it only yields a usable helper
        /// while an MVC request is being handled.
        /// </summary>
        private IUrlHelper? GetUrlHelper() => _urlHelperFactory.GetUrlHelper(_actionContextAccessor.ActionContext);

        #endregion

        #region Methods

        /// <summary>
        /// No money moves here; the order starts Pending and is settled by the hosted page and its
        /// relay callback.
        /// </summary>
        public Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest)
        {
            return Task.FromResult(new ProcessPaymentResult
            {
                NewPaymentStatus = PaymentStatus.Pending
            });
        }

        /// <summary>
        /// Builds the hosted checkout form. The charge total, sequence, timestamp and hash must
        /// describe the same values, or the hosted page cannot match the fingerprint. Product
        /// lines, priced checkout attributes and the payment fee are then numbered one after
        /// another from 1.
        /// </summary>
        public async Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
        {
            // In AfterPayment mode the order is created only after payment, so there is nothing to
            // redirect here.
            if (_eXactHostedCheckoutSettings.CreateOrderMode == CreateOrderMode.AfterPayment)
                return;

            RemotePostForm post = new();

            var eXactHostedCheckoutUrl = new Uri(EXactHostedCheckoutHelper.GetPaymentUrl(_eXactHostedCheckoutSettings.UseSandbox));
            post.Url = eXactHostedCheckoutUrl.ToString();
            post.Method = EXactHostedCheckoutDefaults.POST_METHOD;

            // The null-forgiving operator means this method depends on an active action context,
            // because the relay URL below is built from a named route.
            var urlHelper = GetUrlHelper()!;

            var order = postProcessPaymentRequest.Order;

            // Currency settings come from the order's store, so the primary currency matches the
            // store that placed the order.
            var currencySettings = await _settingService.LoadSettingAsync<CurrencySettings>(order.StoreId);

            var total = await EXactHostedCheckoutHelper.GetOrderTotalAsync(order.OrderTotal, currencySettings.PrimaryStoreCurrencyId);

            post.Add(EXactHostedCheckoutDefaults.X_LOGIN, _eXactHostedCheckoutSettings.PaymentPageID);
            post.Add(EXactHostedCheckoutDefaults.X_INVOICE_NUM, order.OrderGuid.ToString());
            post.Add(EXactHostedCheckoutDefaults.FP_SEQUENCE, order.OrderGuid.ToString());
            // Amounts are always written with invariant culture and two decimals, for example 12.5
            // becomes "12.50" whatever the server locale.
            post.Add(EXactHostedCheckoutDefaults.CHARGE_TOTAL, total.ToString("0.00", CultureInfo.InvariantCulture));

            // Unix seconds, for example 1700000000; the same string is posted and hashed, so it is
            // computed only once.
            var fingerprintTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();

            post.Add(EXactHostedCheckoutDefaults.TIME_STAMP, fingerprintTimestamp);

            // Fingerprint input is page id, order GUID, timestamp and formatted total, each
            // followed by '^'. Every part must equal the value posted in its own field above.
            var fingerprint = $"{_eXactHostedCheckoutSettings.PaymentPageID}^{order.OrderGuid}^{fingerprintTimestamp}^{total.ToString("0.00", CultureInfo.InvariantCulture)}^";
            // Signed with the decrypted transaction key through the GetHMACMD5 extension.
            fingerprint = fingerprint.GetHMACMD5(_eXactHostedCheckoutSettings.TransactionKey);

            post.Add(EXactHostedCheckoutDefaults.HASH_VALUE, fingerprint);

            post.Add(EXactHostedCheckoutDefaults.CURRENCY_CODE, "USD");
            // The bool becomes "TRUE" or "FALSE".
            post.Add(EXactHostedCheckoutDefaults.TEST_REQUEST, _eXactHostedCheckoutSettings.TestMode.ToString().ToUpper());
            // AuthorizeAndCapture maps to the capture transaction type; every other TransactMode
            // maps to authorize only.
            post.Add(EXactHostedCheckoutDefaults.TXN_MODE, _eXactHostedCheckoutSettings.TransactMode == TransactMode.AuthorizeAndCapture ? EXactHostedCheckoutDefaults.AUTHORIZE_CAPTURE_TXN : EXactHostedCheckoutDefaults.AUTHORIZE_TXN);
            post.Add(EXactHostedCheckoutDefaults.X_METHOD, EXactHostedCheckoutDefaults.CREDIT_CARD_METHOD);
            // Absolute relay URL for the callback route, using the current request's scheme so the
            // gateway can post back to the store.
            post.Add(EXactHostedCheckoutDefaults.X_RELAY_URL, urlHelper.RouteUrl(EXactHostedCheckoutDefaults.CALLBACK_ROUTE_NAME, null, _webHelper.GetCurrentRequestProtocol()));

            var items = await _orderService.GetOrderItemsAsync(order.Id);
            // Products are loaded only to find out whether any of them is recurring.
            var products = await _productService.GetProductsByIdsAsync(items.Select(o => o.ProductId).ToArray());

            // One recurring product is enough to mark the whole order as recurring billing, with
            // the order GUID as subscription id and the full charge total as the subscription
            // amount.
            if (products.Any(p => p.IsRecurring))
            {
                post.Add(EXactHostedCheckoutDefaults.RECURRING_BILLING, EXactHostedCheckoutDefaults.RECUR_BILL);
                post.Add(EXactHostedCheckoutDefaults.SUBSCRIPTION_ID, order.OrderGuid.ToString());
                var (errorMessage, cycleLength, cyclePeriod, totalCycles) = await order.GetRecurringCycleInfoAsync();
                // A cycle-info error stops the redirect with a NopException, so no form is posted.
                if (!string.IsNullOrEmpty(errorMessage))
                    throw new NopException(errorMessage);
                post.Add(EXactHostedCheckoutDefaults.SUBSCRIPTION_AMOUNT, total.ToString("0.00", CultureInfo.InvariantCulture));
                post.Add(EXactHostedCheckoutDefaults.RECURRING_START_DATE, RecurringProductExtensions.GetStartDate());
                post.Add(EXactHostedCheckoutDefaults.RECURRING_END_DATE, RecurringProductExtensions.GetEndDate(cyclePeriod, cycleLength));
            }
            else
                post.Add(EXactHostedCheckoutDefaults.RECURRING_BILLING, EXactHostedCheckoutDefaults.NO_RECUR_BILL);

            post.Add(EXactHostedCheckoutDefaults.CUST_ID, order.CustomerId.ToString());

            var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);

            // A missing shipping address id becomes 0, and the lookup may then return null; later
            // code must allow for a null shippingAddress.
            var shippingAddress = await _addressService.GetAddressByIdAsync(order.ShippingAddressId ?? 0);

            // The email comes from the billing address, or from the shipping address when there is
            // no billing address. It stays null when neither exists.
            if (billingAddress != null)
                post.Add(EXactHostedCheckoutDefaults.CUST_EMAIL, billingAddress.Email);
            else
                post.Add(EXactHostedCheckoutDefaults.CUST_EMAIL, shippingAddress?.Email);

            post.Add(EXactHostedCheckoutDefaults.CUSTOMER_IP, order.CustomerIp);

            // Tax is sent only when positive; orders with zero tax have no tax field at all.
            if (order.OrderTax > 0)
            {
                var taxPS = await EXactHostedCheckoutHelper.GetOrderTotalAsync(order.OrderTax, currencySettings.PrimaryStoreCurrencyId);
                post.Add(EXactHostedCheckoutDefaults.TAX, taxPS.ToString("0.00", CultureInfo.InvariantCulture));
            }

            // The gate checks the tax-inclusive shipping amount, but the value sent follows
            // PricesIncludeTax.
            if (order.OrderShippingInclTax > 0)
            {
                var freightPS = decimal.Zero;

                if (_taxSettings.PricesIncludeTax)
                    freightPS = order.OrderShippingInclTax;
                else
                    freightPS = order.OrderShippingExclTax;

                // total is reused from here on for per-line amounts. The charge total and hash
                // were already written above, so these changes do not reach them.
                total = await EXactHostedCheckoutHelper.GetOrderTotalAsync(freightPS, currencySettings.PrimaryStoreCurrencyId);

                post.Add(EXactHostedCheckoutDefaults.FREIGHT, total.ToString("0.00", CultureInfo.InvariantCulture));
            }

            if (!string.IsNullOrWhiteSpace(order.CustomOrderNumber))
                post.Add(EXactHostedCheckoutDefaults.DESCRIPTION, order.CustomOrderNumber);

            // Ship-to text is a fixed prefix followed by the current store's name, not the
            // customer's shipping address.
            post.Add(EXactHostedCheckoutDefaults.SHIP_TO_ADDRESS, $"{EXactHostedCheckoutDefaults.SHIP_FROM}{(await _storeContext.GetCurrentStoreAsync()).Name}");

            // Appended to every line item so the hosted page shows whether line prices include
            // tax.
            var taxDescription = _taxSettings.PricesIncludeTax ? " [incl tax]" : " [excl tax]";

            var i = 1;
            foreach (var orderItem in await _orderService.GetOrderItemsAsync(order.Id))
            {
                var itemProduct = await _productService.GetProductByIdAsync(orderItem.ProductId);

                // Apostrophes are removed and whitespace trimmed before the name is used as both
                // line title and description.
                var itemDescription = itemProduct.Name.Replace("'", "").Trim();

                // Names are cut to 255 characters; shorter names pass unchanged.
                if (itemDescription.Length > 255)
                    itemDescription = itemDescription[..255];

                var itemUnitPrice = _taxSettings.PricesIncludeTax ? orderItem.UnitPriceInclTax : orderItem.UnitPriceExclTax;

                total = await EXactHostedCheckoutHelper.GetOrderTotalAsync(itemUnitPrice, currencySettings.PrimaryStoreCurrencyId);

                // Math.Round uses banker's rounding by default, so 2.345 becomes 2.34 and 2.355
                // becomes 2.36.
                var unitPrice = Math.Round(total, 2).ToString("0.00", CultureInfo.InvariantCulture);
                // The "F" format with invariant culture gives two decimals, so a quantity of 3 is
                // sent as "3.00".
                var qty = orderItem.Quantity.ToString("F", CultureInfo.InvariantCulture);

                // Fields are separated by "<|>": number, name, description, quantity, unit price
                // and tax note.
                post.Add(EXactHostedCheckoutDefaults.LINE_ITEM, $"{i}<|>{itemDescription}<|>{itemDescription}<|>{qty}<|>{unitPrice}<|>{taxDescription}");
                i++;
            }

            var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);

            // The parser may return null when the order has no checkout attributes, so the loop is
            // guarded.
            IAsyncEnumerable<(CheckoutAttribute attribute, IAsyncEnumerable<CheckoutAttributeValue> values)>? checkoutAttributeValues =
                _checkoutAttributeParser.ParseCheckoutAttributeValues(order.CheckoutAttributesXml);
            if (checkoutAttributeValues is not null)
            {
                await foreach ((var attribute, var values) in checkoutAttributeValues)
                {
                    await foreach (var value in values)
                    {
                        // The attribute price is taken with or without tax according to
                        // PricesIncludeTax, so it matches the product lines.
                        var attributePrice = decimal.Zero;

                        if (_taxSettings.PricesIncludeTax)
                            attributePrice = (await _taxService.GetCheckoutAttributePriceAsync(attribute, value, true, customer)).price;
                        else
                            attributePrice = (await _taxService.GetCheckoutAttributePriceAsync(attribute, value, false, customer)).price;

                        // Only zero-priced attribute values are skipped; any other value, negative
                        // ones included, becomes its own line with quantity 1.
                        if (attributePrice != decimal.Zero)
                        {
                            var caPrice = await EXactHostedCheckoutHelper.GetOrderTotalAsync(attributePrice, currencySettings.PrimaryStoreCurrencyId);
                            var caUnitPrice = Math.Round(caPrice, 2);
                            var caQty = 1;
                            var caDescription = $"{attribute.Name} - {value.Name}";

                            post.Add(EXactHostedCheckoutDefaults.LINE_ITEM, $"{i}<|>{caDescription}<|>{caDescription}<|>{caQty}<|>{caUnitPrice.ToString("0.00", CultureInfo.InvariantCulture)}<|>{taxDescription}");
                            i++;
                        }
                    }
                }
            }

            // The payment method fee follows the same incl/excl tax choice as the other lines.
            var paymentMethodAdditionalFee = _taxSettings.PricesIncludeTax ? order.PaymentMethodAdditionalFeeInclTax : order.PaymentMethodAdditionalFeeExclTax;
            total = await EXactHostedCheckoutHelper.GetOrderTotalAsync(paymentMethodAdditionalFee, currencySettings.PrimaryStoreCurrencyId);
            var roundedPaymentMethodPriceAdjustment = Math.Round(total, 2);
            // The fee line appears only if the rounded value is positive. For example, 0.004 or
            // 0.005 both round to 0.00 under banker's rounding and are left out.
            if (roundedPaymentMethodPriceAdjustment > decimal.Zero)
            {
                var adjustmentQty = 1;
                var adjustmentDescription = EXactHostedCheckoutDefaults.ITEM_ADJUSTMENT_NAME;
                post.Add(EXactHostedCheckoutDefaults.LINE_ITEM, $"{i}<|>{adjustmentDescription}<|>{adjustmentDescription}<|>{adjustmentQty}<|>{roundedPaymentMethodPriceAdjustment.ToString("0.00", CultureInfo.InvariantCulture)}<|>{taxDescription}");
                i++;
            }

            // Addresses are added last; either may be null here, and both are handed to the
            // RemotePostForm extensions as they are.
            await post.AddBillingAddressAsync(billingAddress);
            await post.AddShippingAddressAsync(shippingAddress);

            // LogMessageAsync checks the debug flag again, so this outer check only avoids
            // building the debug text when debugging is off.
            if (_eXactHostedCheckoutSettings.showDebugInfo)
                await this.LogMessageAsync(post.SaveDebug());

            // Sends the assembled form to the hosted checkout URL.
            await post.PostAsync();

        }

        /// <summary>
        /// The method is never hidden, whatever the cart holds.
        /// </summary>
        public Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart)
        {
            return Task.FromResult(false);
        }

        /// <summary>
        /// The fee is worked out by nopCommerce from the configured amount, and
        /// AdditionalFeePercentage decides whether that amount is a percentage of the cart.
        /// </summary>
        public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart)
        {
            return await _orderTotalCalculationService.CalculatePaymentAdditionalFeeAsync(cart,
                _eXactHostedCheckoutSettings.AdditionalFee, _eXactHostedCheckoutSettings.AdditionalFeePercentage);
        }

        /// <summary>
        /// Captures an earlier authorization. It sends the authorization transaction id as the tag
        /// and the authorization code, for the full order total.
        /// </summary>
        public async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
        {
            var result = new CapturePaymentResult();

            var order = capturePaymentRequest.Order;

            // The settings are reloaded for the order's store rather than taken from the instance
            // copy, so multi-store orders use their own gateway credentials.
            var eXactHostedCheckoutSettings = (await _settingService.LoadSettingAsync<EXactHostedCheckoutSettings>(order.StoreId)).DecryptCredentials();

            var currencySettings = await _settingService.LoadSettingAsync<CurrencySettings>(order.StoreId);

            var total = await EXactHostedCheckoutHelper.GetOrderTotalAsync(order.OrderTotal, currencySettings.PrimaryStoreCurrencyId);

            var request = new EXactRequest
            {
                ExactID = eXactHostedCheckoutSettings.GatewayID,
                Password = eXactHostedCheckoutSettings.Password,
                UseSandbox = eXactHostedCheckoutSettings.UseSandbox,
                Transaction_Type = EXactHostedCheckoutDefaults.TRANSACTION_CAPTURE,
                Transaction_Tag = order.AuthorizationTransactionId,
                Authorization_Num = order.AuthorizationTransactionCode,
                DollarAmount = total
            };

            #region Exact Request

            try
            {
                // Process transaction
                var response = await EXactHostedCheckoutHelper.GetMethodAsync(request, eXactHostedCheckoutSettings.showDebugInfo);

                // A reply counts as a failure when the gateway flags an error or does not approve.
                // The gateway's own error description is then returned and the payment status
                // stays unchanged.
                if (response.Transaction_Error || !response.Transaction_Approved)
                {
                    result.AddError(response.GetErrorDescription());
                }
                else
                {
                    if (response.Transaction_Approved)
                    {
                        // The gateway's transaction tag is kept as the capture id. RefundAsync
                        // later sends it as its own transaction tag.
                        result.CaptureTransactionId = response.Transaction_Tag;
                        result.CaptureTransactionResult = response.EXact_Resp_Code;

                        result.NewPaymentStatus = PaymentStatus.Paid;
                    }
                }
            }
            catch (Exception exc)
            {
                // Prefers the inner exception's message, so a wrapped network or parsing error
                // shows its underlying cause.
                result.AddError(exc.InnerException != null ? exc.InnerException.Message : exc.Message);
            }

            #endregion

            return result;
        }

        /// <summary>
        /// Refunds against the captured transaction for the requested amount. The amount can be
        /// less than the order total.
        /// </summary>
        public async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
        {
            var result = new RefundPaymentResult();

            var order = refundPaymentRequest.Order;

            var eXactHostedCheckoutSettings = (await _settingService.LoadSettingAsync<EXactHostedCheckoutSettings>(order.StoreId)).DecryptCredentials();

            var currencySettings = await _settingService.LoadSettingAsync<CurrencySettings>(order.StoreId);

            var total = await EXactHostedCheckoutHelper.GetOrderTotalAsync(refundPaymentRequest.AmountToRefund, currencySettings.PrimaryStoreCurrencyId);

            var request = new EXactRequest
            {
                ExactID = eXactHostedCheckoutSettings.GatewayID,
                Password = eXactHostedCheckoutSettings.Password,
                UseSandbox = eXactHostedCheckoutSettings.UseSandbox,
                Transaction_Type = EXactHostedCheckoutDefaults.TRANSACTION_REFUND,
                Transaction_Tag = order.CaptureTransactionId,
                Authorization_Num = order.AuthorizationTransactionCode,
                DollarAmount = total
            };

            #region Exact Request

            try
            {
                // Process transaction
                var response = await EXactHostedCheckoutHelper.GetMethodAsync(request, eXactHostedCheckoutSettings.showDebugInfo);

                if (response.Transaction_Error || !response.Transaction_Approved)
                {
                    result.AddError(response.GetErrorDescription());
                }
                else
                {
                    // The partial flag picks the status first. The equality check below can still
                    // turn a partial refund into Refunded.
                    if (refundPaymentRequest.IsPartialRefund)
                        result.NewPaymentStatus = PaymentStatus.PartiallyRefunded;
                    else
                        result.NewPaymentStatus = PaymentStatus.Refunded;

                    // When this refund finishes the order, the status is Refunded. For example, a
                    // total of 100 with 60 already refunded and 40 requested gives 100 == 100, so
                    // Refunded even when IsPartialRefund is true.
                    if (order.OrderTotal == order.RefundedAmount + refundPaymentRequest.AmountToRefund)
                        result.NewPaymentStatus = PaymentStatus.Refunded;
                }
            }
            catch (Exception exc)
            {
                result.AddError(exc.InnerException != null ? exc.InnerException.Message : exc.Message);
            }

            #endregion

            return result;
        }

        /// <summary>
        /// Voids the authorization for the full order total. On approval the status is Voided;
        /// otherwise the gateway's error is returned.
        /// </summary>
        public async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
        {
            var result = new VoidPaymentResult();

            var order = voidPaymentRequest.Order;

            var eXactHostedCheckoutSettings = (await _settingService.LoadSettingAsync<EXactHostedCheckoutSettings>(order.StoreId)).DecryptCredentials();

            var currencySettings = await _settingService.LoadSettingAsync<CurrencySettings>(order.StoreId);

            var total = await EXactHostedCheckoutHelper.GetOrderTotalAsync(order.OrderTotal, currencySettings.PrimaryStoreCurrencyId);

            var request = new EXactRequest
            {
                ExactID = eXactHostedCheckoutSettings.GatewayID,
                Password = eXactHostedCheckoutSettings.Password,
                UseSandbox = eXactHostedCheckoutSettings.UseSandbox,
                Transaction_Type = EXactHostedCheckoutDefaults.TRANSACTION_VOID,
                Transaction_Tag = order.AuthorizationTransactionId,
                Authorization_Num = order.AuthorizationTransactionCode,
                DollarAmount = total
            };

            #region Exact Request

            try
            {
                // Process transaction
                var response = await EXactHostedCheckoutHelper.GetMethodAsync(request, eXactHostedCheckoutSettings.showDebugInfo);

                if (response.Transaction_Error || !response.Transaction_Approved)
                {
                    result.AddError(response.GetErrorDescription());
                }
                else
                {
                    result.NewPaymentStatus = PaymentStatus.Voided;
                }
            }
            catch (Exception exc)
            {
                result.AddError(exc.InnerException != null ? exc.InnerException.Message : exc.Message);
            }

            #endregion

            return result;
        }

        /// <summary>
        /// The hosted recurring fields are sent during checkout, but nopCommerce's own recurring
        /// processing here always answers with an error.
        /// </summary>
        public Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest)
        {
            var result = new ProcessPaymentResult
            {
                Errors = new[] { "Recurring payment not supported" }
            };
            return Task.FromResult(result);
        }

        /// <summary>
        /// Cancelling always fails with the same error, because RecurringPaymentType is
        /// NotSupported.
        /// </summary>
        public Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest)
        {
            var result = new CancelRecurringPaymentResult
            {
                Errors = new[] { "Recurring payment not supported" }
            };
            return Task.FromResult(result);
        }

        /// <summary>
        /// A re-post from the order details page is allowed only in BeforePayment mode, since only
        /// that mode sends the hosted form. A null order throws.
        /// </summary>
        public async Task<bool> CanRePostProcessPaymentAsync(Order order)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            return (await _settingService.LoadSettingAsync<EXactHostedCheckoutSettings>(order.StoreId)).CreateOrderMode == CreateOrderMode.BeforePayment;
        }

        /// <summary>
        /// The hosted page collects the card details, so the store-side form always validates with
        /// no warnings.
        /// </summary>
        public Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form)
        {
            var warnings = new List<string>();
            return Task.FromResult<IList<string>>(warnings);
        }

        /// <summary>
        /// No payment data is read from the form; an empty request is returned.
        /// </summary>
        public Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form)
        {
            return Task.FromResult(new ProcessPaymentRequest());
        }

        /// <summary>
        /// Admin configuration URL built from the store's base location.
        /// </summary>
        public override string GetConfigurationPageUrl()
        {
            return $"{_webHelper.GetStoreLocation()}Admin/EXactHostedCheckout/Configure";
        }

        public string GetPublicViewComponentName()
        {
            return EXactHostedCheckoutDefaults.VIEW_COMPONENT_NAME;
        }

        public async Task<string> GetPaymentMethodDescriptionAsync()
        {
            return await _localizationService.GetResourceAsync("Plugins.Payments.EXactHostedCheckout.PaymentMethodDescription");
        }

        public bool SupportCapture => true;

        public bool SupportPartiallyRefund => true;

        public bool SupportRefund => true;

        public bool SupportVoid => true;

        public RecurringPaymentType RecurringPaymentType => RecurringPaymentType.NotSupported;

        /// <summary>
        /// BeforePayment makes this a redirection method, so nopCommerce calls
        /// PostProcessPaymentAsync after creating the order. AfterPayment makes it a standard
        /// method.
        /// </summary>
        public PaymentMethodType PaymentMethodType => _eXactHostedCheckoutSettings.CreateOrderMode == CreateOrderMode.BeforePayment ? PaymentMethodType.Redirection : PaymentMethodType.Standard;

        /// <summary>
        /// Skipping the payment info step is possible only in BeforePayment mode, and only when the
        /// setting asks for it.
        /// </summary>
        public bool SkipPaymentInfo => _eXactHostedCheckoutSettings.CreateOrderMode == CreateOrderMode.BeforePayment && _eXactHostedCheckoutSettings.SkipPaymentInfo;

        /// <summary>
        /// Installs the locale strings and saves default settings: AfterPayment mode, authorize and
        /// capture, no fee, debug off. It also activates the method if it is not active yet.
        /// </summary>
        public override async Task InstallAsync()
        {
            await InstallLocaleResources.InstallAsync();

            await _settingService.SaveSettingAsync(
                new EXactHostedCheckoutSettings()
                {
                    CreateOrderMode = CreateOrderMode.AfterPayment,
                    TransactMode = TransactMode.AuthorizeAndCapture,
                    SerialNumber = string.Empty,
                    AdditionalFee = decimal.Zero,
                    showDebugInfo = false,
                    SkipPaymentInfo = false
                });

            // PaymentSettings comes from the engine's service locator rather than the constructor.
            PaymentSettings paymentSettings = EngineContext.Current.Resolve<PaymentSettings>()!;

            // The check stops the system name from being added twice when the plugin is
            // reinstalled.
            if (!paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
            {
                paymentSettings.ActivePaymentMethodSystemNames.Add(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(paymentSettings);
            }

            await base.InstallAsync();
        }

        /// <summary>
        /// Reverses InstallAsync: it removes the plugin's locale strings and settings and takes the
        /// method off the active list. Payment settings are saved only if the name was on the list.
        /// </summary>
        public override async Task UninstallAsync()
        {
            await InstallLocaleResources.UnInstallAsync(EXactHostedCheckoutDefaults.LocalResources_Prefix);
            await _settingService.DeleteSettingAsync<EXactHostedCheckoutSettings>();

            PaymentSettings paymentSettings = EngineContext.Current.Resolve<PaymentSettings>()!;

            if (paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
            {
                paymentSettings.ActivePaymentMethodSystemNames.Remove(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(paymentSettings);
            }

            await base.UninstallAsync();
        }

        #endregion
    }
}
