// Stand-in for the plugin maker's licence server, which can't be had here.
// It always refuses: no serial number is registered for any store.
using System.Threading.Tasks;

namespace MelveVo.Licensing
{
    public static class LicenceServer
    {
        /// <summary>
        /// Answers whether the serial number is registered for the store URL, and whether that registration has expired
        /// </summary>
        public static Task<(bool registered, bool expired)> CheckRegistrationAsync(string serialNumber, string storeUrl)
        {
            return Task.FromResult((false, false));
        }
    }
}
