namespace MelveVo.Plugin.Payments.EXactHostedCheckout.Domain
{
    /// <summary>
    /// Represents EXact Hosted Checkout payment processor transaction mode
    /// </summary>
    public enum TransactMode
    {
        /// <summary> Authorize </summary>
        Authorize = 1,

        /// <summary> Authorize and capture </summary>
        AuthorizeAndCapture = 2
    }
}
