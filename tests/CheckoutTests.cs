/*
 * Drives the customer checkout with the plugin as payment method through a test shop: the payment
 * step, the form sent to the hosted page, order placement in both CreateOrderMode values and the
 * receipt handler's success and failure paths. In AfterPayment mode the form carries a new invoice
 * GUID, and the order is placed only when a valid receipt comes back. In BeforePayment mode
 * Confirm first places a pending order, and the form uses its OrderGuid. AssertSigned recomputes
 * the form's fingerprint, and the tests pass the form to shop.PayAsync, with an optional edit of
 * its fields, to check the receipt response.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Payments.EXactHostedCheckout.Domain;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Payments;
using Nop.Services.Security;

namespace Tests
{
    public class CheckoutTests
    {
        /// <summary>
        /// Markup of the warning block the shop shows for a failed receipt.
        /// </summary>
        private const string Warning = "class=\"warning\"";

        /// <summary>
        /// The gateway's check of the form: x_fp_hash signs x_login^x_fp_sequence^x_fp_timestamp^x_amount^ with the transaction key
        /// </summary>
        private static void AssertSigned(List<KeyValuePair<string, string>> fields)
        {
            string Field(string name) => Shop.Field(fields, name);
            // The trailing caret is part of the signed text; for example, login P, sequence 5,
            // timestamp 17 and amount 99.05 give "P^5^17^99.05^".
            var fingerprint = $"{Field("x_login")}^{Field("x_fp_sequence")}^{Field("x_fp_timestamp")}^{Field("x_amount")}^";
            // HMAC-MD5 keyed with "transaction-key" as lower-case hex, so the key ConfigureAsync
            // stores by default must be that text.
            Assert.Equal(Convert.ToHexStringLower(HMACMD5.HashData(Encoding.UTF8.GetBytes("transaction-key"), Encoding.UTF8.GetBytes(fingerprint))), Field("x_fp_hash"));
        }

        [Fact]
        public async Task PaymentStep_ShowsDescriptionFixedOrPercentageFeeAndTheLinkToTheHostedPage()
        {
            using var shop = new Shop();
            await shop.ConfigureAsync(s => s.AdditionalFee = 1.50m);

            var page = await shop.Browser.GetStringAsync("/Checkout/Payment");
            Assert.Contains("Pay by credit card on the First Data e4 hosted checkout page", page);
            // A fixed fee is shown as configured, with two decimals.
            Assert.Contains("<p id=\"fee\">1.50</p>", page);
            Assert.Contains("<p id=\"type\">Standard</p>", page);
            Assert.Contains("href=\"/Plugin.Payments.EXactHostedCheckout/redirect\"", page);

            //10% of 94.05 (products with tax) + 5.00 shipping
            await shop.ConfigureAsync(s => (s.AdditionalFee, s.AdditionalFeePercentage) = (10, true));
            // 10% of 99.05 is 9.905, displayed as 9.90.
            Assert.Contains("<p id=\"fee\">9.90</p>", await shop.Browser.GetStringAsync("/Checkout/Payment"));
        }

        [Fact]
        public async Task PaymentStep_BeforePayment_IsARedirectionThatMaySkipPaymentInfo()
        {
            using var shop = new Shop();
            await shop.ConfigureAsync(s => (s.CreateOrderMode, s.SkipPaymentInfo) = (CreateOrderMode.BeforePayment, true));

            var page = await shop.Browser.GetStringAsync("/Checkout/Payment");

            // BeforePayment makes the method a redirection type, and with SkipPaymentInfo the page
            // has no exact-checkout element.
            Assert.Contains("<p id=\"type\">Redirection</p>", page);
            Assert.DoesNotContain("exact-checkout", page);
        }

        [Fact]
        public async Task Redirect_AfterPayment_PostsTheCartToTheHostedPage_WithInvariantAmountsOnADecimalCommaServer()
        {
            // German culture writes decimals with a comma, so the "103.05" style checks prove that
            // amounts are sent with a dot whatever the server culture.
            using var shop = new Shop("de-DE");
            await shop.ConfigureAsync(s => s.AdditionalFee = 1.50m);
            // Adds a 2.50 checkout attribute, which becomes line item 3.
            shop.SelectCheckoutAttribute("Gift wrapping", "Yes", 2.50m);
            await shop.Browser.GetAsync("/Checkout/Payment");

            var form = await shop.RedirectFormAsync();

            Assert.Contains("action=\"https://api.globalgatewaye4.firstdata.com/transaction/v14\"", form);
            var fields = Shop.Fields(form);
            string Field(string name) => Shop.Field(fields, name);
            Assert.Equal(Shop.GatewaySetting("PaymentPageID"), Field("x_login"));
            // No order exists yet in AfterPayment, so the invoice number is only a fresh GUID.
            Assert.True(Guid.TryParse(Field("x_invoice_num"), out _));
            // 94.05 products with tax + 5.00 shipping + 2.50 attribute + 1.50 fee = 103.05.
            Assert.Equal("103.05", Field("x_amount"));
            AssertSigned(fields);
            // Products excluding tax are 2 × 20.00 + 45.50 = 85.50, and adding the 8.55 tax gives
            // 94.05.
            Assert.Equal(("AUTH_CAPTURE", "FALSE", "8.55", "5.00"), (Field("x_type"), Field("x_recurring_billing"), Field("x_tax"), Field("x_freight")));
            // Each line item joins number, name, description, quantity, unit price and tax suffix
            // with "<|>"; the attribute and fee lines carry the resource keys as sent.
            Assert.Equal(new[] { "1<|>Blue shirt<|>Blue shirt<|>2<|>20.00<|> (Excl. Tax)", "2<|>Black jeans<|>Black jeans<|>1<|>45.50<|> (Excl. Tax)", "3<|>ZENDATRA.EXact.Attribute<|>ZENDATRA.EXact.Attribute<|>1<|>2.50<|> (Excl. Tax)",
                "4<|>ZENDATRA.EXact.PaymentMethodFee<|>ZENDATRA.EXact.PaymentMethodFee<|>1<|>1.50<|> (Excl. Tax)" },
                fields.Where(f => f.Key == "x_line_item").Select(f => f.Value));
            // Billing fields use the x_ prefix and shipping fields X_Ship_To_; billing is John and
            // shipping is Jane.
            Assert.Equal(("John", "New York", "Jane", "United States"), (Field("x_first_name"), Field("x_state"), Field("X_Ship_To_First_Name"), Field("X_Ship_To_Country")));
            // The relay URL is built from the request's host, here localhost.
            Assert.Equal("http://localhost/Plugin.Payments.EXactHostedCheckout/receipt-handler", Field("x_relay_url"));
        }

        [Fact]
        public async Task Confirm_BeforePayment_PlacesTheOrderAndPostsTheSameFormForIt_AgainOnRePost_WithInvariantAmountsOnADecimalCommaServer()
        {
            using var shop = new Shop("de-DE");
            await shop.ConfigureAsync(s => (s.CreateOrderMode, s.AdditionalFee) = (CreateOrderMode.BeforePayment, 1.50m));
            shop.SelectCheckoutAttribute("Gift wrapping", "Yes", 2.50m);
            await shop.Browser.GetAsync("/Checkout/Payment");

            var form = await (await shop.Browser.PostAsync("/Checkout/Confirm", null)).Content.ReadAsStringAsync();

            var fields = Shop.Fields(form);
            // In BeforePayment the invoice number is the placed order's OrderGuid, which the
            // receipt later uses to find the order.
            Assert.Equal(shop.Order.OrderGuid.ToString(), Shop.Field(fields, "x_invoice_num"));
            Assert.Equal(("103.05", PaymentStatus.Pending), (Shop.Field(fields, "x_amount"), shop.Order.PaymentStatus));
            AssertSigned(fields);
            // Skip(2) drops the two product lines; this form names the attribute by its
            // description and uses " [excl tax]" as the suffix.
            Assert.Equal(new[] { "3<|>Gift wrapping - Yes<|>Gift wrapping - Yes<|>1<|>2.50<|> [excl tax]", "4<|>ZENDATRA.EXact.PaymentMethodFee<|>ZENDATRA.EXact.PaymentMethodFee<|>1<|>1.50<|> [excl tax]" },
                fields.Where(f => f.Key == "x_line_item").Skip(2).Select(f => f.Value));
            // Placing the order empties the cart.
            Assert.Empty(shop.Data.Cart);
            var again = Shop.Fields(await (await shop.Browser.PostAsync($"/Checkout/RePostPayment/{shop.Order.Id}", null)).Content.ReadAsStringAsync());
            // RePostPayment rebuilds the same form for the existing order; only the timestamp and
            // the hash that covers it may differ.
            Assert.Equal(fields.Where(f => f.Key != "x_fp_timestamp" && f.Key != "x_fp_hash"), again.Where(f => f.Key != "x_fp_timestamp" && f.Key != "x_fp_hash"));
        }

        [Fact]
        public async Task Receipt_AfterPayment_PlacesTheOrderPaidWithNoteCardAndTransaction_AndNoOtherOrderWhenFollowedAgain()
        {
            using var shop = new Shop();
            await shop.ConfigureAsync();
            var form = await shop.RedirectFormAsync();
            // Copy of the cart taken before payment, used to refill it below.
            var cart = shop.Data.Cart.ToList();

            var response = await shop.PayAsync(form);

            var order = shop.Order;
            Assert.Equal($"/checkout/completed/{order.Id}", response.Headers.Location.ToString());
            Assert.Equal(Guid.Parse(Shop.Field(Shop.Fields(form), "x_invoice_num")), order.OrderGuid);
            // 99.05 is products with tax plus shipping; this test has no fee or attribute.
            Assert.Equal((PaymentStatus.Paid, 99.05m), (order.PaymentStatus, order.OrderTotal));
            Assert.NotNull(order.CaptureTransactionId);
            Assert.Contains($"TransactionID: {order.CaptureTransactionId}", shop.Data.OrderNotes.Single().Note);
            // The stored card number is encrypted and masked down to its last four digits.
            Assert.Equal("############1111", shop.Services.GetRequiredService<IEncryptionService>().DecryptText(order.CardNumber));
            Assert.Empty(shop.Data.Cart);

            //the same cart again, and the same receipt: the payment was for the first order only
            shop.Data.Cart.AddRange(cart);
            // Replays the very same receipt URL; since its order is already placed, the handler
            // redirects home and creates no second order.
            var again = await shop.Browser.GetAsync(response.RequestMessage.RequestUri);
            Assert.Equal("/Home/Index", again.Headers.Location.ToString());
            Assert.Single(shop.Data.Orders);
        }

        [Fact]
        public async Task Receipt_BeforePayment_AuthorizeOnly_FindsTheOrderAndMarksItAuthorized()
        {
            using var shop = new Shop();
            await shop.ConfigureAsync(s => (s.CreateOrderMode, s.TransactMode) = (CreateOrderMode.BeforePayment, TransactMode.Authorize));
            await shop.Browser.GetAsync("/Checkout/Payment");
            var form = await (await shop.Browser.PostAsync("/Checkout/Confirm", null)).Content.ReadAsStringAsync();
            // Authorize mode sends AUTH_ONLY where AuthorizeAndCapture sends AUTH_CAPTURE.
            Assert.Equal("AUTH_ONLY", Shop.Field(Shop.Fields(form), "x_type"));

            var response = await shop.PayAsync(form);

            Assert.Equal($"/checkout/completed/{shop.Order.Id}", response.Headers.Location.ToString());
            Assert.Equal(PaymentStatus.Authorized, shop.Order.PaymentStatus);
            Assert.NotNull(shop.Order.AuthorizationTransactionId);

            var again = await shop.Browser.GetAsync(response.RequestMessage.RequestUri);
            Assert.Equal("/Home/Index", again.Headers.Location.ToString());
            Assert.Equal(HttpStatusCode.OK, (await shop.Browser.GetAsync(again.Headers.Location)).StatusCode);
            // The replayed receipt adds no second order note.
            Assert.Single(shop.Data.OrderNotes);
        }

        [Fact]
        public async Task Receipt_AfterPayment_RejectsATamperedHashOrADeclinedPayment_AndPlacesNoOrder()
        {
            using var shop = new Shop();
            await shop.ConfigureAsync();
            var form = await shop.RedirectFormAsync();

            // A random invoice with a made-up x_MD5_hash fails verification.
            var tampered = await shop.Browser.GetStringAsync(
                $"/Plugin.Payments.EXactHostedCheckout/receipt-handler?x_response_code=1&x_response_reason_code=1&x_response_reason_text=ok&x_trans_id=1&x_invoice_num={Guid.NewGuid()}&x_amount=99.05&x_MD5_hash=0123");
            Assert.Contains("The payment response could not be verified.", tampered);

            // An unknown x_login gets response code 2 back, which the handler reports as not
            // approved.
            var declined = await shop.PayAsync(form, fields => fields[fields.FindIndex(f => f.Key == "x_login")] = KeyValuePair.Create("x_login", "UNKNOWN"));
            Assert.Contains("The payment was not approved (response code 2).", await declined.Content.ReadAsStringAsync());

            // With no query fields at all, the handler reports missing fields.
            Assert.Contains("The payment response is missing required fields.", await shop.Browser.GetStringAsync("/Plugin.Payments.EXactHostedCheckout/receipt-handler"));
            Assert.Empty(shop.Data.Orders);
            // Failed receipts leave the cart in place for another try.
            Assert.NotEmpty(shop.Data.Cart);
        }

        [Fact]
        public async Task Receipt_BeforePayment_RejectsAnotherAmountOrAnUnknownOrder_AndLeavesTheOrderPending()
        {
            using var shop = new Shop();
            await shop.ConfigureAsync(s => s.CreateOrderMode = CreateOrderMode.BeforePayment);
            await shop.Browser.GetAsync("/Checkout/Payment");
            var form = await (await shop.Browser.PostAsync("/Checkout/Confirm", null)).Content.ReadAsStringAsync();

            // Paying 1.00 against the 99.05 order total is rejected.
            var otherAmount = await shop.PayAsync(form, fields => fields[fields.FindIndex(f => f.Key == "x_amount")] = KeyValuePair.Create("x_amount", "1.00"));
            Assert.Contains("The order total 99.05 differs from the amount paid 1.00.", await otherAmount.Content.ReadAsStringAsync());

            var unknown = Guid.NewGuid().ToString();
            // A well-formed invoice GUID that matches no order is rejected.
            var unknownOrder = await shop.PayAsync(form, fields => fields[fields.FindIndex(f => f.Key == "x_invoice_num")] = KeyValuePair.Create("x_invoice_num", unknown));
            Assert.Contains($"No order found for invoice number {unknown}.", await unknownOrder.Content.ReadAsStringAsync());

            // Neither failure changes the pending order or sets a transaction ID.
            Assert.Equal(PaymentStatus.Pending, shop.Order.PaymentStatus);
            Assert.Null(shop.Order.AuthorizationTransactionId);
            Assert.Contains(Warning, await unknownOrder.Content.ReadAsStringAsync());
        }
    }
}
