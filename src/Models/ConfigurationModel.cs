/*
 * Carries the hosted-checkout payment settings between the admin configuration form and the stored
 * settings. ActiveStoreScopeConfiguration picks the store whose values are shown. Each
 * *_OverrideForStore flag pairs with the property of the same prefix and marks that value as set
 * for the chosen store. ReceiptLinkURL, showDebugInfo, SerialNumber, StoreUrl and IsRegisted have
 * no such flag. The two mode settings are stored as integer ids and offered to the form through
 * SelectLists.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Payments.EXactHostedCheckout.Models
{
    /// <summary>
    /// Represents plugin configuration model
    /// </summary>
    public record ConfigurationModel : BaseNopModel, ISettingsModel
    {
        #region Properties

        /// <summary>
        /// The store scope under edit; each override flag below is read relative to this store.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.EXactHostedCheckout.PaymentPageID")]
        public string PaymentPageID { get; set; }
        /// <summary>
        /// When true, PaymentPageID counts as set for the store in ActiveStoreScopeConfiguration
        /// rather than shared.
        /// </summary>
        public bool PaymentPageID_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.EXactHostedCheckout.TransactionKey")]
        public string TransactionKey { get; set; }
        public bool TransactionKey_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.EXactHostedCheckout.ResponseKey")]
        public string ResponseKey { get; set; }
        public bool ResponseKey_OverrideForStore { get; set; }

        /// <summary>
        /// No override flag follows, so this model cannot mark the receipt link as store-specific.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.EXactHostedCheckout.ReceiptLinkURL")]
        public string ReceiptLinkURL { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.EXactHostedCheckout.GatewayID")]
        public string GatewayID { get; set; }
        public bool GatewayID_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.EXactHostedCheckout.Password")]
        public string Password { get; set; }
        public bool Password_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.EXactHostedCheckout.UseSandbox")]
        public bool UseSandbox { get; set; }
        public bool UseSandbox_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.EXactHostedCheckout.TestMode")]
        public bool TestMode { get; set; }
        public bool TestMode_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.EXactHostedCheckout.TransactMode")]
        public int TransactModeId { get; set; }
        public bool TransactModeId_OverrideForStore { get; set; }
        /// <summary>
        /// Supplies only the dropdown options; the selected value is carried back in
        /// TransactModeId.
        /// </summary>
        public SelectList TransactModeValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.EXactHostedCheckout.CreateOrderMode")]
        public int CreateOrderModeId { get; set; }
        public bool CreateOrderModeId_OverrideForStore { get; set; }
        /// <summary>
        /// Supplies the options for CreateOrderModeId in the same way TransactModeValues does for
        /// TransactModeId.
        /// </summary>
        public SelectList CreateOrderModeValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.EXactHostedCheckout.SkipPaymentInfo")]
        public bool SkipPaymentInfo { get; set; }
        public bool SkipPaymentInfo_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.EXactHostedCheckout.AdditionalFee")]
        public decimal AdditionalFee { get; set; }
        public bool AdditionalFee_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.EXactHostedCheckout.AdditionalFeePercentage")]
        public bool AdditionalFeePercentage { get; set; }
        public bool AdditionalFeePercentage_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.EXactHostedCheckout.showDebugInfo")]
        public bool showDebugInfo { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.EXactHostedCheckout.SerialNumber")]
        public string SerialNumber { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.EXactHostedCheckout.StoreUrl")]
        public string StoreUrl { get; set; }

        /// <summary>
        /// Unlike the other values, this has no display-name attribute.
        /// </summary>
        public bool IsRegisted { get; set; }

        #endregion
    }
}
