/*
 * Carries a checkout address, an HTML form string and warning texts for a view; only the warning
 * list starts non-null.
 */
using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.EXactHostedCheckout.Models
{
    /// <summary>
    /// Represent the payment info model.
    /// </summary>
    public record PaymentInfoModel : BaseNopModel
    {
        #region Ctor

        public PaymentInfoModel()
        {
            // Lets callers add warnings at once without a null check.
            Warnings = new List<string>();
        }

        #endregion

        #region Properties

        public string CheckOutUrl { get; set; }

        public IList<string> Warnings { get; set; }

        public string HTMLForm { get; set; }

        #endregion
    }
}
