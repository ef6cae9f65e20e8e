/*
 * Plain data holders with no logic of their own. Request classes carry the input for connecting to
 * a device and for making a sale. Response classes carry the results, and ApiResponse can wrap any
 * of them through its untyped data field. Nested lists and objects give a sale its shape, from
 * SaleRequest down to each SaleItem, each Payment and that payment's acquirer.
 */
using System.Collections.Generic;

namespace InposBridge
{
    // ===== REQUEST MODELS =====

    public class ConnectRequest
    {
        public string serialNo { get; set; }
        public string listenIp { get; set; }
        public int port { get; set; }
        /// <summary>
        /// port and appNo are value types, so they read as 0 when they are never assigned.
        /// </summary>
        public int appNo { get; set; }
    }

    /// <summary>
    /// A sale carries invoice fields twice: tcknVkn, invoiceNo and slipCount at the top level, and
    /// taxNo, no and slipCount inside document. Nothing in these classes ties the two sets
    /// together.
    /// </summary>
    public class SaleRequest
    {
        public string paymentType { get; set; }
        /// <summary>
        /// items and payments stay null unless they are assigned, so readers must handle a missing
        /// list as well as an empty one.
        /// </summary>
        public List<SaleItem> items { get; set; }
        public List<Payment> payments { get; set; }
        /// <summary>
        /// Money and quantities use decimal, so amounts such as 0.10 keep exact base-10 values with
        /// no binary floating-point rounding.
        /// </summary>
        public decimal totalAmount { get; set; }
        public string orderNo { get; set; }
        public InvoiceInfo document { get; set; }
        public string tcknVkn { get; set; }
        public string invoiceNo { get; set; }
        public int slipCount { get; set; }
        public string orderId { get; set; }
        public string matchId { get; set; }
        public string note { get; set; }
    }

    public class InvoiceInfo
    {
        public string type { get; set; }
        public string taxNo { get; set; }    // VKN/TCKN
        public string no { get; set; }       // Fatura no
        public int slipCount { get; set; }
        /// <summary>
        /// date is free text, and nothing here checks its format.
        /// </summary>
        public string date { get; set; }
        public bool printDeliveryNote { get; set; } // İrsaliye işlensin mi?
    }

    public class SaleItem
    {
        public string name { get; set; }
        public decimal unitPrice { get; set; }
        public decimal quantity { get; set; }
        public int section { get; set; }
        public string unit { get; set; }
        public decimal discountRate { get; set; }
        public decimal discountAmount { get; set; }
        public string barcode { get; set; }
        /// <summary>
        /// vat holds only whole numbers, unlike SectionInfo.vatRate, which is decimal.
        /// </summary>
        public int vat { get; set; }
    }

    public class Payment
    {
        public string type { get; set; }
        public decimal amount { get; set; }
        /// <summary>
        /// A payment can name its acquirer twice: as a plain string here and as an id and name
        /// under details.acquirer. Nothing here keeps the two consistent.
        /// </summary>
        public string acquirer { get; set; }
        public PaymentDetails details { get; set; }
    }

    public class PaymentDetails
    {
        public AcquirerInfo acquirer { get; set; }
    }

    public class AcquirerInfo
    {
        public int id { get; set; }
        public string name { get; set; }
    }

    // ===== RESPONSE MODELS =====

    public class ApiResponse
    {
        public bool success { get; set; }
        public string message { get; set; }
        /// <summary>
        /// data is typed object so that one envelope can hold HealthData, ConnectionData,
        /// StatusData, SaleResultData or ReceiptData. Readers must cast it to reach the fields.
        /// </summary>
        public object data { get; set; }
        public string error { get; set; }
        /// <summary>
        /// errorCode defaults to 0 when it is left unset, so a 0 on its own does not show whether a
        /// code was set.
        /// </summary>
        public int errorCode { get; set; }
    }

    public class HealthData
    {
        public bool running { get; set; }
        public string version { get; set; }
        public bool connected { get; set; }
        public string activeDevice { get; set; }
        /// <summary>
        /// uptime is kept as a preformatted string, not as a time span.
        /// </summary>
        public string uptime { get; set; }
    }

    public class ConnectionData
    {
        public bool connected { get; set; }
        public string serialNo { get; set; }
        public string ecrState { get; set; }
        public string saleLimit { get; set; }
        public string lastZDate { get; set; }
        public string ecrDateTime { get; set; }
    }

    public class StatusData
    {
        public string ecrState { get; set; }
        /// <summary>
        /// Device and sale state each arrive twice, as readable text and as a numeric code.
        /// </summary>
        public int ecrStateCode { get; set; }
        public string saleState { get; set; }
        public int saleStateCode { get; set; }
        public bool connected { get; set; }
        public string activeDevice { get; set; }
        public bool paperOk { get; set; }
        public string saleLimit { get; set; }
        public int currentZNo { get; set; }
        public string lastZDate { get; set; }
        public string ecrDateTime { get; set; }
        public List<SectionInfo> sections { get; set; }
    }

    public class SectionInfo
    {
        public int section { get; set; }
        public string name { get; set; }
        public decimal vatRate { get; set; }
    }

    public class SaleResultData
    {
        public bool completed { get; set; }
        /// <summary>
        /// Counters such as receiptNo, zNo and eruNo read as 0 when the device result does not fill
        /// them.
        /// </summary>
        public int receiptNo { get; set; }
        public int zNo { get; set; }
        public int eruNo { get; set; }
        public string dateTime { get; set; }
        public decimal totalAmount { get; set; }
        public decimal totalVat { get; set; }
        public decimal cashAmount { get; set; }     // Nakit toplamı
        public decimal creditCardAmount { get; set; } // Kredi kartı toplamı
        public decimal mealCardAmount { get; set; }   // Yemek kartı toplamı
        public int itemCount { get; set; }
        public string orderNo { get; set; }
        public string orderId { get; set; }
        public bool isInvoice { get; set; }
    }

    public class ReceiptData
    {
        public int receiptNo { get; set; }
        public int zNo { get; set; }
        public int eruNo { get; set; }
        public string dateTime { get; set; }
        public decimal totalAmount { get; set; }
        public decimal totalVat { get; set; }
        public decimal amountToPay { get; set; }
        public decimal cashAmount { get; set; }
        public decimal creditCardAmount { get; set; }
        public int itemCount { get; set; }
    }
}
