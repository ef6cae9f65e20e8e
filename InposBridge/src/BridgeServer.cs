using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace InposBridge
{
    public class BridgeServer
    {
        private readonly int _port;
        /// <summary>
        /// One wrapper is created per server and shared by every request thread, so its IsConnected
        /// and SerialNo values carry over from one request to the next.
        /// </summary>
        private readonly InposWrapper _inpos;
        private readonly JavaScriptSerializer _json;
        private HttpListener _listener;
        /// <summary>
        /// Set in Start and read only by HandleHealth to compute uptime.
        /// </summary>
        private DateTime _startTime;
        /// <summary>
        /// Set true once the listener starts and false by Stop; the accept loop checks it after
        /// each GetContext, and a listener error raised while it is false is not logged.
        /// </summary>
        private bool _running = false;

        // Tarayıcıdan gelen isteklerde kabul edilen kökenler: bu makinenin sayfaları ve
        // POS_ALLOWED_ORIGINS'te virgülle verilenler (ör. https://pos.ornek.com)
        private static readonly string[] _allowedOrigins = (Environment.GetEnvironmentVariable("POS_ALLOWED_ORIGINS") ?? "")
            .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

        public BridgeServer(int port = 5959)
        {
            _port = port;
            _inpos = new InposWrapper();
            _json = new JavaScriptSerializer();
            // Lifts the serializer's default length cap so large sale bodies and responses are not
            // rejected.
            _json.MaxJsonLength = Int32.MaxValue;
        }

        public void Start()
        {
            _startTime = DateTime.Now;
            _listener = new HttpListener();
            // Both loopback names are registered so the server answers whether the client uses the
            // host name or the literal address.
            _listener.Prefixes.Add("http://localhost:" + _port + "/");
            _listener.Prefixes.Add("http://127.0.0.1:" + _port + "/");

            try
            {
                // Startup failures, such as the port already being bound by another process, land
                // in the outer catch, which logs them and rethrows to the caller.
                _listener.Start();
                _running = true;
                Log("═══════════════════════════════════════════");
                Log("  InposBridge HTTP Sunucu başlatıldı");
                Log("  Adres: http://localhost:" + _port);
                Log("  InposExt Sürümü: " + _inpos.Version);
                Log("═══════════════════════════════════════════");

                while (_running)
                {
                    try
                    {
                        // GetContext blocks until a request arrives; once Stop stops the listener
                        // it throws HttpListenerException, the inner catch absorbs it, and the
                        // loop then sees _running false and exits.
                        var context = _listener.GetContext();
                        // Handling runs on a pool thread so that a slow device call does not hold
                        // up accepting the next request.
                        ThreadPool.QueueUserWorkItem(HandleRequest, context);
                    }
                    catch (HttpListenerException)
                    {
                        if (_running) Log("Dinleyici hatası");
                    }
                    catch (Exception ex)
                    {
                        Log("İstek hatası: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Log("Sunucu başlatılamadı: " + ex.Message);
                Log("Port " + _port + " kullanımda olabilir.");
                throw;
            }
        }

        public void Stop()
        {
            _running = false;
            try
            {
                // The null and IsListening guards, plus the empty catch, let Stop be called twice
                // or before Start and still only log the stop message.
                if (_listener != null && _listener.IsListening)
                    _listener.Stop();
            }
            catch { }
            Log("Sunucu durduruldu");
        }

        private void HandleRequest(object state)
        {
            var context = (HttpListenerContext)state;
            var request = context.Request;
            var response = context.Response;

            // CORS: yalnız izin verilen kökenlere; başka sitelerin sayfalarından gelen istekler reddedilir
            string origin = request.Headers["Origin"];
            // Requests with no Origin header, such as ones from local programs, skip this check
            // and get no Allow-Origin header; only requests that carry a disallowed origin get a
            // bare 403.
            if (origin != null && !IsAllowedOrigin(origin))
            {
                Log("Reddedildi: " + request.HttpMethod + " " + request.Url.AbsolutePath + " — izin verilmeyen köken: " + origin);
                response.StatusCode = 403;
                response.Close();
                return;
            }
            if (origin != null)
            {
                // Echoing the exact origin lets the browser read the response, and Vary makes
                // caches keep a separate copy per origin.
                response.Headers.Add("Access-Control-Allow-Origin", origin);
                response.Headers.Add("Vary", "Origin");
            }
            response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type");

            // Preflight
            if (request.HttpMethod == "OPTIONS")
            {
                // Preflights are answered after the origin check, so a preflight from a disallowed
                // origin has already received a 403.
                response.StatusCode = 200;
                response.Close();
                return;
            }

            // Lower-casing and trimming the trailing slash make '/Sale/' route like '/sale'. The
            // root path '/' becomes an empty string and falls to the 404 default. The HTTP method
            // plays no part in routing.
            string path = request.Url.AbsolutePath.ToLowerInvariant().TrimEnd('/');
            string method = request.HttpMethod.ToUpper();

            Log(method + " " + path);

            ApiResponse result;

            try
            {
                switch (path)
                {
                    case "/health":
                        result = HandleHealth();
                        break;
                    case "/connect":
                        result = HandleConnect(request);
                        break;
                    case "/disconnect":
                        result = HandleDisconnect();
                        break;
                    case "/status":
                        result = HandleStatus();
                        break;
                    case "/status-full":
                        result = _inpos.GetStatus();
                        break;
                    case "/sale":
                        result = HandleSale(request);
                        break;
                    case "/cancel":
                        result = HandleCancel();
                        break;
                    case "/receipt":
                        result = HandleReceipt();
                        break;
                    case "/paper":
                        result = _inpos.CheckPaper();
                        break;
                    case "/x-report":
                        result = _inpos.XReport();
                        break;
                    case "/z-report":
                        result = _inpos.ZReport();
                        break;
                    default:
                        result = new ApiResponse
                        {
                            success = false,
                            error = "Bilinmeyen endpoint: " + path,
                            errorCode = 404
                        };
                        break;
                }
            }
            catch (Exception ex)
            {
                Log("İşlem hatası: " + ex.Message);
                // A handler or wrapper exception becomes a 500 result, so the client still gets a
                // JSON body.
                result = new ApiResponse
                {
                    success = false,
                    error = "Sunucu hatası: " + ex.Message,
                    errorCode = 500
                };
            }

            SendJsonResponse(response, result);
        }

        // ========== ENDPOINT HANDLERS ==========

        private ApiResponse HandleHealth()
        {
            // Hours come from TotalHours, so they do not wrap at 24: after 26 h 5 min 3 s the text
            // reads 26:05:03.
            var uptime = DateTime.Now - _startTime;
            return new ApiResponse
            {
                success = true,
                message = "InposBridge çalışıyor",
                data = new HealthData
                {
                    running = true,
                    version = _inpos.Version,
                    connected = _inpos.IsConnected,
                    activeDevice = _inpos.SerialNo,
                    uptime = string.Format("{0:D2}:{1:D2}:{2:D2}",
                        (int)uptime.TotalHours, uptime.Minutes, uptime.Seconds)
                }
            };
        }

        private ApiResponse HandleConnect(HttpListenerRequest request)
        {
            var body = ReadBody(request);
            // A failure without an errorCode, like this one, is sent by SendJsonResponse as HTTP
            // 400.
            if (string.IsNullOrEmpty(body))
                return new ApiResponse { success = false, error = "İstek gövdesi boş" };

            ConnectRequest req;
            try { req = _json.Deserialize<ConnectRequest>(body); }
            catch (Exception ex) {
                Log("Connect JSON parse hatası: " + ex.Message);
                return new ApiResponse { success = false, error = "Geçersiz JSON formatı: " + ex.Message };
            }

            if (string.IsNullOrEmpty(req.serialNo))
                return new ApiResponse { success = false, error = "Cihaz sicil numarası (serialNo) gerekli" };

            // The serial number must be exactly 12 characters; its content is not checked further.
            if (req.serialNo.Length != 12)
                return new ApiResponse { success = false, error = "Sicil numarası 12 haneli olmalı" };

            // Varsayılan değerler
            if (req.port <= 0) req.port = 59000;
            // Zero or negative port and appNo values fall back to 59000 and 1, while listenIp is
            // passed on unchanged.
            if (req.appNo <= 0) req.appNo = 1;

            return _inpos.Connect(req.serialNo, req.listenIp, req.port, req.appNo);
        }

        private ApiResponse HandleDisconnect()
        {
            return _inpos.Disconnect();
        }

        private ApiResponse HandleStatus()
        {
            return _inpos.GetQuickStatus();
        }

        private ApiResponse HandleSale(HttpListenerRequest request)
        {
            var body = ReadBody(request);
            // The body is logged after this check, cut to 2000 characters plus '...', so a body
            // that fails parsing still leaves a trace.
            if (string.IsNullOrEmpty(body))
                return new ApiResponse { success = false, error = "İstek gövdesi boş" };

            // LOG: Gelen JSON'ı logla (debug)
            Log("POST /sale Body: " + (body.Length > 2000 ? body.Substring(0, 2000) + "..." : body));

            SaleRequest req;
            try { req = _json.Deserialize<SaleRequest>(body); }
            catch (Exception ex)
            {
                Log("Sale JSON parse hatası: " + ex.Message);
                return new ApiResponse { success = false, error = "Geçersiz JSON formatı: " + ex.Message, errorCode = 400 };
            }

            // A body that is the JSON literal null deserializes without error to a null request.
            if (req == null)
                return new ApiResponse { success = false, error = "JSON parse sonucu boş" };

            if (req.items == null || req.items.Count == 0)
            {
                // The log records the count, or null, of both lists for tracing.
                Log("Satış kalemi yok! Gelen alanlar: items=" + (req.items == null ? "null" : req.items.Count.ToString()) + " payments=" + (req.payments == null ? "null" : req.payments.Count.ToString()));
                return new ApiResponse { success = false, error = "Satış kalemi (items) gerekli" };
            }

            if (req.payments == null || req.payments.Count == 0)
                return new ApiResponse { success = false, error = "Ödeme bilgisi (payments) gerekli" };

            // Only the presence of items and payments is checked here; nothing else in the request
            // is validated before ExecuteSale.
            return _inpos.ExecuteSale(req);
        }

        private ApiResponse HandleCancel()
        {
            return _inpos.CancelSale();
        }

        private ApiResponse HandleReceipt()
        {
            return _inpos.GetReceipt();
        }

        // ========== HELPERS ==========

        private static bool IsAllowedOrigin(string origin)
        {
            Uri uri;
            // Any absolute http or https origin whose host is loopback passes on any port.
            if (Uri.TryCreate(origin, UriKind.Absolute, out uri) && uri.IsLoopback && (uri.Scheme == "http" || uri.Scheme == "https"))
                return true;
            // Other origins must equal a configured entry after that entry is trimmed of spaces
            // and a trailing slash. The incoming origin is not normalized, so the match is
            // case-sensitive. With the variable unset, only loopback origins pass.
            return Array.Exists(_allowedOrigins, o => o.Trim().TrimEnd('/') == origin);
        }

        private string ReadBody(HttpListenerRequest request)
        {
            // Returns null when there is no body; callers treat that as empty.
            if (!request.HasEntityBody) return null;

            // The body is decoded as UTF-8 whatever charset the Content-Type names.
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private void SendJsonResponse(HttpListenerResponse response, ApiResponse result)
        {
            try
            {
                string json = _json.Serialize(result);
                byte[] buffer = Encoding.UTF8.GetBytes(json);

                response.ContentType = "application/json; charset=utf-8";
                // The length is the encoded byte count, not the string length, so Turkish letters
                // are sized correctly.
                response.ContentLength64 = buffer.Length;
                // Success gives 200. A failure with errorCode 404 or 500 keeps that status, and
                // every other failure, including one without an errorCode, becomes 400.
                response.StatusCode = result.success ? 200 : (result.errorCode == 404 || result.errorCode == 500 ? result.errorCode : 400);
                response.OutputStream.Write(buffer, 0, buffer.Length);
                response.OutputStream.Close();
            }
            catch (Exception ex)
            {
                Log("Yanıt gönderme hatası: " + ex.Message);
                // If writing fails, Abort drops the connection, and any failure of the Abort
                // itself is ignored.
                try { response.Abort(); } catch { }
            }
        }

        private void Log(string message)
        {
            Logger.Log("BRIDGE", message);
        }
    }
}
