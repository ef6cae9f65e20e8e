/*
 * Bridges HTTP-style sale requests to a fiscal cash register through the InposExt library, turning
 * each call into an ApiResponse with a Turkish message and a numeric error code. Connect saves the
 * serial number, listen address, port and app number, and the private reconnect helpers reuse them
 * whenever a device call returns COMMUNICATION_ERROR_EVENT_NOT_FIRED. Every public method takes
 * one shared lock, so a sale, a status query and a cancel never overlap on the device. ExecuteSale
 * checks the device state, starts a sale, adds every item, then ends the sale in one of two ways:
 * a single EndSale call, or one AddPayment per payment followed by polling in CheckPayment,
 * CompareTotals and CheckSaleEnd. _lastReceipt is filled by each SaleState call, and later receipt
 * queries and the final result are seeded from it.
 */
using System;
using System.Threading;
using Inpos;

namespace InposBridge
{
    /// <summary>
    /// DEFAULTEXTINPOS400/ExtTest bridge - yazarkasa satişlari icin
    /// </summary>
    public class InposWrapper
    {
        /// <summary>
        /// Default timeout for most device calls. Polling loops pass their own shorter values (500,
        /// 700 or 800) so that a busy device does not stall each step for this long.
        /// </summary>
        const uint TIMEOUT = 5000;
        /// <summary>
        /// CheckPayment multiplies this by 3 to get its loop cap: 120 × 3 = 360 iterations. Each
        /// iteration sleeps 300 ms and then waits on device calls, so the real wait is at least 108
        /// s and usually longer.
        /// </summary>
        const int CREDIT_CARD_TIMEOUT_SEC = 120; // Kredi karti 120 saniye

        // Son alinan fis bilgisi
        private InposSaleReceipt _lastReceipt;

        // Bağlantı bilgileri (reconnect için saklanır)
        private volatile bool _isConnected = false;
        /// <summary>
        /// The connection fields are set only by Connect and read by ReconnectInternal. An empty
        /// serial number means Connect has never run, and reconnecting is skipped.
        /// </summary>
        private string _serialNo = "";
        /// <summary>
        /// Default listen address, used when Connect receives a null IP.
        /// </summary>
        private string _listenIp = "0.0.0.0";
        private ushort _port = 59000;
        /// <summary>
        /// Application number passed to Initialize. Connect replaces zero or negative input with 1.
        /// </summary>
        private int _appNo = 1;

        /// <summary>
        /// Reads the volatile flag without taking _lock, so callers may see a value that a running
        /// sale is about to change.
        /// </summary>
        public bool IsConnected => _isConnected;
        public string SerialNo => _serialNo;

        public string Version
        {
            get
            {
                // Any exception from the library turns into the text "bilinmiyor" instead of
                // reaching the caller.
                try { return InposExt.Version(); }
                catch { return "bilinmiyor"; }
            }
        }

        public string ActiveDevice
        {
            get
            {
                try
                {
                    string device;
                    // Both a null device name and an exception give an empty string, so status
                    // data never holds null here.
                    InposExt.ActiveDevice(out device);
                    return device ?? "";
                }
                catch { return ""; }
            }
        }

        /// <summary>
        /// Every public API method locks this object for its whole run, including a full
        /// ExecuteSale that can poll for minutes. The private helpers do not lock and assume the
        /// caller already holds it.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Bağlantı kapandıysa tekrar bağlan (sessiz) — tam timeout
        /// </summary>
        private bool Reconnect() => ReconnectInternal(TIMEOUT);

        /// <summary>
        /// Ön kontrol için hızlı reconnect — kısa timeout, cihaz kapalıysa uzun beklemesin
        /// </summary>
        private bool ReconnectLight() => ReconnectInternal(800);

        /// <summary>
        /// Checks the link with one EcrSaleState call before re-initialising. If the device answers
        /// OK, the existing session is kept and no Initialize call is made.
        /// </summary>
        private bool ReconnectInternal(uint checkTimeout)
        {
            // Without a stored serial number there is nothing to connect to, so false is returned
            // without any device call.
            if (string.IsNullOrEmpty(_serialNo)) return false;
            Log("Reconnect başlıyor...");
            // Önce mevcut bağlantı sağlıklı mı kontrol et — gereksiz Close/Initialize yapma
            InposEcrState ecrState;
            InposEcrSaleState saleState;
            // Only the error code is used here; the returned states are thrown away.
            var chkErr = InposExt.EcrSaleState(checkTimeout, out ecrState, out saleState);
            if (chkErr == InposExtError.OK)
            {
                _isConnected = true;
                Log("Reconnect: zaten bağlı");
                return true;
            }
            // Bağlı değil — yeniden bağlan
            for (int i = 0; i < 10; i++)
            {
                // Makes up to 10 Initialize attempts with a 700 ms timeout each and no sleep
                // between them.
                var err = InposExt.Initialize((uint)_appNo, _serialNo, _listenIp, _port, 700);
                if (err == InposExtError.OK)
                {
                    _isConnected = true;
                    Log("Reconnect başarılı (deneme " + (i + 1) + ")");
                    return true;
                }
                // Only the communication error counts as transient. Any other error, such as
                // INIT_REQUIRED, ends the retries at once and the method reports failure.
                if (err != InposExtError.COMMUNICATION_ERROR_EVENT_NOT_FIRED) break;
            }
            // Clearing the flag makes every public method return "Cihaz bağlı değil" until Connect
            // succeeds again.
            _isConnected = false;
            Log("Reconnect başarısız (10 deneme)");
            return false;
        }

        /// <summary>
        /// ExtTest: InternalCheckEcrStatus - bağlantı durumunu kontrol et
        /// </summary>
        private InposExtError InternalCheckEcrStatus(out InposEcrState ecrState)
        {
            // Re-queries the device state after a reconnect. Every error other than the
            // communication error is returned unchanged, with whatever state the library wrote to
            // ecrState.
            InposExtError err = InposExt.EcrState(TIMEOUT, out ecrState);

            if (err == InposExtError.OK)
            {
                // A device that reports INITIALIZATION gets a full reconnect and a second state
                // read. If the reconnect fails, the OK error and the INITIALIZATION state are
                // still returned.
                if (ecrState == InposEcrState.INITIALIZATION)
                {
                    Log("Cihaz initialization durumunda, reconnect...");
                    if (Reconnect())
                    {
                        err = InposExt.EcrState(TIMEOUT, out ecrState);
                    }
                }
                return err;
            }

            // A communication error leads to a single reconnect attempt. That call itself may run
            // up to 10 Initialize tries.
            if (err == InposExtError.COMMUNICATION_ERROR_EVENT_NOT_FIRED)
            {
                if (Reconnect())
                {
                    err = InposExt.EcrState(TIMEOUT, out ecrState);
                }
            }

            return err;
        }

        /// <summary>
        /// ExtTest: InternalCheckSaleStatus - satis asamasi kontrol
        /// </summary>
        private InposExtError InternalCheckSaleStatus(out InposEcrSaleState saleState)
        {
            // A fresh totals struct is needed on each call because SaleState fills it by
            // reference. The totals are only used locally and then discarded.
            InposEcrSaleTotals salesAmount = new InposEcrSaleTotals();

            // Passing _lastReceipt by reference updates the shared receipt number and Z number.
            // Later ReceiptData queries and the final sale result build their receipt identity
            // from those values.
            InposExtError err = InposExt.SaleState(TIMEOUT, out saleState, ref salesAmount, ref _lastReceipt);

            if (err == InposExtError.OK)
            {
                return err;
            }

            if (err == InposExtError.COMMUNICATION_ERROR_EVENT_NOT_FIRED)
            {
                // Allows up to 10 rounds of reconnect and SaleState. A round whose reconnect fails
                // does not call SaleState. The last error seen is returned once the rounds are
                // used up.
                for (int i = 0; i < 10; i++)
                {
                    if (Reconnect())
                    {
                        err = InposExt.SaleState(TIMEOUT, out saleState, ref salesAmount, ref _lastReceipt);
                        if (err == InposExtError.OK)
                        {
                            return err;
                        }
                    }
                }
            }

            return err;
        }

        /// <summary>
        /// ExtTest: CheckPayment - ödeme tamamlanana kadar bekle
        /// SaleState yanıt vermiyorsa cihaz hala işleme devam ediyor demektir.
        /// </summary>
        /// <param name="sw">Stopwatch - debug timing loglari icin</param>
        private bool CheckPayment(System.Diagnostics.Stopwatch sw, ref InposEcrSaleTotalsExt first, out bool isSaleEnd)
        {
            // isSaleEnd becomes true only on the no-data path or when CheckSaleEnd confirms
            // MAIN_MENU after a payment has been detected.
            isSaleEnd = false;
            InposExtError err;
            InposEcrState ecrState;
            InposEcrSaleState saleState;
            InposEcrSaleTotals salesAmount;

            salesAmount = new InposEcrSaleTotals();
            // A short 500 ms probe. If it fails, the device is treated as busy with a
            // customer-facing step rather than as disconnected, so no reconnect is tried inside
            // the loop.
            err = InposExt.SaleState(500, out saleState, ref salesAmount, ref _lastReceipt);
            Log("CheckPayment başladı. SaleState: " + saleState + " | Error: " + err);

            // This flag picks which of two polling branches runs. Busy mode polls EcrState;
            // connected mode polls SaleState. Each branch can switch the flag as the device
            // answers or stops answering.
            bool cihazMesgul = (err != InposExtError.OK);
            // Counts loop iterations, not seconds, even though the name says seconds. Log lines
            // divide it by 3 to show an approximate number of seconds.
            int elapsedSec = 0;

            while (true)
            {
                if (cihazMesgul)
                {
                    // Cihaz meşgul — kasada işlem sürüyor
                    // Çalışan işlemin durumunu EcrState ile kontrol et
                    Thread.Sleep(300);
                    InposEcrState chkEcrState;
                    // While SaleState fails, EcrState is the only probe used. A MAIN_MENU reply
                    // means the register has finished the sale by itself.
                    var chkErr = InposExt.EcrState(500, out chkEcrState);
                    if (chkErr == InposExtError.OK)
                    {
                        if (chkEcrState == InposEcrState.MAIN_MENU)
                        {
                            Log("[" + sw.ElapsedMilliseconds + "ms] EcrState=MainMenu → satış bitti");
                            break;
                        }
                        // Meşgul ama MainMenu'ye henüz dönmedi — SaleState al
                        cihazMesgul = false;
                        // Reset before each SaleState call because the library writes the totals
                        // by reference.
                        salesAmount = new InposEcrSaleTotals();
                        err = InposExt.SaleState(500, out saleState, ref salesAmount, ref _lastReceipt);
                        if (err != InposExtError.OK) cihazMesgul = true; // Hala cihaz meşgul
                    }
                    // Meşgul durumu — debug logu (her 10 döngüde bir)
                    if (elapsedSec % 10 == 0)
                        Log("[" + sw.ElapsedMilliseconds + "ms] Cihaz meşgul, bekleniyor... " + (elapsedSec / 3) + "s");
                }
                else
                {
                    // Cihaz bağlı — SaleState normal çalışıyor
                    if (saleState == InposEcrSaleState.NON_SALE)
                    {
                        // NON_SALE means no sale is open any more, so the payment step on the
                        // register has finished.
                        Log("[" + sw.ElapsedMilliseconds + "ms] SaleState=Idle, kasada işlem bitti");
                        break;
                    }
                    // During card entry, bank communication or double confirmation, the EcrState
                    // call is skipped and the loop just keeps polling SaleState.
                    if (saleState == InposEcrSaleState.CREDIT_CARD ||
                        saleState == InposEcrSaleState.BANK_CONTROL ||
                        saleState == InposEcrSaleState.DOUBLE_CONFIRMATION)
                    {
                        // Kart işlemi — normal
                    }
                    else
                    {
                        // In any other sale state, a MAIN_MENU reply from EcrState also ends the
                        // wait.
                        err = InposExt.EcrState(500, out ecrState);
                        if (err == InposExtError.OK && ecrState == InposEcrState.MAIN_MENU)
                        {
                            Log("EcrState=MainMenu, satış tamamlanmış");
                            break;
                        }
                    }

                    // Debug: Cihaz bağlı olduğunda durum değişimini logla
                    if (elapsedSec % 10 == 0 && elapsedSec > 0)
                    {
                        // Log line for connected mode, written once every 10 iterations. Card and
                        // bank states get their own wording; any other state is shown by name.
                        string stateStr = saleState == InposEcrSaleState.CREDIT_CARD ? "Kart/giriş bekleniyor"
                            : saleState == InposEcrSaleState.BANK_CONTROL ? "Banka iletişimi"
                            : "Durum: " + saleState;
                        Log("[" + sw.ElapsedMilliseconds + "ms] " + stateStr + "... " + (elapsedSec / 3) + "s");
                    }

                    // The 300 ms pause sets the polling rate. Without it the loop would flood the
                    // device with SaleState calls.
                    Thread.Sleep(300);
                    salesAmount = new InposEcrSaleTotals();
                    err = InposExt.SaleState(500, out saleState, ref salesAmount, ref _lastReceipt);
                    if (err != InposExtError.OK) cihazMesgul = true;
                }

                // Counted once per iteration in both branches, whichever branch ran.
                elapsedSec++;

                // After 360 iterations the sale is cancelled on the device and false is returned.
                // ExecuteSale then reports the payment as not verified.
                if (elapsedSec >= CREDIT_CARD_TIMEOUT_SEC * 3)
                {
                    Log("KRİTİK: Kart işlemi zaman aşımı — " + CREDIT_CARD_TIMEOUT_SEC + "s");
                    // Exceptions from CancelSale are ignored so that the timeout result always
                    // reaches the caller.
                    try { InposExt.CancelSale(TIMEOUT); } catch { }
                    return false;
                }
            }

            // Satiş tamamlandı - yazarkasa ana menüye dönsün
            if (elapsedSec > 0)
                Log("[" + sw.ElapsedMilliseconds + "ms] Kasada işlem bitti. SaleState: " + saleState);

            // Refreshes ecrState through the reconnect-aware check. CheckSaleEnd later receives
            // this value.
            err = InternalCheckEcrStatus(out ecrState);

            // ReceiptData al (compare onunde)
            InposSaleReceipt tempReceipt = new InposSaleReceipt(_lastReceipt.receiptNo, _lastReceipt.zNo, 0, 0);
            // Holds the totals after the payment. CompareTotals compares it with the caller's
            // snapshot taken before AddPayment.
            InposEcrSaleTotalsExt second = new InposEcrSaleTotalsExt();
            bool dataReceived = true;
            // If this first read hits a communication error, a reconnect is tried. Only a failed
            // reconnect takes the no-data exit below; otherwise the read is repeated.
            err = InposExt.ReceiptData(TIMEOUT, ref tempReceipt, ref second);

            if (err == InposExtError.COMMUNICATION_ERROR_EVENT_NOT_FIRED)
            {
                dataReceived = false;
                Reconnect();
                if (_isConnected)
                {
                    dataReceived = true;
                }
            }

            // When the device cannot be reached after the payment, the payment is counted as
            // successful and the sale as ended. The caller then moves on to unblock keys and build
            // the result.
            if (!dataReceived)
            {
                Log("CheckPayment: bağlantı yok, ReceiptData alınamadı");
                isSaleEnd = true;
                return true; // Kart işlemi başarılı kabul et
            }

            // Read again whether or not the first read succeeded. The ARGUMENT_ERROR handling
            // below works on this result.
            err = InposExt.ReceiptData(TIMEOUT, ref tempReceipt, ref second);

            // ARGUMENT_ERROR geçici olabilir — 10 kez daha dene (ExtTest mantığı)
            int argRetry = 0;
            // Up to 10 extra reads are made with no delay between them, so ARGUMENT_ERROR may be
            // returned at most 11 times in a row.
            while (err == InposExtError.ARGUMENT_ERROR && argRetry < 10)
            {
                err = InposExt.ReceiptData(TIMEOUT, ref tempReceipt, ref second);
                argRetry++;
            }
            // Hala ARGUMENT_ERROR ise, işlem etkilenmemiş — bypass
            if (err == InposExtError.ARGUMENT_ERROR)
            {
                // A lasting ARGUMENT_ERROR is logged and overwritten with OK, so it never ends the
                // payment check.
                Log("ReceiptData argüman hatası — bypass (ExtTest mantığı)");
                err = InposExtError.OK;
            }

            // A payment counts as made only when the totals changed. CheckSaleEnd runs only in
            // that case to decide whether the register has gone back to its main menu.
            bool isPaymentOk = CompareTotals(ref first, ref second, ref tempReceipt);
            if (isPaymentOk)
            {
                isSaleEnd = CheckSaleEnd(ref ecrState, ref saleState);
            }
            // Copies the latest totals into the caller's reference, so the caller's variable holds
            // the post-payment snapshot.
            first = second;
            return isPaymentOk;
        }

        /// <summary>
        /// CompareTotals - ödeme başarılı mı kontrol et
        /// </summary>
        private bool CompareTotals(ref InposEcrSaleTotalsExt first, ref InposEcrSaleTotalsExt second, ref InposSaleReceipt r)
        {
            // ExtTest de ReceiptData ile güncel second alıyor!
            Thread.Sleep(200);
            // The 200 ms pause before this read gives the register time to update its totals; the
            // read overwrites the totals passed in by the caller.
            var err = InposExt.ReceiptData(TIMEOUT, ref r, ref second);

            // Keeps retrying for as long as reconnects succeed but the read still fails with a
            // communication error. There is no count limit; only a failed reconnect ends the loop.
            while (err == InposExtError.COMMUNICATION_ERROR_EVENT_NOT_FIRED)
            {
                Reconnect();
                if (_isConnected)
                {
                    // Reconnect başarılı, tekrar dene
                    err = InposExt.ReceiptData(TIMEOUT, ref r, ref second);
                }
                else
                {
                    Log("CompareTotals: bağlantı kurulamadı");
                    // An unreachable device is treated as a successful payment, matching the
                    // no-data path in CheckPayment.
                    return true; // Cihaz yok — ödeme alındı var say
                }
            }

            // ExtTest: singleCompare döngüsü - değer değişene kadar
            int emptyRetry = 0;
            // Equal totals mean the register has not yet recorded the payment. Tracing the counter
            // from 0: the loop reads 11 more times, 100 ms apart, and stops when emptyRetry
            // reaches 11, so at most 12 reads are made in total.
            while (first == second)
            {
                if (emptyRetry > 10) break;
                Thread.Sleep(100);
                err = InposExt.ReceiptData(TIMEOUT, ref r, ref second);
                emptyRetry++;
                if (first != second) break;
            }

            // Logs the result together with the total, cash, card and item count fields, all in
            // the device's minor units.
            Log("CompareTotals: " + (first == second ? "AYNI (ödeme görünmüyor)" : "FARKLI (ödeme alındı)")
                + " | Toplam: " + second.totalAmount + " | Nakit: " + second.cashPaymentAmount
                + " | KK: " + second.creditCardPayment.totalAmount + " | Kalem: " + second.itemCount);

            // Eşit = ödeme henüz yok tespit edilmemiş → false
            // Farklı = ödeme alındı → true
            return first != second;
        }

        /// <summary>
        /// CheckSaleEnd - satiş tamamlanana kadar bekle
        /// </summary>
        private bool CheckSaleEnd(ref InposEcrState ecrState, ref InposEcrSaleState sState)
        {
            // Reads the state once. For NON_SALE it reads a second time.
            InposExtError err = InternalCheckEcrStatus(out ecrState);

            if (sState == InposEcrSaleState.NON_SALE)
            {
                err = InternalCheckEcrStatus(out ecrState);
            }

            // A CREDIT_CARD sale state means the card step is still open, so the sale is reported
            // as not ended without checking the menu.
            if (sState == InposEcrSaleState.CREDIT_CARD)
            {
                return false;
            }

            // The budget starts at 10000 and drops by 1000 on each pass while it is still 0 or
            // more, so the state is read at most 11 times. There is no sleep; each read can take
            // up to TIMEOUT.
            int timeoutMs = 10000;
            while (ecrState != InposEcrState.MAIN_MENU && timeoutMs >= 0)
            {
                timeoutMs -= 1000;
                err = InternalCheckEcrStatus(out ecrState);
            }

            // Only a return to MAIN_MENU counts as a finished sale; any other final state is
            // logged and gives false.
            if (ecrState == InposEcrState.MAIN_MENU)
            {
                return true;
            }

            Log("checkSaleEnd: MainMenu'ye dönemedi. EcrState: " + ecrState);
            return false;
        }

        // ==================== API METHODS ====================

        public ApiResponse Connect(string serialNo, string listenIp, int port, int appNo)
        {
            lock (_lock)
            {
                // The serial number is upper-cased before storing and comparing, so "ab12" and
                // "AB12" count as the same device.
                string sn = serialNo.ToUpperInvariant();

                // A repeat Connect for the device that is already connected returns success
                // without touching the session.
                if (_isConnected && _serialNo == sn)
                {
                    Log("Zaten bağlı: " + _serialNo);
                    return new ApiResponse
                    {
                        success = true,
                        message = "Zaten bağlı",
                        data = new ConnectionData { connected = true, serialNo = _serialNo }
                    };
                }

                // The settings are stored before Initialize runs, so a later reconnect uses these
                // values even if this attempt fails.
                _serialNo = sn;
                _listenIp = listenIp ?? "0.0.0.0";
                _port = (ushort)port;
                // Zero or negative application numbers become 1; for example, appNo 0 is sent to
                // Initialize as 1.
                _appNo = appNo > 0 ? appNo : 1;

                Log("Bağlanılıyor... SerialNo: " + _serialNo + " IP: " + _listenIp + ":" + _port);

                // ExtTest pattern: 40 deneme * 50ms, iletişim dışı hatada erken çık
                for (int i = 0; i < 40; i++)
                {
                    // Up to 40 Initialize attempts of 700 ms each, with a 50 ms sleep after each
                    // communication error.
                    var err = InposExt.Initialize((uint)_appNo, _serialNo, _listenIp, _port, 700);
                    if (err == InposExtError.OK)
                    {
                        _isConnected = true;
                        Log("Bağlantı başarılı: " + _serialNo);
                        return new ApiResponse
                        {
                            success = true,
                            message = "Cihaz bağlandı",
                            data = new ConnectionData { connected = true, serialNo = _serialNo }
                        };
                    }

                    // Any error other than the communication timeout is final. It is returned at
                    // once through ErrorResponse, with its mapped code and friendly text.
                    if (err != InposExtError.COMMUNICATION_ERROR_EVENT_NOT_FIRED)
                    {
                        _isConnected = false;
                        return ErrorResponse("Bağlantı hatası", err);
                    }

                    Thread.Sleep(50);
                }

                // All 40 attempts timed out; fixed code 100 matches the code SdkErrorToCode gives
                // for a communication error.
                _isConnected = false;
                return new ApiResponse
                {
                    success = false,
                    error = "Cihaz bağlantısı zaman aşımına uğradı. Cihazın açık ve aynı ağda olduğundan emin olun.",
                    errorCode = 100
                };
            }
        }

        public ApiResponse Disconnect()
        {
            lock (_lock)
            {
                // Closes the library session and marks the bridge disconnected. The stored serial
                // and address are kept, so a later Connect with the same serial runs Initialize
                // again.
                InposExt.Close();
                _isConnected = false;
                Log("Bağlantı kapatıldı");
                return new ApiResponse { success = true, message = "Bağlantı kapatıldı" };
            }
        }

        /// <summary>
        /// Hızlı durum — SaleLimit, LastZDate vb. okumaz
        /// </summary>
        public ApiResponse GetQuickStatus()
        {
            lock (_lock)
            {
                // No device call is made when disconnected; the same guard opens every public
                // method below.
                if (!_isConnected) return new ApiResponse { success = false, error = "Cihaz bağlı değil" };

                InposEcrState ecrState;
                InposEcrSaleState saleState;
                // A communication error gets one reconnect and one retry. Any other failure
                // becomes an ErrorResponse.
                var err = InposExt.EcrSaleState(TIMEOUT, out ecrState, out saleState);
                if (err == InposExtError.COMMUNICATION_ERROR_EVENT_NOT_FIRED)
                {
                    if (Reconnect()) err = InposExt.EcrSaleState(TIMEOUT, out ecrState, out saleState);
                }
                // From here on both states are valid. Their names and numeric codes are returned
                // side by side.
                if (err != InposExtError.OK) return ErrorResponse("Durum sorgulanamadı", err);

                return new ApiResponse
                {
                    success = true,
                    data = new StatusData
                    {
                        ecrState = ecrState.ToString(),
                        ecrStateCode = (int)ecrState,
                        saleState = saleState.ToString(),
                        saleStateCode = (int)saleState,
                        connected = true,
                        activeDevice = ActiveDevice
                    }
                };
            }
        }

        public ApiResponse GetStatus()
        {
            lock (_lock)
            {
                if (!_isConnected) return new ApiResponse { success = false, error = "Cihaz bağlı değil" };

                InposEcrState ecrState;
                InposEcrSaleState saleState;
                var err = InposExt.EcrSaleState(TIMEOUT, out ecrState, out saleState);
                if (err == InposExtError.COMMUNICATION_ERROR_EVENT_NOT_FIRED)
                {
                    if (Reconnect()) err = InposExt.EcrSaleState(TIMEOUT, out ecrState, out saleState);
                }
                if (err != InposExtError.OK) return ErrorResponse("Durum sorgulanamadı", err);

                bool paperOk = true;
                // Paper status defaults to true. It becomes false only when CheckPrinterPaper
                // returns a non-OK error; an exception keeps it true.
                try { var pErr = InposExt.CheckPrinterPaper(TIMEOUT); paperOk = (pErr == InposExtError.OK); } catch { }

                // Each optional read keeps its zero default if it throws. A zero date is then
                // shown as "-" instead of being converted from Unix time.
                ulong saleLimit = 0;
                int lastZDateTime = 0, ecrDateTime = 0;
                // The limit arrives in minor units and is divided by 100 for display; for example,
                // 150000 becomes 1500.00 TL (decimal separator per current culture).
                try { InposExt.SaleLimit(TIMEOUT, ref saleLimit); } catch { }
                try { InposExt.LastZDateTime(TIMEOUT, ref lastZDateTime); } catch { }
                try { InposExt.EcrDateTime(TIMEOUT, ref ecrDateTime); } catch { }

                return new ApiResponse
                {
                    success = true,
                    data = new StatusData
                    {
                        ecrState = ecrState.ToString(),
                        ecrStateCode = (int)ecrState,
                        saleState = saleState.ToString(),
                        saleStateCode = (int)saleState,
                        connected = true,
                        activeDevice = ActiveDevice,
                        paperOk = paperOk,
                        saleLimit = (saleLimit / 100.0).ToString("F2") + " TL",
                        lastZDate = lastZDateTime > 0 ? InposExt.FromUnixTime(lastZDateTime).ToString("dd.MM.yyyy HH:mm:ss") : "-",
                        ecrDateTime = ecrDateTime > 0 ? InposExt.FromUnixTime(ecrDateTime).ToString("dd.MM.yyyy HH:mm:ss") : "-"
                    }
                };
            }
        }

        public ApiResponse CheckPaper()
        {
            lock (_lock)
            {
                if (!_isConnected) return new ApiResponse { success = false, error = "Cihaz bağlı değil" };
                // A missing-paper reply still gives success true. The paper flag and the error
                // name go in the data field.
                var err = InposExt.CheckPrinterPaper(TIMEOUT);
                bool paperOk = (err == InposExtError.OK);
                return new ApiResponse
                {
                    success = true,
                    data = new { paperOk = paperOk, error = paperOk ? null : err.ToString() }
                };
            }
        }

        public ApiResponse XReport()
        {
            lock (_lock)
            {
                if (!_isConnected) return new ApiResponse { success = false, error = "Cihaz bağlı değil" };
                // X and Z reports are called without a timeout and without reconnect handling; any
                // non-OK result becomes an ErrorResponse.
                var err = InposExt.XReport();
                if (err != InposExtError.OK) return ErrorResponse("X Raporu alınamadı", err);
                return new ApiResponse { success = true, message = "X Raporu alındı" };
            }
        }

        public ApiResponse ZReport()
        {
            lock (_lock)
            {
                if (!_isConnected) return new ApiResponse { success = false, error = "Cihaz bağlı değil" };
                var err = InposExt.ZReport();
                if (err != InposExtError.OK) return ErrorResponse("Z Raporu alınamadı", err);
                return new ApiResponse { success = true, message = "Z Raporu alındı" };
            }
        }

        // ==================== SALE ====================

        /// <summary>
        /// Tam satış akışı - ExtTest makeSale referans alınarak düzeltildi
        /// </summary>
        public ApiResponse ExecuteSale(SaleRequest request)
        {
            lock (_lock)
            {
                if (!_isConnected)
                    return new ApiResponse { success = false, error = "Cihaz bağlı değil" };

                // Empty or null item and payment lists are rejected before any device call.
                if (request.items == null || request.items.Count == 0)
                    return new ApiResponse { success = false, error = "Satış kalemi yok" };
                if (request.payments == null || request.payments.Count == 0)
                    return new ApiResponse { success = false, error = "Ödeme bilgisi yok" };

                InposExtError err;
                InposEcrState ecrState;
                InposEcrSaleState saleState;
                // The stopwatch only feeds the millisecond stamps in the log lines and in
                // CheckPayment.
                var sw = System.Diagnostics.Stopwatch.StartNew();

                // ==================== DEBUG: Satış başlangıcı ====================
                Log($"═══ SATIŞ BAŞLIYOR ═══ Kalem: {request.items.Count} | Ödeme: {request.payments.Count} | Tutar: {request.totalAmount} TL | Sipariş: {request.orderNo ?? "-"}");

                // 0. Tutar doğrulama — ödemeler toplamı ile beyan edilen tutar uyuşuyor mu?
                decimal totalPayments = 0;
                // Sums the requested payments so they can be checked against the declared total
                // when one is given.
                foreach (var _p in request.payments) totalPayments += _p.amount;
                // Example: total 100, payments 60 and 30. The sum is 90 and the gap 10 is above
                // 0.01, so the last payment becomes 100 − (90 − 30) = 40. If the result is zero or
                // negative, the payments stay as sent. A total of 0 skips the check.
                if (request.totalAmount > 0 && Math.Abs(totalPayments - request.totalAmount) > 0.01m)
                {
                    Log($"UYARI: Ödeme farkı! Ödemeler: {totalPayments:F2} | Beyan: {request.totalAmount:F2}");
                    // Son ödemeyi düzelt (genellikle para üstü sorunu)
                    decimal corrected = request.totalAmount - (totalPayments - request.payments[request.payments.Count - 1].amount);
                    // This change is made on the request object itself, so the fallback totals at
                    // the end see the corrected amount.
                    if (corrected > 0) request.payments[request.payments.Count - 1].amount = corrected;
                }

                // ==================== 1. EcrState KONTROLÜ ====================
                err = InternalCheckEcrStatus(out ecrState);
                // Only a communication error stops the sale here. Other errors go on with whatever
                // state the check returned.
                if (err == InposExtError.COMMUNICATION_ERROR_EVENT_NOT_FIRED)
                    return ErrorResponse("Cihaz durumu sorgulanamadı", err);
                Log($"[{sw.ElapsedMilliseconds}ms] EcrState: {ecrState}");

                // WORKING (4) = kasiyer girisi yapilmamis → Login + ZReport + StartSale
                if (ecrState == InposEcrState.WORKING)
                {
                    // A 100 ms pause follows Login. A communication error from Login skips the Z
                    // report and StartSale steps and only reconnects.
                    err = InposExt.Login(TIMEOUT);
                    Thread.Sleep(100);
                    if (err == InposExtError.COMMUNICATION_ERROR_EVENT_NOT_FIRED)
                    {
                        Reconnect();
                    }
                    else
                    {
                        err = InternalCheckEcrStatus(out ecrState);
                        // If the register asks for a Z report after Login, the report is printed
                        // and the code waits 3 s before checking the state again.
                        if (ecrState == InposEcrState.ZREPORT)
                        {
                            Log("Z Raporu gerekli, alınıyor...");
                            err = InposExt.ZReport();
                            Thread.Sleep(3000);
                        }
                        err = InternalCheckEcrStatus(out ecrState);
                        if (ecrState == InposEcrState.MAIN_MENU)
                        {
                            // StartSale runs only when the post-login state is MAIN_MENU; the
                            // state is read again afterwards for the log line.
                            err = InposExt.StartSale(TIMEOUT);
                            if (err == InposExtError.COMMUNICATION_ERROR_EVENT_NOT_FIRED) Reconnect();
                        }
                        err = InternalCheckEcrStatus(out ecrState);
                    }
                    Log($"[{sw.ElapsedMilliseconds}ms] Login sonrası EcrState: {ecrState}");
                }

                // 2. MAIN_MENU (7) → StartSale
                err = InternalCheckEcrStatus(out ecrState);
                // The state is read again whether or not the Login path ran. A SALE state left by
                // that path is handled as an open sale, which is cancelled before a new StartSale.
                if (ecrState == InposEcrState.MAIN_MENU)
                {
                    err = InposExt.StartSale(TIMEOUT);
                    if (err == InposExtError.COMMUNICATION_ERROR_EVENT_NOT_FIRED) Reconnect();
                    Log($"[{sw.ElapsedMilliseconds}ms] StartSale çağrıldı");
                }
                // SALE (5) = zaten satışta → önce iptal et, sonra StartSale
                else if (ecrState == InposEcrState.SALE)
                {
                    Log("Açık satış var, iptal ediliyor...");
                    // The old sale is cancelled with exceptions ignored, followed by a 300 ms
                    // pause before the new StartSale. The StartSale result is used only to decide
                    // on a reconnect.
                    try { InposExt.CancelSale(TIMEOUT); } catch { }
                    Thread.Sleep(300);
                    err = InposExt.StartSale(TIMEOUT);
                    if (err == InposExtError.COMMUNICATION_ERROR_EVENT_NOT_FIRED) Reconnect();
                    Log($"[{sw.ElapsedMilliseconds}ms] Eski satış iptal, yeni StartSale");
                }
                // PAYMENT (6) = ödeme bekleniyor (açık satış var) — ödeme akışına devam et
                else if (ecrState == InposEcrState.SALE || ecrState == InposEcrState.PAYMENT)
                {
                    // Ödeme bekleniyor — akışa devam et
                }
                else
                {
                    // Any other state stops the sale with a readable reason. The code is 200 plus
                    // the state's numeric value; for example, a state with value 3 gives 203.
                    return new ApiResponse
                    {
                        success = false,
                        error = $"Yazarkasa satışa hazır değil. {FriendlyEcrState(ecrState)}",
                        errorCode = 200 + (int)ecrState
                    };
                }

                // ==================== 3. SAÇIŞ TİPİ KONTROLÜ ====================
                InposSaleType saleType = InposSaleType.NORMAL;
                // If the sale type cannot be read, NORMAL is assumed; an INVOICE type marks the
                // sale as needing an invoice and changes both the limit check and the payment
                // path.
                try { InposExt.SaleType(TIMEOUT, ref saleType); } catch { }
                
                // Fatura gerektiriyor mu?
                bool needsInvoice = false;
                // An invoice is needed when a document type is given, when both a TCKN/VKN and an
                // invoice number are present, or when the device's sale type is INVOICE, checked
                // in that order.
                if (request.document != null && !string.IsNullOrEmpty(request.document.type))
                    needsInvoice = true;
                else if (!string.IsNullOrEmpty(request.tcknVkn) && !string.IsNullOrEmpty(request.invoiceNo))
                    needsInvoice = true;
                else if (saleType == InposSaleType.INVOICE)
                    needsInvoice = true;

                // ==================== 4. SATIŞ LİMİT KONTROLÜ ====================
                if (saleType != InposSaleType.INVOICE)
                {
                    // Runs only for non-invoice sales. Going over the limit is only logged; the
                    // sale still continues.
                    ulong saleLimit = 0;
                    try
                    {
                        InposExt.SaleLimit(TIMEOUT, ref saleLimit);
                        // The total is scaled to minor units and truncated; for example, 12.345 TL
                        // becomes 1234.
                        ulong requestTotal = (ulong)(request.totalAmount * 100);
                        if (saleLimit > 0 && requestTotal > saleLimit)
                        {
                            Log($"UYARI: Satış limiti aşılıyor! Limit: {saleLimit} | Tutar: {requestTotal}");
                        }
                    }
                    catch { }
                }

                // ==================== 5. SaleState al
                InposEcrSaleTotals salesAmount = new InposEcrSaleTotals();
                // Refreshes _lastReceipt before items are added. The totals struct declared just
                // above collects the running totals through AddSaleItem.
                err = InternalCheckSaleStatus(out saleState);

                // ==================== 6. KALEMLERİ EKLE — ÖDEMELERDEN ÖNCE ====================
                // ÖNEMLİ: StartSale sonrası TÜM kalemler eklenir, sonra ödemeler yapılır.
                // Her kalem sonrası EcrState/SaleState zincirine gerek yok — sade 1 çağrı.
                for (int i = 0; i < request.items.Count; i++)
                {
                    // Each item is converted and sent once, with one reconnect-and-retry for a
                    // communication error.
                    var ecrItem = BuildEcrItem(request.items[i]);
                    err = InposExt.AddSaleItem(TIMEOUT, ref ecrItem, ref salesAmount);
                    
                    if (err == InposExtError.COMMUNICATION_ERROR_EVENT_NOT_FIRED)
                    {
                        Reconnect();
                        err = InposExt.AddSaleItem(TIMEOUT, ref ecrItem, ref salesAmount);
                    }
                    
                    // The first item that fails cancels the whole sale, unblocks the keys and
                    // returns an error naming the item. Items already added are dropped with the
                    // cancel.
                    if (err != InposExtError.OK)
                    {
                        Log($"Kalem eklenemedi: {request.items[i].name ?? "?"} | Hata: {err}");
                        try { InposExt.CancelSale(TIMEOUT); } catch { }
                        UnblockKeys();
                        return ErrorResponse($"Kalem eklenemedi: {request.items[i].name ?? "?"}", err);
                    }
                    Log($"[{sw.ElapsedMilliseconds}ms] Kalem eklendi: {request.items[i].name ?? "?"} | {i + 1}/{request.items.Count}");
                }
                Log($"[{sw.ElapsedMilliseconds}ms] Tüm kalemler eklendi. Toplam: {salesAmount.totalAmount} | Tahsilat: {salesAmount.amountToPay}");

                // ==================== 7. ÖDEME YOLU ====================
                // ExtTest pattern: ödemeler kalemlerden SONRA yapılır
                bool useSimplePath = request.payments.Count == 1;
                // The EndSale path is used only for exactly one payment that is neither cash nor
                // credit card, has no acquirer, and is not an INVOICE sale type. Every other case,
                // including a single cash payment, takes the AddPayment path.
                bool sendPayment = false;
                if (useSimplePath)
                {
                    var singlePayment = request.payments[0];
                    var pType = ParsePaymentType(singlePayment.type);
                    bool isSimpleType = (pType == PaymentType.CASH || pType == PaymentType.CREDIT_CARD);
                    // An acquirer counts as present if it is set directly on the payment or as
                    // details.acquirer.name.
                    bool hasAcquirer = !string.IsNullOrEmpty(singlePayment.acquirer)
                        || (singlePayment.details != null && singlePayment.details.acquirer != null
                            && !string.IsNullOrEmpty(singlePayment.details.acquirer.name));
                    sendPayment = !isSimpleType && !hasAcquirer && saleType != InposSaleType.INVOICE;
                }

                if (sendPayment)
                {
                    // Basit ödeme — EndSale ile tamamla
                    var final = ParsePaymentType(request.payments[0].type);

                    // The status checks before EndSale only refresh state and possibly reconnect;
                    // their errors are not checked.
                    err = InternalCheckEcrStatus(out ecrState);
                    err = InternalCheckSaleStatus(out saleState);

                    Log($"[{sw.ElapsedMilliseconds}ms] EndSale({final}) çağrılıyor");
                    // A failed EndSale cancels the sale and unblocks the keys before returning an
                    // error.
                    err = InposExt.EndSale(final);
                    if (err != InposExtError.OK)
                    {
                        Log($"EndSale başarısız: {err}");
                        try { InposExt.CancelSale(TIMEOUT); } catch { }
                        UnblockKeys();
                        return ErrorResponse("Satış sonlandırılamadı", err);
                    }
                    Log($"[{sw.ElapsedMilliseconds}ms] Satış tamamlandı (EndSale)");
                }
                else
                {
                    // AddPayment path — kalemlerden SONRA ödemeler
                    Log($"[{sw.ElapsedMilliseconds}ms] AddPayment yolu: {request.payments.Count} ödeme");

                    // Payments are added in request order. A confirmed sale end from CheckPayment
                    // stops the loop early.
                    for (int p = 0; p < request.payments.Count; p++)
                    {
                        var payItem = request.payments[p];
                        var pType = ParsePaymentType(payItem.type);
                        // The amount is scaled to minor units and truncated; for example, 25.50
                        // becomes 2550.
                        ulong pAmount = (ulong)(payItem.amount * 100);

                        err = InternalCheckEcrStatus(out ecrState);
                        err = InternalCheckSaleStatus(out saleState);

                        // Bankacilik odemesi icin once ReceiptData ile referans al
                        InposSaleReceipt rReceipt = new InposSaleReceipt(_lastReceipt.receiptNo, _lastReceipt.zNo, 0, 0);
                        // Snapshot of the receipt totals before the payment. CheckPayment compares
                        // it with a later read to prove the payment was registered.
                        InposEcrSaleTotalsExt rEnd = new InposEcrSaleTotalsExt();
                        err = InposExt.ReceiptData(TIMEOUT, ref rReceipt, ref rEnd);
                        if (err == InposExtError.COMMUNICATION_ERROR_EVENT_NOT_FIRED)
                        {
                            Reconnect();
                            if (_isConnected)
                                err = InposExt.ReceiptData(TIMEOUT, ref rReceipt, ref rEnd);
                        }

                        string acquirerStr = payItem.acquirer;
                        // A direct acquirer field wins. The nested details.acquirer.name is used
                        // only when the direct one is empty.
                        if (string.IsNullOrEmpty(acquirerStr) && payItem.details != null && payItem.details.acquirer != null)
                            acquirerStr = payItem.details.acquirer.name;

                        // With an acquirer, the four-argument AddPayment overload is used and the
                        // acquirer name is mapped to the library enum.
                        if (!string.IsNullOrEmpty(acquirerStr))
                        {
                            var acq = ParseAcquirer(acquirerStr);
                            err = InposExt.AddPayment(pType, pAmount, acq, 0);
                        }
                        else
                        {
                            err = InposExt.AddPayment(pType, pAmount);
                        }

                        // On a communication error, the same AddPayment call is retried once after
                        // a successful reconnect.
                        if (err == InposExtError.COMMUNICATION_ERROR_EVENT_NOT_FIRED)
                        {
                            Reconnect();
                            if (_isConnected)
                            {
                                if (!string.IsNullOrEmpty(acquirerStr))
                                {
                                    var acq = ParseAcquirer(acquirerStr);
                                    err = InposExt.AddPayment(pType, pAmount, acq, 0);
                                }
                                else
                                {
                                    err = InposExt.AddPayment(pType, pAmount);
                                }
                            }
                        }

                        // Only a failure on the first payment cancels the sale; after that the
                        // sale is left open on the register, and only the keys are unblocked.
                        if (err != InposExtError.OK)
                        {
                            Log($"Ödeme eklenemedi: {payItem.type} | Hata: {err}");
                            if (p == 0) { try { InposExt.CancelSale(TIMEOUT); } catch { } }
                            UnblockKeys();
                            return ErrorResponse($"Ödeme eklenemedi: {payItem.type}", err);
                        }
                        Log($"[{sw.ElapsedMilliseconds}ms] AddPayment OK: {payItem.type} {payItem.amount} TL");

                        // ===== YAZARKASA KAGIT KONTROLÜ =====
                        // Yazıcıda kağıt yoksa bekle.
                        err = InternalCheckEcrStatus(out ecrState);
                        // Keeps polling while the printer reports no paper. There is no time
                        // limit, so this waits until the paper state clears or the device changes
                        // state.
                        while (ecrState == InposEcrState.KAGITYOK)
                        {
                            Log("Yazıcıda kağıt yok, bekleniyor...");
                            err = InternalCheckEcrStatus(out ecrState);
                            Thread.Sleep(300);
                        }

                        // Payment checking runs only if the last state read succeeded; otherwise
                        // the sale returns an error with the keys unblocked.
                        if (err == InposExtError.OK)
                        {
                            // ExtTest: CheckPayment
                            bool saleEnd;
                            // rEnd goes in as the pre-payment snapshot and comes back holding the
                            // post-payment totals.
                            bool isPaymentOk = CheckPayment(sw, ref rEnd, out saleEnd);
                            Log($"[{sw.ElapsedMilliseconds}ms] CheckPayment: PaymentOk={isPaymentOk} SaleEnd={saleEnd}");
                            if (!isPaymentOk)
                            {
                                UnblockKeys();
                                return new ApiResponse { success = false, error = $"Ödeme doğrulanamadı: {payItem.type}" };
                            }

                            // A sale confirmed as ended makes any later payments in the request
                            // unnecessary, so they are skipped.
                            if (saleEnd) break; // Satis tamamlandi
                        }
                        else
                        {
                            Log($"Ödeme sonrası EcrState hata: {err}");
                            UnblockKeys();
                            return ErrorResponse("Ödeme başarısız", err);
                        }
                    }

                    // The invoice is written only if the register is still waiting in the PAYMENT
                    // state. In any other state this step is skipped silently.
                    if (needsInvoice)
                    {
                        err = InternalCheckEcrStatus(out ecrState);
                        // This refreshes ecrState through the reconnect-aware check; any error is
                        // not inspected, only the resulting state.
                        if (ecrState == InposEcrState.PAYMENT)
                        {
                            InposInvoiceData invoiceData = new InposInvoiceData();
                            if (request.document != null)
                            {
                                invoiceData.invoiceType = ParseInvoiceType(request.document.type);
                                // Slip count defaults to 1 when zero or negative. The delivery
                                // note flag becomes 1 or 0.
                                invoiceData.slipCount = (uint)(request.document.slipCount > 0 ? request.document.slipCount : 1);
                                invoiceData.printDeliveryNote = (uint)(request.document.printDeliveryNote ? 1 : 0);
                                invoiceData.customerNo = request.document.taxNo ?? request.tcknVkn ?? "";
                                invoiceData.invoiceNo = request.document.no ?? request.invoiceNo ?? "";
                            }
                            else
                            {
                                invoiceData.invoiceType = InvoiceType.EARCHIVEINVOICE;
                                invoiceData.slipCount = (uint)(request.slipCount > 0 ? request.slipCount : 1);
                                invoiceData.printDeliveryNote = 0;
                                invoiceData.customerNo = request.tcknVkn ?? "";
                                invoiceData.invoiceNo = request.invoiceNo ?? "";
                            }

                            // An 11-character customer number is sent as INDIVIDUAL; any other
                            // length is sent as TIN. An empty number also defaults to INDIVIDUAL.
                            if (!string.IsNullOrEmpty(invoiceData.customerNo))
                            {
                                invoiceData.noType = invoiceData.customerNo.Length == 11
                                    ? CustomerNoType.INDIVIDUAL
                                    : CustomerNoType.TIN;
                            }
                            else
                            {
                                invoiceData.noType = CustomerNoType.INDIVIDUAL;
                            }

                            Log($"Fatura: Tip={invoiceData.invoiceType} | No={invoiceData.invoiceNo} | Müşteri={invoiceData.customerNo}");
                            // A failure here returns an error with the keys unblocked but does not
                            // cancel, since the payments are already recorded.
                            err = InposExt.EndSaleWithInvoice(ref invoiceData);
                            if (err != InposExtError.OK)
                            {
                                Log($"EndSaleWithInvoice başarısız: {err}");
                                UnblockKeys();
                                return ErrorResponse("Faturalı satış sonlandırılamadı", err);
                            }
                            Log($"[{sw.ElapsedMilliseconds}ms] EndSaleWithInvoice OK");
                        }
                    }
                }

                // Every successful path unblocks the keys here. The error paths above do it
                // themselves before returning.
                UnblockKeys();

                // Son fis bilgisini al
                InposEcrSaleTotalsExt receiptTotals = new InposEcrSaleTotalsExt();
                bool gotReceipt = false;
                try
                {
                    var tmpReceipt = new InposSaleReceipt(_lastReceipt.receiptNo, _lastReceipt.zNo, 0, 0);
                    // A short 500 ms read of the finished receipt. Any failure or exception only
                    // switches the result to values taken from the request.
                    err = InposExt.ReceiptData(500, ref tmpReceipt, ref receiptTotals);
                    gotReceipt = (err == InposExtError.OK);
                }
                catch { /* receipt alinamadi, devam et */ }
                // The log line is written only when the receipt read failed.
                if (!gotReceipt)
                    Log("Son ReceiptData alınamadı — request verisiyle dönülüyor");

                sw.Stop();
                Log($"═══ SATIŞ TAMAMLANDI ═══ [{sw.ElapsedMilliseconds}ms] FişNo: {_lastReceipt.receiptNo} ZNo: {_lastReceipt.zNo}{(needsInvoice ? " (FATURA)" : " (FİŞ)")}");

                // Odeme dagilimini hesapla
                decimal cashAmt = 0, cardAmt = 0, mealAmt = 0;
                // With receipt data, the cash, card and meal-card amounts come from the device in
                // minor units divided by 100; for example, 4550 becomes 45.50.
                if (gotReceipt)
                {
                    cashAmt = (decimal)receiptTotals.cashPaymentAmount / 100;
                    cardAmt = (decimal)receiptTotals.creditCardPayment.totalAmount / 100;
                    mealAmt = (decimal)receiptTotals.mealCardPayment.totalAmount / 100;
                }
                else
                {
                    // Without receipt data, the request payments are grouped instead. Credit and
                    // meal card keep their own buckets; every other type, including unknown ones,
                    // is added to cash.
                    foreach (var p in request.payments)
                    {
                        switch (ParsePaymentType(p.type))
                        {
                            case PaymentType.CREDIT_CARD: cardAmt += p.amount; break;
                            case PaymentType.MEAL_CARD: mealAmt += p.amount; break;
                            default: cashAmt += p.amount; break;
                        }
                    }
                }

                // Receipt number, Z number and date come from _lastReceipt. A zero device
                // timestamp is replaced by the local current time.
                return new ApiResponse
                {
                    success = true,
                    message = needsInvoice ? "Faturalı satış tamamlandı" : "Satış tamamlandı",
                    data = new SaleResultData
                    {
                        completed = true,
                        receiptNo = (int)_lastReceipt.receiptNo,
                        zNo = (int)_lastReceipt.zNo,
                        eruNo = (int)_lastReceipt.eruNo,
                        dateTime = _lastReceipt.dateTime > 0 ? InposExt.FromUnixTime((int)_lastReceipt.dateTime).ToString("dd.MM.yyyy HH:mm:ss") : DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"),
                        totalAmount = gotReceipt ? (decimal)receiptTotals.totalAmount / 100 : request.totalAmount,
                        totalVat = gotReceipt ? (decimal)receiptTotals.totalVat / 100 : 0,
                        cashAmount = cashAmt,
                        creditCardAmount = cardAmt,
                        mealCardAmount = mealAmt,
                        itemCount = gotReceipt ? (int)receiptTotals.itemCount : request.items.Count,
                        orderNo = request.orderNo,
                        orderId = request.orderId,
                        isInvoice = needsInvoice
                    }
                };
            }
        }

        // ==================== CANCEL ====================

        public ApiResponse CancelSale()
        {
            lock (_lock)
            {
                if (!_isConnected) return new ApiResponse { success = false, error = "Cihaz bağlı değil" };
                // Cancel works from any state. One reconnect-and-retry covers a communication
                // error, and the keys are unblocked whatever the outcome.
                var err = InposExt.CancelSale(TIMEOUT);
                if (err == InposExtError.COMMUNICATION_ERROR_EVENT_NOT_FIRED)
                {
                    Reconnect();
                    if (_isConnected) err = InposExt.CancelSale(TIMEOUT);
                }
                UnblockKeys();
                if (err == InposExtError.OK) return new ApiResponse { success = true, message = "Satış iptal edildi" };
                return ErrorResponse("Satış iptal edilemedi", err);
            }
        }

        public ApiResponse GetReceipt()
        {
            lock (_lock)
            {
                if (!_isConnected) return new ApiResponse { success = false, error = "Cihaz bağlı değil" };
                InposEcrSaleTotals totals = new InposEcrSaleTotals();
                InposEcrSaleState state;
                // Uses a fresh receipt struct rather than _lastReceipt, so this query does not
                // change the shared receipt state.
                InposSaleReceipt receiptInfo = new InposSaleReceipt();
                // One reconnect-and-retry covers a communication error; any remaining error
                // becomes an ErrorResponse.
                var err = InposExt.SaleState(TIMEOUT, out state, ref totals, ref receiptInfo);
                if (err == InposExtError.COMMUNICATION_ERROR_EVENT_NOT_FIRED)
                {
                    Reconnect();
                    if (_isConnected) err = InposExt.SaleState(TIMEOUT, out state, ref totals, ref receiptInfo);
                }
                // All amounts below are minor units divided by 100, and a zero date is shown as
                // "-".
                if (err != InposExtError.OK) return ErrorResponse("Fiş bilgisi alınamadı", err);

                return new ApiResponse
                {
                    success = true,
                    data = new ReceiptData
                    {
                        receiptNo = (int)receiptInfo.receiptNo,
                        zNo = (int)receiptInfo.zNo,
                        eruNo = (int)receiptInfo.eruNo,
                        dateTime = receiptInfo.dateTime > 0 ? InposExt.FromUnixTime((int)receiptInfo.dateTime).ToString("dd.MM.yyyy HH:mm:ss") : "-",
                        totalAmount = (decimal)totals.totalAmount / 100,
                        totalVat = (decimal)totals.totalVat / 100,
                        amountToPay = (decimal)totals.amountToPay / 100,
                        cashAmount = (decimal)totals.cashPaymentAmount / 100,
                        creditCardAmount = (decimal)totals.creditCardPaymentAmount / 100,
                        itemCount = (int)totals.itemCount
                    }
                };
            }
        }

        // ==================== HELPERS ====================

        private void UnblockKeys()
        {
            // Exceptions are ignored so that unblocking never hides the result of the operation
            // that called it.
            try { InposExt.UnblockEcrKeys(); } catch { }
        }

        private InposEcrSaleItem BuildEcrItem(SaleItem item)
        {
            // Names default to "URUN" and are cut to 96 characters. Price and discount amount are
            // scaled by 100, quantity by 1000 (for example, 1.5 kg gives 1500), and a section of
            // zero or less becomes 1.
            var ecrItem = new InposEcrSaleItem
            {
                name = (item.name ?? "URUN").Length <= 96 ? (item.name ?? "URUN") : item.name.Substring(0, 96),
                unitPrice = (ulong)(item.unitPrice * 100),
                multiplier = (uint)(item.quantity * 1000),
                discountRate = (int)item.discountRate,
                discountAmount = (ulong)(item.discountAmount * 100),
                section = (byte)(item.section > 0 ? item.section : 1),
                unit = ParseUnit(item.unit)
            };
            // A quantity of zero or less is logged and replaced by a multiplier of 1000, meaning
            // one unit.
            if (item.quantity <= 0)
            {
                Log("UYARI: Geçersiz miktar: " + item.quantity + " — ürün: " + (item.name ?? "?"));
                ecrItem.multiplier = 1000;
            }
            return ecrItem;
        }

        /// <summary>
        /// Fiziksel birim string'ini SDK unit enumuna cevirir (ExtTest UnitType karsiligi).
        /// Turkce: 0=Adet, 1=Gr, 2=Kg, 3=Ton, 4=Ml, 5=Lt, 6=Mt, 7=Km, 8=Porsiyon
        /// </summary>
        private Unit ParseUnit(string unit)
        {
            // Matching ignores case, and an empty or unknown unit falls back to ADET.
            if (string.IsNullOrEmpty(unit)) return Unit.ADET;
            switch (unit.ToLowerInvariant())
            {
                case "adet": return Unit.ADET;
                case "kg":
                case "kilogram": return Unit.KG;
                case "gr":
                case "gram": return Unit.GR;
                case "ton":
                case "tonne": return Unit.TON;
                case "lt":
                case "litre": return Unit.LITRE;
                case "ml":
                case "mililitre": return Unit.ML;
                case "mt":
                case "metre": return Unit.METRE;
                case "km":
                case "kilometre": return Unit.KM;
                case "porsiyon":
                case "portion": return Unit.PORTION;
                default: return Unit.ADET;
            }
        }

        /// <summary>
        /// Ödeme tipi string → SDK enum. Nakit gelirse ASLA kredi kartına dönüştürme!
        /// </summary>
        private PaymentType ParsePaymentType(string type)
        {
            // Empty and unknown payment types both map to CASH. Because this parser is shared, the
            // same default also applies to the fallback totals at the end of ExecuteSale.
            if (string.IsNullOrEmpty(type)) return PaymentType.CASH;
            switch (type.ToLowerInvariant())
            {
                case "nakit": case "cash": case "cashpayment": return PaymentType.CASH;
                case "kredi_karti": case "credit_card": case "creditcardpayment": return PaymentType.CREDIT_CARD;
                case "yemek_karti": case "meal_card": case "mealcardpayment": return PaymentType.MEAL_CARD;
                case "veresiye": case "credit": case "creditpayment": return PaymentType.CREDIT;
                case "acik_hesap": case "open_account": case "openaccount": return PaymentType.OPENACCOUNT;
                case "havale": case "transfer": case "moneytransfer": return PaymentType.MONEYTRANSFER;
                default: return PaymentType.CASH; // Bilinmeyen = nakit (güvenli varsayılan)
            }
        }

        /// <summary>
        /// Banka adı → SDK Acquirer enum
        /// </summary>
        private Acquirer ParseAcquirer(string name)
        {
            // Empty and unknown acquirer names both map to Sodexo; "ticket" is accepted as another
            // name for Edenred.
            if (string.IsNullOrEmpty(name)) return Acquirer.Sodexo; // Varsayılan: Sodexo
            switch (name.ToLowerInvariant())
            {
                case "metropolcard": case "metropol": return Acquirer.METROPOLCARD;
                case "multinet": return Acquirer.MULTINET;
                case "setcard": return Acquirer.SETCARD;
                case "sodexo": return Acquirer.Sodexo;
                case "edenred": case "ticket": return Acquirer.Edenred;
                case "tokenflex": return Acquirer.TOKENFLEX;
                case "paycell": return Acquirer.Paycell;
                case "iwallet": return Acquirer.IWALLET;
                default: return Acquirer.Sodexo;
            }
        }

        /// <summary>
        /// Fatura tipi string → SDK InvoiceType enum
        /// </summary>
        private InvoiceType ParseInvoiceType(string type)
        {
            // Empty and unknown invoice types both map to EARCHIVEINVOICE, the same type used when
            // no document object is sent.
            if (string.IsNullOrEmpty(type)) return InvoiceType.EARCHIVEINVOICE;
            switch (type.ToLowerInvariant())
            {
                case "fatura": case "invoice": return InvoiceType.INVOICE;
                case "efatura": case "e-fatura": case "einvoice": return InvoiceType.EINVOICE;
                case "earsiv": case "e-arsiv": case "earşiv": case "e-arşiv": case "earchiveinvoice": return InvoiceType.EARCHIVEINVOICE;
                default: return InvoiceType.EARCHIVEINVOICE;
            }
        }

        /// <summary>
        /// SDK hatalarını Türkçe açıklama ve error code ile döndür
        /// InposExtError codes: OK(0), INIT_REQUIRED(1), COMMUNICATION_ERROR_EVENT_NOT_FIRED(2),
        /// ARGUMENT_ERROR(4), FILE_NOT_FOUND(6), FILE_INVALID(9)
        /// </summary>
        private ApiResponse ErrorResponse(string message, InposExtError error)
        {
            // Uses the standard code mapping; Connect sets its own fixed code instead of going
            // through this overload.
            return ErrorResponse(message, error, SdkErrorToCode(error));
        }

        private ApiResponse ErrorResponse(string message, InposExtError error, int customCode)
        {
            // Detay hata kodunu al
            var errorDetail = InposExt.ErrorDetail();
            string detailStr = errorDetail != InposExtErrorDetail.NoError ? errorDetail.ToString() : "";
            
            Log($"HATA: {message} | {error}{(detailStr != "" ? " | " + detailStr : "")}");
            
            return new ApiResponse
            {
                success = false,
                error = FriendlyError(message, error, errorDetail),
                errorCode = customCode
            };
        }

        /// <summary>
        /// SDK hata kodlarını standart error code'a çevir
        /// </summary>
        private int SdkErrorToCode(InposExtError error)
        {
            // The five known errors get fixed codes 100 to 104. Any other error gets 100 plus its
            // numeric value; for example, a value of 7 gives 107.
            switch (error)
            {
                case InposExtError.COMMUNICATION_ERROR_EVENT_NOT_FIRED: return 100;
                case InposExtError.ARGUMENT_ERROR: return 101;
                case InposExtError.INIT_REQUIRED: return 102;
                case InposExtError.FILE_INVALID: return 103;
                case InposExtError.FILE_NOT_FOUND: return 104;
                default: return 100 + (int)error;
            }
        }

        /// <summary>
        /// Cihaz durumuna göre kullanıcıya anlamlı mesaj
        /// </summary>
        private string FriendlyEcrState(InposEcrState state)
        {
            // Used only for the "not ready" reply in ExecuteSale. Any state not listed is shown by
            // its enum name.
            switch (state)
            {
                case InposEcrState.MAIN_MENU: return "Ana menüde.";
                case InposEcrState.SALE: return "Satış ekranında.";
                case InposEcrState.WORKING: return "Kasiyer girişi bekleniyor.";
                case InposEcrState.ZREPORT: return "Z raporu alınması gerekiyor.";
                case InposEcrState.KAGITYOK: return "Cihaz kullanılamaz — kağıdı kontrol edin.";
                case InposEcrState.INITIALIZATION: return "Cihaz başlatılıyor, lütfen bekleyin.";
                case InposEcrState.ISYERI_YAZICI: return "İş yeri nüshası basılıyor.";
                case InposEcrState.PAYMENT: return "Faturalı satış — fatura bilgisi bekleniyor.";
                case InposEcrState.CLOSING: return "Cihaz hatası — ekranı kontrol edin.";
                default: return "Durum: " + state;
            }
        }

        /// <summary>
        /// SDK hatalarını Türkçe açıklamaya çevir
        /// </summary>
        private string FriendlyError(string context, InposExtError error, InposExtErrorDetail detail)
        {
            // For ARGUMENT_ERROR the message depends on words in the context. For example, "Ödeme
            // eklenemedi: cash" contains "Ödeme" and gets the amount hint, and "Faturalı satış…"
            // contains "Fatura". Other contexts are returned as they are.
            switch (error)
            {
                case InposExtError.COMMUNICATION_ERROR_EVENT_NOT_FIRED:
                    return "Yazarkasa bağlantısı koptu. Cihazı kontrol edin.";
                case InposExtError.ARGUMENT_ERROR:
                    if (context.Contains("Kalem")) return "Ürün eklenemedi — geçersiz KDV oranı veya bölüm.";
                    if (context.Contains("Ödeme")) return "Ödeme kabul edilmedi. Tutarı kontrol edin.";
                    if (context.Contains("Fatura")) return "Fatura bilgileri geçersiz. TCKN/VKN ve fatura numarasını kontrol edin.";
                    return context;
                case InposExtError.INIT_REQUIRED:
                    return "Yazarkasa başlatılmamış. Bağlantıyı kontrol edin.";
                case InposExtError.FILE_INVALID:
                    return "Yazıcıda kağıt yok. Lütfen kağıt ekleyin.";
                case InposExtError.FILE_NOT_FOUND:
                    return "Cihaz uygun durumda değil. Cihaz ekranını kontrol edin.";
                default:
                    return context + " (" + error + ")";
            }
        }

        private void Log(string message)
        {
            // Every message is tagged "INPOS" so these lines can be told apart from other log
            // sources.
            Logger.Log("INPOS", message);
        }
    }
}
