using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace IxsazoBridge
{
    public class BridgeServer
    {
        private HttpListener _listener;
        private Thread _thread;
        private IxsazoWrapper _wrapper;
        private bool _running = false;
        private int _port;

        /// <summary>
        /// Null properties are left out of the output, so a successful response that has no error
        /// carries no error key at all.
        /// </summary>
        private static readonly JsonSerializerSettings _jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.None
        };

        private static string _logPath;
        private static readonly object _lock = new object();

        // Tarayıcıdan gelen isteklerde kabul edilen kökenler: bu makinenin sayfaları ve
        // POS_ALLOWED_ORIGINS'te virgülle verilenler (ör. https://pos.ornek.com)
        private static readonly string[] _allowedOrigins = (Environment.GetEnvironmentVariable("POS_ALLOWED_ORIGINS") ?? "")
            .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// One wrapper is created per server and shared by all pool threads that handle requests.
        /// </summary>
        public BridgeServer(int port = 5960)
        {
            _port = port;
            _wrapper = new IxsazoWrapper();
        }

        public void Start()
        {
            try
            {
                _listener = new HttpListener();
                // Two prefixes are registered because HttpListener matches on the request's host
                // name; a request addressed to any other host, such as a LAN address, is not
                // accepted.
                _listener.Prefixes.Add($"http://localhost:{_port}/");
                _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
                _listener.Start();
                // The flag is set before the thread starts so that Listen's loop runs at least
                // once.
                _running = true;
                _thread = new Thread(Listen) { IsBackground = true };
                _thread.Start();
                Log($"IxsazoBridge başlatıldı — port {_port}");
            }
            catch (Exception ex)
            {
                // On failure the error is logged and shown in a modal box; no listening thread is
                // started.
                Log($"BAŞLATMA HATASI: {ex.Message}");
                MessageBox.Show("IxsazoBridge başlatılamadı: " + ex.Message, "IxsazoBridge Hatası",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public void Stop()
        {
            // The flag is cleared before the listener stops, so the HttpListenerException that
            // GetContext then throws ends Listen instead of making it retry.
            _running = false;
            try { _listener?.Stop(); } catch { }
            try { _listener?.Close(); } catch { }
            Log("IxsazoBridge durduruldu");
        }

        private void Listen()
        {
            while (_running)
            {
                try
                {
                    var ctx = _listener.GetContext();
                    // Requests are handled on pool threads, so wrapper calls from different
                    // requests can overlap.
                    ThreadPool.QueueUserWorkItem(_ => HandleRequest(ctx));
                }
                catch (HttpListenerException) { if (!_running) return; }
                catch (Exception ex) { Log($"Listener hatası: {ex.Message}"); }
            }
        }

        private void HandleRequest(HttpListenerContext ctx)
        {
            // For example, "/Sale/" becomes "/sale", and "/" becomes "".
            var path = ctx.Request.Url.AbsolutePath.ToLowerInvariant().TrimEnd('/');
            var method = ctx.Request.HttpMethod;

            string origin = ctx.Request.Headers["Origin"];
            // Only requests that carry an Origin header (browser requests) are checked; requests
            // with no Origin header pass through.
            if (origin != null && !IsAllowedOrigin(origin))
            {
                Log($"Reddedildi [{method}] {path} — izin verilmeyen köken: {origin}");
                // The 403 reply carries no CORS headers, so the calling page cannot read it
                // either.
                ctx.Response.StatusCode = 403;
                ctx.Response.Close();
                return;
            }

            // The preflight is answered with 204 before any body is read.
            if (method == "OPTIONS") { SendCors(ctx); return; }

            string body = "";
            try
            {
                // Only POST and PUT bodies are read; for other methods the body stays "" and is
                // still passed to the deserializer on /connect and /sale.
                if (method == "POST" || method == "PUT")
                    using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                        body = reader.ReadToEnd();

                Log($"[{method}] {path}");
                // Only sale bodies are logged, cut to their first 1000 characters followed by
                // "...".
                if (path == "/sale" && body.Length > 0)
                    Log($"Body: {(body.Length > 1000 ? body.Substring(0, 1000) + "..." : body)}");

                ApiResponse result;
                // Routing uses only the path; the HTTP method is not consulted.
                switch (path)
                {
                    case "/health":
                        result = _wrapper.GetHealth();
                        break;
                    case "/connect":
                        result = _wrapper.Connect(JsonConvert.DeserializeObject<ConnectRequest>(body));
                        break;
                    case "/disconnect":
                        _wrapper.Disconnect();
                        result = new ApiResponse { success = true, data = new { message = "Bağlantı kapatıldı" } };
                        break;
                    case "/status":
                        result = _wrapper.GetStatus();
                        break;
                    case "/sale":
                        result = _wrapper.Sale(JsonConvert.DeserializeObject<SaleRequest>(body));
                        break;
                    case "/x-report":
                        result = _wrapper.PrintXReport();
                        break;
                    case "/z-report":
                        result = _wrapper.PrintZReport();
                        break;
                    case "/cancel":
                        result = _wrapper.CancelReceipt();
                        break;
                    case "/last-z":
                        result = _wrapper.GetLastDocInfo(true);
                        break;
                    case "/last-receipt":
                        result = _wrapper.GetLastDocInfo(false);
                        break;
                    case "/daily-summary":
                        result = _wrapper.GetDailySummary();
                        break;
                    // An unknown path gets a normal JSON reply with success false, not a 404.
                    default:
                        result = new ApiResponse { success = false, error = $"Bilinmeyen endpoint: {path}" };
                        break;
                }
                SendJson(ctx, result);
            }
            catch (Exception ex)
            {
                Log($"İstek hatası [{path}]: {ex.Message}");
                // Exceptions from deserialization or from the wrapper reach the caller as a JSON
                // error body.
                SendJson(ctx, new ApiResponse { success = false, error = ex.Message });
            }
        }

        private void SendJson(HttpListenerContext ctx, ApiResponse result)
        {
            try
            {
                var json = JsonConvert.SerializeObject(result, _jsonSettings);
                var buffer = Encoding.UTF8.GetBytes(json);
                ctx.Response.ContentType = "application/json; charset=utf-8";
                // The length is the UTF-8 byte count, not the character count; Turkish letters
                // such as "ş" take 2 bytes each.
                ctx.Response.ContentLength64 = buffer.Length;
                // Headers are added before the body is written, because they are sent with the
                // first write.
                AddCorsHeaders(ctx);
                ctx.Response.OutputStream.Write(buffer, 0, buffer.Length);
                // Closing the output stream completes the response.
                ctx.Response.OutputStream.Close();
            }
            catch (Exception ex) { Log($"Yanıt hatası: {ex.Message}"); }
        }

        private void SendCors(HttpListenerContext ctx)
        {
            AddCorsHeaders(ctx);
            ctx.Response.StatusCode = 204;
            ctx.Response.Close();
        }

        private static bool IsAllowedOrigin(string origin)
        {
            Uri uri;
            if (Uri.TryCreate(origin, UriKind.Absolute, out uri) && uri.IsLoopback && (uri.Scheme == "http" || uri.Scheme == "https"))
                return true;
            // Configured entries are trimmed of spaces and one or more trailing slashes, then
            // compared case-sensitively with the origin, so an entry written with a trailing slash
            // still matches.
            return Array.Exists(_allowedOrigins, o => o.Trim().TrimEnd('/') == origin);
        }

        private void AddCorsHeaders(HttpListenerContext ctx)
        {
            var resp = ctx.Response;
            // Yalnız izin verilen kökene (HandleRequest diğerlerini reddeder) açılır
            string origin = ctx.Request.Headers["Origin"];
            if (origin != null)
            {
                // The request's own origin is echoed back, and "Vary: Origin" keeps caches from
                // reusing this reply for a different origin.
                resp.Headers.Add("Access-Control-Allow-Origin", origin);
                resp.Headers.Add("Vary", "Origin");
            }
            resp.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            resp.Headers.Add("Access-Control-Allow-Headers", "Content-Type");
        }

        private void Log(string msg)
        {
            // Each line is prefixed with the local time to the millisecond, as in "[14:03:07.125]
            // [BRIDGE] ...".
            var line = $"[{DateTime.Now:HH:mm:ss.fff}] [BRIDGE] {msg}";
            Console.WriteLine(line);
            try
            {
                lock (_lock)
                {
                    // The path is resolved once, on first use, inside the lock.
                    if (_logPath == null)
                        _logPath = Path.Combine(
                            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                            "ixsazo-bridge.log");
                    // Once the file passes 5 * 1024 * 1024 = 5,242,880 bytes, it is emptied before
                    // the next append, so all earlier lines are lost.
                    if (File.Exists(_logPath) && new FileInfo(_logPath).Length > 5 * 1024 * 1024)
                        File.WriteAllText(_logPath, "");
                    File.AppendAllText(_logPath, line + "\n");
                }
            }
            catch { }
        }
    }
}
