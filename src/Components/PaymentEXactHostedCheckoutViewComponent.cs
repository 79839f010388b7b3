using MelveVo.Plugin.Payments.EXactHostedCheckout.Domain;
using MelveVo.Plugin.Payments.EXactHostedCheckout.Models;
using Microsoft.AspNetCore.Mvc;

namespace MelveVo.Plugin.Payments.EXactHostedCheckout.Components
{
    /// <summary>
    /// Represents the view component to display payment info in public store
    /// </summary>
    [ViewComponent(Name = EXactHostedCheckoutDefaults.VIEW_COMPONENT_NAME)]
    public class PaymentEXactHostedCheckoutViewComponent : ViewComponent
    {
        private readonly EXactHostedCheckoutSettings _eXactHostedCheckoutSettings;

        public PaymentEXactHostedCheckoutViewComponent(EXactHostedCheckoutSettings eXactHostedCheckoutSettings)
        {
            _eXactHostedCheckoutSettings = eXactHostedCheckoutSettings;
        }

        public IViewComponentResult Invoke()
        {
            var model = new PaymentInfoModel();

            //after payment, the order is placed on return from the hosted page the cart is posted to
            if (_eXactHostedCheckoutSettings.CreateOrderMode == CreateOrderMode.AfterPayment)
                model.CheckOutUrl = Url.RouteUrl(EXactHostedCheckoutDefaults.RedirectToEXactHostedCheckoutRoute);

            return View("~/Plugins/Payments.EXactHostedCheckout/Views/PaymentInfo.cshtml", model);
        }
    }
}
