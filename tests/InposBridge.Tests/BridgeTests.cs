/*
 * Runs InposBridge's BridgeServer on a free loopback port for each test and calls its JSON
 * endpoints over HTTP. Call sends GET when no body is given and POST otherwise, and returns the
 * reply as a dictionary holding keys such as success, error, errorCode, message and data. Most
 * tests go through Connected first, then check sale totals, payment splitting, reports and status,
 * and the origin rules applied to browser requests.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using InposBridge;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InposBridge.Tests
{
    // Program'ın yaptığı gibi: BridgeServer gerçek bir HttpListener ile, SDK yerine stubs/Inpos
    public class BridgeTests : IDisposable
    {
        const string Serial = "JH0000000001";
        static readonly HttpClient Http = new HttpClient();
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        readonly BridgeServer _server;
        readonly string _url;

        /// <summary>
        /// Takes a free port from a short-lived listener, then starts the server on a background
        /// thread that swallows its exceptions. The 300 ms wait gives the listener time to come up
        /// before the first request.
        /// </summary>
        public BridgeTests()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            _url = "http://127.0.0.1:" + port;
            _server = new BridgeServer(port);
            new Thread(() => { try { _server.Start(); } catch { } }) { IsBackground = true }.Start();
            Thread.Sleep(300);
        }

        public void Dispose() { _server.Stop(); }

        /// <summary>
        /// JavaScriptSerializer returns whole numbers as int and fractions as decimal. That is why
        /// amounts pass through Convert.ToDecimal and errorCode is compared with an int.
        /// </summary>
        Dictionary<string, object> Call(string path, string body = null)
        {
            var resp = body == null ? Http.GetAsync(_url + path).Result
                : Http.PostAsync(_url + path, new StringContent(body, Encoding.UTF8, "application/json")).Result;
            return Json.Deserialize<Dictionary<string, object>>(resp.Content.ReadAsStringAsync().Result);
        }

        static Dictionary<string, object> Data(Dictionary<string, object> r) { return (Dictionary<string, object>)r["data"]; }

        /// <summary>
        /// The serial is sent in lower case, and /health later reports it in upper case. On
        /// failure, the server's error text becomes the assertion message.
        /// </summary>
        Dictionary<string, object> Connected()
        {
            var r = Call("/connect", "{\"serialNo\":\"" + Serial.ToLower() + "\"}");
            Assert.True((bool)r["success"], (string)r["error"]);
            return r;
        }

        /// <summary>
        /// Items and payments are pasted into the JSON arrays as given, and extra must begin with a
        /// comma to add further fields.
        /// </summary>
        Dictionary<string, object> Sale(string items, string payments, string extra = "")
        {
            return Call("/sale", "{\"items\":[" + items + "],\"payments\":[" + payments + "]" + extra + "}");
        }

        [Fact]
        public void HealthReportsVersionAndDevice()
        {
            Connected();
            var d = Data(Call("/health"));
            Assert.Equal(true, d["connected"]);
            Assert.Equal(Serial, d["activeDevice"]);
            Assert.StartsWith("InposExt", (string)d["version"]);
        }

        [Fact]
        public void ConnectChecksSerialAndTimesOutOnAnotherDevice()
        {
            // 'JH1' fails the 12-character check, and an empty body is refused. A second connect
            // is answered 'Zaten bağlı', while another well-formed serial finds no device and ends
            // in a time-out.
            Assert.Equal("Sicil numarası 12 haneli olmalı", Call("/connect", "{\"serialNo\":\"JH1\"}")["error"]);
            Assert.Equal("İstek gövdesi boş", Call("/connect", "")["error"]);
            Connected();
            Assert.Equal("Zaten bağlı", Connected()["message"]);
            var r = Call("/connect", "{\"serialNo\":\"JH9999999999\"}");
            Assert.False((bool)r["success"]);
            Assert.Contains("zaman aşımı", (string)r["error"]);
        }

        [Fact]
        public void DisconnectMakesCommandsRefuse()
        {
            Connected();
            Assert.True((bool)Call("/disconnect", "")["success"]);
            Assert.Equal("Cihaz bağlı değil", Call("/status")["error"]);
        }

        [Fact]
        public void StatusQuickAndFull()
        {
            Connected();
            Assert.Equal(Serial, Data(Call("/status"))["activeDevice"]);
            var full = Data(Call("/status-full"));
            // The full status adds the 5000.00 TL saleLimit and the paper state, and the device
            // time must not be '-'.
            Assert.Equal("5000.00 TL", full["saleLimit"]);
            Assert.Equal(true, full["paperOk"]);
            Assert.NotEqual("-", full["ecrDateTime"]);
        }

        [Fact]
        public void SaleWithOneCashPayment()
        {
            Connected();
            // Two at 25 give 50, paid fully in cash. The receipt number returned must match what
            // /receipt reports afterwards.
            var r = Sale("{\"name\":\"Çay\",\"unitPrice\":25.00,\"quantity\":2,\"section\":1}", "{\"type\":\"nakit\",\"amount\":50}", ",\"orderNo\":\"SP-1\"");
            var d = Data(r);
            Assert.Equal("Satış tamamlandı", r["message"]);
            Assert.Equal(50m, Convert.ToDecimal(d["totalAmount"]));
            Assert.Equal(8.33m, Convert.ToDecimal(d["totalVat"]));
            Assert.Equal(50m, Convert.ToDecimal(d["cashAmount"]));
            Assert.Equal("SP-1", d["orderNo"]);
            Assert.Equal(d["receiptNo"], Data(Call("/receipt"))["receiptNo"]);
        }

        [Fact]
        public void SplitAndMealCardPaymentsArePassedOnByType()
        {
            Connected();
            // 50 cash, 100 card and 20 mealCardAmount add up to the price of 170, and each type
            // name lands in its own total.
            var d = Data(Sale("{\"name\":\"A\",\"unitPrice\":170,\"quantity\":1,\"section\":2}",
                "{\"type\":\"cash\",\"amount\":50},{\"type\":\"credit_card\",\"amount\":100},{\"type\":\"yemek_karti\",\"amount\":20,\"details\":{\"acquirer\":{\"name\":\"Multinet\"}}}"));
            Assert.Equal(50m, Convert.ToDecimal(d["cashAmount"]));
            Assert.Equal(100m, Convert.ToDecimal(d["creditCardAmount"]));
            Assert.Equal(20m, Convert.ToDecimal(d["mealCardAmount"]));

            // Türkçe kültürde büyük harfli tip adları (I -> ı olmamalı)
            var culture = System.Globalization.CultureInfo.DefaultThreadCurrentCulture;
            // Sets the default culture, not only this thread's, so the server's request threads
            // also run as tr-TR, where lower-casing 'KREDI_KARTI' gives a dotless ı. This change
            // is process-wide, which is why the assembly runs tests one at a time, and finally
            // restores it.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo("tr-TR");
            try { d = Data(Sale("{\"name\":\"A\",\"unitPrice\":10,\"quantity\":1,\"section\":2}", "{\"type\":\"KREDI_KARTI\",\"amount\":10}")); }
            finally { System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture; }
            Assert.Equal(10m, Convert.ToDecimal(d["creditCardAmount"]));
        }

        [Fact]
        public void InvoiceAboveTheSaleLimitNeedsTheDocument()
        {
            Connected();
            // 35000 is far over the 5000.00 TL saleLimit, so the sale goes through with the EArsiv
            // document, is flagged isInvoice, and the device returns to MAIN_MENU.
            var r = Sale("{\"name\":\"Laptop\",\"unitPrice\":35000,\"quantity\":1,\"section\":4}", "{\"type\":\"kredi_karti\",\"amount\":35000}",
                ",\"document\":{\"type\":\"EArsiv\",\"taxNo\":\"12345678901\",\"no\":\"ABC2024000001\",\"slipCount\":2}");
            Assert.Equal("Faturalı satış tamamlandı", r["message"]);
            Assert.Equal(true, Data(r)["isInvoice"]);
            Assert.Equal("MAIN_MENU", Data(Call("/status"))["ecrState"]);
        }

        [Fact]
        public void LastPaymentIsCorrectedToTotalAmount()
        {
            Connected();
            // The total is 30, but 10 card plus 50 cash is 60, so the last payment is cut to 30 −
            // 10 = 20.
            var d = Data(Sale("{\"name\":\"B\",\"unitPrice\":30,\"quantity\":1,\"section\":1}",
                "{\"type\":\"kredi_karti\",\"amount\":10},{\"type\":\"nakit\",\"amount\":50}", ",\"totalAmount\":30"));
            Assert.Equal(20m, Convert.ToDecimal(d["cashAmount"]));
            Assert.Equal(30m, Convert.ToDecimal(d["totalAmount"]));
        }

        [Fact]
        public void SaleRefusesMissingPartsAndBadItems()
        {
            Connected();
            // Each missing part has its own message. An item on section 9 cannot be added, and the
            // device is left in MAIN_MENU with no half-open sale.
            Assert.Equal("İstek gövdesi boş", Call("/sale", "")["error"]);
            Assert.Equal("Satış kalemi (items) gerekli", Sale("", "{\"type\":\"nakit\",\"amount\":1}")["error"]);
            Assert.Equal("Ödeme bilgisi (payments) gerekli", Sale("{\"name\":\"B\",\"unitPrice\":1,\"quantity\":1}", "")["error"]);
            var r = Sale("{\"name\":\"B\",\"unitPrice\":1,\"quantity\":1,\"section\":9}", "{\"type\":\"nakit\",\"amount\":1}");
            Assert.Equal("Ürün eklenemedi — geçersiz KDV oranı veya bölüm.", r["error"]);
            Assert.Equal("MAIN_MENU", Data(Call("/status"))["ecrState"]);
        }

        [Fact]
        public void CancelWithoutOpenSaleIsRefused()
        {
            Connected();
            // With no open sale, cancel fails with error code 104.
            var r = Call("/cancel", "");
            Assert.False((bool)r["success"]);
            Assert.Equal(104, r["errorCode"]);
        }

        [Fact]
        public void PaperAndReportsAndZResetsReceipts()
        {
            Connected();
            // After the Z report the receipt number restarts at 0, and the last Z date is set.
            Sale("{\"name\":\"C\",\"unitPrice\":5,\"quantity\":1,\"section\":3}", "{\"type\":\"nakit\",\"amount\":5}");
            Assert.Equal(true, Data(Call("/paper"))["paperOk"]);
            Assert.Equal("X Raporu alındı", Call("/x-report", "")["message"]);
            Assert.Equal("Z Raporu alındı", Call("/z-report", "")["message"]);
            Assert.Equal(0, Data(Call("/receipt"))["receiptNo"]);
            Assert.NotEqual("-", Data(Call("/status-full"))["lastZDate"]);
        }

        [Fact]
        public void UnknownPathIs404()
        {
            // Unknown paths answer with errorCode 404 even without a connected device.
            Assert.Equal(404, Call("/nope")["errorCode"]);
        }

        [Fact]
        public void ForeignPagesAreRefused()
        {
            Connected();
            // A POST from another origin is refused with 403. A preflight from localhost:8080 gets
            // that same origin echoed in Access-Control-Allow-Origin.
            var z = new HttpRequestMessage(HttpMethod.Post, _url + "/z-report") { Content = new StringContent("") };
            z.Headers.Add("Origin", "http://baska-site.example");
            Assert.Equal(HttpStatusCode.Forbidden, Http.SendAsync(z).Result.StatusCode);
            var preflight = new HttpRequestMessage(HttpMethod.Options, _url + "/sale");
            preflight.Headers.Add("Origin", "http://localhost:8080");
            var resp = Http.SendAsync(preflight).Result;
            Assert.Equal("http://localhost:8080", string.Join(",", resp.Headers.GetValues("Access-Control-Allow-Origin")));
        }
    }
}
