/*
 * Admin-only controller that shows and saves the hosted checkout payment plugin's settings, and
 * downloads or clears the file kept by the logger built in the constructor. GET Configure loads
 * the settings for the active store scope and masks credentials when encryption is on. It also
 * records which fields have per-store overrides and queues a warning when the test data reports
 * expiry or no registration. POST Configure copies the form into the settings, encrypting
 * credentials that were changed, and saves each field with cache clearing deferred to one final
 * ClearCacheAsync. It then refreshes registration and re-renders through GET Configure. Every
 * action first requires the ManagePaymentMethods permission.
 */
using System.IO;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.EXactHostedCheckout.Domain;
using MelveVo.Plugin.Payments.EXactHostedCheckout.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Infrastructure;
using Nop.Services;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Payments.EXactHostedCheckout.Controllers
{
    /// <summary>
    /// The attributes limit routing to the admin area, but each action still checks
    /// ManagePaymentMethods itself and returns AccessDeniedView on failure.
    /// </summary>
    [AuthorizeAdmin]
    [Area(AreaNames.Admin)]
    public class EXactHostedCheckoutController : BasePluginController
    {
        #region Fields

        private readonly ISettingService _settingService;
        private readonly IPermissionService _permissionService;
        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private readonly IStoreContext _storeContext;
        private readonly IStoreService _storeService;
        private readonly IWebHelper _webHelper;
        /// <summary>
        /// Created here rather than injected. Its IsExpired, IsRegisted and StoreUrl values drive
        /// the warnings in CheckRegister and two fields of the view model.
        /// </summary>
        private readonly TestDataPlugin _testData;
        /// <summary>
        /// Read once from the injected settings at construction. A value saved by POST Configure
        /// affects only controller instances constructed afterwards, not the logger already built
        /// in this one.
        /// </summary>
        private bool showDebugInfo;
        private readonly ZENDATRALogger zendatraLogger;

        #endregion Fields

        #region Ctor

        public EXactHostedCheckoutController(ISettingService settingService,
            IPermissionService permissionService,
            ILocalizationService localizationService,
            INotificationService notificationService,
            IStoreContext storeContext,
            IStoreService storeService,
            IWebHelper webHelper,
            EXactHostedCheckoutSettings eXactHostedCheckoutSettings)
        {
            this._settingService = settingService;
            this._permissionService = permissionService;
            this._localizationService = localizationService;
            this._notificationService = notificationService;
            this._storeContext = storeContext;
            this._storeService = storeService;
            this._webHelper = webHelper;
            _testData = new TestDataPlugin();
            // Taken from the injected settings object, not from the store-scoped settings that
            // Configure loads, so the logger's debug flag may differ from the value shown on the
            // page.
            showDebugInfo = eXactHostedCheckoutSettings.showDebugInfo;
            zendatraLogger = new ZENDATRALogger(showDebugInfo);
        }

        #endregion Ctor

        #region Methods

        private void ErrorNotification(string message, bool persistForTheNextRequest = true)
        {
            _notificationService.ErrorNotification(message, persistForTheNextRequest);
        }

        private void SuccessNotification(string message, bool persistForTheNextRequest = true)
        {
            _notificationService.SuccessNotification(message, persistForTheNextRequest);
        }

        /// <summary>
        /// Builds the view path by concatenation, for example "Configure" gives
        /// "~/Plugins/Payments.EXactHostedCheckout/Views/Configure/Configure.cshtml".
        /// </summary>
        private string GetViewPath(string viewName)
        {
            return "~/Plugins/Payments.EXactHostedCheckout/Views/Configure/" + viewName + ".cshtml";
        }

        /// <summary>
        /// Queues at most one error. Expiry is checked first and wins over the registration check.
        /// A registered, unexpired state queues nothing. Messages persist for the next request by
        /// default.
        /// </summary>
        private async Task CheckRegister()
        {
            if (_testData.IsExpired)
            {
                string message = await _localizationService.GetResourceAsync("Plugins.MelveVo.NopPlugins.Express.StoreIsExpired");
                ErrorNotification(message);
            }
            else if (!_testData.IsRegisted)
            {
                string message = await _localizationService.GetResourceAsync("Plugins.MelveVo.NopPlugins.Express.NotRegist");
                ErrorNotification(message);
            }
        }

        #endregion Methods

        #region Configure

        public async Task<IActionResult> Configure()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
                return AccessDeniedView();

            // Runs on every GET, before any localized resource is looked up for the page.
            await InstallLocaleResources.UpdateAsync();

            // Scope 0 means settings shared by all stores. A positive scope selects one store,
            // whose trimmed Url then replaces the web helper's location as the base for the
            // receipt link.
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var EXactHostedCheckoutSettings = await _settingService.LoadSettingAsync<EXactHostedCheckoutSettings>(storeScope);
            var storeUrl = _webHelper.GetStoreLocation();

            if (storeScope > 0)
            {
                var store = await _storeService.GetStoreByIdAsync(storeScope);
                storeUrl = store.Url.Trim();
            }

            // ReceiptLinkURL joins the store URL and the receipt route and lowercases the whole
            // string. A mixed-case store URL is therefore lowercased too, for example "Shop.test/"
            // plus the route becomes "shop.test/" plus the lowercased route.
            var model = new ConfigurationModel()
            {
                ActiveStoreScopeConfiguration = storeScope,
                PaymentPageID = EXactHostedCheckoutSettings.PaymentPageID,
                TransactionKey = EXactHostedCheckoutSettings.TransactionKey,
                ResponseKey = EXactHostedCheckoutSettings.ResponseKey,
                TransactModeId = (int)EXactHostedCheckoutSettings.TransactMode,
                TransactModeValues = await EXactHostedCheckoutSettings.TransactMode.ToSelectListAsync(),
                UseSandbox = EXactHostedCheckoutSettings.UseSandbox,
                TestMode = EXactHostedCheckoutSettings.TestMode,
                GatewayID = EXactHostedCheckoutSettings.GatewayID,
                Password = EXactHostedCheckoutSettings.Password,
                AdditionalFee = EXactHostedCheckoutSettings.AdditionalFee,
                AdditionalFeePercentage = EXactHostedCheckoutSettings.AdditionalFeePercentage,
                CreateOrderModeId = (int)EXactHostedCheckoutSettings.CreateOrderMode,
                CreateOrderModeValues = await EXactHostedCheckoutSettings.CreateOrderMode.ToSelectListAsync(),
                SkipPaymentInfo = EXactHostedCheckoutSettings.SkipPaymentInfo,
                ReceiptLinkURL = string.Format("{0}{1}", storeUrl, EXactHostedCheckoutDefaults.ReceiptHandlerRoute).ToLower(),
                showDebugInfo = EXactHostedCheckoutSettings.showDebugInfo,
                SerialNumber = EXactHostedCheckoutSettings.SerialNumber,
                IsRegisted = _testData.IsRegisted,
                StoreUrl = _testData.StoreUrl
            };

            // Replaces the stored secrets with the mask so the stored values are not sent to the
            // page. POST Configure treats a returned mask as "unchanged".
            if (EXactHostedCheckoutSettings.EncryptCredentials)
            {
                model.TransactionKey = EXactHostedCheckoutDefaults.EncryptMask;
                model.ResponseKey = EXactHostedCheckoutDefaults.EncryptMask;
                model.Password = EXactHostedCheckoutDefaults.EncryptMask;
            }

            // Override flags only apply to a specific store. At scope 0 they keep the model's
            // default values.
            if (storeScope > 0)
            {
                model.PaymentPageID_OverrideForStore = await _settingService.SettingExistsAsync(EXactHostedCheckoutSettings, x => x.PaymentPageID, storeScope);
                model.TransactionKey_OverrideForStore = await _settingService.SettingExistsAsync(EXactHostedCheckoutSettings, x => x.TransactionKey, storeScope);
                model.ResponseKey_OverrideForStore = await _settingService.SettingExistsAsync(EXactHostedCheckoutSettings, x => x.ResponseKey, storeScope);
                model.TransactModeId_OverrideForStore = await _settingService.SettingExistsAsync(EXactHostedCheckoutSettings, x => x.TransactMode, storeScope);
                model.UseSandbox_OverrideForStore = await _settingService.SettingExistsAsync(EXactHostedCheckoutSettings, x => x.UseSandbox, storeScope);
                model.TestMode_OverrideForStore = await _settingService.SettingExistsAsync(EXactHostedCheckoutSettings, x => x.TestMode, storeScope);
                model.GatewayID_OverrideForStore = await _settingService.SettingExistsAsync(EXactHostedCheckoutSettings, x => x.GatewayID, storeScope);
                model.Password_OverrideForStore = await _settingService.SettingExistsAsync(EXactHostedCheckoutSettings, x => x.Password, storeScope);
                model.AdditionalFee_OverrideForStore = await _settingService.SettingExistsAsync(EXactHostedCheckoutSettings, x => x.AdditionalFee, storeScope);
                model.AdditionalFeePercentage_OverrideForStore = await _settingService.SettingExistsAsync(EXactHostedCheckoutSettings, x => x.AdditionalFeePercentage, storeScope);
                model.SkipPaymentInfo_OverrideForStore = await _settingService.SettingExistsAsync(EXactHostedCheckoutSettings, x => x.SkipPaymentInfo, storeScope);
                model.CreateOrderModeId_OverrideForStore = await _settingService.SettingExistsAsync(EXactHostedCheckoutSettings, x => x.CreateOrderMode, storeScope);
            }

            // Runs after the model is built, so any warning is queued alongside the rendered view.
            await CheckRegister();
            return View(GetViewPath("Configure"), model);
        }

        [HttpPost]
        public async Task<IActionResult> Configure(ConfigurationModel model)
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
                return AccessDeniedView();

            // An invalid post re-renders from the stored settings, so the submitted values are not
            // shown again.
            if (!ModelState.IsValid)
                return await Configure();

            int storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var EXactHostedCheckoutSettings = await _settingService.LoadSettingAsync<EXactHostedCheckoutSettings>(storeScope);
            var storeUrl = _webHelper.GetStoreLocation();



            if (storeScope > 0)
            {
                var store = await _storeService.GetStoreByIdAsync(storeScope);
                storeUrl = store.Url.Trim();
            }

            // save settings
            EXactHostedCheckoutSettings.PaymentPageID = model.PaymentPageID;
            EXactHostedCheckoutSettings.TransactMode = (TransactMode)model.TransactModeId;
            EXactHostedCheckoutSettings.UseSandbox = model.UseSandbox;
            EXactHostedCheckoutSettings.TestMode = model.TestMode;
            EXactHostedCheckoutSettings.GatewayID = model.GatewayID;

            // With encryption on, a field still equal to the mask keeps the stored value that was
            // loaded above. Any other input is encrypted and stored, with null treated as "". For
            // example, a field left as the mask is kept, while a field the user clears stores the
            // encryption of an empty string.
            if (EXactHostedCheckoutSettings.EncryptCredentials)
            {
                var encryptionService = EngineContext.Current.Resolve<IEncryptionService>();
                if (!(model.TransactionKey ?? "").Equals(EXactHostedCheckoutDefaults.EncryptMask))
                    EXactHostedCheckoutSettings.TransactionKey = encryptionService.EncryptText(model.TransactionKey ?? "");
                if (!(model.ResponseKey ?? "").Equals(EXactHostedCheckoutDefaults.EncryptMask))
                    EXactHostedCheckoutSettings.ResponseKey = encryptionService.EncryptText(model.ResponseKey ?? "");
                if (!(model.Password ?? "").Equals(EXactHostedCheckoutDefaults.EncryptMask))
                    EXactHostedCheckoutSettings.Password = encryptionService.EncryptText(model.Password ?? "");
            }
            else
            {
                // With encryption off, the values are stored exactly as posted, null included.
                EXactHostedCheckoutSettings.TransactionKey = model.TransactionKey;
                EXactHostedCheckoutSettings.ResponseKey = model.ResponseKey;
                EXactHostedCheckoutSettings.Password = model.Password;
            }

            EXactHostedCheckoutSettings.AdditionalFee = model.AdditionalFee;
            EXactHostedCheckoutSettings.AdditionalFeePercentage = model.AdditionalFeePercentage;
            EXactHostedCheckoutSettings.SkipPaymentInfo = model.SkipPaymentInfo;
            EXactHostedCheckoutSettings.CreateOrderMode = (CreateOrderMode)model.CreateOrderModeId;
            EXactHostedCheckoutSettings.showDebugInfo = model.showDebugInfo;
            // Null or empty becomes "", and anything else is trimmed, so "  AB12 " is saved as
            // "AB12".
            EXactHostedCheckoutSettings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();

            // These two fields are saved without the per-store override flags, so unlike the
            // fields below they do not follow the store-scope override logic. clearCache: false
            // defers cache clearing to the single clear after all writes.
            await _settingService.SaveSettingAsync(EXactHostedCheckoutSettings, x => x.showDebugInfo, clearCache: false);
            await _settingService.SaveSettingAsync(EXactHostedCheckoutSettings, x => x.SerialNumber, clearCache: false);

            // Per nopCommerce's setting service, the value is saved for the scope when the
            // override flag is set or the scope is 0; otherwise any store-specific value is
            // deleted so the shared one applies. The final false defers cache clearing.
            await _settingService.SaveSettingOverridablePerStoreAsync(EXactHostedCheckoutSettings, x => x.PaymentPageID, model.PaymentPageID_OverrideForStore, storeScope, false);

            // Under encryption, a masked field was not reassigned above, so the loaded value is
            // written back unchanged.
            await _settingService.SaveSettingOverridablePerStoreAsync(EXactHostedCheckoutSettings, x => x.TransactionKey, model.TransactionKey_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(EXactHostedCheckoutSettings, x => x.ResponseKey, model.ResponseKey_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(EXactHostedCheckoutSettings, x => x.TransactMode, model.TransactModeId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(EXactHostedCheckoutSettings, x => x.UseSandbox, model.UseSandbox_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(EXactHostedCheckoutSettings, x => x.TestMode, model.TestMode_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(EXactHostedCheckoutSettings, x => x.GatewayID, model.GatewayID_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(EXactHostedCheckoutSettings, x => x.Password, model.Password_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(EXactHostedCheckoutSettings, x => x.AdditionalFee, model.AdditionalFee_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(EXactHostedCheckoutSettings, x => x.AdditionalFeePercentage, model.AdditionalFeePercentage_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(EXactHostedCheckoutSettings, x => x.SkipPaymentInfo, model.SkipPaymentInfo_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(EXactHostedCheckoutSettings, x => x.CreateOrderMode, model.CreateOrderModeId_OverrideForStore, storeScope, false);

            // One cache clear after all deferred writes, so later reads see the new values.
            await _settingService.ClearCacheAsync();

            // Refreshed after the saves and before the re-render, so the IsRegisted and StoreUrl
            // shown come from the refreshed object.
            await _testData.RefreshRegisterAsync();
            string message = await _localizationService.GetResourceAsync("Admin.Plugins.Saved");
            SuccessNotification(message);

            // Re-renders through GET Configure instead of redirecting. That call also runs the
            // locale update and CheckRegister again, while the success message persists for the
            // next request.
            return await Configure();
        }

        /// <summary>
        /// The only awaited step is the permission check; clearing the log itself is synchronous.
        /// </summary>
        public async Task<IActionResult> ClearLogFile()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
                return AccessDeniedView();

            zendatraLogger.ClearLogFile();

            // Sends the admin to the platform's admin log list after clearing.
            return RedirectToAction("List", "Log", new { area = AreaNames.Admin });
        }

        public async Task<IActionResult> GetLogFile()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
                return AccessDeniedView();

            // A null result skips the download and falls through to the same redirect to the log
            // list used by ClearLogFile.
            var logFile = await zendatraLogger.ReadAllBytesAsync();
            if (logFile != null)
            {
                // Returned as plain text, named after the last segment of the logger's file path.
                return File(logFile, MimeTypes.TextPlain, Path.GetFileName(zendatraLogger.GetLogFilePath()));
            }

            return RedirectToAction("List", "Log", new { area = AreaNames.Admin });
        }

        #endregion Configure
    }
}
