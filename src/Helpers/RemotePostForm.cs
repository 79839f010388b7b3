using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Payments.EXactHostedCheckout.Helpers
{
    /// <summary>
    /// Represents a form posted by the shopper's browser to the hosted payment page
    /// </summary>
    public class RemotePostForm
    {
        private readonly List<KeyValuePair<string, string>> _fields = new();

        /// <summary> Gets or sets the url the form is posted to </summary>
        public string Url { get; set; }

        /// <summary> Gets or sets the form's method </summary>
        public string Method { get; set; }

        /// <summary>
        /// Adds a field; repeated names (such as x_line_item) are all kept
        /// </summary>
        public void Add(string name, string value)
        {
            _fields.Add(new KeyValuePair<string, string>(name, value ?? string.Empty));
        }

        /// <summary>
        /// Gets the form as text for the debug log
        /// </summary>
        public string SaveDebug()
        {
            var builder = new StringBuilder();
            builder.AppendLine($"{Method} {Url}");
            foreach (var field in _fields)
                builder.AppendLine($"{field.Key} = {field.Value}");

            return builder.ToString();
        }

        /// <summary>
        /// Writes the form, submitted on load, to the current response
        /// </summary>
        public async Task PostAsync()
        {
            var inputs = string.Concat(_fields.Select(field =>
                $"<input type=\"hidden\" name=\"{WebUtility.HtmlEncode(field.Key)}\" value=\"{WebUtility.HtmlEncode(field.Value)}\" />"));

            var html = $"<html><body onload=\"document.forms[0].submit()\"><form name=\"form\" method=\"{Method}\" action=\"{WebUtility.HtmlEncode(Url)}\">{inputs}</form></body></html>";

            var response = EngineContext.Current.Resolve<IHttpContextAccessor>().HttpContext.Response;
            response.ContentType = "text/html; charset=utf-8";
            await response.WriteAsync(html);
        }
    }
}
