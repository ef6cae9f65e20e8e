/*
 * Writes each tagged, time-stamped line to the console and appends it to a log file next to the
 * executing assembly. One lock serializes file access, so pool threads do not interleave their
 * writes. The file path is resolved on first use, and file errors are swallowed.
 */
using System;
using System.IO;
using System.Reflection;

namespace InposBridge
{
    /// Dosya + konsol logger. 5 MB üstü dosyayı sıfırlar.
    internal static class Logger
    {
        private static readonly object _lock = new object();
        private static string _logPath = null;
        private const long MAX_LOG_SIZE = 5 * 1024 * 1024; // 5 MB

        public static void Log(string tag, string message)
        {
            string timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
            string logLine = "[" + timestamp + "] [" + tag + "] " + message;
            // Console output comes outside the lock and before any file work, so it still appears
            // when the file cannot be written.
            Console.WriteLine(logLine);

            try
            {
                lock (_lock)
                {
                    // Log dosyası: EXE'nin bulunduğu klasör
                    if (_logPath == null)
                    {
                        string baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                        _logPath = Path.Combine(baseDir, "inpos-bridge.log");
                    }

                    // Dosya boyut kontrolü + otomatik sıfırlama
                    if (File.Exists(_logPath))
                    {
                        var fi = new FileInfo(_logPath);
                        if (fi.Length > MAX_LOG_SIZE)
                        {
                            // Past the limit the file is overwritten with a single reset line,
                            // which loses earlier entries, and the current line is then appended
                            // after it.
                            File.WriteAllText(_logPath, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] Log dosyası sıfırlandı (5MB aşıldı)\n");
                        }
                    }

                    File.AppendAllText(_logPath, logLine + "\n");
                }
            }
            catch { /* log hatası sessizce geç */ }
        }
    }
}
