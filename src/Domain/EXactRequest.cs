/*
 * Holds the values of one e4 transaction API call as plain settable properties.
 */
namespace MelveVo.Plugin.Payments.EXactHostedCheckout
{
    /// <summary>
    /// Represents an e4 transaction API (v14) request
    /// </summary>
    public class EXactRequest
    {
        public string ExactID { get; set; }

        public string Password { get; set; }

        public bool UseSandbox { get; set; }

        public string Transaction_Type { get; set; }

        public string Transaction_Tag { get; set; }

        public string Authorization_Num { get; set; }

        public decimal DollarAmount { get; set; }
    }
}
