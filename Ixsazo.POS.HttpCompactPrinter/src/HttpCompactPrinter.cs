/*
 * Sends a POS sale document to a fiscal device as JSON over HTTPS, and can also probe a device
 * with a single request. PrintJSONDocumentDeptOnly parses the POS JSON with Newtonsoft, then makes
 * three calls in a fixed order through one JsonConnector: terminal info, init document and send
 * document. Each call must return HTTP 200 and responseCode "0" before the next one starts. The
 * sale id returned by init feeds ConvertToSaleTransaction, which builds the body of the final
 * call. Printer, the fiscal number and the secure-comm object live in static fields, so every
 * instance shares them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixsazo.POS.CompactPrinter.FP300;
using Ixsazo.ExDevice;
using Ixsazo.Common;
using System.Reflection;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using System.Threading;
using Ixsazo.POS.HttpCompactPrinter.data;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace Ixsazo.POS.HttpCompactPrinter
{
    [System.Runtime.InteropServices.Guid("DDA8C063-FA5F-4424-84DF-68AABADFC11C")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComSourceInterfaces(typeof(ICompactPrinter))]
    public class HttpCompactPrinter : IHttpCompactPrinter
    {
        protected const int PRINTER_LINE_LENGTH = 48;

        /// <summary>
        /// Backing field for Printer, filled on the first read of that property.
        /// </summary>
        private static IHttpCompactPrinter printer = null;
        private static ISecureComm secureComm = null;
        private static DeviceInfo serverInfo = null;
        /// <summary>
        /// Static, so a value set through FiscalRegisterNo on any instance is seen by all
        /// instances.
        /// </summary>
        static string fiscalId = "";
        static string currentLog = "";
        static int supportedBufferSize = 2048;
        static bool onReporting = false;
        /// <summary>
        /// Sent as clientSerial in both the terminal-info and the init requests.
        /// </summary>
        static string DEFAULT_CLIENT_SERIAL = "CLI12345678";

        public static IHttpCompactPrinter Printer
        {
            get 
            {
                if (printer == null)
                    printer = new HttpCompactPrinter();

                return printer;
            }
        }
        /// <summary>
        /// Reads and writes the static fiscalId, not per-instance state.
        /// </summary>
        public string FiscalRegisterNo
        {
            get
            {
                return fiscalId;
            }
            set
            {
                fiscalId = value;
            }
        }
       
        /// <summary>
        /// Delegates to the static secureComm object.
        /// </summary>
        public bool IsVx675
        {
            get
            {
                return secureComm.IsVx675;
            }
        }

        public event OnReportLineHandler OnReportLine = null;
        public event OnFileSendingProgressHandler OnFileSendingProgress = null;

        /// <summary>
        /// Returns (true, message) only when all three device calls succeed; every other outcome
        /// returns false with a step-specific or exception message.
        /// </summary>
        public (bool, string) PrintJSONDocumentDeptOnly(DeviceInfo sInfo, string jsonStr)
        {
            // Logs the raw JSON before it is parsed, so input that fails to parse is still
            // recorded.
            LogMethodInfo( MethodInfo.GetCurrentMethod(), new List<string> { jsonStr });

            // Newtonsoft fills the public fields of JSONDocument, which System.Text.Json skips by
            // default. This line sits outside the try block, so malformed JSON throws to the
            // caller instead of returning false.
            JSONDocument jsonDoc = JsonConvert.DeserializeObject<JSONDocument>(jsonStr);

            TerminalInfo terminalInfo = new TerminalInfo();

            terminalInfo.clientSerial = DEFAULT_CLIENT_SERIAL;
            // The device serial identifies the target device; the client serial is always
            // DEFAULT_CLIENT_SERIAL.
            terminalInfo.serverSerial = sInfo.SerialNum;

            string terminalRequest = JsonSerializer.Serialize(terminalInfo);

            string ip = sInfo.DevIp;
            string port = sInfo.Port.ToString();

            if (string.IsNullOrEmpty(ip) || string.IsNullOrEmpty(port))
            {
                return (false, "ip port boş");
            }

            string url = "https://" + ip + ":" + port;

            try
            {
                // A single connector, carrying the local MAC address from GetMacAddress, serves
                // all three calls in order.
                JsonConnector connector = new JsonConnector(url, GetMacAddress());

                (int terminalHttpResponse, string terminalResponse) = connector.SendRecv(ApiEndpoints.GetTerminalInfo, terminalRequest);
                // The body is parsed before the status check, so a non-JSON error body throws and
                // ends in the catch block.
                TerminalInfoResponse terminalInfoResponse =  JsonSerializer.Deserialize<TerminalInfoResponse>(terminalResponse);

                // Requires both transport success and responseCode "0"; either one failing stops
                // the sequence here.
                if (terminalHttpResponse == 200 && terminalInfoResponse.responseCode == "0") 
                {

                    // Waits two seconds before each of the later calls, so a successful print
                    // takes at least four seconds.
                    Thread.Sleep(2000);

                    InitInfo initRequestInfo = new InitInfo();
                    initRequestInfo.clientSerial = DEFAULT_CLIENT_SERIAL; 
                    initRequestInfo.serverSerial = sInfo.SerialNum;

                    string initRequest = JsonSerializer.Serialize(initRequestInfo);

                    (int initHttpResponse, string initRecv) = connector.SendRecv(ApiEndpoints.InitDocument, initRequest);

                    InitDocumentResponse initDocumentResponse = JsonSerializer.Deserialize<InitDocumentResponse>(initRecv);

                    if (initHttpResponse == 200 && initDocumentResponse.responseCode == "0")
                    {
                        // The saleID from init becomes both salesID and the documentId inside the
                        // converted document.
                        SaleTransaction salesDocument = ConvertToSaleTransaction(jsonDoc, initDocumentResponse.saleID);

                        SendDocument sendDoc = new SendDocument();
                        sendDoc.serverSerial = initRequestInfo.serverSerial;
                        sendDoc.clientSerial = initRequestInfo.clientSerial;
                        sendDoc.salesDocument = salesDocument;

                        string bodyStr = JsonSerializer.Serialize(sendDoc);

                        Thread.Sleep(2000);

                        (int sendHttpResponse, string sendRecv) = connector.SendRecv(ApiEndpoints.SendDocument, bodyStr);

                        SendDocumentResponse sendDocumentResponse = JsonSerializer.Deserialize<SendDocumentResponse>(sendRecv);

                        // On success the message joins the terminal and init responses; the send
                        // response is not included.
                        if (sendHttpResponse == 200 && sendDocumentResponse.responseCode == "0")
                            return (true, terminalResponse + "\n" + initRecv);

                        return (false, "sendDocument: " + sendRecv);
                    }

                    return (false, "initHttpResponse: " + initRecv);
                }

                // Each failure returns a step prefix plus the raw device response for that step.
                return (false, "terminalRespose" + terminalResponse);

            }
            catch (Exception exc) 
            {
                // Network errors, deserialization errors and null responses all end here as
                // (false, exception message).
                return (false, exc.Message);
            }
        }

        /// <summary>
        /// Dinamik JSON'ı  SaleTransaction tipine donusturur 
        /// </summary>
        /// <param name="jsonDocument"> POS tarafindan gonderilen JSON dokuman </param>
        /// <param name="saleId"> Belgenin id si, initDocument artik sale Id donduruyor ona gore yazildi</param>
        /// <returns>SaleTransaction tipi donduruyor json parse edilerek</returns>
        public SaleTransaction ConvertToSaleTransaction(JSONDocument jsonDocument, string saleId)
        {
            // Document adjustments are negated: an Amount of 5 is sent as -5. isItemAdjustment is
            // true for any nonzero amount, and the POS adjustment Type is not carried. A null
            // Adjustments or FiscalItems list yields null here. unitPrice keeps the unscaled
            // price, so 12.50 stays 12.50.
            SaleTransaction result = new SaleTransaction
            {
                adjustments = jsonDocument.Adjustments?.Select(adj => new Adjustments
                {
                    amount = new Amount { value = -adj.Amount },
                    isItemAdjustment = adj.Amount != 0,
                    percentage = adj.Percentage,
                    surcharge = false
                }).ToList(),
                documentDetail = new DocumentDetail(),
                shoppingCart = jsonDocument.FiscalItems?.Select(item =>
                {
                    // An item adjustment is added only when Adj is present, and unlike document
                    // adjustments its amount keeps its sign.
                    List<Adjustments> itemAdjustments = new List<Adjustments>();
                    if (item.Adj != null)
                    {
                        itemAdjustments.Add(new Adjustments
                        {
                            amount = new Amount
                            {
                                value = item.Adj.Amount
                            },
                            percentage = item.Adj.Percentage
                        });
                    }

                    // Every item is sent as a DEPARTMENT item with VAT id 2 at rate 0.
                    // afterAdjAmount is the price scaled by 1000, so 12.50 becomes 12500; quantity is
                    // scaled the same way and saleAmount is the scaled line total.
                    return new CartItem
                    {
                        adjustments = itemAdjustments,
                        afterAdjAmount = new Amount { value = item.Price * 1000 },
                        cancelled = item.isVoided,
                        correctable = true,
                        description = item.Name,
                        id = item.Id,
                        quantity = new Amount { value = item.Quantity * 1000 },
                        saleAmount = new Amount { value = item.Price * item.Quantity * 1000 },
                        stoppageRate = 2,
                        taxAccommodation = new TaxAccommodation { id = 0, rate = 0, taxType = "VAT" },
                        type = "DEPARTMENT",
                        unitPrice = new Amount { value = item.Price },
                        unitType = "AD",
                        vatData = new VatData { id = 2, rate = 0, taxType = "VAT" },
                        vatWithholdingCode = 0,
                        vatWithholdingRate = 2,
                        weighable = false
                    };
                }).ToList(),
                taxTotal = new TaxTotal(),
                vatDistribution = new List<VatDistribution>(),
                documentURL = "",
                isCancelled = false,
                isLastItemRemovable = true,
                isWaybill = false,
                medicalExaminationAmount = new Amount { value = 0.00M },
                monetaryUnit = "TRY",
                salesID = saleId
            };

            // documentId is set to the same sale id as salesID.
            result.documentDetail.docInformation.documentId = saleId; // json ın ic kitlisindede kullanıyor initDoument dan gelen Id

            return result;
        }

        /// <summary>
        /// Sends one request to the given endpoint and reports reachability.
        /// </summary>
        public (bool,string) Connect(DeviceInfo sInfo,string api = "", string requestData = "")
        {
            string ip = sInfo.DevIp;
            string port = sInfo.Port.ToString();

            if (string.IsNullOrEmpty(ip) || string.IsNullOrEmpty(port))
            {
                return (false, "ip port boş");
            }
                                                
            string url = "https://" + ip + ":" + port;

            try
            {                
                JsonConnector connector = new JsonConnector( url , GetMacAddress());

                (int httpResponse, string recvData) = connector.SendRecv(api, requestData);

                // HTTP 200 with an empty body counts as connected. HTTP 200 with any body returns
                // false with a message pointing to the service menu. Any other status returns the
                // body as the message.
                if(httpResponse == 200)
                {
                    if(!string.IsNullOrEmpty(recvData))
                    {
                        return (false, "Bağlantıyı Servis Menüsünden gerçekleştirebilirsiniz");
                    }

                    return (true, "Bağlandı");
                }

                return (false, recvData);

            }
            catch (Exception exc)
            {
                return (false, exc.Message);
            }
        }

        /// <summary>
        /// Delegates to the shared Logger.
        /// </summary>
        protected void LogMethodInfo(MethodBase method, List<string> methodParams)
        {
            Logger.LogMethodInfo(method, methodParams);
        }

        /// <summary>
        /// Returns the address of the first interface in enumeration order whose status is Up,
        /// formatted by PhysicalAddress.ToString as hex digits without separators.
        /// </summary>
        protected string GetMacAddress()
        {
            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

            foreach (var networkInterface in networkInterfaces)
            {
                if (networkInterface.OperationalStatus == OperationalStatus.Up)
                {
                    return networkInterface.GetPhysicalAddress().ToString();                    
                }
            }

            // The fallback text is passed to JsonConnector in place of a MAC address.
            return "MAC adresi bulunamadı";
        }
    }
}
