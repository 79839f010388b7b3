/*
 * Hosts the example store in memory for the tests and plays the shopper's browser against it and
 * against a gateway app that is started once and shared by every Shop. A test creates a Shop and
 * then calls CheckoutAsync. That call uses ConfigureAsync to copy the gateway's credentials into
 * the plugin settings, fetches the redirect form, posts its fields to the gateway with PayAsync
 * and follows the gateway's redirect back to the store. Order and Data then read the store's data
 * from the host's services. The culture is set process-wide and the gateway is shared, so test
 * parallelization is turned off for the assembly.
 */
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Payments.EXactHostedCheckout;
using MelveVo.Plugin.Payments.EXactHostedCheckout.Domain;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.StandIn;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The example host, fresh for each test, with the gateway stand-in started once for all
    /// </summary>
    public class Shop : WebApplicationFactory<Program>
    {
        public static readonly WebApplication Gateway = StartGateway();

        private static WebApplication StartGateway()
        {
            // Port 0 lets the system pick a free port; the address actually bound is read back
            // from Urls after the start.
            var gateway = ExactGateway.Gateway.Build(new[] { "--urls=http://127.0.0.1:0" });
            // A static initializer can't await, so the start is waited on synchronously.
            gateway.StartAsync().GetAwaiter().GetResult();
            return gateway;
        }

        public static string GatewaySetting(string name) => Gateway.Configuration[$"Gateway:{name}"];

        /// <param name="culture">The server's culture, e.g. one with a decimal comma; else the machine's</param>
        public Shop(string culture = null)
        {
            // Sets the default culture for all new threads, so it outlives this Shop; passing null
            // restores the machine's culture.
            CultureInfo.DefaultThreadCurrentCulture = culture == null ? null : new CultureInfo(culture);
            // Redirects are not followed, so tests can assert on the Redirect status and Location
            // that the store and gateway return.
            Browser = CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        }

        /// <summary>
        /// Points the plugin at the running gateway's bound address.
        /// </summary>
        protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseSetting("ExactGateway:Url", Gateway.Urls.First());

        public HttpClient Browser { get; }

        public NopData Data => Services.GetRequiredService<NopData>();

        /// <summary>
        /// Single throws unless the store holds exactly one order, which a fresh Shop after one
        /// checkout gives.
        /// </summary>
        public Order Order => Data.Orders.Single();

        public SettingService Settings => Services.GetRequiredService<SettingService>();

        /// <summary>
        /// Gives the plugin the gateway's credentials, then the test's changes, for all stores
        /// </summary>
        public async Task ConfigureAsync(Action<EXactHostedCheckoutSettings> change = null)
        {
            var settings = await Settings.LoadSettingAsync<EXactHostedCheckoutSettings>();
            settings.PaymentPageID = GatewaySetting("PaymentPageID");
            settings.GatewayID = GatewaySetting("ExactID");
            settings.Password = GatewaySetting("Password");
            settings.ResponseKey = GatewaySetting("ResponseKey");
            settings.TransactionKey = "transaction-key";
            // The change runs after the gateway values are set, so a test can override any of
            // them, as with a wrong password.
            change?.Invoke(settings);
            await Settings.SaveSettingAsync(settings);
        }

        /// <summary>
        /// The shopper picks a checkout attribute value that costs the price
        /// </summary>
        public void SelectCheckoutAttribute(string name, string value, decimal price)
        {
            var attribute = Data.Add(Data.CheckoutAttributes, new CheckoutAttribute { Name = name });
            var attributeValue = Data.Add(Data.CheckoutAttributeValues, new CheckoutAttributeValue { CheckoutAttributeId = attribute.Id, Name = value, PriceAdjustment = price });
            // Stores the selection as checkout-attributes XML for the first customer and store,
            // referring to the ids just added.
            Data.GenericAttributes[(Data.Customers[0].Id, NopCustomerDefaults.CheckoutAttributes, Data.Stores[0].Id)] =
                $"<Attributes><CheckoutAttribute ID=\"{attribute.Id}\"><CheckoutAttributeValue><Value>{attributeValue.Id}</Value></CheckoutAttributeValue></CheckoutAttribute></Attributes>";
        }

        /// <summary>
        /// Matches only attributes written as name then value separated by one space. The list
        /// keeps order and duplicates, so a change callback can edit, add or drop fields before
        /// posting.
        /// </summary>
        public static List<KeyValuePair<string, string>> Fields(string html) => Regex.Matches(html, "name=\"([^\"]*)\" value=\"([^\"]*)\"")
            .Select(m => KeyValuePair.Create(WebUtility.HtmlDecode(m.Groups[1].Value), WebUtility.HtmlDecode(m.Groups[2].Value))).ToList();

        /// <summary>
        /// Throws if the field is absent or appears more than once.
        /// </summary>
        public static string Field(List<KeyValuePair<string, string>> fields, string name) => fields.Single(f => f.Key == name).Value;

        /// <summary>
        /// The browser's part: posts the hosted checkout form to the gateway and follows it back to the store
        /// </summary>
        public async Task<HttpResponseMessage> PayAsync(string formHtml, Action<List<KeyValuePair<string, string>>> change = null)
        {
            var fields = Fields(formHtml);
            change?.Invoke(fields);
            // Only the action's path and query are used; the host comes from the gateway's bound
            // address.
            var action = new Uri(WebUtility.HtmlDecode(Regex.Match(formHtml, "action=\"([^\"]*)\"").Groups[1].Value));
            using var gateway = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(Gateway.Urls.First()) };
            var answer = await gateway.PostAsync(action.PathAndQuery, new FormUrlEncodedContent(fields));
            // The gateway must answer with a redirect, and its Location is then requested through
            // the store's client.
            Assert.Equal(HttpStatusCode.Redirect, answer.StatusCode);
            return await Browser.GetAsync(answer.Headers.Location);
        }

        public async Task<string> RedirectFormAsync() => await Browser.GetStringAsync("/Plugin.Payments.EXactHostedCheckout/redirect");

        /// <summary>
        /// Create-after-payment checkout through the gateway: the placed order, authorized or paid by the mode
        /// </summary>
        public async Task<Order> CheckoutAsync(TransactMode transactMode = TransactMode.Authorize)
        {
            await ConfigureAsync(s => s.TransactMode = transactMode);
            var response = await PayAsync(await RedirectFormAsync());
            // The store must answer the return from the gateway with a redirect too, after which
            // the order exists.
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            return Order;
        }
    }
}
