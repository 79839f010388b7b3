namespace MelveVo.Plugin.Payments.EXactHostedCheckout.Domain
{
    /// <summary>
    /// Represents when an order is created: before or after the payment is made
    /// </summary>
    public enum CreateOrderMode
    {
        /// <summary> Create an order before payment </summary>
        BeforePayment = 1,

        /// <summary> Create an order after payment </summary>
        AfterPayment = 2
    }
}
