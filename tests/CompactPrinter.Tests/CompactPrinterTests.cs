/*
 * Drives the CompactPrinter against an in-process FiscalRegister over a real loopback TCP socket
 * and checks its pipe-separated replies, whose first field is an error code (0 on success) and
 * whose second is a state number. xUnit builds a new class instance for each test, so every test
 * gets its own started register and an unpaired printer, and Dispose stops the register again.
 * Most tests go through Pair, which opens a socket and pairs by fiscal number, and OpenReceipt,
 * which also signs the cashier in and prints a document header. Later tests call the
 * MessageBuilder and GMPMessage encoders directly, or attach the printer to a listener that
 * records frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FiscalRegisterStandIn;
using Ixsazo.Common;
using Ixsazo.GMPCommon;
using Ixsazo.POS.CompactPrinter.FP300;
using Newtonsoft.Json;
using Xunit;

namespace CompactPrinter.Tests
{
    // CompactPrinter, IxsazoBridge'in yaptığı gibi bir Socket üzerinden yazarkasa stand-in'ine bağlanır
    public class CompactPrinterTests : IDisposable
    {
        /// <summary>
        /// Built with 0, and its Port is read after Start, so no test hard-codes a port.
        /// </summary>
        readonly FiscalRegister _register = new FiscalRegister(0);
        readonly Ixsazo.POS.CompactPrinter.FP300.CompactPrinter _printer = new Ixsazo.POS.CompactPrinter.FP300.CompactPrinter();

        public CompactPrinterTests() { _register.Start(); }

        public void Dispose() { _register.Stop(); }

        /// <summary>
        /// Each call opens a fresh socket and sets FiscalRegisterNo before Connect, because Connect
        /// pairs using that number and returns false on a mismatch. A failed pairing does not stop
        /// a later Pair on the same printer.
        /// </summary>
        bool Pair(string fiscalNo = "FP12345678")
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(IPAddress.Loopback, _register.Port);
            _printer.FiscalRegisterNo = fiscalNo;
            return _printer.Connect(socket, new DeviceInfo { TerminalNo = "00000001", Brand = "IXSAZO" });
        }

        /// <summary>
        /// Leaves a receipt open. After sign-in with password 1234, the header reply 0|2 means
        /// error 0 and state 2, the state every item test starts from.
        /// </summary>
        void OpenReceipt()
        {
            Assert.True(Pair());
            _printer.SignInCashier(1, "1234");
            Assert.Equal("0|2", _printer.PrintDocumentHeader());
        }

        [Fact]
        public void ConnectPairsOnlyWithTheRegistersOwnFiscalNumber()
        {
            // The wrong fiscal number is refused first. The second Pair then succeeds on a new
            // socket, and the printer reports a 2048-byte buffer, the limit the multi-frame test
            // checks against.
            Assert.False(Pair("FP00000000"));
            Assert.True(Pair());
            Assert.Equal(2048, _printer.PrinterBufferSize);
        }

        [Fact]
        public void SignInCashierEndsTheSignInState()
        {
            Assert.True(Pair());
            // Before sign-in the state is 10, and a time-out notice leaves it there. An empty
            // password fails with 91, and a header is refused with 3 while the state is still 10.
            Assert.Equal("0|10", _printer.CheckPrinterStatus());
            Assert.Equal("0|10", _printer.SendTimeOutInformation("0"));
            Assert.StartsWith("91|", _printer.SignInCashier(1, ""));
            Assert.Equal("3|10", _printer.PrintDocumentHeader());
            Assert.Equal("0|1", _printer.SignInCashier(1, "1234"));
            Assert.Equal("0|1", _printer.CheckPrinterStatus());
        }

        [Fact]
        public void TypedDocumentHeaderNeedsAnIdNumberAndPassesTheReceiptLimit()
        {
            Assert.True(Pair());
            _printer.SignInCashier(1, "1234");
            // A three-digit id number is refused with 5 and the state stays 1. An eleven-digit one
            // opens the document, and a 6000 department sale is then accepted, unlike the 5000
            // sale on a plain receipt, which gets 51.
            Assert.Equal("5|1", _printer.PrintDocumentHeader("123", 6000m, 3));
            Assert.Equal("0|2", _printer.PrintDocumentHeader("12345678901", 6000m, 3));
            Assert.Equal("0|2|6000.00", _printer.PrintDepartment(1, 1, 6000m, "Laptop", 0));
        }

        [Fact]
        public void PrintDepartmentTruncatesThePriceAndChecksTheSale()
        {
            OpenReceipt();
            // 12.349 comes back as 12.34, so the price is cut rather than rounded to 12.35.
            // Department 9 gives 72, a zero price gives 53, and 5000 on department 2 on an
            // ordinary receipt gives 51.
            Assert.Equal("0|2|12.34", _printer.PrintDepartment(1, 1, 12.349m, "Çay", 0));
            Assert.StartsWith("72|", _printer.PrintDepartment(9, 1, 1m, "X", -1));
            Assert.StartsWith("53|", _printer.PrintDepartment(1, 1, 0m, "X", -1));
            Assert.StartsWith("51|", _printer.PrintDepartment(2, 1, 5000m, "X", -1));
        }

        [Fact]
        public void PrintAdjustmentTakesPercentOrAmount()
        {
            OpenReceipt();
            _printer.PrintDepartment(1, 2, 50m, "Tost", 0);
            // Two items at 50 make 100. Type 3 with 10 percent takes it to 90, type 0 with amount
            // 5 adds 5 to reach 95, and a type 2 amount of 500, more than the 95 total, is refused
            // with 56.
            Assert.Equal("0|2|90.00", _printer.PrintAdjustment(3, 0m, 10, "indirim"));
            Assert.Equal("0|2|95.00", _printer.PrintAdjustment(0, 5m, 0, "servis"));
            Assert.StartsWith("56|", _printer.PrintAdjustment(2, 500m, 0, null));
        }

        [Fact]
        public void CorrectUndoesTheLastStep()
        {
            OpenReceipt();
            // An empty receipt has nothing to undo and gives 55. Then 10 + 20 less the adjustment
            // of 3 is 27: the first Correct removes the adjustment (30) and the second removes
            // item B (10).
            Assert.StartsWith("55|", _printer.Correct());
            _printer.PrintDepartment(1, 1, 10m, "A", 0);
            _printer.PrintDepartment(2, 1, 20m, "B", 0);
            _printer.PrintAdjustment(2, 3m, 0, null);
            Assert.Equal("0|2|30.00", _printer.Correct());
            Assert.Equal("0|2|10.00", _printer.Correct());
        }

        [Fact]
        public void VoidsByPluDepartmentAndLine()
        {
            OpenReceipt();
            _printer.PrintDepartment(1, 3, 10m, "Çay", 0);
            _printer.PrintDepartment(2, 1, 5m, "Su", 0);
            Assert.StartsWith("54|", _printer.Void(7, 1));
            Assert.StartsWith("54|", _printer.VoidDepartment(1, "Çay", 1));
            Assert.Equal("0|2|25.00", _printer.VoidDepartment(1, "ÇAY", 1));
            Assert.Equal("0|2|20.00", _printer.VoidByLineNr(2));
            Assert.StartsWith("54|", _printer.VoidByLineNr(2));
        }

        [Fact]
        public void SubtotalReportsTotalAndRemaining()
        {
            OpenReceipt();
            _printer.PrintDepartment(1, 1, 30m, "A", 0);
            // With one item of 30, the last two fields are the total and the remaining amount.
            // Passing false moves the state to 3, and the amount 5.009 counts as 5.00, leaving
            // 25.00 rather than 24.99.
            Assert.Equal("0|2|30.00|30.00", _printer.PrintSubtotal(true));
            Assert.Equal("0|3|30.00|30.00", _printer.PrintSubtotal(false));
            Assert.Equal("0|3|30.00|25.00", _printer.PrintSubtotal(5.009m));
        }

        /// <summary>
        /// Tea at 2 × 25, less its type 2 adjustment of 5, is 45. Add the cake's 100 on department
        /// 2 for 145, and the receipt-wide 10 percent gives 130.50. {0} is filled with
        /// string.Replace, because string.Format would throw on the JSON braces.
        /// </summary>
        const string Document = @"{""FiscalItems"":[{""Quantity"":2,""Price"":25,""Name"":""Çay"",""DeptId"":1,""Status"":0,
            ""Adj"":{""Type"":2,""Amount"":5}},{""Quantity"":1,""Price"":100,""Name"":""Kek"",""DeptId"":2,""Status"":-1}],
            ""Adjustments"":[{""Type"":3,""Percentage"":10}],""Payments"":[{""Type"":0,""PaidTotal"":40},{""Type"":1,""PaidTotal"":{0}}],
            ""FooterNotes"":[""iyi günler""]}";

        [Fact]
        public void JsonDocumentLeavesAPaidReceiptForCloseReceipt()
        {
            OpenReceipt();
            // Paying 40 + 92.50 = 132.50 covers 130.50, so the document ends in state 5 and
            // CloseReceipt returns to state 1. The last-document info then carries 130.50 in its
            // sixth field.
            Assert.Equal("0|5", _printer.PrintJSONDocumentDeptOnly(Document.Replace("{0}", "92.50")));
            Assert.Equal("0|1|1|1", _printer.CloseReceipt(false));
            var last = _printer.GetLastDocumentInfo(false).Split('|');
            Assert.Equal(new[] { "0", "1", "1", "1" }, last.Take(4));
            Assert.Equal("130.50", last[5]);
        }

        [Fact]
        public void JsonDocumentStopsAtTheFirstErrorAndUnderpaymentKeepsTheReceiptOpen()
        {
            OpenReceipt();
            // A failing document leaves the receipt open in state 2. An empty item list gives 5
            // and department 8 gives 72, and the full document still goes through afterwards.
            Assert.StartsWith("5|", _printer.PrintJSONDocumentDeptOnly(@"{""FiscalItems"":[],""Payments"":[{""PaidTotal"":5}]}"));
            Assert.StartsWith("72|", _printer.PrintJSONDocumentDeptOnly(@"{""FiscalItems"":[{""Quantity"":1,""Price"":5,""DeptId"":8}],""Payments"":[{""PaidTotal"":5}]}"));
            // Paying 40 + 90 = 130 falls short of 130.50, so the state is 4, closing is refused
            // with 3, and only VoidReceipt ends the receipt. A second void finds nothing open and
            // returns 3 in state 1.
            Assert.Equal("0|4", _printer.PrintJSONDocumentDeptOnly(Document.Replace("{0}", "90")));
            Assert.StartsWith("3|4", _printer.CloseReceipt(false));
            Assert.Equal("0|1|1|1", _printer.VoidReceipt());
            Assert.StartsWith("3|1", _printer.VoidReceipt());
        }

        [Fact]
        public void ReportsAndDailySummaryFollowTheDaysDocuments()
        {
            OpenReceipt();
            // One paid receipt of 130.50, then a voided one with bread on department 4. The voided
            // receipt counts only in CancelledCount and adds no VAT group, so only the rates of
            // departments 1 and 2 appear.
            _printer.PrintJSONDocumentDeptOnly(Document.Replace("{0}", "92.50"));
            _printer.CloseReceipt(false);
            _printer.PrintDocumentHeader();
            _printer.PrintDepartment(4, 1, 7m, "Ekmek", 0);
            _printer.VoidReceipt();

            // GetDailySummary returns JSON in the shape of the HTTP printer's DailySummary, so
            // that type is reused to read it.
            var summary = JsonConvert.DeserializeObject<Ixsazo.POS.HttpCompactPrinter.DailySummary>(_printer.GetDailySummary());
            var receipts = summary.summaries.Single();
            Assert.Equal(1, receipts.ValidCount);
            Assert.Equal(1, receipts.CancelledCount);
            Assert.Equal(130.50, receipts.ValidAmount);
            Assert.Equal(40, receipts.Cash);
            Assert.Equal(new[] { 20, 10 }, receipts.VatGroupSales.Select(v => v.VatRate));
            Assert.Equal(130.50, summary.CummulativeTotal);

            Assert.Equal("0|1|1|1|130.50", _printer.PrintXReport(2));
            // After the Z report the day's summary list is empty, while GetLastDocumentInfo(true)
            // still answers.
            Assert.Equal("0|1|0|1", _printer.PrintZReport());
            Assert.StartsWith("0|1|1|", _printer.GetLastDocumentInfo(true));
            Assert.Empty(JsonConvert.DeserializeObject<Ixsazo.POS.HttpCompactPrinter.DailySummary>(_printer.GetDailySummary()).summaries);
        }

        [Fact]
        public void MessageBuilderEncodings()
        {
            // 57201 is 0xDF71 and 14675969 is 0xDFF001, written big-endian with no leading zero
            // bytes. A length of 5 fits in one byte, while 200 (0xC8) and 300 (0x012C) get a 0x81
            // or 0x82 prefix giving the count of length bytes that follow. BCD is padded on the
            // left to the requested size.
            Assert.Equal(new byte[] { 0xDF, 0x71 }, MessageBuilder.HexToByteArray(57201));
            Assert.Equal(new byte[] { 0xDF, 0xF0, 0x01 }, MessageBuilder.HexToByteArray(14675969));
            Assert.Equal(new byte[] { 0x05 }, MessageBuilder.AddLength(5));
            Assert.Equal(new byte[] { 0x81, 0xC8 }, MessageBuilder.AddLength(200));
            Assert.Equal(new byte[] { 0x82, 0x01, 0x2C }, MessageBuilder.AddLength(300));
            Assert.Equal(new byte[] { 0x00, 0x12, 0x34 }, MessageBuilder.ConvertIntToBCD(1234, 3));
            // The decimal is stored with three decimal places, so 12.5 becomes 12500 and reads
            // back as that integer.
            byte[] bcd = MessageBuilder.ConvertDecimalToBCD(12.5m, 3);
            Assert.Equal(new byte[] { 0x01, 0x25, 0x00 }, bcd);
            Assert.Equal(12500, MessageBuilder.ConvertBcdToInt(bcd, 0, bcd.Length));
            // Three Turkish capitals take three bytes, one byte per letter. Upper-casing maps i to
            // İ and ı to I.
            Assert.Equal(3, MessageBuilder.DefaultEncoding.GetBytes("ĞİŞ").Length);
            Assert.Equal("İIŞ", Utils.FixTurkishUpperCase("iış"));
        }

        [Fact]
        public void ParseFindsGroupsTagsAndFieldsOutsideGroups()
        {
            // Builds a group tagged 0xDF73 whose length 6 covers one inner field: a three-byte
            // tag, a length byte of 2 and BCD 12 34. A one-byte field follows outside the group
            // and must appear in Fields, not inside the group. A tag absent from the data gives
            // null.
            var data = new List<byte>(MessageBuilder.HexToByteArray(57203));
            data.AddRange(new byte[] { 0x06, 0xDF, 0xF0, 0x04, 0x02, 0x12, 0x34 });
            data.AddRange(MessageBuilder.HexToByteArray(14675992));
            data.AddRange(new byte[] { 0x01, 0x41 });
            GMPMessage message = GMPMessage.Parse(data.ToArray());
            GMPField total = message.FindGroup(57203).FindTag(14675972);
            Assert.Equal(1234, MessageBuilder.ConvertBcdToInt(total.Value, 0, total.Length));
            Assert.Null(message.FindGroup(57204));
            Assert.Equal("A", message.Fields.Single().Text);
        }

        [Fact]
        public void LongItemListGoesInSeveralRawDataMessagesOfWholeItems()
        {
            // Kayıt tutan sahte yazarkasa: her çerçeveyi saklar ve "0|2" döner
            var frames = new List<byte[]>();
            // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The receiving thread reads a 4-byte big-endian length, then the frame, stores it and
            // answers with a fixed 6-byte reply. The loop ends once fewer than 4 header bytes
            // arrive, as happens when the socket closes.
            new Thread(() =>
            {
                using (var stream = new NetworkStream(listener.AcceptSocket(), true))
                {
                    var header = new byte[4];
                    while (stream.Read(header, 0, 4) == 4)
                    {
                        var frame = new byte[header[0] << 24 | header[1] << 16 | header[2] << 8 | header[3]];
                        // One Read can return fewer bytes than asked, so reading repeats until the
                        // frame is full.
                        for (int n = 0; n < frame.Length; ) n += stream.Read(frame, n, frame.Length - n);
                        frames.Add(frame);
                        stream.Write(new byte[] { 0, 0, 0, 2, 0, 2 }, 0, 6);
                    }
                }
            }) { IsBackground = true }.Start();
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            // SetCommObject attaches the socket without the fiscal-number pairing that Connect
            // does.
            _printer.SetCommObject(socket);

            // Sixty items with 35-character names are too large for a single 2048-byte frame.
            var items = Enumerable.Range(1, 60).Select(i => new { Quantity = 1, Price = i, DeptId = 1, Name = "URUN " + i.ToString().PadLeft(30, '0') });
            Assert.Equal("0|2", _printer.PrintJSONDocumentDeptOnly(JsonConvert.SerializeObject(new { FiscalItems = items })));
            Assert.True(frames.Count > 1);
            Assert.All(frames, f => Assert.True(f.Length <= 2048));
            // The first byte of each frame is skipped before parsing. The item groups across all
            // frames must add up to 60, so each item appears whole in some frame.
            int sold = frames.Sum(f => GMPMessage.Parse(f.Skip(1).ToArray()).Groups.Count(g => g.Tag == 57201));
            Assert.Equal(60, sold);
            listener.Stop();
        }

        [Fact]
        public void CommandsFailWhenTheLinkIsGone()
        {
            // Without Pair there is no link, and the command throws InvalidOperationException.
            // Once the register stops, the next command throws an IOException whose message
            // contains 'bağlantı'.
            Assert.Throws<InvalidOperationException>(() => _printer.CheckPrinterStatus());
            Assert.True(Pair());
            _register.Stop();
            var ex = Assert.Throws<IOException>(() => _printer.CheckPrinterStatus());
            Assert.Contains("bağlantı", ex.Message);
        }
    }
}
