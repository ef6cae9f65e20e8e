/*
 * Collapses a loosely shaped sale payload, in which the same value may arrive under several
 * alternative keys, into one value per concept. Each Get method checks its fields in a fixed order
 * and returns the first that is non-zero, non-empty or, for lists, non-null with at least one
 * entry, otherwise a default. Zero therefore means "absent", so an explicit zero under an earlier
 * key cannot be told apart from a missing one. SaleRequest resolves order-level values, while
 * SaleItem and SalePayment resolve per-line and per-payment values, mapping them onto the
 * AdjustmentType and PaymentType codes of Ixsazo.POS.HttpCompactPrinter.
 */
using System;
using System.Collections.Generic;
using Ixsazo.POS.HttpCompactPrinter;

namespace IxsazoBridge
{
    /// <summary>
    /// Esnek satış JSON modeli. Birçok farklı key'i (items, products, urunler, cart, sepet vs) karşılar.
    /// </summary>
    public class SaleRequest
    {
        public string orderNo { get; set; }
        public string siparisNo { get; set; }
        public decimal totalAmount { get; set; }
        public decimal toplamTutar { get; set; }
        public decimal genelToplam { get; set; }
        
        public List<SaleItem> items { get; set; }
        public List<SaleItem> products { get; set; }
        public List<SaleItem> urunler { get; set; }
        public List<SaleItem> cart { get; set; }
        public List<SaleItem> sepet { get; set; }
        public List<SaleItem> FiscalItems { get; set; }
        
        public List<SalePayment> payments { get; set; }
        public List<SalePayment> odemeler { get; set; }
        
        public List<SaleAdjustment> adjustments { get; set; }
        public List<string> footerNotes { get; set; }
        public int docType { get; set; }
        public string tcknVkn { get; set; }
        public string tckn { get; set; }
        public string vkn { get; set; }
        public string customerName { get; set; }

        /// <summary>
        /// orderNo wins over siparisNo, and an empty string is returned when both are null or
        /// empty, so callers never receive null here.
        /// </summary>
        public string GetOrderNo() {
            return !string.IsNullOrEmpty(this.orderNo) ? this.orderNo : (!string.IsNullOrEmpty(this.siparisNo) ? this.siparisNo : "");
        }

        /// <summary>
        /// The first non-zero of totalAmount, toplamTutar and genelToplam is returned. A negative
        /// value counts as present, and 0 means no total was sent.
        /// </summary>
        public decimal GetTotalAmount() {
            return this.totalAmount != 0 ? this.totalAmount : (this.toplamTutar != 0 ? this.toplamTutar : (this.genelToplam != 0 ? this.genelToplam : 0));
        }

        /// <summary>
        /// The first list that is both non-null and non-empty wins, in the order items, products,
        /// urunler, cart, sepet, FiscalItems. When every list is missing or empty the result is
        /// null, so callers must check for null before iterating.
        /// </summary>
        public List<SaleItem> GetItems() {
            if (this.items != null && this.items.Count > 0) return this.items;
            if (this.products != null && this.products.Count > 0) return this.products;
            if (this.urunler != null && this.urunler.Count > 0) return this.urunler;
            if (this.cart != null && this.cart.Count > 0) return this.cart;
            if (this.sepet != null && this.sepet.Count > 0) return this.sepet;
            if (this.FiscalItems != null && this.FiscalItems.Count > 0) return this.FiscalItems;
            return null;
        }

        /// <summary>
        /// payments wins over odemeler by the same non-null, non-empty rule. Null is returned when
        /// neither has entries.
        /// </summary>
        public List<SalePayment> GetPayments() {
            if (this.payments != null && this.payments.Count > 0) return this.payments;
            if (this.odemeler != null && this.odemeler.Count > 0) return this.odemeler;
            return null;
        }
        
        /// <summary>
        /// Checks tcknVkn, then tckn, then vkn, and falls back to an empty string.
        /// </summary>
        public string GetTcknVkn() {
            return !string.IsNullOrEmpty(this.tcknVkn) ? this.tcknVkn : (!string.IsNullOrEmpty(this.tckn) ? this.tckn : (!string.IsNullOrEmpty(this.vkn) ? this.vkn : ""));
        }
    }

    /// <summary>
    /// One sale line whose values may arrive under several casings or Turkish names. Callers are
    /// expected to read values through the Get methods rather than the raw properties.
    /// </summary>
    public class SaleItem
    {
        public int id { get; set; }
        public int Id { get; set; }
        public int urun_id { get; set; }
        public int pluNo { get; set; }
        
        public string name { get; set; }
        public string Name { get; set; }
        public string urunAdi { get; set; }
        public string urun_adi { get; set; }
        public string productName { get; set; }
        
        public decimal quantity { get; set; }
        public decimal Quantity { get; set; }
        public decimal miktar { get; set; }
        public decimal adet { get; set; }
        
        public decimal unitPrice { get; set; }
        public decimal Price { get; set; }
        public decimal birimFiyat { get; set; }
        public decimal birim_fiyat { get; set; }
        public decimal price { get; set; }
        public decimal fiyat { get; set; }
        
        public int deptId { get; set; }
        public int DeptId { get; set; }
        public int departmanId { get; set; }
        
        public decimal kdv { get; set; }
        public decimal kdvOran { get; set; }
        public decimal kdv_oran { get; set; }
        public decimal vatRate { get; set; }
        
        public int status { get; set; }
        public int Status { get; set; }
        public int weighable { get; set; }
        public int tartili { get; set; }
        
        public SaleAdjustment adj { get; set; }
        public SaleAdjustment Adj { get; set; }
        
        public decimal discount { get; set; }
        public decimal indirimTutar { get; set; }
        public decimal indirim_tutar { get; set; }
        public decimal discountPercent { get; set; }
        public decimal indirimOran { get; set; }
        public decimal indirim_oran { get; set; }

        /// <summary>
        /// The first non-zero of id, Id and urun_id wins. Otherwise pluNo is returned as is, so the
        /// result can still be 0.
        /// </summary>
        public int GetId() { return this.id != 0 ? this.id : (this.Id != 0 ? this.Id : (this.urun_id != 0 ? this.urun_id : this.pluNo)); }
        
        /// <summary>
        /// When no name key holds text, the literal "URUN" is used, so a line is never left without
        /// a name.
        /// </summary>
        public string GetName() {
            if (!string.IsNullOrEmpty(this.name)) return this.name;
            if (!string.IsNullOrEmpty(this.Name)) return this.Name;
            if (!string.IsNullOrEmpty(this.urunAdi)) return this.urunAdi;
            if (!string.IsNullOrEmpty(this.urun_adi)) return this.urun_adi;
            if (!string.IsNullOrEmpty(this.productName)) return this.productName;
            return "URUN";
        }
        
        /// <summary>
        /// Defaults to 1 when every quantity key is zero, so a line sent without a quantity counts
        /// as a single unit.
        /// </summary>
        public decimal GetQuantity() { return this.quantity != 0 ? this.quantity : (this.Quantity != 0 ? this.Quantity : (this.miktar != 0 ? this.miktar : (this.adet != 0 ? this.adet : 1))); }
        
        /// <summary>
        /// Returns the first non-zero price key, or 0 when none is set.
        /// </summary>
        public decimal GetPrice() { return this.unitPrice != 0 ? this.unitPrice : (this.Price != 0 ? this.Price : (this.birimFiyat != 0 ? this.birimFiyat : (this.birim_fiyat != 0 ? this.birim_fiyat : (this.price != 0 ? this.price : (this.fiyat != 0 ? this.fiyat : 0))))); }
        
        /// <summary>
        /// An explicit department id wins. Otherwise the department is chosen from the kdv value:
        /// 18 gives 1, 8 gives 2, and 1 gives 3. A rate below 1, a negative rate or no rate at all
        /// falls through to 1.
        /// </summary>
        public int GetDeptId() {
            if (this.deptId != 0) return this.deptId;
            if (this.DeptId != 0) return this.DeptId;
            if (this.departmanId != 0) return this.departmanId;
            decimal k = GetKdv();
            if (k >= 15) return 1;
            if (k >= 5) return 2;
            if (k >= 1) return 3;
            if (k == 0 && HasKdv()) return 4;
            return 1;
        }
        
        private bool HasKdv() { return this.kdv != 0 || this.kdvOran != 0 || this.kdv_oran != 0 || this.vatRate != 0; }
        
        /// <summary>
        /// The first non-zero of kdv, kdvOran, kdv_oran and vatRate is returned, so 0 means no key
        /// carried a rate.
        /// </summary>
        public decimal GetKdv() {
            if (this.kdv != 0) return this.kdv;
            if (this.kdvOran != 0) return this.kdvOran;
            if (this.kdv_oran != 0) return this.kdv_oran;
            if (this.vatRate != 0) return this.vatRate;
            return 0;
        }
        
        /// <summary>
        /// Any non-zero weighable, tartili, status or Status flag marks the line as 1. Otherwise
        /// the resolved quantity decides: 1.5 leaves a remainder with % 1 and gives 1, while 2 or
        /// the default of 1 gives 0.
        /// </summary>
        public int GetWeighable() {
            if (this.weighable != 0) return 1;
            if (this.tartili != 0) return 1;
            if (this.status != 0) return 1;
            if (this.Status != 0) return 1;
            decimal q = GetQuantity();
            return (q % 1 != 0) ? 1 : 0;
        }
        
        /// <summary>
        /// An explicit adj or Adj object is returned unchanged. Only when both are null is an
        /// adjustment built from the flat discount fields.
        /// </summary>
        public SaleAdjustment GetAdj() {
            if (this.adj != null) return this.adj;
            if (this.Adj != null) return this.Adj;
            // d takes the first non-zero of the three amount keys, and dp does the same for the
            // percent keys. A negative value is still picked, but the check that follows ignores
            // it.
            decimal d = this.discount != 0 ? this.discount : (this.indirimTutar != 0 ? this.indirimTutar : this.indirim_tutar);
            decimal dp = this.discountPercent != 0 ? this.discountPercent : (this.indirimOran != 0 ? this.indirimOran : this.indirim_oran);
            // A positive percentage makes the type PercentDiscount, and a positive amount alone
            // makes it Discount. The amount is d when positive, otherwise quantity × price × dp /
            // 100; for example, 2 × 50 with dp 10 gives 10. If both are positive, the type is
            // PercentDiscount and the amount is d.
            if (d > 0 || dp > 0) return new SaleAdjustment { type = dp > 0 ? (int)AdjustmentType.PercentDiscount : (int)AdjustmentType.Discount, amount = d > 0 ? d : (GetQuantity() * GetPrice() * dp / 100), percentage = dp };
            return null;
        }
    }

    /// <summary>
    /// One payment whose type, index, amount and sequence may come under alternative keys.
    /// </summary>
    public class SalePayment
    {
        public int type { get; set; }
        public int Type { get; set; }
        public int index { get; set; }
        public int Index { get; set; }
        
        public decimal paidTotal { get; set; }
        public decimal PaidTotal { get; set; }
        public decimal amount { get; set; }
        public decimal tutar { get; set; }
        
        public bool viaByEFT { get; set; }
        
        public int sequenceNo { get; set; }
        public int SequenceNo { get; set; }
        
        public string paymentType { get; set; }
        public string odemeTipi { get; set; }

        /// <summary>
        /// A numeric type or Type takes precedence over the text fields. The text is read from
        /// paymentType, falling back to odemeTipi, and is then mapped to a PaymentType code.
        /// </summary>
        public int GetPayType() {
            if (this.type != 0) return this.type;
            if (this.Type != 0) return this.Type;
            string t = !string.IsNullOrEmpty(this.paymentType) ? this.paymentType : this.odemeTipi;
            if (!string.IsNullOrEmpty(t)) {
                // Matching ignores case and surrounding spaces; lower-casing is culture-invariant,
                // so a capital I stays i under Turkish culture.
                t = t.ToLowerInvariant().Trim();
                if (t == "nakit" || t == "cash" || t == "nakitv2") return (int)PaymentType.CASH;
                if (t == "kredi" || t == "kredi_karti" || t == "credit" || t == "eft") return (int)PaymentType.CREDIT;
                if (t == "cek" || t == "check") return (int)PaymentType.CHECK;
                if (t == "doviz" || t == "currency") return (int)PaymentType.FCURRENCY;
                if (t == "yemek_karti" || t == "foodcard") return (int)PaymentType.FOOD;
            }
            // Returns 0 when no numeric type is set and the text is empty or matches none of the
            // listed words.
            return 0;
        }
        
        /// <summary>
        /// Returns index when it is non-zero, otherwise Index, which may itself be 0.
        /// </summary>
        public int GetIndex() { return this.index != 0 ? this.index : this.Index; }
        /// <summary>
        /// Returns the first non-zero amount key, or 0.
        /// </summary>
        public decimal GetPaidTotal() { return this.paidTotal != 0 ? this.paidTotal : (this.PaidTotal != 0 ? this.PaidTotal : (this.amount != 0 ? this.amount : (this.tutar != 0 ? this.tutar : 0))); }
        public int GetSequenceNo() { return this.sequenceNo != 0 ? this.sequenceNo : this.SequenceNo; }
    }

    /// <summary>
    /// A discount or percentage discount whose type holds an AdjustmentType code. It is produced by
    /// SaleItem.GetAdj or supplied directly in the payload.
    /// </summary>
    public class SaleAdjustment
    {
        public int type { get; set; }
        public decimal amount { get; set; }
        public decimal percentage { get; set; }
    }
}
