// STAND-IN: CompactPrinter'ın sürdüğü mali yazarkasanın (fiscal register) basit bir taklidi.
// Gerçek cihaz burada yok. TCP üzerinde uzunluk önekli çerçeveler alır (4 bayt büyük uçlu
// uzunluk; istek: komut baytı + TLV veri; cevap: hata kodu, durum, TLV veri), gönderileni kendisi
// çözer, açık fişi, günün belgelerini, fiş ve Z sayaçlarını tutar; her cevabı bunlardan hesaplar.
// Kapanan her fişi konsola basar. Şifreleme yoktur.
// Kullanım: FiscalRegister.exe [port=4444] [mali sicil no=FP12345678] [fiş limiti=5000.00]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace FiscalRegisterStandIn
{
    public class FiscalRegister
    {
        // Komutlar ve etiketler (kütüphanenin Command ve Tags numaraları)
        const byte PAIRING = 1, TIMEOUT_INFO = 2, SIGNIN = 3, STATUS = 4, HEADER = 5, RAW_DATA = 6, ADJUST = 7, CORRECT = 8,
            VOID = 9, SUBTOTAL = 10, PAYMENT = 11, FOOTER = 12, CLOSE = 13, VOID_RECEIPT = 14, X_REPORT = 15, Z_REPORT = 16,
            LAST_DOC = 17, DAILY = 18;
        const int G_ITEM = 57201, G_TOTAL = 57203, G_REMAINING = 57204, G_INFO = 57205, G_ADJ = 57207;
        const int T_DEPT = 14675969, T_PLU = 14675970, T_QTY = 14675971, T_AMOUNT = 14675972, T_LINE = 14675984, T_PERCENT = 14675985,
            T_TEXT = 14675992, T_FLAG = 14675999, T_FISCAL_NO = 14676032, T_TCKN = 14676036, T_DOCTYPE = 14676037,
            T_PAYTYPE = 14676038, T_STOPPAGE = 14676044;
        // Durumlar
        const int IDLE = 1, SELLING = 2, SUBTOTALLED = 3, PAYING = 4, PAID = 5, SIGNIN_NEEDED = 10;
        static readonly int[] DeptVat = { 20, 10, 1, 0 };
        static readonly Encoding Enc = Encoding.GetEncoding(1254);
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        class Node { public int Tag; public byte[] Value; public List<Node> Fields; }
        class Line { public int Dept; public string Name; public decimal Qty, Price, Amount, Adj; public bool Voided; public decimal Net => Voided ? 0 : Amount + Adj; }
        class Receipt
        {
            public int DocType; public string Tckn = "";
            public List<Line> Lines = new List<Line>();
            public List<decimal> Adjustments = new List<decimal>();
            public List<Tuple<int, decimal>> Payments = new List<Tuple<int, decimal>>();
            public List<string> Notes = new List<string>();
            public List<Action> Undo = new List<Action>();
            public decimal Stoppage;
            public decimal LinesTotal => Lines.Sum(l => l.Net);
            public decimal Total => LinesTotal + Adjustments.Sum();
            public decimal Paid => Payments.Sum(p => p.Item2);
        }
        class Doc { public int No, Type; public bool Cancelled; public decimal Total, Cash, Credit, Other; public Dictionary<int, decimal> Sales = new Dictionary<int, decimal>(); public DateTime Time; }

        readonly string _fiscalNo;
        readonly decimal _limit;
        readonly object _lock = new object();
        readonly TcpListener _listener;
        readonly List<Socket> _clients = new List<Socket>();
        int _state = SIGNIN_NEEDED, _receiptNo, _zNo;
        Receipt _receipt;
        List<Doc> _docs = new List<Doc>();
        Doc _lastZ;
        decimal _cumTotal, _cumVat;

        public FiscalRegister(int port, string fiscalNo = "FP12345678", decimal receiptLimit = 5000.00m)
        {
            _fiscalNo = fiscalNo;
            _limit = receiptLimit;
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public static void Main(string[] args)
        {
            var register = new FiscalRegister(args.Length > 0 ? int.Parse(args[0]) : 4444, args.Length > 1 ? args[1] : "FP12345678",
                args.Length > 2 ? decimal.Parse(args[2], Inv) : 5000.00m);
            register.Start();
            Console.WriteLine("Yazarkasa stand-in dinliyor: 127.0.0.1:" + register.Port + " sicil " + register._fiscalNo + " (Ctrl+C ile çıkış)");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        Socket client = _listener.AcceptSocket();
                        lock (_clients) _clients.Add(client);
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
            lock (_clients) foreach (var c in _clients) try { c.Close(); } catch { }
        }

        void Serve(Socket client)
        {
            try
            {
                using (var stream = new NetworkStream(client, true))
                {
                    while (true)
                    {
                        byte[] request = Read(stream, BigEndian(Read(stream, 4)));
                        byte[] answer;
                        lock (_lock)
                        {
                            try { answer = Handle(request[0], Parse(request, 1, request.Length)); }
                            catch (Exception) { answer = Answer(1); } // veri bozuk
                        }
                        stream.Write(BigEndian(answer.Length), 0, 4);
                        stream.Write(answer, 0, answer.Length);
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }

        static byte[] Read(Stream s, int count)
        {
            byte[] b = new byte[count];
            for (int n = 0; n < count; )
            {
                int r = s.Read(b, n, count - n);
                if (r <= 0) throw new IOException("kapandı");
                n += r;
            }
            return b;
        }

        static int BigEndian(byte[] b) => b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3];
        static byte[] BigEndian(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

        // ===== TLV çözme / yazma =====

        static List<Node> Parse(byte[] d, int pos, int end)
        {
            var nodes = new List<Node>();
            while (pos < end)
            {
                int tag = d[pos++];
                if ((tag & 0x1F) == 0x1F)
                {
                    byte b;
                    do { b = d[pos++]; tag = tag << 8 | b; } while ((b & 0x80) != 0);
                }
                int len = d[pos++];
                if (len >= 0x80)
                {
                    int n = len & 0x7F; len = 0;
                    while (n-- > 0) len = len << 8 | d[pos++];
                }
                var node = new Node { Tag = tag, Value = d.Skip(pos).Take(len).ToArray() };
                if (tag <= 0xFFFF) node.Fields = Parse(d, pos, pos + len);
                nodes.Add(node);
                pos += len;
            }
            return nodes;
        }

        static long Bcd(byte[] v) => v.Aggregate(0L, (a, b) => a * 100 + (b >> 4) * 10 + (b & 0x0F));
        static decimal Money(byte[] v) => Bcd(v) / 1000m;
        static Node Find(List<Node> nodes, int tag) => nodes.FirstOrDefault(n => n.Tag == tag);
        static string Text(Node n) => n == null ? null : Enc.GetString(n.Value);
        static decimal Trunc2(decimal v) => Math.Truncate(v * 100) / 100;

        static void Put(List<byte> o, int tag, byte[] value)
        {
            for (int shift = 24; shift >= 0; shift -= 8)
                if (tag >> shift != 0) o.Add((byte)(tag >> shift));
            if (value.Length < 0x80) o.Add((byte)value.Length);
            else if (value.Length < 0x100) o.AddRange(new byte[] { 0x81, (byte)value.Length });
            else o.AddRange(new byte[] { 0x82, (byte)(value.Length >> 8), (byte)value.Length });
            o.AddRange(value);
        }

        static byte[] BcdMoney(decimal amount)
        {
            string digits = ((long)(Math.Abs(amount) * 1000)).ToString();
            if (digits.Length % 2 == 1) digits = "0" + digits;
            return Enumerable.Range(0, digits.Length / 2).Select(i => (byte)((digits[2 * i] - '0') << 4 | (digits[2 * i + 1] - '0'))).ToArray();
        }

        static byte[] Group(int tag, List<byte> fields)
        {
            var o = new List<byte>();
            Put(o, tag, fields.ToArray());
            return o.ToArray();
        }

        byte[] Answer(int error, params byte[][] data)
        {
            var o = new List<byte> { (byte)error, (byte)_state };
            foreach (var d in data) o.AddRange(d);
            return o.ToArray();
        }

        byte[] Info(params object[] lines)
        {
            var f = new List<byte>();
            foreach (var l in lines) Put(f, T_TEXT, Enc.GetBytes(Convert.ToString(l, Inv)));
            return Answer(0, Group(G_INFO, f));
        }

        byte[] Totals(bool remaining = false)
        {
            var t = new List<byte>();
            Put(t, T_AMOUNT, BcdMoney(_receipt.Total));
            var data = Group(G_TOTAL, t);
            if (!remaining) return Answer(0, data);
            var r = new List<byte>();
            Put(r, T_AMOUNT, BcdMoney(Math.Max(0, _receipt.Total - _receipt.Stoppage - _receipt.Paid)));
            return Answer(0, data, Group(G_REMAINING, r));
        }

        // ===== Komutlar =====

        byte[] Handle(byte command, List<Node> data)
        {
            bool open = _state >= SELLING && _state <= PAID;
            bool editable = _state == SELLING || _state == SUBTOTALLED;
            switch (command)
            {
                case PAIRING:
                    if (Text(Find(data, T_FISCAL_NO)) != _fiscalNo) return Answer(9);
                    Console.WriteLine("Eşleşme: " + string.Join(" ", data.Where(n => n.Tag == T_TEXT).Select(Text)));
                    return Info(2048, "FP300");
                case TIMEOUT_INFO:
                case STATUS:
                    return Answer(0);
                case SIGNIN:
                    if (string.IsNullOrEmpty(Text(Find(data, T_TEXT)))) return Answer(91);
                    if (_state == SIGNIN_NEEDED) _state = IDLE;
                    return Answer(0);
                case HEADER:
                    if (_state != IDLE) return Answer(3);
                    var docType = Find(data, T_DOCTYPE);
                    var tckn = Text(Find(data, T_TCKN)) ?? "";
                    if (docType != null && (!tckn.All(char.IsDigit) || (tckn.Length != 10 && tckn.Length != 11))) return Answer(5);
                    _receipt = new Receipt { DocType = docType == null ? 0 : (int)Bcd(docType.Value), Tckn = tckn };
                    _state = SELLING;
                    return Answer(0);
                case RAW_DATA:
                    if (!editable) return Answer(3);
                    Line last = null;
                    foreach (var node in data)
                    {
                        if (node.Tag == G_ITEM)
                        {
                            var name = node.Fields.FirstOrDefault(f => f.Tag == T_TEXT);
                            last = new Line { Dept = (int)Bcd(Find(node.Fields, T_DEPT).Value), Qty = Money(Find(node.Fields, T_QTY).Value),
                                Price = Money(Find(node.Fields, T_AMOUNT).Value), Name = Text(name) ?? "" };
                            last.Amount = Trunc2(last.Qty * last.Price);
                            if (last.Dept < 1 || last.Dept > DeptVat.Length) return Answer(72);
                            if (last.Amount == 0) return Answer(53);
                            if (_receipt.DocType == 0 && _receipt.Total + last.Amount > _limit) return Answer(51);
                            _receipt.Lines.Add(last);
                            var added = last;
                            _receipt.Undo.Add(() => _receipt.Lines.Remove(added));
                        }
                        else if (node.Tag == G_ADJ && last != null)
                        {
                            decimal adj = Adjustment(node.Fields, last.Amount);
                            if (-adj > last.Amount) return Answer(56);
                            last.Adj = adj;
                            var target = last;
                            _receipt.Undo.Add(() => target.Adj = 0);
                        }
                    }
                    _state = SELLING;
                    return Totals();
                case ADJUST:
                    if (!editable) return Answer(3);
                    decimal value = Adjustment(data[0].Fields, _receipt.Total);
                    if (value == 0 || -value > _receipt.Total) return Answer(56);
                    _receipt.Adjustments.Add(value);
                    _receipt.Undo.Add(() => _receipt.Adjustments.RemoveAt(_receipt.Adjustments.Count - 1));
                    return Totals();
                case CORRECT:
                    if (!editable) return Answer(3);
                    if (_receipt.Undo.Count == 0) return Answer(55);
                    _receipt.Undo.Last()();
                    _receipt.Undo.RemoveAt(_receipt.Undo.Count - 1);
                    return Totals();
                case VOID:
                    if (!editable) return Answer(3);
                    return VoidLine(data[0].Fields, Text(Find(data[0].Fields, T_TEXT))) ? Totals() : Answer(54);
                case SUBTOTAL:
                    if (!open || _state == PAID) return Answer(3);
                    var stoppage = Find(data, T_STOPPAGE);
                    if (stoppage != null) _receipt.Stoppage = Money(stoppage.Value);
                    if (_state == SELLING && Find(data, T_FLAG) == null) _state = SUBTOTALLED;
                    return Totals(true);
                case PAYMENT:
                    if (!open || _state == PAID || _receipt.Total <= 0) return Answer(3);
                    decimal amount = Money(Find(data, T_AMOUNT).Value);
                    if (amount == 0) return Answer(57);
                    _receipt.Payments.Add(Tuple.Create((int)Bcd(Find(data, T_PAYTYPE).Value), amount));
                    _state = _receipt.Paid + _receipt.Stoppage >= _receipt.Total ? PAID : PAYING;
                    return Answer(0);
                case FOOTER:
                    if (!open) return Answer(3);
                    // Yazıcı satırı 48 karakter: daha uzun not basılamaz, işlem başarısız sayılır
                    if (data.Any(n => Text(n).Length > 48)) return Answer(6);
                    _receipt.Notes.AddRange(data.Select(Text));
                    return Answer(0);
                case CLOSE:
                    if (_state != PAID) return Answer(3);
                    return Finish(false);
                case VOID_RECEIPT:
                    if (!open) return Answer(3);
                    return Finish(true);
                case X_REPORT:
                case Z_REPORT:
                    if (_state != IDLE) return Answer(3);
                    return Report(command == Z_REPORT);
                case LAST_DOC:
                    if (Bcd(Find(data, T_FLAG).Value) == 1)
                        return _lastZ == null ? Info(0, "-", "0.00", 0) : Info(_lastZ.No, _lastZ.Time.ToString("dd.MM.yyyy HH:mm"), _lastZ.Total.ToString("0.00", Inv), _lastZ.Type);
                    var doc = _docs.LastOrDefault();
                    return doc == null ? Info(0, _zNo + 1, "-", "0.00", 0) : Info(doc.No, _zNo + 1, doc.Time.ToString("dd.MM.yyyy HH:mm"), doc.Total.ToString("0.00", Inv), doc.Type);
                case DAILY:
                    var lines = new List<object> { F(_cumTotal) + ";" + F(_cumVat) };
                    foreach (var g in _docs.GroupBy(d => d.Type))
                    {
                        var valid = g.Where(d => !d.Cancelled).ToList();
                        var vat = valid.SelectMany(d => d.Sales).GroupBy(s => s.Key).Select(s => s.Key + ":" + F(Vat(s.Key, s.Sum(x => x.Value))) + ":" + F(s.Sum(x => x.Value)));
                        lines.Add(string.Join(";", g.Key, valid.Count, g.Count() - valid.Count, F(valid.Sum(d => d.Total)), F(g.Where(d => d.Cancelled).Sum(d => d.Total)),
                            F(valid.Sum(d => d.Sales.Sum(s => Vat(s.Key, s.Value)))), F(valid.Sum(d => d.Cash)), F(valid.Sum(d => d.Credit)), F(valid.Sum(d => d.Other)), string.Join(",", vat)));
                    }
                    return Info(lines.ToArray());
                default:
                    return Answer(6);
            }
        }

        static string F(decimal v) => v.ToString("0.00", Inv);
        static decimal Vat(int rate, decimal sale) => Math.Round(sale * rate / (100 + rate), 2);

        // İndirim eksi, artırım (bayrak 1) artı; yüzde verilmişse tabandan hesaplanır
        static decimal Adjustment(List<Node> fields, decimal basis)
        {
            var percent = Find(fields, T_PERCENT);
            decimal amount = percent != null ? Trunc2(basis * Bcd(percent.Value) / 100) : Money(Find(fields, T_AMOUNT).Value);
            return Find(fields, T_FLAG) != null ? amount : -amount;
        }

        bool VoidLine(List<Node> fields, string name)
        {
            var lineNr = Find(fields, T_LINE);
            if (lineNr != null)
            {
                int nr = (int)Bcd(lineNr.Value);
                if (nr < 1 || nr > _receipt.Lines.Count || _receipt.Lines[nr - 1].Voided) return false;
                _receipt.Lines[nr - 1].Voided = true;
                return true;
            }
            // PLU satışı bu yazarkasada yok: PLU ile iptal edilecek satır bulunmaz
            if (Find(fields, T_PLU) != null) return false;
            int dept = (int)Bcd(Find(fields, T_DEPT).Value);
            decimal qty = Money(Find(fields, T_QTY).Value);
            var line = _receipt.Lines.LastOrDefault(l => !l.Voided && l.Dept == dept && l.Qty >= qty && (name == null || l.Name == name));
            if (line == null || qty == 0) return false;
            line.Qty -= qty;
            line.Amount = Trunc2(line.Qty * line.Price);
            line.Voided = line.Qty == 0;
            return true;
        }

        byte[] Finish(bool cancelled)
        {
            var r = _receipt;
            var doc = new Doc { No = ++_receiptNo, Type = r.DocType, Cancelled = cancelled, Total = r.Total, Time = DateTime.Now };
            foreach (var p in r.Payments)
            {
                if (p.Item1 == 0) doc.Cash += p.Item2;
                else if (p.Item1 == 1) doc.Credit += p.Item2;
                else doc.Other += p.Item2;
            }
            // Fiş altı indirim/artırım satışlara oranla dağıtılır
            foreach (var l in r.Lines.Where(l => l.Net != 0))
            {
                int rate = DeptVat[l.Dept - 1];
                doc.Sales[rate] = (doc.Sales.ContainsKey(rate) ? doc.Sales[rate] : 0) + Math.Round(l.Net * r.Total / r.LinesTotal, 2);
            }
            _docs.Add(doc);
            if (!cancelled)
            {
                _cumTotal += doc.Total;
                _cumVat += doc.Sales.Sum(s => Vat(s.Key, s.Value));
            }
            Print(r, doc);
            _receipt = null;
            _state = IDLE;
            return Info(doc.No, _zNo + 1);
        }

        void Print(Receipt r, Doc doc)
        {
            var o = new StringBuilder();
            string[] names = { "FİŞ", "FATURA", "E-FATURA", "E-ARŞİV FATURA", "YEMEK FİŞİ", "OTOPARK", "AVANS" };
            o.AppendLine("================ " + (doc.Type < names.Length ? names[doc.Type] : "BELGE " + doc.Type) + " ================");
            if (r.Tckn != "") o.AppendLine("TCKN/VKN: " + r.Tckn);
            foreach (var l in r.Lines)
            {
                o.AppendLine(string.Format(Inv, "{0,-20} {1,7:0.###} x {2,9:0.00} {3,10:0.00}  %{4}{5}", l.Name.Trim(), l.Qty, l.Price, l.Amount, DeptVat[l.Dept - 1], l.Voided ? "  İPTAL" : ""));
                if (l.Adj != 0) o.AppendLine(string.Format(Inv, "    {0,-39} {1,10:0.00}", l.Adj < 0 ? "İNDİRİM" : "ARTIRIM", l.Adj));
            }
            foreach (var a in r.Adjustments) o.AppendLine(string.Format(Inv, "{0,-43} {1,10:0.00}", a < 0 ? "ARA TOPLAM İNDİRİM" : "ARA TOPLAM ARTIRIM", a));
            o.AppendLine(string.Format(Inv, "{0,-43} {1,10:0.00}", "TOPLAM", r.Total));
            if (r.Stoppage != 0) o.AppendLine(string.Format(Inv, "{0,-43} {1,10:0.00}", "STOPAJ", r.Stoppage));
            string[] payNames = { "NAKİT", "KREDİ KARTI", "ÇEK", "DÖVİZ", "DİĞER", "YEMEK KARTI" };
            foreach (var p in r.Payments) o.AppendLine(string.Format(Inv, "{0,-43} {1,10:0.00}", p.Item1 < payNames.Length ? payNames[p.Item1] : "ÖDEME " + p.Item1, p.Item2));
            foreach (var n in r.Notes) o.AppendLine(n);
            if (doc.Cancelled) o.AppendLine("*** FİŞ İPTAL EDİLDİ ***");
            o.AppendLine(string.Format("FİŞ NO: {0:0000}  Z NO: {1:0000}  {2:dd.MM.yyyy HH:mm}  {3}", doc.No, _zNo + 1, doc.Time, _fiscalNo));
            Console.Write(o);
        }

        byte[] Report(bool z)
        {
            var valid = _docs.Where(d => !d.Cancelled).ToList();
            decimal total = valid.Sum(d => d.Total);
            Console.WriteLine(string.Format(Inv, "================ {0} RAPORU ================\nBELGE: {1}  İPTAL: {2}  TOPLAM: {3:0.00}  NAKİT: {4:0.00}  KART: {5:0.00}  Z NO: {6:0000}",
                z ? "Z" : "X", valid.Count, _docs.Count - valid.Count, total, valid.Sum(d => d.Cash), valid.Sum(d => d.Credit), _zNo + 1));
            if (!z) return Info(_zNo + 1, valid.Count, F(total));
            // e-belgeler (e-Fatura, e-Arşiv) Z ile gönderilmeyi bekler
            int unsent = valid.Count(d => d.Type == 2 || d.Type == 3);
            // Z için Type, rapordaki belge sayısını tutar
            _lastZ = new Doc { No = ++_zNo, Total = total, Type = valid.Count, Time = DateTime.Now };
            _docs = new List<Doc>();
            _receiptNo = 0;
            return Info(unsent, 1);
        }
    }
}
