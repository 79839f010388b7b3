/*
 * Drives the plugin's admin order actions end to end. Each test builds a fresh Shop, places an
 * order through the gateway with CheckoutAsync, posts to an admin order URL, then checks the
 * order's payment fields and the returned page. The assertions read the order object that was
 * fetched before the post, so they depend on the admin action updating that same instance.
 */
using MelveVo.Plugin.Payments.EXactHostedCheckout.Domain;
using Nop.Core.Domain.Payments;

namespace Tests
{
    public class OrderTests
    {
        [Fact]
        public async Task Capture_OfAnAuthorizedOrder_MarksItPaid()
        {
            using var shop = new Shop();
            var order = await shop.CheckoutAsync();

            // Posting with a null body sends no form fields; the page is kept so the test can
            // check that no error markup came back.
            var page = await (await shop.Browser.PostAsync($"/Admin/Order/Capture/{order.Id}", null)).Content.ReadAsStringAsync();

            Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
            Assert.NotNull(order.CaptureTransactionId);
            // The capture must get its own transaction id rather than reuse the authorization's.
            Assert.NotEqual(order.AuthorizationTransactionId, order.CaptureTransactionId);
            Assert.DoesNotContain("class=\"error\"", page);
        }

        [Fact]
        public async Task Refund_PartialThenTheRest_RefundsTheOrder_AndTooLargeAnAmountIsRefused()
        {
            using var shop = new Shop();
            // AuthorizeAndCapture leaves the order paid at checkout, so refunds can start at once.
            var order = await shop.CheckoutAsync(TransactMode.AuthorizeAndCapture);
            Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);

            await shop.Browser.PostAsync($"/Admin/Order/Refund/{order.Id}", new FormUrlEncodedContent(new Dictionary<string, string> { ["amount"] = "10" }));
            Assert.Equal((PaymentStatus.PartiallyRefunded, 10m), (order.PaymentStatus, order.RefundedAmount));

            // With 10 already refunded, 100 is more than the 89.05 still left of the 99.05 total;
            // the refusal must leave both status and refunded amount as they were.
            var tooLarge = await shop.Browser.PostAsync($"/Admin/Order/Refund/{order.Id}", new FormUrlEncodedContent(new Dictionary<string, string> { ["amount"] = "100" }));
            Assert.Contains("Invalid Refund/Completion Amount", await tooLarge.Content.ReadAsStringAsync());
            Assert.Equal((PaymentStatus.PartiallyRefunded, 10m), (order.PaymentStatus, order.RefundedAmount));

            // 10 plus 89.05 reaches the whole 99.05, so the status moves from partially refunded
            // to refunded.
            await shop.Browser.PostAsync($"/Admin/Order/Refund/{order.Id}", new FormUrlEncodedContent(new Dictionary<string, string> { ["amount"] = "89.05" }));
            Assert.Equal((PaymentStatus.Refunded, 99.05m), (order.PaymentStatus, order.RefundedAmount));
        }

        [Fact]
        public async Task Void_OfAnAuthorizedOrder_VoidsIt_AndAnUnknownTagIsRefused()
        {
            using var shop = new Shop();
            var order = await shop.CheckoutAsync();

            // A refund of an order that is only authorized is refused by the gateway, and the
            // order must stay authorized.
            var unknownTag = await shop.Browser.PostAsync($"/Admin/Order/Refund/{order.Id}", null);
            Assert.Contains("Invalid Transaction Tag", await unknownTag.Content.ReadAsStringAsync());
            Assert.Equal(PaymentStatus.Authorized, order.PaymentStatus);

            await shop.Browser.PostAsync($"/Admin/Order/Void/{order.Id}", null);
            Assert.Equal(PaymentStatus.Voided, order.PaymentStatus);
        }

        [Fact]
        public async Task Capture_WithAWrongPassword_ComesBackAsAnErrorAndChangesNothing()
        {
            using var shop = new Shop();
            var order = await shop.CheckoutAsync();
            // Reconfiguring after checkout changes only the password that the later capture sends.
            await shop.ConfigureAsync(s => s.Password = "wrong");

            var page = await (await shop.Browser.PostAsync($"/Admin/Order/Capture/{order.Id}", null)).Content.ReadAsStringAsync();

            Assert.Contains("Bad or missing credentials", page);
            Assert.Equal(PaymentStatus.Authorized, order.PaymentStatus);
            Assert.Null(order.CaptureTransactionId);
        }

        [Fact]
        public async Task RecurringPayments_AreNotSupported()
        {
            using var shop = new Shop();
            var order = await shop.CheckoutAsync();

            Assert.Contains("Recurring payment not supported", await (await shop.Browser.PostAsync($"/Admin/Order/RecurringPayment/{order.Id}", null)).Content.ReadAsStringAsync());
            // The cancel query string covers cancelling a recurring payment as well as processing
            // one.
            Assert.Contains("Recurring payment not supported", await (await shop.Browser.PostAsync($"/Admin/Order/RecurringPayment/{order.Id}?cancel=true", null)).Content.ReadAsStringAsync());
        }
    }
}
