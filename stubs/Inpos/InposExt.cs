// STAND-IN: Inpos SDK'sının (InposExt) yerine geçen küçük kütüphane ve onun sürdüğü yazarkasanın
// süreç içi basit bir taklidi. Gerçek SDK ve cihaz burada yok; InposWrapper'ın çağırdığı üyeler
// kadarı yazıldı. Her cevap gönderilenden hesaplanır. Ayarlar (ortam değişkenleri):
//   INPOS_SERIAL      cihazın 12 haneli sicil numarası (varsayılan JH0000000001)
//   INPOS_SALE_LIMIT  fişli satış limiti, kuruş (varsayılan 500000 = 5000.00 TL)
//   INPOS_PAPER_OUT   1 ise rulo bitmiş sayılır
// Tutarlar kuruş, miktarlar binde birdir (multiplier 1000 = 1 adet).
using System;
using System.Collections.Generic;

namespace Inpos
{
    public enum InposExtError { OK = 0, INIT_REQUIRED = 1, COMMUNICATION_ERROR_EVENT_NOT_FIRED = 2, ARGUMENT_ERROR = 4, FILE_NOT_FOUND = 6, FILE_INVALID = 9 }
    public enum InposExtErrorDetail { NoError = 0, WrongState = 1, InvalidSection = 2, InvalidAmount = 3 }
    public enum InposEcrState { INITIALIZATION = 0, WORKING = 4, SALE = 5, PAYMENT = 6, MAIN_MENU = 7, CLOSING = 8, ZREPORT = 9, KAGITYOK = 10, ISYERI_YAZICI = 11 }
    public enum InposEcrSaleState { NON_SALE = 0, CREDIT_CARD = 1, BANK_CONTROL = 2, DOUBLE_CONFIRMATION = 3 }
    public enum InposSaleType { NORMAL = 0, INVOICE = 1 }
    public enum PaymentType { CASH = 0, CREDIT_CARD = 1, MEAL_CARD = 2, CREDIT = 3, OPENACCOUNT = 4, MONEYTRANSFER = 5 }
    public enum Acquirer { Sodexo = 1, MULTINET = 2, SETCARD = 3, METROPOLCARD = 4, Edenred = 5, TOKENFLEX = 6, Paycell = 7, IWALLET = 8 }
    public enum InvoiceType { INVOICE = 0, EINVOICE = 1, EARCHIVEINVOICE = 2 }
    public enum CustomerNoType { INDIVIDUAL = 0, TIN = 1 }
    public enum Unit { ADET = 0, GR = 1, KG = 2, TON = 3, ML = 4, LITRE = 5, METRE = 6, KM = 7, PORTION = 8 }

    public struct InposEcrSaleItem
    {
        public string name;
        public ulong unitPrice;
        public uint multiplier;
        public int discountRate;
        public ulong discountAmount;
        public byte section;
        public Unit unit;
    }

    public struct InposEcrSaleTotals
    {
        public ulong totalAmount;
        public ulong totalVat;
        public ulong amountToPay;
        public ulong cashPaymentAmount;
        public ulong creditCardPaymentAmount;
        public uint itemCount;
    }

    public struct InposPaymentTotal
    {
        public ulong totalAmount;
    }

    public struct InposEcrSaleTotalsExt
    {
        public ulong totalAmount;
        public ulong totalVat;
        public ulong cashPaymentAmount;
        public InposPaymentTotal creditCardPayment;
        public InposPaymentTotal mealCardPayment;
        public ulong otherPaymentAmount;
        public uint itemCount;

        public static bool operator ==(InposEcrSaleTotalsExt a, InposEcrSaleTotalsExt b) { return a.Equals(b); }
        public static bool operator !=(InposEcrSaleTotalsExt a, InposEcrSaleTotalsExt b) { return !a.Equals(b); }
        public override bool Equals(object obj) { return base.Equals(obj); }
        public override int GetHashCode() { return base.GetHashCode(); }
    }

    public struct InposSaleReceipt
    {
        public uint receiptNo;
        public uint zNo;
        public uint eruNo;
        public uint dateTime;

        public InposSaleReceipt(uint receiptNo, uint zNo, uint eruNo, uint dateTime)
        {
            this.receiptNo = receiptNo;
            this.zNo = zNo;
            this.eruNo = eruNo;
            this.dateTime = dateTime;
        }
    }

    public struct InposInvoiceData
    {
        public InvoiceType invoiceType;
        public uint slipCount;
        public uint printDeliveryNote;
        public string customerNo;
        public string invoiceNo;
        public CustomerNoType noType;
    }

    public static class InposExt
    {
        static readonly object _lock = new object();
        static readonly int[] SectionVat = { 20, 10, 1, 0 }; // bölüm 1-4

        static bool _initialized;
        static string _activeSerial = "";
        static InposEcrState _state = InposEcrState.WORKING;
        static InposExtErrorDetail _detail;
        static uint _lastReceiptNo, _zNo = 1, _lastReceiptTime;
        static int _lastZTime;
        static InposEcrSaleTotalsExt _sale, _lastSale;
        static bool _saleOpen;

        static string OwnSerial => Environment.GetEnvironmentVariable("INPOS_SERIAL") ?? "JH0000000001";
        static ulong Limit => ulong.TryParse(Environment.GetEnvironmentVariable("INPOS_SALE_LIMIT"), out ulong l) ? l : 500000;

        public static string Version() { return "InposExt stand-in 1.0"; }

        public static DateTime FromUnixTime(int seconds)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds).ToLocalTime();
        }

        static int Now() { return (int)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }

        static InposExtError Fail(InposExtError err, InposExtErrorDetail detail) { _detail = detail; return err; }

        // Bağlı değilse cihaz cevap vermez; bağlıysa detay sıfırlanır
        static InposExtError Ready()
        {
            _detail = InposExtErrorDetail.NoError;
            return _initialized ? InposExtError.OK : InposExtError.INIT_REQUIRED;
        }

        public static InposExtError Initialize(uint appNo, string serialNo, string listenIp, ushort port, uint timeout)
        {
            lock (_lock)
            {
                // Başka sicil numaralı cihaz ağda yok: hiç cevap gelmez
                _initialized = serialNo == OwnSerial;
                if (!_initialized) return InposExtError.COMMUNICATION_ERROR_EVENT_NOT_FIRED;
                _activeSerial = serialNo;
                return InposExtError.OK;
            }
        }

        public static void Close() { lock (_lock) { _initialized = false; _activeSerial = ""; } }

        public static InposExtError ActiveDevice(out string device)
        {
            lock (_lock) { device = _activeSerial; return Ready(); }
        }

        public static InposExtErrorDetail ErrorDetail() { return _detail; }

        public static InposExtError UnblockEcrKeys() { lock (_lock) { return Ready(); } }

        public static InposExtError EcrState(uint timeout, out InposEcrState state)
        {
            lock (_lock) { state = _state; return Ready(); }
        }

        public static InposExtError EcrSaleState(uint timeout, out InposEcrState state, out InposEcrSaleState saleState)
        {
            lock (_lock) { state = _state; saleState = InposEcrSaleState.NON_SALE; return Ready(); }
        }

        static InposSaleReceipt CurrentReceipt()
        {
            return _saleOpen ? new InposSaleReceipt(_lastReceiptNo + 1, _zNo, 1, 0) : new InposSaleReceipt(_lastReceiptNo, _zNo, 1, _lastReceiptTime);
        }

        static InposEcrSaleTotals Totals(InposEcrSaleTotalsExt s)
        {
            ulong paid = s.cashPaymentAmount + s.creditCardPayment.totalAmount + s.mealCardPayment.totalAmount + s.otherPaymentAmount;
            return new InposEcrSaleTotals
            {
                totalAmount = s.totalAmount,
                totalVat = s.totalVat,
                amountToPay = s.totalAmount > paid ? s.totalAmount - paid : 0,
                cashPaymentAmount = s.cashPaymentAmount,
                creditCardPaymentAmount = s.creditCardPayment.totalAmount,
                itemCount = s.itemCount
            };
        }

        // Kart ödemeleri bankasız anında onaylanır: bekleyen kart işlemi olmaz
        public static InposExtError SaleState(uint timeout, out InposEcrSaleState saleState, ref InposEcrSaleTotals totals, ref InposSaleReceipt receipt)
        {
            lock (_lock)
            {
                saleState = InposEcrSaleState.NON_SALE;
                var err = Ready();
                if (err != InposExtError.OK) return err;
                totals = Totals(_saleOpen ? _sale : _lastSale);
                receipt = CurrentReceipt();
                return err;
            }
        }

        public static InposExtError ReceiptData(uint timeout, ref InposSaleReceipt receipt, ref InposEcrSaleTotalsExt totals)
        {
            lock (_lock)
            {
                var err = Ready();
                if (err != InposExtError.OK) return err;
                totals = _saleOpen ? _sale : _lastSale;
                receipt = CurrentReceipt();
                return err;
            }
        }

        public static InposExtError SaleType(uint timeout, ref InposSaleType saleType)
        {
            lock (_lock)
            {
                saleType = _saleOpen && _sale.totalAmount > Limit ? InposSaleType.INVOICE : InposSaleType.NORMAL;
                return Ready();
            }
        }

        public static InposExtError SaleLimit(uint timeout, ref ulong limit) { lock (_lock) { limit = Limit; return Ready(); } }

        public static InposExtError LastZDateTime(uint timeout, ref int dateTime) { lock (_lock) { dateTime = _lastZTime; return Ready(); } }

        public static InposExtError EcrDateTime(uint timeout, ref int dateTime) { lock (_lock) { dateTime = Now(); return Ready(); } }

        public static InposExtError CheckPrinterPaper(uint timeout)
        {
            lock (_lock)
            {
                var err = Ready();
                if (err == InposExtError.OK && Environment.GetEnvironmentVariable("INPOS_PAPER_OUT") == "1") return InposExtError.FILE_INVALID;
                return err;
            }
        }

        // Durum geçişi: yalnız beklenen durumdaysa
        static InposExtError Move(InposEcrState from, InposEcrState to)
        {
            var err = Ready();
            if (err != InposExtError.OK) return err;
            if (_state != from) return Fail(InposExtError.FILE_NOT_FOUND, InposExtErrorDetail.WrongState);
            _state = to;
            return err;
        }

        public static InposExtError Login(uint timeout) { lock (_lock) { return Move(InposEcrState.WORKING, InposEcrState.MAIN_MENU); } }

        public static InposExtError StartSale(uint timeout)
        {
            lock (_lock)
            {
                var err = Move(InposEcrState.MAIN_MENU, InposEcrState.SALE);
                if (err == InposExtError.OK) { _saleOpen = true; _sale = new InposEcrSaleTotalsExt(); }
                return err;
            }
        }

        public static InposExtError CancelSale(uint timeout)
        {
            lock (_lock)
            {
                var err = Ready();
                if (err != InposExtError.OK) return err;
                if (!_saleOpen) return Fail(InposExtError.FILE_NOT_FOUND, InposExtErrorDetail.WrongState);
                _saleOpen = false;
                _state = InposEcrState.MAIN_MENU;
                return err;
            }
        }

        public static InposExtError AddSaleItem(uint timeout, ref InposEcrSaleItem item, ref InposEcrSaleTotals totals)
        {
            lock (_lock)
            {
                var err = Ready();
                if (err != InposExtError.OK) return err;
                if (_state != InposEcrState.SALE) return Fail(InposExtError.FILE_NOT_FOUND, InposExtErrorDetail.WrongState);
                if (item.section < 1 || item.section > SectionVat.Length) return Fail(InposExtError.ARGUMENT_ERROR, InposExtErrorDetail.InvalidSection);
                if (item.unitPrice == 0) return Fail(InposExtError.ARGUMENT_ERROR, InposExtErrorDetail.InvalidAmount);
                ulong line = item.unitPrice * item.multiplier / 1000;
                line -= Math.Min(line, item.discountAmount);
                line -= line * (ulong)Math.Max(0, Math.Min(100, item.discountRate)) / 100;
                int vat = SectionVat[item.section - 1];
                _sale.totalAmount += line;
                _sale.totalVat += line * (ulong)vat / (ulong)(100 + vat);
                _sale.itemCount++;
                totals = Totals(_sale);
                return err;
            }
        }

        public static InposExtError AddPayment(PaymentType type, ulong amount) { return AddPayment(type, amount, Acquirer.Sodexo, 0); }

        public static InposExtError AddPayment(PaymentType type, ulong amount, Acquirer acquirer, int installment)
        {
            lock (_lock)
            {
                var err = Ready();
                if (err != InposExtError.OK) return err;
                if (_state != InposEcrState.SALE || _sale.itemCount == 0) return Fail(InposExtError.FILE_NOT_FOUND, InposExtErrorDetail.WrongState);
                if (amount == 0) return Fail(InposExtError.ARGUMENT_ERROR, InposExtErrorDetail.InvalidAmount);
                Pay(type, amount);
                if (Totals(_sale).amountToPay == 0)
                {
                    // Limit üstü satış fatura bilgisi bekler, altı fiş olarak kapanır
                    if (_sale.totalAmount > Limit) _state = InposEcrState.PAYMENT;
                    else CloseReceipt();
                }
                return err;
            }
        }

        static void Pay(PaymentType type, ulong amount)
        {
            switch (type)
            {
                case PaymentType.CASH: _sale.cashPaymentAmount += amount; break;
                case PaymentType.CREDIT_CARD: _sale.creditCardPayment.totalAmount += amount; break;
                case PaymentType.MEAL_CARD: _sale.mealCardPayment.totalAmount += amount; break;
                default: _sale.otherPaymentAmount += amount; break;
            }
        }

        static void CloseReceipt()
        {
            _lastReceiptNo++;
            _lastReceiptTime = (uint)Now();
            _lastSale = _sale;
            _saleOpen = false;
            _state = InposEcrState.MAIN_MENU;
        }

        public static InposExtError EndSale(PaymentType type)
        {
            lock (_lock)
            {
                var err = Ready();
                if (err != InposExtError.OK) return err;
                if (_state != InposEcrState.SALE || _sale.itemCount == 0 || _sale.totalAmount > Limit) return Fail(InposExtError.FILE_NOT_FOUND, InposExtErrorDetail.WrongState);
                ulong due = Totals(_sale).amountToPay;
                if (due > 0) Pay(type, due);
                CloseReceipt();
                return err;
            }
        }

        public static InposExtError EndSaleWithInvoice(ref InposInvoiceData invoice)
        {
            lock (_lock)
            {
                var err = Ready();
                if (err != InposExtError.OK) return err;
                if (_state != InposEcrState.PAYMENT) return Fail(InposExtError.FILE_NOT_FOUND, InposExtErrorDetail.WrongState);
                int len = (invoice.customerNo ?? "").Length;
                if (len != 10 && len != 11) return Fail(InposExtError.ARGUMENT_ERROR, InposExtErrorDetail.InvalidAmount);
                CloseReceipt();
                return err;
            }
        }

        public static InposExtError XReport()
        {
            lock (_lock)
            {
                var err = Ready();
                if (err == InposExtError.OK && _saleOpen) return Fail(InposExtError.FILE_NOT_FOUND, InposExtErrorDetail.WrongState);
                return err;
            }
        }

        public static InposExtError ZReport()
        {
            lock (_lock)
            {
                var err = XReport();
                if (err != InposExtError.OK) return err;
                _zNo++;
                _lastReceiptNo = 0;
                _lastZTime = Now();
                _lastSale = new InposEcrSaleTotalsExt();
                return err;
            }
        }
    }
}
