/*
 * Data shapes for the POS-to-device flow. Input classes use public fields, which Newtonsoft fills
 * from the POS JSON. Request classes use properties, because System.Text.Json serializes
 * properties by default and keeps their lowercase names as JSON keys. The remaining classes hold
 * summary data and event payloads.
 */
using System;
using System.Collections.Generic;

namespace Ixsazo.POS.HttpCompactPrinter
{
    public class ProgramOption
    {
        public int No = 0;
        public string Value = "";
    }

    /// <summary>
    /// During conversion, only Amount and Percentage are read; Type and the note lines are not
    /// sent.
    /// </summary>
    public class Adjustment
    {
        public AdjustmentType Type = AdjustmentType.Discount;
        public decimal Amount = 0;
        public int Percentage = 0;
        public string NoteLine1 = "";
        public string NoteLine2 = "";
    }

    /// <summary>
    /// Defaults describe a cash payment of zero.
    /// </summary>
    public class PaymentInfo
    {
        public PaymentType Type = PaymentType.CASH;
        public int Index = 0;
        public decimal PaidTotal = 0.00M;
        public bool viaByEFT = false;
        public string CreditDescription = "";
    }

    /// <summary>
    /// Property names serialize as written, giving clientSerial and serverSerial as JSON keys.
    /// </summary>
    public class BaseInfo
    {
        public string clientSerial { get; set; } = "";
        public string serverSerial { get; set; } = "";
    }
    /// <summary>
    /// The terminal-info request body is just the two serials.
    /// </summary>
    class TerminalInfo : BaseInfo
    {
    }

    class InitInfo : BaseInfo
    {
        /// <summary>
        /// Defaults to SALE, and PrintJSONDocumentDeptOnly never changes it.
        /// </summary>
        public Category category { get; set; } = Category.SALE;
    }

    /// <summary>
    /// Price and Quantity are decimals that conversion multiplies by 1000. DeptId, Barcode, Status
    /// and the notes are not carried into the sale transaction.
    /// </summary>
    public class JSONItem
    {
        public int Id = 0;
        public decimal Quantity = 0.00M;
        public decimal Price = 0.00M;
        public string Name = "";
        public string Barcode = "";
        public int DeptId = 0;
        public int Status = 0;
        public Adjustment Adj = null;
        public string NoteLine1 = "";
        public string NoteLine2 = "";
        public bool isVoided = false;
    }

    /// <summary>
    /// The sale document as POS sends it: read by Newtonsoft into public fields.
    /// </summary>
    public class JSONDocument
    {
        /// <summary>
        /// The lists start empty, so a missing JSON key leaves an empty list, while an explicit
        /// JSON null replaces the list with null.
        /// </summary>
        public List<JSONItem> FiscalItems = new List<JSONItem>();
        public List<Adjustment> Adjustments = new List<Adjustment>();
        public List<PaymentInfo> Payments = new List<PaymentInfo>();
        public List<string> FooterNotes = new List<string>();
        public EndOfReceipt EndOfReceiptInfo = new EndOfReceipt();
    }

    public class EndOfReceipt
    {
        public bool CloseReceiptFlag = true;
        public bool BarcodeFlag = false;
        public string Barcode = "";
    }

    public class PharmacyInfo
    {
        public string SSNNumber = "";
        public decimal ContributionAmount = 0.00M;
    }

    public class JSONSlipLine
    {
        public string Style = "Normal";
        public string Text = "";
        public int Feed = 0;
        public int ImageNumber = 0;
    }

    public class JSONSlipContent
    {
        public int Type = 1;
        public List<JSONSlipLine> Lines = new List<JSONSlipLine>();
    }

    /// <summary>
    /// The default salesDocument is replaced before serialization in PrintJSONDocumentDeptOnly.
    /// </summary>
    class SendDocument
    {
        public string clientSerial { get; set; } = "";
        public string serverSerial { get; set; } = "";
        public data.SaleTransaction salesDocument { get; set; } = new data.SaleTransaction();
    }

    public class VatGroupSale
    {
        public int VatRate;
        public double VatAmount;
        public double SaleAmount;
    }

    public class SummaryItem
    {
        public int DocumentType;
        public int ValidCount;
        public int CancelledCount;
        public double ValidAmount;
        public double CancelledAmount;
        public double VatTotal;
        public double Cash;
        public double Credit;
        public double Other;
        public List<VatGroupSale> VatGroupSales = new List<VatGroupSale>();
    }

    /// <summary>
    /// Holds one SummaryItem per document type, each with its own list of VAT-group sales.
    /// </summary>
    public class DailySummary
    {
        public double CummulativeTotal;
        public double CummulativeVat;
        public List<SummaryItem> summaries = new List<SummaryItem>();
    }

    /// <summary>
    /// Wraps a string that is fixed at construction and exposed read-only.
    /// </summary>
    public class OnFileSendingProgressEventArgs : EventArgs
    {
        private string data;
        public string Data
        {
            get { return this.data; }
        }
        public OnFileSendingProgressEventArgs(string data)
        {
            this.data = data;
        }
    }

    /// <summary>
    /// The constructor overwrites the empty default with whatever is passed, including null.
    /// </summary>
    public class OnReportLineEventArgs : EventArgs
    {
        private string line = "";
        public string Line { get { return line; } }
        public OnReportLineEventArgs(string line)
        {
            this.line = line;
        }
    }
}
