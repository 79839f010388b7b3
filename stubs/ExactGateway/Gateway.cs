// Stand-in for First Data's Global Gateway e4, which can't be had here: the hosted payment page that approves at once,
// and the transaction API v14 (tagged completion 32, void 33, refund 34). Transactions are kept in memory.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.WebUtilities;

namespace ExactGateway
{
    public class Gateway
    {
        private readonly IConfigurationSection _config;
        private readonly ConcurrentDictionary<string, decimal> _held = new();
        private int _lastTag = 1000;

        public Gateway(IConfiguration configuration)
        {
            _config = configuration.GetSection("Gateway");
        }

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            var app = builder.Build();
            var gateway = new Gateway(app.Configuration);
            app.MapPost("/transaction/v14", (HttpRequest request) => request.HasFormContentType ? gateway.HostedPageAsync(request) : gateway.TransactionAsync(request));
            return app;
        }

        public static void Main(string[] args) => Build(args).Run();

        private string NewTag(decimal amount)
        {
            var tag = Interlocked.Increment(ref _lastTag).ToString(CultureInfo.InvariantCulture);
            _held[tag] = amount;
            return tag;
        }

        /// <summary>
        /// The hosted payment page: approves a known x_login at once and sends the shopper back to x_relay_url
        /// </summary>
        private async Task<IResult> HostedPageAsync(HttpRequest request)
        {
            var form = await request.ReadFormAsync();
            var login = form["x_login"].ToString();
            var amount = form["x_amount"].ToString();
            var approved = login == _config["PaymentPageID"];
            var tag = approved ? NewTag(decimal.Parse(amount, CultureInfo.InvariantCulture)) : "0";

            var hash = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(_config["ResponseKey"] + login + tag + amount)));
            var query = new Dictionary<string, string>
            {
                ["x_response_code"] = approved ? "1" : "2",
                ["x_response_reason_code"] = approved ? "1" : "2",
                ["x_response_reason_text"] = approved ? "This transaction has been approved." : "This transaction has been declined.",
                ["x_trans_id"] = tag,
                ["x_invoice_num"] = form["x_invoice_num"],
                ["x_amount"] = amount,
                ["x_account_number"] = "############1111",
                ["x_card_type"] = "Visa",
                ["x_exp_date"] = "1230",
                ["x_MD5_hash"] = hash
            };
            return Results.Redirect(QueryHelpers.AddQueryString(form["x_relay_url"], query));
        }

        /// <summary>
        /// The transaction API v14: tagged completion, refund and void against the amount a tag holds
        /// </summary>
        private async Task<IResult> TransactionAsync(HttpRequest request)
        {
            var transaction = XElement.Parse(await new StreamReader(request.Body).ReadToEndAsync());
            string Field(string name) => transaction.Element(name)?.Value ?? string.Empty;

            var type = Field("Transaction_Type");
            var tag = Field("Transaction_Tag");
            var amount = decimal.Parse(Field("DollarAmount"), CultureInfo.InvariantCulture);

            string error = null;
            string newTag = null;
            // This stub checks only ExactID and Password from the body and ignores the HMAC
            // signature headers that e4 API versions from v12 onward require.
            if (Field("ExactID") != _config["ExactID"] || Field("Password") != _config["Password"])
                error = "Unauthorized Request. Bad or missing credentials.";
            else if (type is not ("32" or "33" or "34"))
                error = $"Invalid Transaction Type: {type}";
            else if (!_held.TryGetValue(tag, out var held))
                error = $"Invalid Transaction Tag: {tag}";
            else if (type != "33" && amount > held)
                error = $"Invalid Refund/Completion Amount: {amount.ToString(CultureInfo.InvariantCulture)} exceeds {held.ToString(CultureInfo.InvariantCulture)}";
            else
            {
                _held[tag] = type == "33" ? decimal.Zero : held - amount;
                newTag = NewTag(type == "32" ? amount : decimal.Zero);
            }

            var result = new XElement("TransactionResult",
                new XElement("Transaction_Error", error != null ? "true" : "false"),
                new XElement("Transaction_Approved", error == null ? "true" : "false"),
                new XElement("EXact_Resp_Code", error == null ? "00" : "08"),
                new XElement("Transaction_Tag", newTag ?? tag),
                new XElement("Transaction_Type", type),
                new XElement("DollarAmount", amount.ToString("F2", CultureInfo.InvariantCulture)),
                new XElement("Error_Description", error ?? string.Empty));
            return Results.Content(result.ToString(), "application/xml");
        }
    }
}
