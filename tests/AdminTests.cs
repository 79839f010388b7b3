/*
 * Exercises the payment plugin's admin side over HTTP against a test shop: install and uninstall,
 * the configure page and its save, permission checks and the debug log download. Each test builds
 * its own Shop, usually stores plugin settings through ConfigureAsync, then drives the admin
 * routes with shop.Browser and checks the results in shop.Data or through shop.Settings. Form
 * builds url-encoded bodies from name/value pairs, and Encrypt puts the credentials into the
 * encrypted form that the configure page is expected to mask and the save is expected to keep.
 */
using System.Net;
using MelveVo.Plugin.Payments.EXactHostedCheckout;
using MelveVo.Plugin.Payments.EXactHostedCheckout.Domain;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Payments;
using Nop.Services.Security;

namespace Tests
{
    public class AdminTests
    {
        /// <summary>
        /// Admin route of the configure action; the configure tests GET or POST here.
        /// </summary>
        private const string Configure = "/Admin/EXactHostedCheckout/Configure";
        /// <summary>
        /// Passed to the plugin install and uninstall routes and expected among the active payment
        /// method names.
        /// </summary>
        private const string SystemName = "Payments.EXactHostedCheckout";

        /// <summary>
        /// Takes a sequence of pairs rather than a dictionary, so field order is kept and a name
        /// may repeat.
        /// </summary>
        private static FormUrlEncodedContent Form(params (string name, string value)[] fields) =>
            new(fields.Select(f => KeyValuePair.Create(f.name, f.value)));

        /// <summary>
        /// Sets EncryptCredentials and replaces all three secrets with encrypted text: the password
        /// from the plain value passed in, TransactionKey and ResponseKey from their current
        /// values. Run inside ConfigureAsync so the stored settings match an encrypted save.
        /// </summary>
        private static void Encrypt(EXactHostedCheckoutSettings settings, IEncryptionService encryption, string password)
        {
            settings.EncryptCredentials = true;
            settings.Password = encryption.EncryptText(password);
            settings.TransactionKey = encryption.EncryptText(settings.TransactionKey);
            settings.ResponseKey = encryption.EncryptText(settings.ResponseKey);
        }

        [Fact]
        public async Task Install_AddsResourcesDefaultSettingsAndActivatesTheMethod()
        {
            using var shop = new Shop();
            // Uninstalling first means the install starts without the plugin's resources and
            // settings, so the checks below prove that the install added them.
            await shop.Browser.PostAsync($"/Admin/Plugin/Uninstall?systemName={SystemName}", null);

            var response = await shop.Browser.PostAsync($"/Admin/Plugin/Install?systemName={SystemName}", null);

            // A successful install answers with a redirect, not a page.
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            Assert.Equal("Payment Page ID", shop.Data.Resources["Admin.MelveVo.Plugin.Payments.EXactHostedCheckout.PaymentPageID"]);
            // The response code text is a format string with a placeholder for the code.
            Assert.Contains("{0}", shop.Data.Resources["ZENDATRA.EXact.Response.Code"]);
            var settings = await shop.Settings.LoadSettingAsync<EXactHostedCheckoutSettings>();
            Assert.Equal(CreateOrderMode.AfterPayment, settings.CreateOrderMode);
            Assert.Equal(TransactMode.AuthorizeAndCapture, settings.TransactMode);
            Assert.Contains(SystemName, (await shop.Settings.LoadSettingAsync<PaymentSettings>()).ActivePaymentMethodSystemNames);
            Assert.Contains("Configure", await shop.Browser.GetStringAsync("/Admin/Plugin/List"));
        }

        [Fact]
        public async Task Uninstall_RemovesResourcesAndSettingsAndDeactivatesTheMethod()
        {
            using var shop = new Shop();

            await shop.Browser.PostAsync($"/Admin/Plugin/Uninstall?systemName={SystemName}", null);

            // Covers all three resource key prefixes the plugin uses; a leftover key under any of
            // them fails the test.
            Assert.DoesNotContain(shop.Data.Resources.Keys, k => k.StartsWith("ZENDATRA.EXact.") || k.Contains("EXactHostedCheckout") || k.StartsWith("Plugins.MelveVo."));
            // Setting keys are matched in lower case, as the settings class name prefix.
            Assert.DoesNotContain(shop.Data.Settings.Keys, k => k.key.StartsWith("exacthostedcheckoutsettings."));
            // Checked as empty, so after uninstall no payment method at all is active in this
            // shop.
            Assert.Empty((await shop.Settings.LoadSettingAsync<PaymentSettings>()).ActivePaymentMethodSystemNames);
        }

        [Fact]
        public async Task ConfigurePage_ShowsMaskedCredentialsStoreOverridesReceiptUrlAndLicenceNotice()
        {
            using var shop = new Shop();
            var encryption = shop.Services.GetRequiredService<IEncryptionService>();
            await shop.ConfigureAsync(s => Encrypt(s, encryption, "secret"));
            var settings = await shop.Settings.LoadSettingAsync<EXactHostedCheckoutSettings>();
            settings.PaymentPageID = "STORE-PAGE";
            // Saves only PaymentPageID for store 1 and leaves GatewayID shared; the two override
            // checkbox checks below tell these apart.
            await shop.Settings.SaveSettingAsync(settings, s => s.PaymentPageID, 1);
            // Switches the admin's store scope to store 1, so the page shows store values and
            // override checkboxes.
            await shop.Browser.PostAsync("/Admin/Setting/ChangeStoreScopeConfiguration", Form(("storeid", "1"), ("returnUrl", Configure)));

            var page = await shop.Browser.GetStringAsync(Configure);

            // The password field holds the mask, and neither the decrypted "secret" nor its
            // encryption reaches the page.
            Assert.Contains($"name=\"Password\" value=\"{EXactHostedCheckoutDefaults.EncryptMask}\"", page);
            Assert.DoesNotContain("secret", page);
            Assert.Contains("value=\"STORE-PAGE\"", page);
            Assert.Matches("checked=\"checked\" [^>]*id=\"PaymentPageID_OverrideForStore\"", page);
            Assert.DoesNotMatch("checked=\"checked\" [^>]*id=\"GatewayID_OverrideForStore\"", page);
            Assert.Contains("The plugin is not registered for this store.", page);
            Assert.Contains(">False<", page);
            // The receipt URL is read from the page's ReceiptLinkURL field rather than built by
            // the test.
            var receiptUrl = new Uri(Shop.Fields(page).Single(f => f.Key == "ReceiptLinkURL").Value);
            Assert.Equal("http://127.0.0.1:5080/plugin.payments.exacthostedcheckout/receipt-handler", receiptUrl.ToString());
            // Following it with no query string reaches the receipt handler, which reports missing
            // fields.
            Assert.Contains("The payment response is missing required fields.", await shop.Browser.GetStringAsync(receiptUrl.PathAndQuery));
        }

        [Fact]
        public async Task SaveConfigure_StoresEveryFieldEncryptedAndKeepsMaskedOnes()
        {
            using var shop = new Shop();
            var encryption = shop.Services.GetRequiredService<IEncryptionService>();
            await shop.ConfigureAsync(s => Encrypt(s, encryption, "kept"));

            // Password is posted as the mask, so the stored password must stay "kept";
            // SerialNumber is padded with spaces to check that it is trimmed; TransactModeId 1 and
            // CreateOrderModeId 1 must map to Authorize and BeforePayment.
            var page = await (await shop.Browser.PostAsync(Configure, Form(("PaymentPageID", "PAGE-2"), ("TransactionKey", "new-key"), ("ResponseKey", "new-response"),
                ("GatewayID", "GW-2"), ("Password", EXactHostedCheckoutDefaults.EncryptMask), ("TransactModeId", "1"), ("CreateOrderModeId", "1"), ("SkipPaymentInfo", "true"),
                ("AdditionalFee", "2.5"), ("AdditionalFeePercentage", "true"), ("showDebugInfo", "true"), ("SerialNumber", " SN-1 "), ("TestMode", "true"), ("UseSandbox", "true")))).Content.ReadAsStringAsync();

            Assert.Contains("The plugin has been saved.", page);
            Assert.Contains("The plugin is not registered for this store.", page);
            var saved = await shop.Settings.LoadSettingAsync<EXactHostedCheckoutSettings>();
            Assert.Equal(("PAGE-2", "GW-2", TransactMode.Authorize, CreateOrderMode.BeforePayment, 2.5m, "SN-1"),
                (saved.PaymentPageID, saved.GatewayID, saved.TransactMode, saved.CreateOrderMode, saved.AdditionalFee, saved.SerialNumber));
            Assert.True(saved.SkipPaymentInfo && saved.AdditionalFeePercentage && saved.showDebugInfo && saved.TestMode && saved.UseSandbox);
            // Newly posted keys are stored encrypted, not as posted, yet decrypt back to the
            // posted text.
            Assert.NotEqual("new-key", saved.TransactionKey);
            Assert.Equal("new-key", encryption.DecryptText(saved.TransactionKey));
            Assert.Equal("new-response", encryption.DecryptText(saved.ResponseKey));
            Assert.Equal("kept", encryption.DecryptText(saved.Password));
        }

        [Fact]
        public async Task SaveConfigure_InAStoreScope_StoresOverriddenFieldsForThatStoreOnly()
        {
            using var shop = new Shop();
            await shop.ConfigureAsync();
            await shop.Browser.PostAsync("/Admin/Setting/ChangeStoreScopeConfiguration", Form(("storeid", "1")));

            // Only PaymentPageID carries an override flag, so GatewayID must not be saved for the
            // store even though it is posted.
            await shop.Browser.PostAsync(Configure, Form(("PaymentPageID", "STORE-PAGE"), ("PaymentPageID_OverrideForStore", "true"), ("GatewayID", "STORE-GW"),
                ("TransactModeId", "2"), ("CreateOrderModeId", "2"), ("AdditionalFee", "0")));

            Assert.Equal("STORE-PAGE", (await shop.Settings.LoadSettingAsync<EXactHostedCheckoutSettings>(1)).PaymentPageID);
            var allStores = await shop.Settings.LoadSettingAsync<EXactHostedCheckoutSettings>();
            // The shared values stay those from Shop.GatewaySetting; GatewayID comes from its
            // "ExactID" entry.
            Assert.Equal((Shop.GatewaySetting("PaymentPageID"), Shop.GatewaySetting("ExactID")), (allStores.PaymentPageID, allStores.GatewayID));
            // Without an override flag, no store 1 entry for GatewayID is created.
            Assert.False(await shop.Settings.SettingExistsAsync(allStores, s => s.GatewayID, 1));
        }

        [Fact]
        public async Task Configure_RefusesWithoutPermission_AndShowsAnInvalidFormAgainUnsaved()
        {
            using var shop = new Shop();
            await shop.ConfigureAsync(s => s.AdditionalFee = 1);

            // A non-numeric fee fails model binding: the form comes back with status 200 and the
            // error, and nothing is saved, not even the valid PaymentPageID change.
            var invalid = await shop.Browser.PostAsync(Configure, Form(("AdditionalFee", "not a number"), ("PaymentPageID", "CHANGED")));
            Assert.Equal(HttpStatusCode.OK, invalid.StatusCode);
            Assert.Contains("The value 'not a number' is not valid for Additional fee.", WebUtility.HtmlDecode(await invalid.Content.ReadAsStringAsync()));
            Assert.Equal(Shop.GatewaySetting("PaymentPageID"), (await shop.Settings.LoadSettingAsync<EXactHostedCheckoutSettings>()).PaymentPageID);

            // With no permissions left, every plugin admin action, GET or POST, answers 403 as
            // AccessDeniedView does.
            shop.Data.Permissions.Clear();
            Assert.Equal(HttpStatusCode.Forbidden, (await shop.Browser.GetAsync(Configure)).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await shop.Browser.PostAsync(Configure, Form(("PaymentPageID", "CHANGED")))).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await shop.Browser.GetAsync("/Admin/EXactHostedCheckout/GetLogFile")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await shop.Browser.GetAsync("/Admin/EXactHostedCheckout/ClearLogFile")).StatusCode);
            // The refused POST saved nothing either.
            Assert.Equal(Shop.GatewaySetting("PaymentPageID"), (await shop.Settings.LoadSettingAsync<EXactHostedCheckoutSettings>()).PaymentPageID);
        }

        [Fact]
        public async Task DebugLog_IsDownloadedThenCleared()
        {
            using var shop = new Shop();
            // Debug info must be on for the receipt handler to write the request to the log.
            await shop.ConfigureAsync(s => s.showDebugInfo = true);
            // Clearing first keeps entries from earlier requests out of the downloaded log.
            await shop.Browser.GetAsync("/Admin/EXactHostedCheckout/ClearLogFile");
            // This request only needs to be logged; its own response is not checked.
            await shop.Browser.GetAsync("/Plugin.Payments.EXactHostedCheckout/receipt-handler?x_invoice_num=logged-invoice");

            var log = await shop.Browser.GetAsync("/Admin/EXactHostedCheckout/GetLogFile");
            Assert.Equal("text/plain", log.Content.Headers.ContentType.MediaType);
            // Each request field is logged as "name - value".
            Assert.Contains("x_invoice_num - logged-invoice", await log.Content.ReadAsStringAsync());

            // Once the log is cleared, GetLogFile also answers with a redirect to the log list
            // instead of a file, and that target page loads.
            foreach (var action in new[] { "ClearLogFile", "GetLogFile" })
            {
                var redirect = await shop.Browser.GetAsync($"/Admin/EXactHostedCheckout/{action}");
                Assert.Equal("/Admin/Log/List", redirect.Headers.Location.ToString());
                Assert.Equal(HttpStatusCode.OK, (await shop.Browser.GetAsync(redirect.Headers.Location)).StatusCode);
            }
        }
    }
}
