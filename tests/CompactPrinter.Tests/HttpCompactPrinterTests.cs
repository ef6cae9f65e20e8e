/*
 * Tests HttpCompactPrinter against a payment terminal run as a separate python3 process and
 * reached over HTTPS through IHttpCompactPrinter and JsonConnector. The PaymentTerminal fixture is
 * created once for the whole class through IClassFixture, so all tests share one process and port,
 * and the process is killed in Dispose. The tests check the (bool, message) pairs returned, the
 * terminal's captured console output, and how ConvertToSaleTransaction scales amounts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Ixsazo.Common;
using Ixsazo.POS.HttpCompactPrinter;
using Newtonsoft.Json;
using Xunit;

namespace CompactPrinter.Tests
{
    // Ödeme terminali stand-in'i (stubs/PaymentTerminal) ayrı süreçte; sertifikası start.sh --trust-only ile güvenilir
    public class PaymentTerminal : IDisposable
    {
        public const string Serial = "TRM12345678";
        readonly Process _process;
        readonly StringBuilder _output = new StringBuilder();
        public int Port { get; }

        /// <summary>
        /// Walks up from the test binary folder until it finds stubs/PaymentTerminal, then starts
        /// terminal.py with a free port and the serial. It waits up to 50 × 100 ms = 5 s for
        /// 'dinliyor' to appear in the output before the tests run.
        /// </summary>
        public PaymentTerminal()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "PaymentTerminal"))) dir = dir.Parent;
            Port = FreePort();
            _process = Process.Start(new ProcessStartInfo("python3", "-u terminal.py " + Port + " " + Serial)
            {
                WorkingDirectory = Path.Combine(dir.FullName, "stubs", "PaymentTerminal"),
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Output lines arrive on another thread, so writing them and the Output getter share a
            // lock on the builder.
            _process.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            for (int i = 0; i < 50 && !Output.Contains("dinliyor"); i++) Thread.Sleep(100);
        }

        /// <summary>
        /// Binds port 0 to learn a free port and releases it at once. The JsonConnector test also
        /// uses this to get a port nobody listens on.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public string Output { get { lock (_output) return _output.ToString(); } }

        public DeviceInfo Info(string serial = Serial) { return new DeviceInfo { DevIp = "127.0.0.1", Port = Port, SerialNum = serial }; }

        public void Dispose() { _process.Kill(); }
    }

    public class HttpCompactPrinterTests : IClassFixture<PaymentTerminal>
    {
        const string Document = @"{""FiscalItems"":[{""Id"":7,""Quantity"":2.5,""Price"":12.5,""Name"":""Çay"",""Adj"":{""Type"":2,""Amount"":1,""Percentage"":4}},
            {""Id"":8,""Quantity"":1,""Price"":3,""Name"":""Su"",""isVoided"":true}],""Adjustments"":[{""Type"":2,""Amount"":5}],""Payments"":[{""PaidTotal"":30}]}";
        readonly PaymentTerminal _terminal;
        readonly IHttpCompactPrinter _printer = HttpCompactPrinter.Printer;

        public HttpCompactPrinterTests(PaymentTerminal terminal) { _terminal = terminal; }

        [Fact]
        public void PrintJsonDocumentSendsTheSaleToTheTerminal()
        {
            // The second line of the message is JSON carrying saleID. The 200 ms pause lets the
            // asynchronously read output catch up before the test looks for 'BELGE' with that id.
            var (ok, message) = _printer.PrintJSONDocumentDeptOnly(_terminal.Info(), Document);
            Assert.True(ok, message);
            string saleId = (string)Newtonsoft.Json.Linq.JObject.Parse(message.Split('\n')[1])["saleID"];
            Thread.Sleep(200);
            Assert.Contains("BELGE " + saleId, _terminal.Output);
            Assert.Contains("Çay", _terminal.Output);
        }

        [Fact]
        public void PrintJsonDocumentStopsAtTerminalInfoOrWithoutAddress()
        {
            // Only the serial differs from the working case, so the failure comes from the serial
            // check. An empty DeviceInfo has neither address nor port and fails with 'ip port
            // boş'.
            var (ok, message) = _printer.PrintJSONDocumentDeptOnly(_terminal.Info("TRM00000000"), Document);
            Assert.False(ok);
            Assert.StartsWith("terminalRespose", message);
            Assert.Contains("eşleşmedi", message);
            Assert.Equal((false, "ip port boş"), _printer.PrintJSONDocumentDeptOnly(new DeviceInfo(), Document));
        }

        [Fact]
        public void ConnectWantsAnEmptyAnswer()
        {
            // Connect succeeds only on an empty answer. getTerminalInfo answers with data, so it
            // gets the service-menu message, and an unknown endpoint returns the terminal's error
            // JSON as the message.
            Assert.Equal((true, "Bağlandı"), _printer.Connect(_terminal.Info()));
            Assert.Equal((false, "Bağlantıyı Servis Menüsünden gerçekleştirebilirsiniz"), _printer.Connect(_terminal.Info(), "getTerminalInfo", "{}"));
            var (ok, message) = _printer.Connect(_terminal.Info(), "yok", "{}");
            Assert.False(ok);
            Assert.Equal("Bilinmeyen uç: yok", (string)Newtonsoft.Json.Linq.JObject.Parse(message)["responseDescription"]);
        }

        [Fact]
        public void ConvertToSaleTransactionScalesAndNegates()
        {
            var doc = JsonConvert.DeserializeObject<JSONDocument>(Document);
            var sale = _printer.ConvertToSaleTransaction(doc, "S-1");
            Assert.Equal("S-1", sale.salesID);
            Assert.Equal("S-1", sale.documentDetail.docInformation.documentId);
            Assert.Equal(-5m, sale.adjustments.amount.value);
            var tea = sale.shoppingCart[0];
            Assert.Equal(12500m, tea.afterAdjAmount.value);
            Assert.Equal(31250m, tea.saleAmount.value);
            Assert.Equal(12.5m, tea.unitPrice.value);
            Assert.Equal(2500m, tea.quantity.value);
            Assert.Equal(1m, tea.adjustments.Single().amount.value);
            Assert.Equal(4, tea.adjustments.Single().percentage);
            Assert.Empty(sale.shoppingCart[1].adjustments);
            Assert.True(sale.shoppingCart[1].cancelled);
        }

        [Fact]
        public void JsonConnectorReportsTerminalErrorsAndARefusedConnection()
        {
            // An unknown endpoint gives 404 both as the status and in the body. With nothing
            // listening, the status is -1 and the body is JSON whose Error text starts with the
            // exception type and is cut to 100 characters.
            var (status, answer) = new JsonConnector("https://127.0.0.1:" + _terminal.Port, "00AA").SendRecv("yok", "{}");
            Assert.Equal(404, status);
            Assert.Equal("404", (string)Newtonsoft.Json.Linq.JObject.Parse(answer)["responseCode"]);
            var (code, body) = new JsonConnector("https://127.0.0.1:" + PaymentTerminal.FreePort(), "00AA").SendRecv("getTerminalInfo", "{}");
            Assert.Equal(-1, code);
            string error = (string)Newtonsoft.Json.Linq.JObject.Parse(body)["Error"];
            Assert.StartsWith("System.Net.WebException", error);
            Assert.Equal(100, error.Length);
        }
    }
}
