/*
 * Maps an e4 transaction result onto TransactionResult XML, with property names matching the
 * element names XmlSerializer reads.
 */
using System.Xml.Serialization;

namespace MelveVo.Plugin.Payments.EXactHostedCheckout
{
    /// <summary>
    /// Represents an e4 transaction API (v14) response
    /// </summary>
    [XmlRoot("TransactionResult")]
    public class EXactResponse
    {
        public bool Transaction_Error { get; set; }

        public bool Transaction_Approved { get; set; }

        public string Transaction_Tag { get; set; }

        public string EXact_Resp_Code { get; set; }

        public string Error_Description { get; set; }

        public string GetErrorDescription()
        {
            // Falls back to the response code when no description is given: an empty description
            // with code "08" gives "Transaction error, EXact response code: 08".
            return string.IsNullOrWhiteSpace(Error_Description) ? $"Transaction error, EXact response code: {EXact_Resp_Code}" : Error_Description;
        }
    }
}
