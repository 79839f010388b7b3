/*
 * Carries a list of warning texts for a view; the list starts empty.
 */
using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.EXactHostedCheckout.Models
{
    /// <summary>
    /// Represents the errors model.
    /// </summary>
    public record ErrorMessageModel : BaseNopModel
    {
        #region Ctor

        public ErrorMessageModel()
        {
            // Created here so callers can add warnings without a null check.
            Warnings = new List<string>();
        }

        #endregion

        #region Properties

        public IList<string> Warnings { get; set; }

        #endregion
    }
}
