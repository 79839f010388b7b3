using MelveVo.Plugin.Payments.EXactHostedCheckout.Domain;
using Nop.Core;
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Payments.EXactHostedCheckout
{
    public class EXactHostedCheckoutSettings : ISettings
    {
        /// <summary> Your payment Page ID. </summary>
        public string PaymentPageID { get; set; }

        /// <summary> Transaction Key - an  alphanumeric key used for authentication when calling the EXactHostedCheckout gateway. </summary>
        public string TransactionKey { get; set; }
        /// <summary>
        /// Used to verify the validity of the response received from the EXactHostedCheckout gateway.</summary>
        public string ResponseKey { get; set; }
        /// <summary>EXactHostedCheckout LoginID is used to identify your EXactHostedCheckout account.</summary>
        public string GatewayID { get; set; }

        /// <summary>EXactHostedCheckout password.</summary>
        public string Password { get; set; }

        /// <summary> Use test mode. </summary> 
        public bool TestMode { get; set; }

        /// <summary> Encrypt credentials. </summary>
        public bool EncryptCredentials { get; set; }

        public TransactMode TransactMode { get; set; }

        /// <summary> Use sandbox. </summary>
        public bool UseSandbox { get; set; }

        /// <summary> Create an order before or after payment is made. </summary>
        public CreateOrderMode CreateOrderMode { get; set; }

        public bool SkipPaymentInfo { get; set; }
        /// <summary> Determines if an additional fee should be applied. </summary>
        public bool AdditionalFeePercentage { get; set; }
        /// <summary> Specifies an additional fee that should be applied. Based on fixed value or percentage. </summary>
        public decimal AdditionalFee { get; set; }

        /// <summary>Debugging mode. </summary>
        public bool showDebugInfo { get; set; }
        /// <summary> Serial number. </summary>
        public string SerialNumber { get; set; }

        public EXactHostedCheckoutSettings Clone()
        {
            return (EXactHostedCheckoutSettings)MemberwiseClone();
        }
    }
}
