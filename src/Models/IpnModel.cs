using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.EXactHostedCheckout.Models
{
    /// <summary>
    /// Represents the IPN model.
    /// </summary>
    public record IpnModel : BaseNopModel
    {
    }
}
