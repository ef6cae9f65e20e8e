/*
 * Plain property classes describing a receipt: fiscal item lines, each with an optional
 * adjustment, receipt-level adjustments, payments, footer notes and end-of-receipt options. They
 * hold no logic, and every list or nested object stays null unless it is assigned.
 */
using System;
using System.Collections.Generic;

namespace IxsazoBridge
{
    /// <summary>
    /// Ixsazo JSON belge modeli.
    /// </summary>
    public class IxsazoJsonDocument
    {
        public List<IxsazoFiscalItem> FiscalItems { get; set; }
        public List<IxsazoAdjustment> Adjustments { get; set; }
        public List<IxsazoPayment> Payments { get; set; }
        public List<string> FooterNotes { get; set; }
        public IxsazoEndOfReceiptInfo EndOfReceiptInfo { get; set; }
    }

    public class IxsazoFiscalItem {
        public int Id { get; set; }
        public decimal Quantity { get; set; }
        public decimal Price { get; set; }
        public string Name { get; set; }
        public int DeptId { get; set; }
        public int Status { get; set; }
        public IxsazoAdjustment Adj { get; set; }
    }

    public class IxsazoPayment {
        public int Type { get; set; }
        public int Index { get; set; }
        public decimal PaidTotal { get; set; }
        public bool viaByEFT { get; set; }
        public int SequenceNo { get; set; }
    }

    /// <summary>
    /// percentage is an int here, while SaleAdjustment.percentage in the sale model is decimal, so
    /// a fractional rate cannot be carried over unchanged.
    /// </summary>
    public class IxsazoAdjustment {
        public int Type { get; set; }
        public decimal Amount { get; set; }
        public int percentage { get; set; }
    }

    public class IxsazoEndOfReceiptInfo {
        public bool CloseReceiptFlag { get; set; }
        public bool BarcodeFlag { get; set; }
        public string Barcode { get; set; }
    }
}
