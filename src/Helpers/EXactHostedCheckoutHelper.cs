/*
 * Builds and sends EXact transaction requests as XML and maps the XML replies onto EXactResponse
 * objects. It also fills RemotePostForm fields from nopCommerce addresses and converts an order
 * total into a chosen currency. GetMethodAsync writes the Transaction document, captures its text,
 * optionally logs a copy with the password masked, posts it through the EXactHttpClient resolved
 * from the engine, and deserializes the reply. Every failure path still returns the default error
 * response, with its description replaced by the most specific text at hand. The address and total
 * helpers resolve their nopCommerce services from EngineContext on each call rather than holding
 * them in state.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using MelveVo.Plugin.Payments.EXactHostedCheckout.Services;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Directory;

namespace MelveVo.Plugin.Payments.EXactHostedCheckout.Helpers
{
    /// <summary>
    /// Represents EXact Hosted Checkout helper
    /// </summary>
    public static class EXactHostedCheckoutHelper
    {
        /// <summary>
        /// Gets payment url
        /// </summary>
        /// <param name="isSandbox">Specifies whether a request is sandbox</param>
        /// <returns>Url</returns>
        public static string GetPaymentUrl(bool isSandbox)
        {
            // Returns the same sandbox or live endpoint pair as GetApiUrl; this public form is for
            // callers outside the class, while GetMethodAsync uses the private one.
            return isSandbox ? "https://api.demo.globalgatewaye4.firstdata.com/transaction/v14" : "https://api.globalgatewaye4.firstdata.com/transaction/v14";
        }

        /// <summary>
        /// Get transaction
        /// </summary>
        /// <param name="eXactRequest">EXact transaction request</param>
        /// <returns>Response</returns>
        public static async Task<EXactResponse> GetMethodAsync(EXactRequest eXactRequest, bool saveToLog = false)
        {
            // Acts as the fallback result: it is returned unchanged when the reply is blank, and
            // the catch blocks overwrite only Error_Description, so Transaction_Error stays true
            // on every failure path.
            var result = new EXactResponse
            {
                Transaction_Error = true,
                Error_Description = "An error occurred while processing the operation. Please try again later."
            };

            var doc = new XmlDocument();
            var xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
            doc.AppendChild(xmldecl);

            var rootNode = doc.CreateElement("Transaction");
            doc.AppendChild(rootNode);

            var nodeChild = doc.CreateElement("ExactID");
            nodeChild.InnerText = eXactRequest.ExactID;
            rootNode.AppendChild(nodeChild);

            nodeChild = doc.CreateElement("Password");
            nodeChild.InnerText = eXactRequest.Password;
            rootNode.AppendChild(nodeChild);
            // Keeps a reference to the Password element so the logging step can mask it after the
            // request text has been captured.
            var passwordNode = nodeChild;

            nodeChild = doc.CreateElement("Transaction_Type");
            nodeChild.InnerText = eXactRequest.Transaction_Type;
            rootNode.AppendChild(nodeChild);

            nodeChild = doc.CreateElement("Transaction_Tag");
            nodeChild.InnerText = eXactRequest.Transaction_Tag;
            rootNode.AppendChild(nodeChild);

            nodeChild = doc.CreateElement("Authorization_Num");
            nodeChild.InnerText = eXactRequest.Authorization_Num;
            rootNode.AppendChild(nodeChild);

            nodeChild = doc.CreateElement("DollarAmount");
            // The "F" format with the invariant culture uses two decimals and a period separator
            // whatever the server culture is, so 12.5 becomes "12.50".
            nodeChild.InnerText = eXactRequest.DollarAmount.ToString("F", CultureInfo.InvariantCulture);
            rootNode.AppendChild(nodeChild);

            // Captured before any masking, so the text sent to the gateway holds the real password
            // even though the XmlDocument is changed later.
            var xmlRequest = doc.OuterXml;

            if (saveToLog)
            {
                var zendatraLogger = new ZENDATRALogger(true);

                // Changes the shared document, so only logging and any later use of doc see the
                // masked value; moving this above the OuterXml capture would send the mask as the
                // password.
                passwordNode.InnerText = "********";
                var sbRequest = new StringBuilder();
                sbRequest.AppendLine("====Client Request Serialize====");
                sbRequest.AppendLine($"ClientApi: {doc.OuterXml}");
                await zendatraLogger.LogMessageAsync(sbRequest.ToString());
            }

            // Resolved outside the try block, so a failure to resolve the client reaches the
            // caller instead of becoming an error response.
            var client = EngineContext.Current.Resolve<EXactHttpClient>();

            try
            {
                var xmlResponse = await client.RequestClientApiAsync(GetApiUrl(eXactRequest.UseSandbox), xmlRequest);

                if (saveToLog)
                {
                    var zendatraLogger = new ZENDATRALogger(true);

                    var sbRequest = new StringBuilder();
                    sbRequest.AppendLine("====Client Response Serialize====");
                    sbRequest.AppendLine($"ClientApi: {xmlResponse}");
                    await zendatraLogger.LogMessageAsync(sbRequest.ToString());
                }

                // A blank reply skips deserialization and falls through to the default error
                // result.
                if (!string.IsNullOrWhiteSpace(xmlResponse))
                {
                    var serializer = new XmlSerializer(typeof(EXactResponse));
                    using var sr = new StringReader(xmlResponse);
                    // Malformed XML or an element layout that EXactResponse does not match throws
                    // here and is handled by the general catch, which puts the exception message
                    // in Error_Description.
                    result = (EXactResponse)serializer.Deserialize(sr);

                    return result;
                }
            }
            catch (WebException exception)
            {
                try
                {
                    // If the WebException carries no response, the stream read below throws and
                    // the inner catch falls back to the exception message.
                    var errorResponse = (HttpWebResponse)exception.Response;

                    using var sr = new StreamReader(errorResponse.GetResponseStream());
                    var xmlResponse = await sr.ReadToEndAsync();

                    if (saveToLog)
                    {
                        var zendatraLogger = new ZENDATRALogger(true);

                        var sbRequest = new StringBuilder();
                        sbRequest.AppendLine("====Client Response Serialize====");
                        sbRequest.AppendLine($"ClientApi: {xmlResponse}");
                        await zendatraLogger.LogMessageAsync(sbRequest.ToString());
                    }

                    // The raw error body from the gateway, which need not be XML, becomes the
                    // description while Transaction_Error stays true.
                    result.Error_Description = xmlResponse;
                }
                catch (Exception ex)
                {
                    if (saveToLog)
                    {
                        var zendatraLogger = new ZENDATRALogger(true);

                        var sbRequest = new StringBuilder();
                        sbRequest.AppendLine($"GetMethod WebException: {exception.Message} DetailedError: {ex.Message}");
                        await zendatraLogger.LogMessageAsync(sbRequest.ToString());
                    }

                    // Reached when the error body cannot be read; the outer WebException message
                    // is used, not the read failure.
                    result.Error_Description = exception.Message;
                }
            }
            catch (Exception exception)
            {
                if (saveToLog)
                {
                    var zendatraLogger = new ZENDATRALogger(true);

                    var sbRequest = new StringBuilder();
                    sbRequest.AppendLine($"GetMethod Exception: {exception.Message}");
                    await zendatraLogger.LogMessageAsync(sbRequest.ToString());
                }

                // Covers transport errors other than WebException as well as deserialization
                // failures.
                result.Error_Description = exception.Message;
            }

            return result;
        }

        /// <summary>
        /// Add shipping address to request
        /// </summary>
        /// <param name="post">Form post</param>
        /// <param name="address">Address</param>
        public static async Task AddShippingAddressAsync(this RemotePostForm post, Address address)
        {
            // A null address adds no fields at all, so the form is left without any shipping keys
            // rather than with empty ones.
            if (address == null)
            {
                return;
            }

            var countryService = EngineContext.Current.Resolve<ICountryService>();
            var stateProvinceService = EngineContext.Current.Resolve<IStateProvinceService>();

            post.Add("X_Ship_To_First_Name", address.FirstName);
            post.Add("X_Ship_To_Last_Name", address.LastName);
            post.Add("X_Ship_To_Company", address.Company);
            post.Add("X_Ship_To_City", address.City);
            post.Add("X_Ship_To_ZIP_Code", address.ZipPostalCode);
            // Interpolation turns a null Address2 into an empty string, so "12 Main St" with no
            // second line is posted as "12 Main St " with a trailing space.
            post.Add("X_Ship_To_Address", $"{address.Address1} {address.Address2}");
            var state = await stateProvinceService.GetStateProvinceByAddressAsync(address);
            // An address with no resolvable state or country is posted with an empty value rather
            // than being omitted.
            post.Add("X_Ship_To_State", state?.Name ?? string.Empty);

            var country = await countryService.GetCountryByAddressAsync(address);
            post.Add("X_Ship_To_Country", country?.Name ?? string.Empty);
        }

        /// <summary>
        /// Add billing address to request
        /// </summary>
        /// <param name="post">Form post</param>
        /// <param name="address">Address</param>
        public static async Task AddBillingAddressAsync(this RemotePostForm post, Address address)
        {
            if (address == null)
            {
                return;
            }

            var countryService = EngineContext.Current.Resolve<ICountryService>();
            var stateProvinceService = EngineContext.Current.Resolve<IStateProvinceService>();

            // Uses the lowercase x_ field names, unlike the shipping helper, and also sends phone
            // and fax.
            post.Add("x_first_name", address.FirstName);
            post.Add("x_last_name", address.LastName);
            post.Add("x_company", address.Company);
            post.Add("x_phone", address.PhoneNumber);
            post.Add("x_fax", address.FaxNumber);
            post.Add("x_zip", address.ZipPostalCode);
            post.Add("x_city", address.City);
            post.Add("x_address", $"{address.Address1} {address.Address2}");
            var state = await stateProvinceService.GetStateProvinceByAddressAsync(address);
            post.Add("x_state", state?.Name ?? string.Empty);

            var country = await countryService.GetCountryByAddressAsync(address);
            post.Add("x_country", country?.Name ?? string.Empty);
        }

        /// <summary>
        /// Get order total
        /// </summary>
        /// <param name="orderTotal">Current order total</param>
        /// <param name="currencyId">Currency identifier</param>
        /// <returns>Result</returns>
        public static async Task<decimal> GetOrderTotalAsync(decimal orderTotal, int currencyId)
        {
            var currencyService = EngineContext.Current.Resolve<ICurrencyService>();
            var shoppingCartSettings = EngineContext.Current.Resolve<ShoppingCartSettings>();

            var currency = await currencyService.GetCurrencyByIdAsync(currencyId);
            if (currency == null)
            {
                // An unknown currency id stops the calculation with a NopException instead of
                // returning an unconverted amount.
                throw new NopException($"Currency with ID {currencyId} is not supported");
            }

            // The input is taken to be in the primary store currency; the result is in the
            // requested currency.
            orderTotal = await currencyService.ConvertFromPrimaryStoreCurrencyAsync(orderTotal, currency);

            // Rounding follows the store setting, so with rounding off the converted value keeps
            // every decimal the conversion produced.
            if (shoppingCartSettings.RoundPricesDuringCalculation)
            {
                var priceCalculationService = EngineContext.Current.Resolve<IPriceCalculationService>();

                orderTotal = await priceCalculationService.RoundPriceAsync(orderTotal, currency);
            }

            return orderTotal;
        }

        /// <summary>
        /// Gets transaction API url
        /// </summary>
        /// <param name="isSandbox">Specifies whether a request is sandbox</param>
        /// <returns>Url</returns>
        private static string GetApiUrl(bool isSandbox)
        {
            // Chooses the endpoint from the request's UseSandbox flag; GetMethodAsync passes that
            // flag straight through.
            return isSandbox ? "https://api.demo.globalgatewaye4.firstdata.com/transaction/v14" : "https://api.globalgatewaye4.firstdata.com/transaction/v14";
        }
    }
}
