namespace MelveVo.Plugin.Payments.EXactHostedCheckout
{
    /// <summary>
    /// Represents plugin constants
    /// </summary>
    public static class EXactHostedCheckoutDefaults
    {
        /// <summary>
        /// Gets the plugin system name, also used for its debug log
        /// </summary>
        public static string SystemName => "Payments.EXactHostedCheckout";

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

        /// <summary>
        /// Gets a name of the view component to display payment info in public store
        /// </summary>
        public const string VIEW_COMPONENT_NAME = "PaymentEXactHostedCheckout";

        /// <summary>
        /// Gets a prefix of the plugin's locale resources
        /// </summary>
        public const string LocalResources_Prefix = "ZENDATRA.EXact.";

        public const string POST_METHOD = "POST";
        public const string CALLBACK_ROUTE_NAME = "ExactHostedCheckoutDRCHandler";

        //e4 transaction API (v14) tagged transaction types
        public const string TRANSACTION_CAPTURE = "32";
        public const string TRANSACTION_VOID = "33";
        public const string TRANSACTION_REFUND = "34";

        //hosted payment page fields
        public const string X_LOGIN = "x_login";
        public const string X_INVOICE_NUM = "x_invoice_num";
        public const string FP_SEQUENCE = "x_fp_sequence";
        public const string CHARGE_TOTAL = "x_amount";
        public const string TIME_STAMP = "x_fp_timestamp";
        public const string HASH_VALUE = "x_fp_hash";
        public const string CURRENCY_CODE = "x_currency_code";
        public const string TEST_REQUEST = "x_test_request";
        public const string TXN_MODE = "x_type";
        public const string AUTHORIZE_CAPTURE_TXN = "AUTH_CAPTURE";
        public const string AUTHORIZE_TXN = "AUTH_ONLY";
        public const string X_METHOD = "x_method";
        public const string CREDIT_CARD_METHOD = "CC";
        public const string X_RELAY_URL = "x_relay_url";
        public const string RECURRING_BILLING = "x_recurring_billing";
        public const string RECUR_BILL = "TRUE";
        public const string NO_RECUR_BILL = "FALSE";
        public const string SUBSCRIPTION_ID = "x_subscription_id";
        public const string SUBSCRIPTION_AMOUNT = "x_subscription_amount";
        public const string RECURRING_START_DATE = "x_subscription_start_date";
        public const string RECURRING_END_DATE = "x_subscription_end_date";
        public const string CUST_ID = "x_cust_id";
        public const string CUST_EMAIL = "x_email";
        public const string CUSTOMER_IP = "x_customer_ip";
        public const string TAX = "x_tax";
        public const string FREIGHT = "x_freight";
        public const string DESCRIPTION = "x_description";
        public const string SHIP_TO_ADDRESS = "x_ship_to_address";
        public const string SHIP_FROM = "ZENDATRA.EXact.ShipFrom ";
        public const string LINE_ITEM = "x_line_item";
        public const string ITEM_ADJUSTMENT_NAME = "ZENDATRA.EXact.PaymentMethodFee";
    }
}
