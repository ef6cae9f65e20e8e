/*
 * Drives a fiscal compact printer from a bridge process. Connect opens a TCP or serial link and
 * pairs the printer once with a description of this host. It requires a Certificates folder before
 * that first pairing. Later connects reuse the pairing and only swap in the new socket. Every
 * public operation returns an ApiResponse built by Ok or Fail, and CPResp parses each device
 * reply, a pipe-separated string, into an error code, a status code and parameters. Printer
 * operations go through EnsureConnected, which can rebuild a dropped link, and CheckLost clears
 * the connected flag when an exception message looks like a lost connection. Sale turns the
 * request into a JSON document, raises payments to match the item total, opens a header, prints,
 * and closes the receipt, voiding it on failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Ixsazo.Common;
using Ixsazo.POS.CompactPrinter.FP300;
using Ixsazo.POS.HttpCompactPrinter;
using Newtonsoft.Json;

namespace IxsazoBridge
{
    /// <summary>
    /// One instance holds one printer session. Its methods share the fields below, and only the
    /// connecting flag and the log file writes are taken under a lock.
    /// </summary>
    public class IxsazoWrapper
    {
        /// <summary>
        /// Created on the first pairing and kept through Disconnect, so a later Connect can reuse
        /// it and only replace its comm object.
        /// </summary>
        private ICompactPrinter _printer = null;
        /// <summary>
        /// Current link. Every Connect replaces it, Disconnect sets it to null, and Connect's
        /// finally block closes it when the attempt ends unconnected.
        /// </summary>
        private IConnection _conn = null;
        /// <summary>
        /// Read by GetHealth and by EnsureConnected's fast path, and cleared by Disconnect,
        /// CheckLost and a failed Connect.
        /// </summary>
        private volatile bool _isConnected = false;
        private string _fiscalId = "";
        /// <summary>
        /// Last TCP endpoint. Serial connections leave these empty and zero, and EnsureConnected
        /// builds a new TCPConnection only when the ip is non-empty.
        /// </summary>
        private string _connIp = "";
        private int _connPort = 0;
        /// <summary>
        /// Set after the first successful pairing and never cleared in this class, so every later
        /// Connect takes the reconnect path.
        /// </summary>
        private volatile bool _isMatchedBefore = false;
        /// <summary>
        /// Set under _connectLock and cleared in Connect's finally block, outside the lock.
        /// </summary>
        private bool _isConnecting = false;
        /// <summary>
        /// Resolved lazily by Log on its first write and shared by all instances.
        /// </summary>
        private static string _logPath;
        /// <summary>
        /// Static, so file writes from every instance are serialised.
        /// </summary>
        private static readonly object _lock = new object();
        private readonly object _connectLock = new object();
        /// <summary>
        /// Sale compares the request total against this value to switch a plain receipt to docType
        /// 3, and it also appears in warnings and in the error-51 message.
        /// </summary>
        const decimal RECEIPT_LIMIT = 5000.00m;

        /// <summary>
        /// Holds no device yet. Until Connect succeeds, _printer is null and every operation fails
        /// in EnsureConnected.
        /// </summary>
        public IxsazoWrapper() { }

        /// <summary>
        /// Returns Ok in three cases: the same TCP endpoint is already connected, a paired printer
        /// gets the new socket, or a fresh pairing succeeds. Any exception becomes Fail with code 0
        /// and leaves _isConnected false.
        /// </summary>
        public ApiResponse Connect(ConnectRequest req)
        {
            // The check and the flag are set under one lock, so two requests cannot both start.
            lock (_connectLock)
            {
            // While another Connect is running, this polls up to 30 times at 500 ms, about 15
            // seconds, for the flag to clear.
            if (_isConnecting)
            {
                Log("⚠️ Bağlantı zaten devam ediyor, bekleniyor...");
                // If the other attempt ended connected, its result is reported. If it ended
                // unconnected, the loop stops and this call makes its own attempt.
                for (int i = 0; i < 30; i++) { System.Threading.Thread.Sleep(500); if (!_isConnecting) { if (_isConnected) return Ok(new { message = "Zaten bağlı", fiscalId = _fiscalId }); break; } }
                // The flag is still set after all 30 polls.
                if (_isConnecting) return Fail("Bağlantı zaman aşımı — başka bir bağlantı devam ediyor", 0);
            }
            // From here on, the finally block clears the flag on every exit, including the early
            // returns.
            _isConnecting = true;
            }
            try
            {
            var sw = Stopwatch.StartNew();
            Log("═══ BAĞLANTI BAŞLIYOR ═══");
            // Sets the working directory of the whole process to the assembly's folder before any
            // printer call in this method.
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            Environment.CurrentDirectory = dir;
            Log("Çalışma dizini: " + dir);

            // A null type means tcp, the comparison ignores case, and every value other than
            // "serial" takes the TCP branch.
            string type = (req.connectionType ?? "tcp").ToLowerInvariant();
            // Only a null id is replaced. An empty string is kept as sent.
            _fiscalId = req.fiscalId ?? "FP12345678";

            // Önceki bağlantı varsa kapat
            if (_isConnected && _printer != null)
            {
                // Only a TCP request to the same ip and port (4444 when none is sent) counts as
                // already connected. Any serial request, or a different endpoint, drops the old link
                // and reconnects.
                if (type == "tcp" && _connIp == req.ip && _connPort == (req.port > 0 ? req.port : 4444))
                {
                    // Returns without touching _conn. The finally block sees _isConnected true, so
                    // it leaves the link open.
                    Log("Zaten bağlı, atlanıyor");
                    return Ok(new { message = "Zaten bağlı", fiscalId = _fiscalId });
                }
                // Closes the old link but keeps _printer and _isMatchedBefore, so a printer paired
                // earlier only gets the new socket.
                Disconnect();
            }

            // TCP veya Serial
            if (type == "serial")
            {
                // A zero or negative baud rate becomes 115200.
                int baud = req.baudrate > 0 ? req.baudrate : 115200;
                _conn = new SerialConnection(req.comPort, baud);
                // With the endpoint empty, EnsureConnected reopens this same serial object rather
                // than building a TCP one.
                _connIp = ""; _connPort = 0;
                Log($"Seri bağlantı: {req.comPort} @ {baud}");
            }
            else
            {
                // A zero or negative port becomes 4444, the same default used by the
                // already-connected check above.
                int port = req.port > 0 ? req.port : 4444;
                _conn = new TCPConnection(req.ip, port);
                // The endpoint is remembered so that EnsureConnected can rebuild a TCP link after
                // a drop. Serial connections clear it.
                _connIp = req.ip; _connPort = port;
                Log($"TCP bağlantı: {req.ip}:{port}");
            }

            // A failed Open throws into the catch below. The finally block then closes _conn,
            // because _isConnected is still false.
            _conn.Open();
            Log($"[{sw.ElapsedMilliseconds}ms] Bağlantı açıldı");

            // Eğer daha önce eşleşmişse, sadece socket'i değiştir
            if (_isMatchedBefore && _printer != null)
            {
                // Reconnect path. Pairing and the certificate checks are skipped, and the paired
                // printer is only handed the new comm object.
                _printer.SetCommObject(_conn.ToObject());
                _isConnected = true;
                // Same sequence after a fresh pairing and in EnsureConnected: send the timeout
                // information, then sign in cashier 1, ignoring any sign-in exception.
                _printer.SendTimeOutInformation("0");
                try { _printer.SignInCashier(1, "1234"); } catch { }
                Log($"═══ RECONNECT BAŞARILI ═══ [{sw.ElapsedMilliseconds}ms]");
                return Ok(new { message = "Yeniden bağlandı", fiscalId = _fiscalId });
            }

            // Yeni eşleme
            _printer = new CompactPrinter();
            _printer.FiscalRegisterNo = _fiscalId;

            // Ixsazo günlük log (LogDirectory exe dizininde)
            try
            {
                // Sends the printer library's own log to the assembly folder at DEBUG level. A
                // failure to set this is ignored and does not stop the connect.
                string logDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                _printer.LogDirectory = logDir;
                _printer.LogerLevel = (int)LogLevel.DEBUG;
            }
            catch { }

            // Describes this host to the printer during pairing.
            var info = new DeviceInfo();
            // GetLocalIP already falls back to loopback. This catch covers text that
            // IPAddress.Parse rejects.
            try { info.IP = System.Net.IPAddress.Parse(GetLocalIP()); }
            catch { info.IP = System.Net.IPAddress.Parse("127.0.0.1"); }
            info.IPProtocol = IPProtocol.ipv4;
            info.Brand = "IXSAZO";
            info.Model = "IXSAZO COMPACT";
            // For a serial link this is 0, because the serial branch clears _connPort.
            info.Port = _connPort;
            // Left-pads the fiscal id with zeros to eight characters, so "5678" becomes
            // "00005678". Ids of eight or more characters are unchanged.
            info.TerminalNo = _fiscalId.PadLeft(8, '0');
            info.Version = "1.0";
            // The first eight hex characters of the MD5 of the board serial. When WMI fails, the
            // hash of GetMBId's fallback string is used, so such hosts all report the same value.
            info.SerialNum = CreateMD5(GetMBId()).Substring(0, 8);

            Log("Eşleme başlatılıyor...");
            // The folder and the root certificate must both sit beside the assembly before
            // pairing. A missing one returns Fail with code 0, and the finally block closes the
            // opened link.
            string certDir = Path.Combine(dir, "Certificates");
            if (!Directory.Exists(certDir))
            {
                Log($"HATA: Certificates klasörü bulunamadı: {certDir}");
                return Fail("Certificates klasörü bulunamadı! IxsazoBridge.exe yanında Certificates/ klasörü olmalı. Konum: " + certDir, 0);
            }
            string rootCert = Path.Combine(certDir, "Kurumsal-s1.crt");
            if (!File.Exists(rootCert))
            {
                Log($"HATA: Root sertifika bulunamadı: {rootCert}");
                return Fail("Kurumsal-s1.crt bulunamadı! Certificates/ klasörüne kopyalayın.", 0);
            }
            Log($"Sertifikalar OK: {certDir}");

            // A false result fails with code 0. An exception from pairing goes to the catch below.
            if (!_printer.Connect(_conn.ToObject(), info))
            {
                return Fail("Yazarkasa ile eşleme başarısız. Sicil numarasını kontrol edin.", 0);
            }

            // For a TCPConnection, setting BufferSize closes and reopens the socket. That is why
            // the comm object is taken again on the next line rather than earlier.
            if (_printer.PrinterBufferSize != _conn.BufferSize)
                _conn.BufferSize = _printer.PrinterBufferSize;

            _printer.SetCommObject(_conn.ToObject());
            // Both flags are set only after pairing and the socket swap, so a failure before this
            // point leaves the session unconnected.
            _isMatchedBefore = true;
            _isConnected = true;

            _printer.SendTimeOutInformation("0");
            try
            {
                // The sign-in reply is only logged. Neither an error code nor an exception fails
                // the connect.
                string sicRes = _printer.SignInCashier(1, "1234");
                var sic = new CPResp(sicRes);
                Log($"SignInCashier — Error: {sic.ErrorCode} Status: {sic.StatusCode}");
            }
            catch (Exception ex) { Log($"SignInCashier atlandı: {ex.Message}"); }

            Log($"═══ BAĞLANTI BAŞARILI ═══ [{sw.ElapsedMilliseconds}ms]");
            return Ok(new { message = "Bağlantı başarılı", fiscalId = _fiscalId });
            }
            catch (Exception ex)
            {
                // Every exception in the try block, from Open, pairing or the library, ends here.
                Log($"BAĞLANTI HATASI: {ex.Message}");
                _isConnected = false;
                return Fail("Bağlantı hatası: " + ex.Message, 0);
            }
            finally
            {
                // A link opened for a Connect that failed is closed, so the next Connect does not
                // leave it behind.
                if (!_isConnected && _conn != null) try { _conn.Close(); } catch { }
                // Cleared outside _connectLock. A waiting Connect polls this flag.
                _isConnecting = false;
            }
        }

        /// <summary>
        /// Because _conn becomes null, EnsureConnected will not reconnect on its own afterwards. A
        /// new Connect is needed, and it reuses the existing pairing. If Close throws, the
        /// exception is only logged, and _conn and _isConnected keep their values.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                if (_conn != null) { _conn.Close(); _conn = null; }
                _isConnected = false;
                Log("Bağlantı kapatıldı");
            }
            catch (Exception ex) { Log($"Kapatma hatası: {ex.Message}"); }
        }

        /// <summary>
        /// Reads cached fields only and makes no device call, so isConnected shows the last known
        /// state.
        /// </summary>
        public ApiResponse GetHealth()
        {
            return Ok(new { isConnected = _isConnected, fiscalId = _fiscalId, bridge = "IxsazoBridge", version = "1.0.0" });
        }

        /// <summary>
        /// Queries the printer status and maps the code through StatusText. lastActivity is always
        /// 0.
        /// </summary>
        public ApiResponse GetStatus()
        {
            ApiResponse err;
            if (!EnsureConnected(out err)) return err;
            try
            {
                string result = _printer.CheckPrinterStatus();
                var resp = new CPResp(result);
                // Any non-zero device error code becomes Fail with that code and its text from
                // FriendlyError.
                if (resp.ErrorCode == 0)
                    return Ok(new { statusCode = resp.StatusCode, statusText = StatusText(resp.StatusCode), lastActivity = 0 });
                return Fail(FriendlyError(resp.ErrorCode), resp.ErrorCode);
            }
            catch (Exception ex) { CheckLost(ex); return Fail($"Durum sorgulanamadı: {ex.Message}", 0); }
        }

        /// <summary>
        /// Prints one fiscal sale. It returns Ok with the fiscal number, order number, total, the
        /// document type used and the elapsed ms, or Fail with the device error code, or 0 for
        /// local errors.
        /// </summary>
        public ApiResponse Sale(SaleRequest req)
        {
            ApiResponse err;
            if (!EnsureConnected(out err)) return err;

            // The request's Get* accessors supply every value used below. Later steps use
            // totalAmt, the request's total, not the computed item total.
            var items = req.GetItems();
            var payments = req.GetPayments();
            string orderNo = req.GetOrderNo();
            decimal totalAmt = req.GetTotalAmount();
            string tcknVkn = req.GetTcknVkn();

            // An empty item list fails before any printer call.
            if (items == null || items.Count == 0)
            {
                // Logs the count of each list field on the request, or null, to show which of them
                // arrived.
                Log($"⚠ Satış kalemi yok! Gelen JSON alanları: items={(req.items != null ? req.items.Count.ToString() : "null")} products={(req.products != null ? req.products.Count.ToString() : "null")} urunler={(req.urunler != null ? req.urunler.Count.ToString() : "null")} cart={(req.cart != null ? req.cart.Count.ToString() : "null")} sepet={(req.sepet != null ? req.sepet.Count.ToString() : "null")} FiscalItems={(req.FiscalItems != null ? req.FiscalItems.Count.ToString() : "null")}");
                return Fail("Satış kalemi yok — POS'tan ürün listesi gelmedi", 0);
            }

            // Ödeme bilgisi yoksa otomatik nakit ödeme oluştur
            if (payments == null || payments.Count == 0)
            {
                Log("⚠ Ödeme bilgisi yok — otomatik nakit ödeme oluşturuluyor");
                // The single payment created here carries the request's total amount.
                payments = new List<SalePayment> { new SalePayment { paidTotal = totalAmt } };
            }

            // Times the sale for the log lines and for the duration returned on success.
            var sw = Stopwatch.StartNew();
            Log($"═══ SATIŞ ═══ Sipariş: {orderNo} Tutar: {totalAmt} TL Kalem: {items.Count}");

            try
            {
                // ═══ JSON belgesi ═══
                var doc = new IxsazoJsonDocument
                {
                    FiscalItems = new List<IxsazoFiscalItem>(),
                    Adjustments = new List<IxsazoAdjustment>(),
                    Payments = new List<IxsazoPayment>(),
                    FooterNotes = req.footerNotes ?? new List<string>(),
                    EndOfReceiptInfo = new IxsazoEndOfReceiptInfo { CloseReceiptFlag = true, BarcodeFlag = false, Barcode = null }
                };

                // Kalemleri ekle
                decimal itemTotal = 0;
                // Item ids are 1-based positions in the request order.
                for (int i = 0; i < items.Count; i++)
                {
                    var it = items[i];
                    // Each value comes from the item's accessors and is mapped into one document
                    // item below.
                    decimal qty = it.GetQuantity();
                    decimal price = it.GetPrice();
                    string name = it.GetName();
                    int deptId = it.GetDeptId();
                    int weighable = it.GetWeighable();
                    var adj = it.GetAdj();

                    // DeptId falls back to 1 when it is 0 or negative, and Status carries the
                    // weighable flag.
                    var fi = new IxsazoFiscalItem
                    {
                        Id = i + 1,
                        Quantity = qty,
                        Price = price,
                        Name = TruncName(name),
                        DeptId = deptId > 0 ? deptId : 1,
                        Status = weighable,
                        Adj = null
                    };

                    // An adjustment whose amount and percentage are both zero is dropped.
                    if (adj != null && (adj.amount != 0 || adj.percentage != 0))
                    {
                        // For example, price 10, qty 3 and 10% with no amount give an amount of 3.
                        // A negative amount is made positive, and the cast to int drops the
                        // percentage's fraction, so 12.5 becomes 12.
                        fi.Adj = new IxsazoAdjustment
                        {
                            Type = adj.type,
                            // A percentage-only adjustment gets its amount from the line total.
                            Amount = adj.amount != 0 ? Math.Abs(adj.amount) : price * qty * adj.percentage / 100,
                            percentage = (int)adj.percentage
                        };
                    }

                    doc.FiscalItems.Add(fi);

                    // Kalemin net tutarını hesapla (hesap kontrolü için)
                    decimal itemNet = price * qty;
                    // Only the two discount types reduce the line. Other adjustment types are sent
                    // to the printer but leave the line's net unchanged. With 10 × 3 and a
                    // discount of 3, the net is 27.
                    if (fi.Adj != null && (fi.Adj.Type == (int)AdjustmentType.Discount || fi.Adj.Type == (int)AdjustmentType.PercentDiscount)) itemNet -= fi.Adj.Amount;
                    itemTotal += itemNet;

                    // Items marked weighable are tagged in the log.
                    Log($"  Kalem {i+1}: {name} Fiyat={price} Adet={qty} Dept={fi.DeptId}{(weighable==1?" [TARTILI]":"")}");
                }

                // Genel iskontolar
                if (req.adjustments != null)
                {
                    // Applied in order, so a percentage-only discount is taken from the total
                    // already reduced by earlier discounts. A total of 100 with two 10% discounts
                    // gives 10, then 9, leaving 81.
                    foreach (var a in req.adjustments)
                    {
                        var adj = new IxsazoAdjustment
                        {
                            Type = a.type,
                            // A percentage-only adjustment gets its amount from the running item total.
                            Amount = a.amount != 0 ? Math.Abs(a.amount) : itemTotal * a.percentage / 100,
                            percentage = (int)a.percentage
                        };
                        doc.Adjustments.Add(adj);
                        // Only discount types lower the total used in the payment check.
                        if (a.type == (int)AdjustmentType.Discount || a.type == (int)AdjustmentType.PercentDiscount) itemTotal -= adj.Amount;
                    }
                }

                // Ödeme — ödeme tutarları TOPLAM ile uyumlu değilse düzelt
                foreach (var p in payments)
                {
                    // Copied one to one from the request's payments, or from the default cash
                    // payment made above.
                    doc.Payments.Add(new IxsazoPayment
                    {
                        Type = p.GetPayType(),
                        Index = p.GetIndex(),
                        PaidTotal = p.GetPaidTotal(),
                        viaByEFT = p.viaByEFT,
                        SequenceNo = p.GetSequenceNo()
                    });
                }

                // ═══ HESAP KONTROLÜ ═══
                // Kalem toplamı (indirimler dahil) ile ödeme toplamı aynı olmalı
                decimal payTotal = 0;
                // Sums the payments after mapping, for comparison with the discounted item total.
                foreach (var py in doc.Payments) payTotal += py.PaidTotal;

                decimal diff = Math.Abs(itemTotal - payTotal);
                Log($"Kalem toplam: {Math.Round(itemTotal, 2)} | Ödeme: {payTotal} | Fark: {Math.Round(diff, 2)}");

                // Only an underpayment larger than 0.01 is corrected. Overpayment is left as sent.
                // For example, items 27.00 and payments 25.00 add 2.00 to one payment.
                if (diff > 0.01m && payTotal < itemTotal)
                {
                    Log($"⚠ Ödeme tutarı kalem toplamından düşük! Ödeme düzeltiliyor: {itemTotal}");
                    // Nakit (type 0) ödemesine farkı ekle
                    bool isFixed = false;
                    for (int i = 0; i < doc.Payments.Count; i++)
                    {
                        // Only the first cash payment receives the difference.
                        if (doc.Payments[i].Type == (int)PaymentType.CASH)
                        {
                            doc.Payments[i].PaidTotal += (itemTotal - payTotal);
                            isFixed = true;
                            break;
                        }
                    }
                    // The payment list cannot be empty here, because a default payment is created
                    // earlier, so index 0 exists.
                    if (!isFixed)
                    {
                        // Hiç nakit yoksa ilk ödemeye ekle
                        doc.Payments[0].PaidTotal += (itemTotal - payTotal);
                    }
                    // Tekrar hesapla
                    payTotal = 0;
                    // Recomputed for the log only.
                    foreach (var py in doc.Payments) payTotal += py.PaidTotal;
                    Log($"  Düzeltilmiş ödeme: {payTotal}");
                }

                // Serialised after the correction, so the printer receives the adjusted payment
                // amounts.
                string json = JsonConvert.SerializeObject(doc, Formatting.Indented);
                // Logs at most the first 500 characters.
                Log($"[{sw.ElapsedMilliseconds}ms] JSON: {(json.Length > 500 ? json.Substring(0, 500) + "..." : json)}");

                // ═══ E-Arşiv kontrolü — 5.000 TL üstü ═══
                int docType = req.docType;
                // Applies only to a plain receipt request with a non-empty TCKN/VKN. A total of
                // exactly 5000.00 switches to docType 3, while 4999.99 stays a receipt.
                if (docType == 0 && totalAmt >= RECEIPT_LIMIT && !string.IsNullOrEmpty(tcknVkn))
                {
                    docType = 3; // e-Arşiv
                    Log($"⚠ Tutar {RECEIPT_LIMIT} TL üzeri — otomatik e-Arşiv");
                }

                string headerRes;
                // A docType above zero without a TCKN/VKN opens a plain receipt header instead.
                if (docType > 0 && !string.IsNullOrEmpty(tcknVkn))
                {
                    Log($"Belge tipi: {DocTypeName(docType)} TCKN/VKN: {tcknVkn}");
                    // The header call gets the trimmed TCKN/VKN, the request total and the
                    // document type.
                    headerRes = _printer.PrintDocumentHeader(tcknVkn.Trim(), totalAmt, docType);
                }
                else
                {
                    if (totalAmt >= RECEIPT_LIMIT)
                        Log($"⚠ UYARI: Tutar {RECEIPT_LIMIT} TL üzeri ama TCKN/VKN yok — normal fiş açılıyor");
                    headerRes = _printer.PrintDocumentHeader();
                }

                var headerResp = new CPResp(headerRes);
                Log($"[{sw.ElapsedMilliseconds}ms] PrintDocumentHeader — Error: {headerResp.ErrorCode} Status: {headerResp.StatusCode}");

                // A failed header returns here without printing items and without voiding.
                if (headerResp.ErrorCode != 0)
                {
                    string errMsg = FriendlyError(headerResp.ErrorCode);
                    // Error 51 gets a message that states the limit.
                    if (headerResp.ErrorCode == 51) // Fiş limiti
                        errMsg = $"Fiş limiti aşıldı ({RECEIPT_LIMIT} TL). Fatura/e-Arşiv için TCKN veya VKN gereklidir.";
                    Log($"Fiş açılamadı: {errMsg}");
                    return Fail(errMsg, headerResp.ErrorCode);
                }

                // Items, adjustments, payments, footer notes and the close flag go to the printer
                // in one call.
                string docResultJson = _printer.PrintJSONDocumentDeptOnly(json);
                var docRes = new CPResp(docResultJson);
                Log($"[{sw.ElapsedMilliseconds}ms] PrintJSONDocumentDeptOnly — Error: {docRes.ErrorCode} Status: {docRes.StatusCode}");

                // Error 6: CheckPrinterStatus ile doğrula: status=5 → işlem başarılı, CloseReceipt'a devam
                // status=2,4 → işlem tamamlanmamış, fiş iptal edilir
                if (docRes.ErrorCode == 6)
                {
                    // Only status 2 or 4 aborts. Status 5, any other status, and a failed status
                    // query all fall through to CloseReceipt.
                    Log($"⚠ Error 6 — yazarkasa durumu kontrol ediliyor...");
                    try
                    {
                        string statusRaw = _printer.CheckPrinterStatus();
                        var statusResp = new CPResp(statusRaw);
                        Log($"  Durum: Error={statusResp.ErrorCode} Status={statusResp.StatusCode} ({StatusText(statusResp.StatusCode)})");
                        if (statusResp.StatusCode == 5) // Fiş açık — işlem başarılı
                        {
                            Log($"  ✓ İşlem başarılı (status=5), devam ediliyor");
                            // CloseReceipt'a düş — fiş kapatılıp kesilecek
                        }
                        else if (statusResp.StatusCode == 2 || statusResp.StatusCode == 4) // Satış yapılıyor / Ödeme bekleniyor
                        {
                            Log($"  ✗ İşlem tamamlanmamış (status={statusResp.StatusCode}), fiş iptal ediliyor");
                            try { _printer.VoidReceipt(); Log("Açık fiş iptal edildi"); } catch { }
                            return Fail($"Satış sırasında hata oluştu (Error:6). {StatusText(statusResp.StatusCode)}", 6);
                        }
                        else
                        {
                            // An unlisted status still proceeds to the close attempt.
                            Log($"  ? Beklenmeyen durum (status={statusResp.StatusCode}), fiş kapatma deneniyor");
                        }
                    }
                    catch (Exception statusEx)
                    {
                        // A status query that throws is logged and treated like success, so the
                        // receipt is closed.
                        Log($"  Durum sorgulanamadı: {statusEx.Message} — devam ediliyor");
                    }
                }
                else if (docRes.ErrorCode != 0)
                {
                    // Any other non-zero code voids the open receipt and fails with that code. A
                    // failed void is ignored.
                    Log($"PrintJSONDocumentDeptOnly hatası: {FriendlyError(docRes.ErrorCode)} — fiş iptal ediliyor");
                    try { _printer.VoidReceipt(); Log("Açık fiş iptal edildi"); } catch { }
                    return Fail($"Satış hatası (Error:{docRes.ErrorCode}): {FriendlyError(docRes.ErrorCode)}", docRes.ErrorCode);
                }

                // Fiş kapat
                string closeRes = _printer.CloseReceipt(false);
                // Its reply decides the sale result. A failed close voids the receipt.
                var closeResp = new CPResp(closeRes);
                Log($"[{sw.ElapsedMilliseconds}ms] CloseReceipt — Error: {closeResp.ErrorCode} Status: {closeResp.StatusCode}");

                if (closeResp.ErrorCode == 0)
                {
                    // The first parameter after the two codes is read as the fiscal number. A
                    // missing one becomes an empty string.
                    string fiscalNo = closeResp.GetNext() ?? "";
                    Log($"═══ SATIŞ TAMAM ═══ [{sw.ElapsedMilliseconds}ms] Fiş: {fiscalNo}");
                    // eJournalNo is always empty here. docType is the value after the automatic
                    // e-Arşiv switch.
                    return Ok(new
                    {
                        fiscalNo,
                        eJournalNo = "",
                        orderNo,
                        totalAmount = totalAmt,
                        docType,
                        duration = sw.ElapsedMilliseconds
                    });
                }

                // A failed close voids the receipt and returns the close error code.
                string closeErr = FriendlyError(closeResp.ErrorCode);
                Log($"═══ SATIŞ HATASI ═══ [{sw.ElapsedMilliseconds}ms] {closeErr}");
                // Açık fiş iptal et
                try { _printer.VoidReceipt(); Log("Açık fiş iptal edildi"); } catch { }
                return Fail(closeErr, closeResp.ErrorCode);
            }
            catch (Exception ex)
            {
                // Any exception voids the receipt, ignoring a failure of the void itself, and then
                // lets CheckLost decide whether the link dropped.
                Log($"═══ SATIŞ EXCEPTION ═══ {ex.Message}");
                try { _printer.VoidReceipt(); Log("Açık fiş iptal edildi"); } catch { }
                CheckLost(ex);
                return Fail("Satış hatası: " + ex.Message, 0);
            }
        }

        /// <summary>
        /// Used only in the log. Every unlisted code, 0 included, reads as a plain receipt.
        /// </summary>
        private string DocTypeName(int docType)
        {
            switch (docType)
            {
                case 1: return "Fatura";
                case 2: return "e-Fatura";
                case 3: return "e-Arşiv";
                case 4: return "Yemek Fişi";
                case 5: return "Otopark";
                case 6: return "Avans";
                default: return "Fiş";
            }
        }

        /// <summary>
        /// Prints an X report. Only the reply's error code is checked.
        /// </summary>
        public ApiResponse PrintXReport()
        {
            ApiResponse err;
            if (!EnsureConnected(out err)) return err;
            try
            {
                Log("X Raporu...");
                var r = new CPResp(_printer.PrintXReport(2));
                return r.ErrorCode == 0 ? Ok(new { message = "X Raporu alındı" }) : Fail(FriendlyError(r.ErrorCode), r.ErrorCode);
            }
            catch (Exception ex) { CheckLost(ex); return Fail($"X Raporu hatası: {ex.Message}", 0); }
        }

        public ApiResponse PrintZReport()
        {
            ApiResponse err;
            if (!EnsureConnected(out err)) return err;
            try
            {
                Log("Z Raporu...");
                var r = new CPResp(_printer.PrintZReport());
                // Anonymous-object members are evaluated left to right, so unsentCount takes the
                // first parameter and eJournalNo the second. Each is null when absent.
                return r.ErrorCode == 0 ? Ok(new { message = "Z Raporu alındı", unsentCount = r.GetNext(), eJournalNo = r.GetNext() }) : Fail(FriendlyError(r.ErrorCode), r.ErrorCode);
            }
            catch (Exception ex) { CheckLost(ex); return Fail($"Z Raporu hatası: {ex.Message}", 0); }
        }

        /// <summary>
        /// Voids the open receipt on the device and reports only its error code.
        /// </summary>
        public ApiResponse CancelReceipt()
        {
            ApiResponse err;
            if (!EnsureConnected(out err)) return err;
            try
            {
                Log("Fiş iptal...");
                var r = new CPResp(_printer.VoidReceipt());
                return r.ErrorCode == 0 ? Ok(new { message = "Fiş iptal edildi" }) : Fail(FriendlyError(r.ErrorCode), r.ErrorCode);
            }
            catch (Exception ex) { CheckLost(ex); return Fail($"İptal hatası: {ex.Message}", 0); }
        }

        public ApiResponse GetLastDocInfo(bool isZ)
        {
            ApiResponse err;
            if (!EnsureConnected(out err)) return err;
            try
            {
                // On success, every parameter of the reply is returned unlabelled.
                var r = new CPResp(_printer.GetLastDocumentInfo(isZ));
                return r.ErrorCode == 0 ? Ok(new { type = isZ ? "Z" : "Fiş", info = r.Params }) : Fail(FriendlyError(r.ErrorCode), r.ErrorCode);
            }
            catch (Exception ex) { CheckLost(ex); return Fail(ex.Message, 0); }
        }

        public ApiResponse GetDailySummary()
        {
            ApiResponse err;
            if (!EnsureConnected(out err)) return err;
            try
            {
                // The raw reply is passed back as is, without CPResp parsing.
                string result = _printer.GetDailySummary();
                return Ok(new { data = result });
            }
            catch (Exception ex) { CheckLost(ex); return Fail(ex.Message, 0); }
        }

        /// <summary>
        /// Returns true with err null when the printer is usable. Otherwise it tries one automatic
        /// reconnect, and on failure sets err to Fail with code 0.
        /// </summary>
        private bool EnsureConnected(out ApiResponse err)
        {
            // The fast path trusts the flag. A link that dropped without a call reaching CheckLost
            // is still treated as connected.
            if (_isConnected && _printer != null) { err = null; return true; }
            // Needs an earlier pairing and a non-null _conn, so this path is skipped after an
            // explicit Disconnect.
            if (_isMatchedBefore && _printer != null && _conn != null)
            {
                Log("🔄 Otomatik yeniden bağlanma deneniyor...");
                try
                {
                    try { _conn.Close(); } catch { }
                    // A TCP session gets a new connection to the stored endpoint. A serial session
                    // reopens its existing object.
                    if (!string.IsNullOrEmpty(_connIp)) _conn = new TCPConnection(_connIp, _connPort);
                    // The order matters: the link is opened before it is handed to the printer,
                    // then the timeout and sign-in follow as in Connect.
                    _conn.Open(); _printer.SetCommObject(_conn.ToObject());
                    _printer.SendTimeOutInformation("0");
                    try { _printer.SignInCashier(1, "1234"); } catch { }
                    _isConnected = true; err = null; Log("✅ Otomatik yeniden bağlantı başarılı"); return true;
                }
                catch (Exception ex) { Log($"⚠️ Otomatik yeniden bağlantı başarısız: {ex.Message}"); }
            }
            err = Fail("Yazarkasa bağlı değil", 0);
            return false;
        }

        /// <summary>
        /// Matches the lowercased exception message against a few connection-related words. For any
        /// other exception, _isConnected stays true and the next call skips reconnecting.
        /// </summary>
        private void CheckLost(Exception ex)
        {
            string msg = ex.Message.ToLower();
            if (msg.Contains("bağlantı") || msg.Contains("connection") || msg.Contains("timeout") || msg.Contains("socket"))
            {
                _isConnected = false;
                Log("⚠ Bağlantı koptu!");
            }
        }

        // ISTENEN: 20 karakter padding — DEĞIŞTIRME
        private string TruncName(string name)
        {
            // Always returns exactly 20 characters. An empty or null name becomes the placeholder
            // padded to 20, "  Çay " becomes "Çay" plus 17 spaces, and a 25-character name keeps
            // its first 20.
            if (string.IsNullOrEmpty(name)) return "URUN".PadRight(20);
            name = name.Trim();
            if (name.Length > 20) name = name.Substring(0, 20);
            return name.PadRight(20);
        }

        /// <summary>
        /// Returns the first IPv4 address in the host's DNS entry, or loopback when there is none
        /// or the lookup throws.
        /// </summary>
        private string GetLocalIP()
        {
            try
            {
                var host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
                foreach (var ip in host.AddressList)
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        return ip.ToString();
            }
            catch { }
            return "127.0.0.1";
        }

        /// <summary>
        /// Reads SerialNumber from the first baseboard that WMI reports. When there are no boards
        /// or WMI throws, the fixed fallback string is returned.
        /// </summary>
        private string GetMBId()
        {
            try
            {
                using (var s = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_BaseBoard"))
                using (var boards = s.Get())
                    foreach (System.Management.ManagementObject wmi in boards)
                        return (string)wmi["SerialNumber"];
            }
            catch { }
            return "DEFAULT123";
        }

        /// <summary>
        /// Produces 32 uppercase hex characters. ASCII encoding turns non-ASCII characters into '?'
        /// before hashing.
        /// </summary>
        private static string CreateMD5(string input)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] hash = md5.ComputeHash(System.Text.Encoding.ASCII.GetBytes(input));
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("X2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Maps device error codes to user messages. Any unlisted code yields a generic message
        /// that includes the number.
        /// </summary>
        private string FriendlyError(int code)
        {
            switch (code)
            {
                case 0: return "Başarılı";
                case 1: return "Veri bozuk — tekrar deneyin.";
                case 2: return "CRC hatası — tekrar deneyin.";
                case 3: return "Yazarkasa uygun durumda değil. Ekranı kontrol edin.";
                case 5: return "Geçersiz parametre. Fiyat veya miktarı kontrol edin.";
                case 6: return "İşlem başarısız. Tekrar deneyin.";
                case 7: return "Kağıt takıldı — cihazdan onaylayın.";
                case 8: return "Kağıt yok! Kağıt takın.";
                case 9: return "Eşleme hatası. Servis çağırın.";
                case 17: return "Günlük Z raporu limiti aşıldı. Yarın tekrar deneyin.";
                case 18: return "Mali hafıza dolu! Servis çağırın.";
                case 32: return "Elektronik journal çıkarılmış. Takın ve ClearError yapın.";
                case 38: return "Elektronik journal dolu! Z raporu alın ve yeni EJ takın.";
                case 51: return "Fiş limiti aşıldı! Fatura düzenleyin.";
                case 52: return "Fişteki ürün sayısı limiti aşıldı (max 128).";
                case 53: return "Geçersiz satış — tutar sıfır olamaz.";
                case 54: return "Geçersiz iptal — iptal edilecek ürün yok.";
                case 55: return "Geçersiz düzeltme — son işlem düzeltilemez.";
                case 56: return "Geçersiz indirim/artırım. Değerleri kontrol edin.";
                case 57: return "Geçersiz ödeme. Tutarı kontrol edin.";
                case 58: return "Ödeme limiti aşıldı (max 10).";
                case 59: return "Günlük ürün satış limiti doldu. Z raporu alın.";
                case 71: return "KDV oranı tanımlı değil. Departman/bölüm ayarlarını kontrol edin.";
                case 72: return "Bölüm (departman) tanımlı değil. Departman ayarlarını kontrol edin.";
                case 73: return "Ürün (PLU) tanımlı değil.";
                case 74: return "Kredi kartı bilgisi tanımlı değil.";
                case 75: return "Döviz bilgisi tanımlı değil.";
                case 91: return "Kasiyer yetkisi yok.";
                case 92: return "Satış var — önce Z raporu alın.";
                case 93: return "Açık fiş var — önce Z raporu alın.";
                case 94: return "Kasada yeterli para yok.";
                case 95: return "Günlük fiş limiti doldu. Z raporu alın.";
                case 96: return "Günlük toplam limiti doldu. Z raporu alın.";
                case 97: return "Cihaz mali değil (fiskalize edilmemiş).";
                case 111: return "Satır uzunluğu çok fazla.";
                case 112: return "Geçersiz KDV oranı.";
                case 113: return "Geçersiz departman numarası.";
                case 114: return "Geçersiz PLU numarası.";
                case 115: return "Geçersiz isim (ürün, departman veya kasiyer).";
                case 116: return "Geçersiz barkod.";
                case 119: return "Geçersiz miktar. Tartılı ürünleri kontrol edin.";
                case 120: return "Geçersiz tutar.";
                case 134: return "24 saat doldu. Z raporu alın.";
                case 145: return "Yazarkasayı yeniden başlatın (güç kapatıp açın).";
                case 146: return "Kasiyer kilitlendi (çok fazla hatalı giriş). 24 saat bekleyin.";
                case 170: return "EFT bağlantısı yok.";
                case 171: return "EFT-POS durumu geçersiz. EFT-POS'u kontrol edin.";
                case 172: return "Geçersiz kredi kartı.";
                case 176: return "EFT ödeme iptali başarısız.";
                default: return $"Yazarkasa hatası (kod: {code})";
            }
        }

        /// <summary>
        /// Maps printer status codes to text. Sale's error-6 handling relies on codes 2, 4 and 5
        /// from this table.
        /// </summary>
        private string StatusText(int code)
        {
            switch (code)
            {
                case 1: return "Boşta";
                case 2: return "Satış yapılıyor";
                case 3: return "Ara toplam";
                case 4: return "Ödeme bekleniyor";
                case 5: return "Fiş açık (ödeme tamamlandı)";
                case 6: return "Bilgi fişi";
                case 7: return "Özel fiş";
                case 8: return "Servis modunda";
                case 9: return "Servis gerekli";
                case 10: return "Kasiyer girişi gerekli";
                case 11: return "Mali değil (fiskalize edilmemiş)";
                case 12: return "Güç kesintisi kurtarma — fiş iptali bekleniyor";
                case 13: return "Fatura modunda";
                case 14: return "Onay bekleniyor";
                default: return $"Durum: {code}";
            }
        }

        private ApiResponse Ok(object data) => new ApiResponse { success = true, data = data };
        /// <summary>
        /// Code 0 marks failures that did not come from a device error code.
        /// </summary>
        private ApiResponse Fail(string msg, int code = 0) => new ApiResponse { success = false, error = msg, errorCode = code };

        /// <summary>
        /// Writes each line to the console first, then to the file. File errors are swallowed, so
        /// logging never throws to the caller.
        /// </summary>
        private void Log(string msg)
        {
            string line = $"[{DateTime.Now:HH:mm:ss.fff}] [IXSAZO] {msg}";
            Console.WriteLine(line);
            try
            {
                lock (_lock)
                {
                    // Log exe ile AYNI dizinde
                    if (_logPath == null)
                        _logPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ixsazo-bridge.log");
                    // Past 5 MB (5,242,880 bytes) the file is emptied rather than rotated, and the
                    // new line becomes its first entry.
                    if (File.Exists(_logPath) && new FileInfo(_logPath).Length > 5 * 1024 * 1024)
                        File.WriteAllText(_logPath, "");
                    File.AppendAllText(_logPath, line + "\n");
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Parses a reply of the form error|status|p1|p2|… For example, "0|1|A||B" gives error 0,
    /// status 1 and Params ["A", null, "B"]. Non-numeric codes, and a null or empty reply, leave
    /// both codes at 0.
    /// </summary>
    internal class CPResp
    {
        public int ErrorCode { get; private set; }
        public int StatusCode { get; private set; }
        public List<string> Params { get; private set; }
        private int _idx = 0;

        public CPResp(string response)
        {
            Params = new List<string>();
            if (string.IsNullOrEmpty(response)) return;
            string[] parts = response.Split('|');
            for (int i = 0; i < parts.Length; i++)
            {
                if (i == 0) { int code; if (int.TryParse(parts[i], out code)) ErrorCode = code; }
                else if (i == 1) { int code; if (int.TryParse(parts[i], out code)) StatusCode = code; }
                else Params.Add(string.IsNullOrEmpty(parts[i]) ? null : parts[i]);
            }
        }

        /// <summary>
        /// Reads Params in order from an internal cursor and returns null once they run out. A
        /// parameter from an empty field is also null.
        /// </summary>
        public string GetNext()
        {
            if (Params == null || _idx >= Params.Count) return null;
            return Params[_idx++];
        }
    }
}
