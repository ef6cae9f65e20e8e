/*
 * Drives a fiscal register by request and reply. Each call builds TLV fields into a byte list with
 * AddField and AddText, and Send prefixes the command byte and passes the frame to the ISecureComm
 * set by SetCommObject. Exchange then turns the reply's error code, state and GROUP_INFO texts
 * into "error|state|param..." text. Connect must run first: it pairs with FiscalRegisterNo and
 * rebuilds the link with the buffer size and model the register reports. PrintJSONDocumentDeptOnly
 * chains several exchanges and stops at the first reply that does not start with "0|".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Ixsazo.Common;
using Ixsazo.ExDevice;
using Ixsazo.GMPCommon;
using Ixsazo.POS.HttpCompactPrinter;
using Newtonsoft.Json;

namespace Ixsazo.POS.CompactPrinter.FP300
{
    /// <summary>
    /// Yazarkasa ile eşleşme, fiş açma/kapama, ödeme ve raporlar; her çağrı yazarkasayla bir
    /// istek/cevap alışverişidir.
    /// </summary>
    public partial class CompactPrinter
    {
        /// <summary>
        /// Null until SetCommObject or Connect runs; Send throws while it is null.
        /// </summary>
        private ISecureComm secureComm = null;
        private bool isVx675 = false;

        public string FiscalRegisterNo { get; set; } = "";
        /// <summary>
        /// Stays 2048 until Connect reads the size from the pairing reply. Every SecureComm created
        /// afterwards gets the new value.
        /// </summary>
        public int PrinterBufferSize { get; private set; } = 2048;

        /// <summary>
        /// These two properties forward to the static Logger, so setting them on one instance
        /// changes logging for every instance.
        /// </summary>
        public string LogDirectory
        {
            get { return Logger.Directory; }
            set { Logger.Directory = value; }
        }

        public int LogerLevel
        {
            get { return (int)Logger.Level; }
            // The cast is unchecked. A value above 3 lets every level through, and a negative
            // value drops even errors.
            set { Logger.Level = (LogLevel)value; }
        }

        public void SetCommObject(object comm)
        {
            // Each call replaces the link with a new SecureComm built from the current buffer size
            // and model flag.
            secureComm = new SecureComm(comm, PrinterBufferSize, isVx675);
        }

        /// <summary>
        /// Eşleşme: bu POS'un bilgileri ve mali sicil no gönderilir; yazarkasa tampon boyunu ve
        /// modelini döner, kendi sicil numarası değilse reddeder.
        /// </summary>
        public bool Connect(object comm, DeviceInfo info)
        {
            LogMethodInfo(MethodInfo.GetCurrentMethod(), new List<string>() { comm.GetType().Name, info.TerminalNo });

            // The first link uses the default buffer size, because the reported size is only known
            // from the pairing reply.
            SetCommObject(comm);
            List<byte> bytes = new List<byte>();
            AddText(bytes, Tags.TAG_FISCAL_NO, FiscalRegisterNo);
            foreach (string line in new[] { info.TerminalNo, info.Brand, info.Model, info.SerialNum, info.IP + ":" + info.Port, info.Version })
                AddText(bytes, Tags.TAG_TEXT, line);

            FPUResponse fpuResponse = Send(new FPURequest(Command.PAIRING, bytes.ToArray()));
            if (fpuResponse.ErrorCode != 0)
            {
                Logger.Log(LogLevel.ERROR, "Eşleşme reddedildi, hata: " + fpuResponse.ErrorCode);
                return false;
            }
            // The first reply text is the buffer size and the second the model name, e.g. "2048"
            // and "FP300". Only exactly "VX675" sets the flag.
            List<string> answer = Params(fpuResponse);
            PrinterBufferSize = int.Parse(answer[0]);
            isVx675 = answer[1] == "VX675";
            // The link is rebuilt here so that it carries the reported size and model flag.
            SetCommObject(comm);
            return true;
        }

        public string SendTimeOutInformation(string timeout)
        {
            List<byte> bytes = new List<byte>();
            AddText(bytes, Tags.TAG_TEXT, timeout);
            return Exchange(Command.TIMEOUT_INFO, bytes);
        }

        public string SignInCashier(int cashierNo, string password)
        {
            LogMethodInfo(MethodInfo.GetCurrentMethod(), new List<string>() { cashierNo.ToString() });

            List<byte> bytes = new List<byte>();
            // The cashier number is one BCD byte: 12 goes as 0x12, and 123 loses its hundreds
            // digit to become 0x23. The password is sent but left out of the logged values.
            AddField(bytes, Tags.TAG_CASHIER_NO, MessageBuilder.ConvertIntToBCD(cashierNo, 1));
            AddText(bytes, Tags.TAG_TEXT, password);
            return Exchange(Command.SIGNIN_CASHIER, bytes);
        }

        public string CheckPrinterStatus()
        {
            return Exchange(Command.CHECK_STATUS, new List<byte>());
        }

        public string PrintDocumentHeader()
        {
            LogMethodInfo(MethodInfo.GetCurrentMethod(), new List<string>());
            return Exchange(Command.DOCUMENT_HEADER, new List<byte>());
        }

        /// <summary>
        /// Tipli belge (fatura, e-Fatura, e-Arşiv...) başlığı: TCKN/VKN ve belge tutarı ile.
        /// </summary>
        public string PrintDocumentHeader(string tcknVkn, decimal amount, int docType)
        {
            LogMethodInfo(MethodInfo.GetCurrentMethod(), new List<string>() { tcknVkn, amount.ToString(), docType.ToString() });

            List<byte> bytes = new List<byte>();
            AddField(bytes, Tags.TAG_DOCUMENT_TYPE, MessageBuilder.ConvertIntToBCD(docType, 1));
            AddText(bytes, Tags.TAG_TCKN_VKN, tcknVkn);
            // The amount is cut to two decimals, scaled by 1000 and packed into the fewest BCD
            // bytes. For example, 12.349 becomes 12.34, then 12340, sent as 01 23 40. The sign is
            // dropped.
            AddField(bytes, Tags.TAG_AMOUNT, MessageBuilder.ConvertDecimalToBCD(TruncateDigitsAfterComma(amount, 2), 3));
            return Exchange(Command.DOCUMENT_HEADER, bytes);
        }

        /// <summary>
        /// Açık fişe belgenin kalemlerini, indirimlerini, ödemelerini ve alt notlarını gönderir;
        /// ödenmiş fiş CloseReceipt için açık kalır. İlk hatada o cevabı döner.
        /// </summary>
        public string PrintJSONDocumentDeptOnly(string jsonStr)
        {
            LogMethodInfo(MethodInfo.GetCurrentMethod(), new List<string>() { jsonStr });

            JSONDocument jsonDoc = JsonConvert.DeserializeObject<JSONDocument>(jsonStr);
            string result = PrintDeptItems(jsonDoc.FiscalItems);

            // Missing adjustment or payment lists count as empty. Each step checks the previous
            // reply first, so the first failed reply is returned and nothing further is sent.
            foreach (Adjustment adj in jsonDoc.Adjustments ?? new List<Adjustment>())
            {
                if (Failed(result)) return result;
                result = PrintAdjustment((int)adj.Type, adj.Amount, adj.Percentage, adj.NoteLine1);
            }

            foreach (PaymentInfo payment in jsonDoc.Payments ?? new List<PaymentInfo>())
            {
                if (Failed(result)) return result;
                List<byte> bytes = new List<byte>();
                // Payment type and index take one BCD byte each, and the amount uses the same
                // truncate-and-scale encoding as the header. The credit description is sent only
                // when it is non-empty.
                AddField(bytes, Tags.TAG_PAYMENT_TYPE, MessageBuilder.ConvertIntToBCD((int)payment.Type, 1));
                AddField(bytes, Tags.TAG_PAYMENT_INDEX, MessageBuilder.ConvertIntToBCD(payment.Index, 1));
                AddField(bytes, Tags.TAG_AMOUNT, MessageBuilder.ConvertDecimalToBCD(TruncateDigitsAfterComma(payment.PaidTotal, 2), 3));
                if (!string.IsNullOrEmpty(payment.CreditDescription))
                    AddText(bytes, Tags.TAG_TEXT, payment.CreditDescription);
                result = Exchange(Command.PAYMENT, bytes);
            }

            // All footer notes go in one request, each upper-cased with Turkish rules. Nothing is
            // sent if the list is null or empty or an earlier step failed.
            if (!Failed(result) && jsonDoc.FooterNotes != null && jsonDoc.FooterNotes.Count > 0)
            {
                List<byte> bytes = new List<byte>();
                foreach (string note in jsonDoc.FooterNotes)
                    AddText(bytes, Tags.TAG_TEXT, Utils.FixTurkishUpperCase(note));
                result = Exchange(Command.FOOTER_NOTES, bytes);
            }
            return result;
        }

        /// <summary>
        /// Ödenmiş fişi kapatır; ilk parametre fişin mali numarasıdır.
        /// </summary>
        public string CloseReceipt(bool slipCopy)
        {
            LogMethodInfo(MethodInfo.GetCurrentMethod(), new List<string>() { slipCopy.ToString() });
            return Exchange(Command.CLOSE_RECEIPT, Flag(slipCopy ? 1 : 0));
        }

        public string VoidReceipt()
        {
            LogMethodInfo(MethodInfo.GetCurrentMethod(), new List<string>());
            return Exchange(Command.VOID_RECEIPT, new List<byte>());
        }

        public string PrintXReport(int reportType)
        {
            LogMethodInfo(MethodInfo.GetCurrentMethod(), new List<string>() { reportType.ToString() });
            return Exchange(Command.X_REPORT, Flag(reportType));
        }

        /// <summary>
        /// Parametreler: gönderilmemiş belge sayısı, sonra elektronik journal numarası.
        /// </summary>
        public string PrintZReport()
        {
            LogMethodInfo(MethodInfo.GetCurrentMethod(), new List<string>());
            return Exchange(Command.Z_REPORT, new List<byte>());
        }

        /// <summary>
        /// Son Z raporunun (isZ) veya son fişin bilgileri parametre olarak döner.
        /// </summary>
        public string GetLastDocumentInfo(bool isZ)
        {
            LogMethodInfo(MethodInfo.GetCurrentMethod(), new List<string>() { isZ.ToString() });
            // Flag 1 asks for the last Z report; 0 asks for the last receipt.
            return Exchange(Command.LAST_DOCUMENT_INFO, Flag(isZ ? 1 : 0));
        }

        /// <summary>
        /// Günün rakamları DailySummary JSON'u olarak. Yazarkasa ilk satırda kümülatif toplam ve
        /// KDV'yi, sonra her belge tipi için bir satır gönderir:
        /// tip;geçerli;iptal;geçerliTutar;iptalTutar;kdv;nakit;kredi;diğer;oran:kdv:satış,...
        /// </summary>
        public string GetDailySummary()
        {
            LogMethodInfo(MethodInfo.GetCurrentMethod(), new List<string>());

            // This call goes through Send directly because the reply texts become JSON here. On
            // error it returns only "code|state", the same shape Exchange gives.
            FPUResponse fpuResponse = Send(new FPURequest(Command.DAILY_SUMMARY, new byte[] { }));
            if (fpuResponse.ErrorCode != 0)
                return fpuResponse.ErrorCode + "|" + fpuResponse.FPUState;

            List<string> lines = Params(fpuResponse);
            // The first text is "total;vat". Number parsing expects a dot as the decimal point.
            string[] cumulative = lines[0].Split(';');
            DailySummary summary = new DailySummary { CummulativeTotal = Number(cumulative[0]), CummulativeVat = Number(cumulative[1]) };
            // Each further line needs at least ten semicolon fields. For example,
            // "1;3;1;150.00;20.00;25.00;100.00;50.00;0.00;20:25.00:150.00" gives type 1, 3 valid,
            // 1 cancelled, and one VAT group at rate 20 with 25.00 VAT on 150.00 sales.
            foreach (string line in lines.Skip(1))
            {
                string[] p = line.Split(';');
                SummaryItem item = new SummaryItem
                {
                    DocumentType = int.Parse(p[0]),
                    ValidCount = int.Parse(p[1]),
                    CancelledCount = int.Parse(p[2]),
                    ValidAmount = Number(p[3]),
                    CancelledAmount = Number(p[4]),
                    VatTotal = Number(p[5]),
                    Cash = Number(p[6]),
                    Credit = Number(p[7]),
                    Other = Number(p[8])
                };
                // An empty tenth field yields no VAT groups, because empty entries are removed
                // before each "rate:vat:sale" triple is split.
                foreach (string vat in p[9].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] v = vat.Split(':');
                    item.VatGroupSales.Add(new VatGroupSale { VatRate = int.Parse(v[0]), VatAmount = Number(v[1]), SaleAmount = Number(v[2]) });
                }
                summary.summaries.Add(item);
            }
            return JsonConvert.SerializeObject(summary);
        }

        private static double Number(string text)
        {
            // Invariant culture keeps the dot as the decimal separator even when the process
            // culture is Turkish.
            return double.Parse(text, CultureInfo.InvariantCulture);
        }

        private static bool Failed(string result)
        {
            // Exchange always writes the error code first, so "0|..." means success and "3|2" is a
            // failure.
            return !result.StartsWith("0|");
        }

        private static List<byte> Flag(int value)
        {
            List<byte> bytes = new List<byte>();
            AddField(bytes, Tags.TAG_FLAG, MessageBuilder.ConvertIntToBCD(value, 1));
            return bytes;
        }

        private static void AddField(List<byte> bytes, Tags tag, byte[] value)
        {
            // A field is its tag bytes without leading zeros, then a BER length, then the value. A
            // 200-byte value gets the length bytes 81 C8.
            bytes.AddRange(MessageBuilder.HexToByteArray((int)tag));
            bytes.AddRange(MessageBuilder.AddLength(value.Length));
            bytes.AddRange(value);
        }

        private static void AddText(List<byte> bytes, Tags tag, string text)
        {
            // Null text is sent as an empty field rather than skipped.
            AddField(bytes, tag, MessageBuilder.DefaultEncoding.GetBytes(text ?? ""));
        }

        /// <summary>
        /// Cevabın bilgi satırları (GROUP_INFO içindeki metinler), geldiği sırayla.
        /// </summary>
        private static List<string> Params(FPUResponse fpuResponse)
        {
            GMPGroup info = GMPMessage.Parse(fpuResponse.Data).FindGroup((int)Tags.GROUP_INFO);
            // Only the first GROUP_INFO group is read, and the tags inside it are not checked.
            // Without that group the list is empty.
            return info == null ? new List<string>() : info.Fields.Select(f => f.Text).ToList();
        }

        private string Exchange(Command command, List<byte> bytes)
        {
            // Example: error 0 in state 1 with reply texts "3" and "1" gives "0|1|3|1". Error 3 in
            // state 2 gives "3|2", because reply texts are read only on success.
            FPUResponse fpuResponse = Send(new FPURequest(command, bytes.ToArray()));
            SFResponse r = new SFResponse();
            r.Add(SFResponseLabel.ERROR_CODE, fpuResponse.ErrorCode);
            r.Add(SFResponseLabel.STATUS, fpuResponse.FPUState);
            if (fpuResponse.ErrorCode == 0)
                foreach (string param in Params(fpuResponse))
                    r.Add(SFResponseLabel.PARAM, param);
            return r.GetString();
        }

        /// <summary>
        /// İstek çerçevesi: komut baytı ve veri; cevap: hata kodu, yazarkasa durumu ve veri.
        /// </summary>
        private FPUResponse Send(FPURequest request)
        {
            if (secureComm == null)
                throw new InvalidOperationException("Yazarkasa bağlantısı yok");

            // The frame is the command byte followed by the TLV data. CHECK_STATUS with no data is
            // the single byte 04.
            byte[] frame = new byte[request.Data.Length + 1];
            frame[0] = (byte)request.Command;
            request.Data.CopyTo(frame, 1);
            byte[] answer = secureComm.SendRecv(frame);
            // Reply byte 0 is the error code, byte 1 the register state, and the rest is TLV data
            // for Params.
            return new FPUResponse { ErrorCode = answer[0], FPUState = answer[1], Data = answer.Skip(2).ToArray() };
        }

        /// <summary>
        /// Yuvarlamadan keser: 12.349 -> 12.34.
        /// </summary>
        private static decimal TruncateDigitsAfterComma(decimal value, int digits)
        {
            // Truncation goes toward zero, so -12.349 gives -12.34 rather than -12.35.
            decimal factor = (decimal)Math.Pow(10, digits);
            return Math.Truncate(value * factor) / factor;
        }

        private static void LogMethodInfo(MethodBase method, List<string> methodParams)
        {
            Logger.LogMethodInfo(method, methodParams);
        }
    }
}
