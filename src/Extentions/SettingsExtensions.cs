using Nop.Core.Infrastructure;
using Nop.Services.Security;

namespace MelveVo.Plugin.Payments.EXactHostedCheckout.Extentions
{
    /// <summary>
    /// Represents the extensions of the plugin settings
    /// </summary>
    public static class SettingsExtensions
    {
        /// <summary>
        /// Gets a copy of the settings whose credentials, encrypted on save when EncryptCredentials is set, are decrypted
        /// </summary>
        public static EXactHostedCheckoutSettings DecryptCredentials(this EXactHostedCheckoutSettings settings)
        {
            var result = settings.Clone();
            if (!result.EncryptCredentials)
                return result;

            var encryptionService = EngineContext.Current.Resolve<IEncryptionService>();
            result.TransactionKey = encryptionService.DecryptText(result.TransactionKey ?? string.Empty);
            result.ResponseKey = encryptionService.DecryptText(result.ResponseKey ?? string.Empty);
            result.Password = encryptionService.DecryptText(result.Password ?? string.Empty);

            return result;
        }
    }
}
