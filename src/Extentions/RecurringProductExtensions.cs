using System;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.EXactHostedCheckout.Extentions
{
    /// <summary>
    /// Represents the subscription dates and cycle info of recurring products
    /// </summary>
    public static class RecurringProductExtensions
    {
        private const string DATE_FORMAT = "yyyy-MM-dd";

        /// <summary>
        /// Gets the subscription start date: today
        /// </summary>
        public static string GetStartDate()
        {
            return DateTime.UtcNow.ToString(DATE_FORMAT);
        }

        /// <summary>
        /// Gets the subscription end date: one cycle from today
        /// </summary>
        public static string GetEndDate(RecurringProductCyclePeriod cyclePeriod, int cycleLength)
        {
            var today = DateTime.UtcNow;
            // Any period other than Days, Weeks or Months, including undefined values, counts as
            // years. AddMonths clamps, so a 31st plus one month gives the last day of a shorter
            // month.
            var endDate = cyclePeriod switch
            {
                RecurringProductCyclePeriod.Days => today.AddDays(cycleLength),
                RecurringProductCyclePeriod.Weeks => today.AddDays(cycleLength * 7),
                RecurringProductCyclePeriod.Months => today.AddMonths(cycleLength),
                _ => today.AddYears(cycleLength)
            };

            return endDate.ToString(DATE_FORMAT);
        }

        /// <summary>
        /// Gets the recurring cycle info of the order's recurring products
        /// </summary>
        /// <returns>Error (empty when the products share one cycle), cycle length, cycle period, total cycles</returns>
        public static async Task<(string error, int cycleLength, RecurringProductCyclePeriod cyclePeriod, int totalCycles)> GetRecurringCycleInfoAsync(this Order order)
        {
            var orderService = EngineContext.Current.Resolve<IOrderService>();
            var productService = EngineContext.Current.Resolve<IProductService>();

            var items = await orderService.GetOrderItemsAsync(order.Id);
            // Non-recurring items are dropped here, so they never cause a schedule conflict.
            var products = (await productService.GetProductsByIdsAsync(items.Select(o => o.ProductId).ToArray())).Where(p => p.IsRecurring).ToList();

            // Throws InvalidOperationException when none of the order's products is recurring, so
            // pass only orders that hold a recurring item.
            var first = products.First();
            // Every recurring product must match the first on length, period and total cycles. One
            // mismatch rejects the whole order and returns zero and default values.
            if (products.Any(p => p.RecurringCycleLength != first.RecurringCycleLength || p.RecurringCyclePeriod != first.RecurringCyclePeriod || p.RecurringTotalCycles != first.RecurringTotalCycles))
                return ("Your cart has auto-ship (recurring) items with conflicting shipment schedules. Only one auto-ship schedule is allowed per order.", 0, default, 0);

            return (string.Empty, first.RecurringCycleLength, first.RecurringCyclePeriod, first.RecurringTotalCycles);
        }
    }
}
