using System.Text.Json.Serialization;

namespace Ixsazo.POS.HttpCompactPrinter
{
    /// <summary>
    /// Only System.Text.Json reads this attribute; the connector's Newtonsoft serialization uses
    /// numbers unless configured otherwise.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum Category
    {
        SALE = 0,
        ADVANCE,
        BILL
    }
    public enum PaymentType
    {
        /// <summary>
        /// Payment with cash
        /// </summary>
        CASH = 0,
        /// <summary>
        /// Loaned
        /// </summary>
        CREDIT,
        /// <summary>
        /// Paid by check
        /// </summary>
        CHECK,
        /// <summary>
        /// Paid in foreign currency
        /// </summary>
        FCURRENCY,
        /// <summary>
        /// FOOD is set to 5 explicitly, so 4 has no name; the earlier members are numbered 0 to 3.
        /// </summary>
        FOOD = 5,
    }
}
