/*
 * Keeps every locale resource the plugin uses, keyed by resource name, in one static dictionary
 * and writes it to the localization service resolved from the engine. InstallAsync writes all
 * entries, UpdateAsync writes only the keys the service cannot yet resolve, and UnInstallAsync
 * deletes them. All three methods read the same dictionary, so a key added there is installed,
 * updated and removed without further changes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.EXactHostedCheckout
{
    /// <summary>
    /// Represents the plugin's locale resources
    /// </summary>
    public static class InstallLocaleResources
    {
        /// <summary>
        /// Admin keys are this prefix plus a field name: "GatewayID" gives
        /// "Admin.MelveVo.Plugin.Payments.EXactHostedCheckout.GatewayID". Names such as
        /// "showDebugInfo" keep their case as written.
        /// </summary>
        private const string ADMIN_PREFIX = "Admin.MelveVo.Plugin.Payments.EXactHostedCheckout.";

        /// <summary>
        /// The indexer initializer means a key written twice keeps its last text instead of
        /// throwing. Texts with {0} or {1} are format strings that callers fill in.
        /// </summary>
        private static readonly Dictionary<string, string> _resources = new()
        {
            ["Plugins.Payments.EXactHostedCheckout.PaymentMethodDescription"] = "Pay by credit card on the First Data e4 hosted checkout page",
            ["Plugins.MelveVo.NopPlugins.Express.StoreIsExpired"] = "The plugin's licence for this store has expired.",
            ["Plugins.MelveVo.NopPlugins.Express.NotRegist"] = "The plugin is not registered for this store.",
            [ADMIN_PREFIX + "PaymentPageID"] = "Payment Page ID",
            [ADMIN_PREFIX + "TransactionKey"] = "Transaction key",
            [ADMIN_PREFIX + "ResponseKey"] = "Response key",
            [ADMIN_PREFIX + "ReceiptLinkURL"] = "Receipt link URL",
            [ADMIN_PREFIX + "GatewayID"] = "Gateway ID",
            [ADMIN_PREFIX + "Password"] = "Password",
            [ADMIN_PREFIX + "UseSandbox"] = "Use sandbox",
            [ADMIN_PREFIX + "TestMode"] = "Test mode",
            [ADMIN_PREFIX + "TransactMode"] = "Transaction mode",
            [ADMIN_PREFIX + "CreateOrderMode"] = "Create order",
            [ADMIN_PREFIX + "SkipPaymentInfo"] = "Skip payment info",
            [ADMIN_PREFIX + "AdditionalFee"] = "Additional fee",
            [ADMIN_PREFIX + "AdditionalFeePercentage"] = "Additional fee. Use percentage",
            [ADMIN_PREFIX + "showDebugInfo"] = "Show debug info",
            [ADMIN_PREFIX + "SerialNumber"] = "Serial number",
            [ADMIN_PREFIX + "StoreUrl"] = "Store URL",
            ["ZENDATRA.EXact.Valid.Error"] = "The payment response is missing required fields.",
            ["ZENDATRA.EXact.Response.Code"] = "The payment was not approved (response code {0}).",
            ["ZENDATRA.EXact.Invalid.Data"] = "The payment response could not be verified.",
            ["ZENDATRA.EXact.Unable.Parse"] = "No order found for invoice number {0}.",
            ["ZENDATRA.EXact.Amount.Error"] = "The order total {0} differs from the amount paid {1}.",
            ["ZENDATRA.EXact.ExceptionError"] = "Error while processing the payment: {0}",
            ["ZENDATRA.EXact.PullingPayment.Error.Empty"] = "The order could not be placed.",
            ["ZENDATRA.EXact.PullingPayment.Error.Parse"] = "Error while placing the order: {0}",
            ["ZENDATRA.EXact.PullingPayment.Error.Parse.Exception"] = "Order error: {0}",
            ["ZENDATRA.EXact.Process.Error"] = "The EXact Hosted Checkout payment method is not active.",
            ["ZENDATRA.EXact.NoConnection.Error"] = "The cart total could not be calculated.",
            ["ZENDATRA.EXact.Shipping.Error"] = "The shipping total could not be calculated.",
            ["ZENDATRA.EXact.Attribute"] = "{0} - {1}",
            ["ZENDATRA.EXact.PaymentMethodFee"] = "Payment method fee",
            ["ZENDATRA.EXact.ShipFrom"] = "Shipped from"
        };

        /// <summary>
        /// Adds the plugin's resources
        /// </summary>
        public static async Task InstallAsync()
        {
            // Writes every entry in one call, so any text already stored under one of these keys
            // is replaced by the default here.
            await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(_resources);
        }

        /// <summary>
        /// Adds the plugin's resources that are missing
        /// </summary>
        public static async Task UpdateAsync()
        {
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            var missing = new Dictionary<string, string>();

            // GetResourceAsync gives back the key itself when no text is stored for it, so a match
            // means the resource is missing. Resources an admin has already edited therefore keep
            // their text.
            foreach (var resource in _resources)
                if (await localizationService.GetResourceAsync(resource.Key) == resource.Key)
                    missing.Add(resource.Key, resource.Value);

            // Skips the write when nothing is missing, for example on a second run after a
            // complete update.
            if (missing.Any())
                await localizationService.AddOrUpdateLocaleResourceAsync(missing);
        }

        /// <summary>
        /// Removes the plugin's resources
        /// </summary>
        public static async Task UnInstallAsync(string prefix)
        {
            // Deletes by the caller's prefix first. It then deletes the dictionary's exact keys,
            // which also covers the "ZENDATRA." and "Plugins." keys that fall outside an admin
            // prefix.
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            await localizationService.DeleteLocaleResourcesAsync(prefix);
            await localizationService.DeleteLocaleResourcesAsync(_resources.Keys.ToList());
        }
    }
}
