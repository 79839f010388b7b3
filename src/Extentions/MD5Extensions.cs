using System;
using System.Security.Cryptography;
using System.Text;

namespace MelveVo.Plugin.Payments.EXactHostedCheckout.Extentions
{
    /// <summary>
    /// Represents the MD5 hashes the hosted checkout is signed with
    /// </summary>
    public static class MD5Extensions
    {
        /// <summary>
        /// Gets the hex MD5 hash of the value
        /// </summary>
        public static string CreateMD5(string value)
        {
            return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(value)));
        }

        /// <summary>
        /// Gets the hex HMAC-MD5 of the value signed with the key
        /// </summary>
        public static string GetHMACMD5(this string value, string key)
        {
            return Convert.ToHexStringLower(HMACMD5.HashData(Encoding.UTF8.GetBytes(key ?? string.Empty), Encoding.UTF8.GetBytes(value)));
        }
    }
}
