using System.Threading.Tasks;
using MelveVo.Licensing;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Payments.EXactHostedCheckout
{
    /// <summary>
    /// Represents the plugin's licence: whether this store is registered with the maker
    /// </summary>
    public class TestDataPlugin
    {
        public TestDataPlugin()
        {
            StoreUrl = EngineContext.Current.Resolve<IWebHelper>().GetStoreLocation();
        }

        /// <summary> Gets this store's URL </summary>
        public string StoreUrl { get; }

        /// <summary> Gets whether the serial number is registered for this store </summary>
        public bool IsRegisted { get; private set; }

        /// <summary> Gets whether the registration has expired </summary>
        public bool IsExpired { get; private set; }

        /// <summary>
        /// Asks the maker's licence server whether the SerialNumber setting is registered for this store
        /// </summary>
        public async Task RefreshRegisterAsync()
        {
            var settings = await EngineContext.Current.Resolve<ISettingService>().LoadSettingAsync<EXactHostedCheckoutSettings>();
            (IsRegisted, IsExpired) = await LicenceServer.CheckRegistrationAsync(settings.SerialNumber, StoreUrl);
        }
    }
}
