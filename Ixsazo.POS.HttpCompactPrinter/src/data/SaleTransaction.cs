/*
 * Models a sale document as nested plain objects, and almost all of their properties start with a
 * working default. A new SaleTransaction already has a fresh sales ID, empty cart and payment
 * lists, zero amounts and filled-in buyer details. Nested objects are created per instance, so two
 * transactions share no Amount or list unless one is assigned to both. Money and quantities are
 * Amount objects that hold a decimal. The one implicit conversion lets a cart item's adjustment
 * list be assigned where a single Adjustments is expected.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixsazo.POS.HttpCompactPrinter.data
{
    public class SaleTransaction
    {

        /// <summary>
        /// Each instance gets a new random GUID string; assign a known ID to refer to an existing
        /// sale.
        /// </summary>
        public string salesID { get; set; } = Guid.NewGuid().ToString();

        /// <summary>
        /// This is a single object, not a list; a List&lt;Adjustments&gt; assigned here goes
        /// through the conversion below and keeps only its first entry.
        /// </summary>
        public Adjustments adjustments { get; set; } = new Adjustments();

        public Amount medicalExaminationAmount { get; set; } = new Amount();

        public string monetaryUnit { get; set; } = "TRY";

        public Amount totalTaxAmount { get; set; } = new Amount();

        public List<VatDistribution> vatDistribution { get; set; } = new List<VatDistribution>();

        public bool isCancelled { get; set; } = false;

        /// <summary>
        /// Defaults to true, unlike the other flags here.
        /// </summary>
        public bool isLastItemRemovable { get; set; } = true;


        public bool isWaybill { get; set; } = false;


        public TaxTotal taxTotal { get; set; } = new TaxTotal();


        public DocumentDetail documentDetail { get; set; } = new DocumentDetail();


        public List<CartItem> shoppingCart { get; set; } = new List<CartItem>();


        public List<Payment> payments { get; set; } = new List<Payment>();

        public string documentURL { get; set; } = string.Empty;

    }
    public class Adjustments
    {
        /// <summary>
        /// Returns the first element; a null list, an empty list or a list whose first entry is
        /// null all throw InvalidOperationException, so a CartItem whose adjustments are still null
        /// cannot be converted.
        /// </summary>
        public static implicit operator Adjustments(List<Adjustments> v) => v?.FirstOrDefault() ?? throw new InvalidOperationException("List is empty");
        
        public Amount amount { get; set; } = new Amount();
        public bool isItemAdjustment { get; set; } = true;
        /// <summary>
        /// Whole numbers only, so 12.5 percent cannot be held here.
        /// </summary>
        public int percentage { get; set; } = 0;
        public bool surcharge { get; set; } = false;
    }

    public class Amount
    {
        /// <summary>
        /// MULTIPLIER and THOUSAND are public settable properties, so a serializer writes them
        /// beside value; nothing in this class scales value by them, so setting value to 12.5
        /// stores 12.5.
        /// </summary>
        public int MULTIPLIER { get; set; } = 1000;
        public int THOUSAND { get; set; } = 1000;

        decimal _value = 0;

        public decimal value { 
            get => this._value; 
            set => this._value = value; }
    }

    public class DocumentDetail
    {
        /// <summary>
        /// Kept as text; "SALE" matches the name of Category.SALE, but that enum's string converter
        /// plays no part here.
        /// </summary>
        public string category { get; set; } = "SALE";
        public string description { get; set; } = "";
        public string declaration { get; set; } = "ON_PAPER";
        public DocInformation docInformation { get; set; } = new DocInformation();
        public bool isCopy { get; set; } = false;
        /// <summary>
        /// Declared as a list of object, so entries of any type are accepted.
        /// </summary>
        public List<Object> multipleDocInformation { get; set; } = new List<object>();
        public string type { get; set; } = "FISCAL_RECEIPT";
    }

    public class DocInformation
    {
        public string actualShippingDate { get; set; } = "";
        public string actualShippingTime { get; set; } = "";
        public Amount amount { get; set; } = new Amount();
        public Amount bittAmount { get; set; } = new Amount();
        /// <summary>
        /// Starts with the fixed default buyer below; replace it or its fields to print a specific
        /// buyer.
        /// </summary>
        public BuyerInfo buyerInfo { get; set; } = new BuyerInfo();
        public Amount commission { get; set; } = new Amount();
        public string deliveryDate { get; set; } = string.Empty;
        public string deliveryTime { get; set; } = string.Empty;
        public string documentDate { get; set; } = string.Empty;
        public string documentId { get; set; } = string.Empty;
        public string documentNo { get; set; } = string.Empty;
        public string documentNote { get; set; } = string.Empty;
        public string documentTime { get; set; } = string.Empty;
        public string institutionName { get; set; } = string.Empty;
        public string memberNo { get; set; } = string.Empty;
        public string plateNo { get; set; } = string.Empty;
        public string processDate { get; set; } = string.Empty;
        public string processTime { get; set; } = string.Empty;
        public string serial { get; set; } = string.Empty;
        public string vehicleEntryDate { get; set; } = string.Empty;
        public string vehicleEntryTime { get; set; } = string.Empty;
        public string waybillDate { get; set; } = string.Empty;
        public string waybillNo { get; set; } = string.Empty;
        public string waybillTime { get; set; } = string.Empty;
        public bool willGetCommission { get; set; } = false;

    }

    public class BuyerInfo
    {
        public AddressInfo addressInfo { get; set; } = new AddressInfo();
        public string email { get; set; } = string.Empty;
        public string identityNR { get; set; } = "11111111112";
        public string identityType { get; set; } = "CUSTOMER_SSN";
        public string name { get; set; } = "NIHAI";
        public string phoneNumber { get; set; } = string.Empty;
        public string surname { get; set; } = "TUKETICI";
        public string taxOffice { get; set; } = string.Empty;
        public string title { get; set; } = "NIHAI TUKETICI UNVANI";
    }


    public class AddressInfo
    {
        public string buildingNumber { get; set; } = "NIHAI TUKETICI ADRESI";
        public string city { get; set; } = "NIHAI TUKETICI ADRESI";
        public string district { get; set; } = "NIHAI TUKETICI ADRESI";
        public string doorNumber { get; set; } = "NIHAI TUKETICI ADRESI";
        public string hometown { get; set; } = "NIHAI TUKETICI ADRESI";
        public string streetName { get; set; } = "NIHAI TUKETICI ADRESI";
    }

    public class Payment
    {
        public Amount amount { get; set; } = new Amount();
        public string detail { get; set; } = string.Empty;
        public string note { get; set; } = string.Empty;
        /// <summary>
        /// Stores the enum member's name, "CASH", not its number; a PaymentType.FOOD payment would
        /// be "FOOD" even though its number is 5.
        /// </summary>
        public string payType { get; set; } = PaymentType.CASH.ToString();
        public int referenceNumber { get; set; } = 0;
    }


    public class CartItem
    {
        /// <summary>
        /// Null by default, unlike the other lists in this file, so code that reads it must check
        /// for null first.
        /// </summary>
        public List<Adjustments> adjustments { get; set; } = null;
        public Amount afterAdjAmount { get; set; } = new Amount();
        public bool cancelled { get; set; } = false;
        public bool correctable { get; set; } = false;
        public string description { get; set; } = string.Empty;
        public int id { get; set; } = 0;
        /// <summary>
        /// Amount holds a decimal, so fractional quantities such as 0.75 fit.
        /// </summary>
        public Amount quantity { get; set; } = new Amount();
        public Amount saleAmount { get; set; } = new Amount();
        public int stoppageRate { get; set; } = 0;
        /// <summary>
        /// TaxAccommodation and VatData have identical fields and defaults but are separate
        /// objects, so changing one leaves the other as it was.
        /// </summary>
        public TaxAccommodation taxAccommodation { get; set; } = new TaxAccommodation();
        public string type { get; set; } = string.Empty;
        public Amount unitPrice { get; set; } = new Amount();
        public string unitType { get; set; } = string.Empty;
        public VatData vatData { get; set; } = new VatData();
        public int vatWithholdingCode { get; set; } = 0;
        public int vatWithholdingRate { get; set; } = 0;
        public bool weighable { get; set; } = false;
    }

    public class TaxAccommodation
    {
        public int id { get; set; } = 0;
        public int rate { get; set; } = 0;
        public string taxType { get; set; } = "VAT";
    }

    public class VatData
    {
        public int id { get; set; } = 0;
        public int rate { get; set; } = 0;
        public string taxType { get; set; } = "VAT";
    }

    public class TaxTotal
    {
        /// <summary>
        /// All six totals start at zero; nothing here computes them from the cart.
        /// </summary>
        public Amount allowanceTotal { get; set; } = new Amount();
        public Amount chargeTotal { get; set; } = new Amount();
        public Amount lineExtensionAmount { get; set; } = new Amount();
        public Amount payableAmount { get; set; } = new Amount();
        public Amount taxExclusiveAmount { get; set; } = new Amount();
        public Amount taxInclusiveAmount { get; set; } = new Amount();
    }

    public class VatDistribution
    {
        public int rate { get; set; } = 0;
        public Amount saleAmount { get; set; } = new Amount();
        /// <summary>
        /// Empty by default, whereas VatData and TaxAccommodation default to "VAT".
        /// </summary>
        public string taxType { get; set; } = string.Empty;
        public Amount taxValue { get; set; } = new Amount();
    }
}
