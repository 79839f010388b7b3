using System;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Net.Http.Headers;
using Nop.Core;

namespace MelveVo.Plugin.Payments.EXactHostedCheckout.Services
{
    /// <summary>
    /// EXact REST API HTTP client
    /// </summary>
    public class EXactHttpClient
    {
        #region Fields

        private readonly HttpClient _httpClient;

        #endregion

        #region Ctor

        public EXactHttpClient(HttpClient httpClient)
        {
            //configure client
            httpClient.Timeout = TimeSpan.FromSeconds(20);
            // The injected client is changed in place, so every construction appends another
            // Accept value to its default headers.
            httpClient.DefaultRequestHeaders.Add(HeaderNames.Accept, MimeTypes.ApplicationXml);

            _httpClient = httpClient;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Async Request Api
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task<string> RequestClientApiAsync(string url, string xmlRequest)
        {
            //try to get a response from the REST API
            try
            {
                // The body uses the runtime's default encoding, and the charset in the
                // Content-Type header reports that encoding.
                var content = new StringContent(xmlRequest, System.Text.Encoding.Default, MimeTypes.ApplicationXml);
                var response = await _httpClient.PostAsync(url, content);

                //ensure request success
                response.EnsureSuccessStatusCode();

                // Reached only on a success status code, since any other status throws
                // HttpRequestException first.
                return await response.Content.ReadAsStringAsync();
            }
            catch (AggregateException ae)
            {
                throw ae.InnerException;
            }
        }

        #endregion
    }
}
