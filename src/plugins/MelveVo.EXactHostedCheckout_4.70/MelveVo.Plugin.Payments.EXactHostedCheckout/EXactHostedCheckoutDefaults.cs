namespace MelveVo.Plugin.Payments.EXactHostedCheckout
{
    /// <summary>
    /// Represents plugin constants
    /// </summary>
    public static class EXactHostedCheckoutDefaults
    {
        /// <summary>
        /// Gets a name of the handler to receipt EXact Hosted Checkout response
        /// </summary>
        public static string ReceiptHandlerRoute => "Plugin.Payments.EXactHostedCheckout/receipt-handler";

        /// <summary>
        /// Gets a name of the route to redirect on the HostedPage View
        /// </summary>
        public static string RedirectToEXactHostedCheckoutRoute => "Plugin.Payments.EXactHostedCheckout/redirect";

        /// <summary>
        /// Gets a mask to specified length of sensitive data in log details
        /// </summary>
        public static string EncryptMask => "********************************";
    }
}
