/*
 * Runs IxsazoBridge's BridgeServer on a free port alongside an in-process FiscalRegister, so each
 * HTTP call passes through the bridge to the register over TCP. Call posts JSON or sends GET and
 * parses the reply as a JObject with success, error, errorCode and data. Connect pairs with the
 * register by address and fiscal id, and Sale connects again before every sale. Results are partly
 * read back from the register's daily summary by document type through Summary, so amounts, cash
 * and card splits and counts can be compared. The last tests call SaleItem, SalePayment and CPResp
 * directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using FiscalRegisterStandIn;
using IxsazoBridge;
using Ixsazo.Common;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxsazoBridge.Tests
{
    // Program'ın yaptığı gibi BridgeServer gerçek bir HttpListener ile; yazarkasa stand-in'i süreç içinde
    public class BridgeTests : IDisposable
    {
        static readonly HttpClient Http = new HttpClient();
        /// <summary>
        /// Not readonly, because the lost-link test replaces it with a new register on the same
        /// port.
        /// </summary>
        FiscalRegister _register = new FiscalRegister(0);
        readonly BridgeServer _server;
        readonly string _url;

        /// <summary>
        /// The register starts first. The server then gets a port from a short-lived listener, and
        /// Start is called directly, so requests can follow as soon as the constructor returns.
        /// </summary>
        public BridgeTests()
        {
            _register.Start();
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            _url = "http://127.0.0.1:" + port;
            _server = new BridgeServer(port);
            _server.Start();
        }

        public void Dispose()
        {
            // Stops the server before the register it talks to.
            _server.Stop();
            _register.Stop();
        }

        JObject Call(string path, string body = null)
        {
            var resp = body == null ? Http.GetAsync(_url + path).Result
                : Http.PostAsync(_url + path, new StringContent(body, Encoding.UTF8, "application/json")).Result;
            return JObject.Parse(resp.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// FP12345678 is the number this register pairs with, and any other is refused.
        /// </summary>
        JObject Connect(string fiscalId = "FP12345678")
        {
            return Call("/connect", "{\"ip\":\"127.0.0.1\",\"port\":" + _register.Port + ",\"fiscalId\":\"" + fiscalId + "\"}");
        }

        /// <summary>
        /// Connects before every sale. A repeat connect is answered 'Zaten bağlı' and still reports
        /// success.
        /// </summary>
        JObject Sale(string json)
        {
            Assert.True((bool)Connect()["success"]);
            return Call("/sale", json);
        }

        /// <summary>
        /// The daily summary arrives as a JSON string inside data.data and is parsed a second time.
        /// The entry with the wanted DocumentType is returned, or null if the day has none; type 0
        /// holds ordinary receipts.
        /// </summary>
        JObject Summary(int docType)
        {
            var summary = JObject.Parse((string)Call("/daily-summary")["data"]["data"]);
            return (JObject)summary["summaries"].FirstOrDefault(s => (int)s["DocumentType"] == docType);
        }

        [Fact]
        public void HealthTellsTheConnection()
        {
            // Not connected before the first /connect, and afterwards /health shows the fiscal id.
            Assert.False((bool)Call("/health")["data"]["isConnected"]);
            Connect();
            Assert.Equal("FP12345678", (string)Call("/health")["data"]["fiscalId"]);
        }

        [Fact]
        public void ConnectPairsOnceAndReusesThePairing()
        {
            // A wrong fiscal id fails with the pairing message. After a disconnect, commands are
            // refused until the next connect, which reports 'Yeniden bağlandı'.
            Assert.Equal("Yazarkasa ile eşleme başarısız. Sicil numarasını kontrol edin.", (string)Connect("FP00000000")["error"]);
            Assert.Equal("Bağlantı başarılı", (string)Connect()["data"]["message"]);
            Assert.Equal("Zaten bağlı", (string)Connect()["data"]["message"]);
            Assert.True((bool)Call("/disconnect", "")["success"]);
            Assert.Equal("Yazarkasa bağlı değil", (string)Call("/status")["error"]);
            Assert.Equal("Yeniden bağlandı", (string)Connect()["data"]["message"]);
        }

        [Fact]
        public void FailedConnectClosesItsLink()
        {
            // Hiç cevap vermeyen bir karşı taraf: eşleşme bağlantı kopunca biter, köprü kendi ucunu kapatmalı
            var peer = new TcpListener(IPAddress.Loopback, 0);
            peer.Start();
            // The body has no fiscalId. The peer accepts and at once shuts down its sending side,
            // so the pairing sees the link end and fails.
            var connect = Http.PostAsync(_url + "/connect", new StringContent("{\"ip\":\"127.0.0.1\",\"port\":" + ((IPEndPoint)peer.LocalEndpoint).Port + "}"));
            using (var socket = peer.AcceptSocket())
            {
                socket.Shutdown(SocketShutdown.Send);
                Assert.False((bool)JObject.Parse(connect.Result.Content.ReadAsStringAsync().Result)["success"]);
                // Reading until Receive returns 0 checks that the bridge closed its end. If the
                // bridge kept the socket open, the 3-second time-out would make Receive throw and
                // fail the test.
                socket.ReceiveTimeout = 3000;
                var buffer = new byte[1024];
                while (socket.Receive(buffer) > 0) { }
            }
            peer.Stop();
        }

        [Fact]
        public void ConnectNeedsTheCertificatesFolder()
        {
            // The folder beside the assembly is moved aside and always moved back in finally,
            // since every other connect needs it.
            string dir = Path.Combine(Path.GetDirectoryName(typeof(BridgeServer).Assembly.Location), "Certificates");
            Directory.Move(dir, dir + ".moved");
            try
            {
                Assert.StartsWith("Certificates klasörü bulunamadı!", (string)Connect()["error"]);
            }
            finally { Directory.Move(dir + ".moved", dir); }
        }

        [Fact]
        public void StatusAfterSignIn()
        {
            // Connecting also signs the cashier in, so the state is 1 ('Boşta') and not 10.
            Connect();
            var data = Call("/status")["data"];
            Assert.Equal(1, (int)data["statusCode"]);
            Assert.Equal("Boşta", (string)data["statusText"]);
        }

        [Fact]
        public void SaleWithAliasesAdjustmentsPaymentsAndNotes()
        {
            // Turkish and English field aliases are mixed. Tea 2 × 25 = 50 with kdv 20 and cake 40
            // with kdvOran 10, less 10 percent = 36, make 86. The receipt discount of 5 brings
            // this to 81, paid as 50 cash and 31 card, and as the first receipt it gets fiscal
            // number 1.
            var r = Sale(@"{""siparisNo"":""S-1"",""urunler"":[{""urunAdi"":""Çay"",""birimFiyat"":25,""miktar"":2,""kdv"":20},
                {""productName"":""Kek"",""fiyat"":40,""adet"":1,""kdvOran"":10,""indirimOran"":10}],
                ""adjustments"":[{""type"":2,""amount"":5}],""odemeler"":[{""odemeTipi"":""nakit"",""tutar"":50},{""paymentType"":""kredi"",""amount"":31}],
                ""footerNotes"":[""Afiyet olsun""]}");
            Assert.Equal("S-1", (string)r["data"]["orderNo"]);
            Assert.Equal("1", (string)r["data"]["fiscalNo"]);
            var receipts = Summary(0);
            Assert.Equal(81m, (decimal)receipts["ValidAmount"]);
            Assert.Equal(new[] { 20, 10 }, receipts["VatGroupSales"].Select(v => (int)v["VatRate"]));
            Assert.Equal("81.00", (string)Call("/last-receipt")["data"]["info"][3]);
        }

        [Fact]
        public void PercentOnlyDiscountsAreApplied()
        {
            // An item adjustment with only a percentage still takes 10 off 100. The second sale,
            // already connected, does the same at receipt level and is paid by card.
            Sale(@"{""items"":[{""name"":""A"",""price"":100,""adj"":{""type"":3,""percentage"":10}}],""payments"":[{""type"":0,""amount"":90}]}");
            Assert.Equal(90m, (decimal)Summary(0)["ValidAmount"]);
            Assert.Equal(90m, (decimal)Summary(0)["Cash"]);
            Call("/sale", @"{""items"":[{""name"":""B"",""price"":100}],""adjustments"":[{""type"":3,""percentage"":10}],""payments"":[{""type"":1,""amount"":90}]}");
            Assert.Equal(90m, (decimal)Summary(0)["Credit"]);
        }

        [Fact]
        public void UnderpaymentIsAddedToCash()
        {
            // Card 5 and cash 90 leave 5 unpaid, and cash ends at 95. In the second sale the
            // single card payment of 30 ends at 100, so the day's Credit is 5 + 100 = 105.
            Sale(@"{""items"":[{""name"":""A"",""price"":100}],""payments"":[{""type"":1,""amount"":5},{""type"":0,""amount"":90}]}");
            Assert.Equal(95m, (decimal)Summary(0)["Cash"]);
            Sale(@"{""items"":[{""name"":""B"",""price"":100}],""payments"":[{""type"":1,""amount"":30}]}");
            Assert.Equal(105m, (decimal)Summary(0)["Credit"]);
        }

        [Fact]
        public void TypedDocumentAndTheReceiptLimit()
        {
            // 1.5 × 12 = 18 with docType 1 and a 10-digit vkn is counted under document type 1. A
            // 6000 sale with an 11-digit tcknVkn becomes type 3. Without an id it is refused with
            // 51, the opened receipt ends in CancelledCount, and the register is back in state 1.
            var invoice = Sale(@"{""items"":[{""name"":""Elma"",""price"":12,""quantity"":1.5,""kdv"":1}],""docType"":1,""vkn"":""1234567890""}");
            Assert.Equal(1, (int)invoice["data"]["docType"]);
            Assert.Equal(1, (int)Summary(1)["ValidCount"]);

            var earsiv = Call("/sale", @"{""items"":[{""name"":""Laptop"",""price"":6000}],""tcknVkn"":""12345678901"",""totalAmount"":6000}");
            Assert.Equal(3, (int)earsiv["data"]["docType"]);

            var refused = Call("/sale", @"{""items"":[{""name"":""TV"",""price"":6000}],""totalAmount"":6000}");
            Assert.Equal(51, (int)refused["errorCode"]);
            Assert.Equal(1, (int)Summary(0)["CancelledCount"]);
            Assert.Equal(1, (int)Call("/status")["data"]["statusCode"]);
        }

        [Fact]
        public void SaleWithoutItemsIsRefused()
        {
            Assert.StartsWith("Satış kalemi yok", (string)Sale(@"{""items"":[],""payments"":[{""amount"":1}]}")["error"]);
        }

        [Fact]
        public void FailedFooterIsCheckedAgainstThePaidState()
        {
            // A 60-character footer note, with no payments given. The sale must still report
            // success and close as receipt 1.
            var r = Sale(@"{""items"":[{""name"":""A"",""price"":10}],""footerNotes"":[""" + new string('x', 60) + @"""]}");
            Assert.True((bool)r["success"]);
            Assert.Equal("1", (string)r["data"]["fiscalNo"]);
        }

        [Fact]
        public void ReportsAndLastZ()
        {
            // One 10.00 sale, then X and Z reports. The Z reply shows nothing unsent and journal
            // 1, and /last-z shows 10.00 in its third field.
            Sale(@"{""items"":[{""name"":""A"",""price"":10}]}");
            Assert.Equal("X Raporu alındı", (string)Call("/x-report", "")["data"]["message"]);
            var z = Call("/z-report", "")["data"];
            Assert.Equal("0", (string)z["unsentCount"]);
            Assert.Equal("1", (string)z["eJournalNo"]);
            Assert.Equal("10.00", (string)Call("/last-z")["data"]["info"][2]);
        }

        [Fact]
        public void CancelVoidsAnOpenReceiptOnly()
        {
            // With no receipt open, cancel fails with 3. A second CompactPrinter connection then
            // opens a receipt the bridge did not start, and /cancel voids it, so it counts as
            // cancelled.
            Connect();
            Assert.Equal(3, (int)Call("/cancel", "")["errorCode"]);
            // Kütüphane örneği gibi ikinci bir bağlantı fişi açık bırakır
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(IPAddress.Loopback, _register.Port);
            var printer = new Ixsazo.POS.CompactPrinter.FP300.CompactPrinter { FiscalRegisterNo = "FP12345678" };
            Assert.True(printer.Connect(socket, new DeviceInfo()));
            printer.PrintDocumentHeader();
            printer.PrintDepartment(1, 1, 5m, "Su", 0);
            Assert.True((bool)Call("/cancel", "")["success"]);
            Assert.Equal(1, (int)Summary(0)["CancelledCount"]);
        }

        [Fact]
        public void LostLinkReconnectsOnTheNextCommand()
        {
            Connect();
            int port = _register.Port;
            // A new register on the same port breaks the bridge's socket. The first /status fails,
            // and the second reconnects and reaches state 1 again.
            _register.Stop();
            _register = new FiscalRegister(port);
            _register.Start();
            Assert.False((bool)Call("/status")["success"]);
            Assert.Equal(1, (int)Call("/status")["data"]["statusCode"]);
        }

        [Fact]
        public void UnknownPathAndPreflight()
        {
            // Unknown paths name the path in the error. A preflight gets 204 with exactly one
            // allowed-origin value.
            Assert.Equal("Bilinmeyen endpoint: /nope", (string)Call("/nope")["error"]);
            var preflight = new HttpRequestMessage(HttpMethod.Options, _url + "/sale");
            preflight.Headers.Add("Origin", "http://localhost:8080");
            var resp = Http.SendAsync(preflight).Result;
            Assert.Equal(HttpStatusCode.NoContent, resp.StatusCode);
            Assert.Equal("http://localhost:8080", resp.Headers.GetValues("Access-Control-Allow-Origin").Single());
        }

        [Fact]
        public void ForeignPagesAreRefused()
        {
            Sale(@"{""items"":[{""name"":""A"",""price"":10}]}");
            // A Z report from another origin is refused with 403. ValidCount still at 1 shows the
            // report never ran, since a Z empties the day's summary.
            var z = new HttpRequestMessage(HttpMethod.Post, _url + "/z-report") { Content = new StringContent("") };
            z.Headers.Add("Origin", "http://baska-site.example");
            Assert.Equal(HttpStatusCode.Forbidden, Http.SendAsync(z).Result.StatusCode);
            Assert.Equal(1, (int)Summary(0)["ValidCount"]);
        }

        [Fact]
        public void SaleItemAndPaymentRules()
        {
            // The department follows the rate: 20 → 1, 10 → 2, 1 → 3, none → 1, and an explicit
            // departmanId wins. A fractional quantity or the tartili flag makes an item weighable.
            Assert.Equal(1, new SaleItem { kdv = 20 }.GetDeptId());
            Assert.Equal(2, new SaleItem { kdvOran = 10 }.GetDeptId());
            Assert.Equal(3, new SaleItem { vatRate = 1 }.GetDeptId());
            Assert.Equal(1, new SaleItem().GetDeptId());
            Assert.Equal(4, new SaleItem { departmanId = 4, kdv = 20 }.GetDeptId());
            Assert.Equal(1, new SaleItem { miktar = 1.25m }.GetWeighable());
            Assert.Equal(0, new SaleItem { miktar = 2 }.GetWeighable());
            Assert.Equal(1, new SaleItem { tartili = 1 }.GetWeighable());
            // 2 × 50 = 100 with 10 percent gives a type 3 adjustment of amount 10. A fixed
            // indirimTutar of 7 wins over the 10 percent, which would give 5.
            var adj = new SaleItem { adet = 2, fiyat = 50, indirim_oran = 10 }.GetAdj();
            Assert.Equal(3, adj.type);
            Assert.Equal(10m, adj.amount);
            Assert.Equal(7m, new SaleItem { Price = 50, indirimTutar = 7, discountPercent = 10 }.GetAdj().amount);
            Assert.Equal(1, new SalePayment { paymentType = " Kredi_Karti " }.GetPayType());
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("tr-TR");
            try { Assert.Equal(1, new SalePayment { paymentType = "KREDI" }.GetPayType()); }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
            Assert.Equal(5, new SalePayment { odemeTipi = "yemek_karti" }.GetPayType());
            Assert.Equal(0, new SalePayment { paymentType = "bilinmeyen" }.GetPayType());
            Assert.Equal(3, new SalePayment { Type = 3, paymentType = "nakit" }.GetPayType());
            // The defaults are a quantity of 1 and the name 'URUN'.
            Assert.Equal(1m, new SaleItem().GetQuantity());
            Assert.Equal("URUN", new SaleItem().GetName());
        }

        [Fact]
        public void CPRespParsing()
        {
            // Fields after the error and state codes are read in order by GetNext, and an empty
            // field gives null, as does reading past the end. Non-numeric codes read as 0, and a
            // null reply has no parameters.
            var r = new CPResp("0|5|12||b");
            Assert.Equal(0, r.ErrorCode);
            Assert.Equal(5, r.StatusCode);
            Assert.Equal("12", r.GetNext());
            Assert.Null(r.GetNext());
            Assert.Equal("b", r.GetNext());
            Assert.Null(r.GetNext());
            var bad = new CPResp("x|y");
            Assert.Equal(0, bad.ErrorCode + bad.StatusCode);
            Assert.Empty(new CPResp(null).Params);
        }
    }
}
