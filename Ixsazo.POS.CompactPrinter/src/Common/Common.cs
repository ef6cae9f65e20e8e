/*
 * Holds the shared helpers. DeviceInfo carries the POS details sent when pairing, Logger appends
 * level-filtered lines to one file per day, and Utils upper-cases text with Turkish rules.
 * Logger's Directory and Level are static, so every caller in the process shares one file and one
 * filter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;

namespace Ixsazo.Common
{
    public enum IPProtocol
    {
        ipv4,
        ipv6
    }

    /// <summary>
    /// Eşleşmede yazarkasaya tanıtılan cihaz (POS) bilgileri; DevIp HTTP terminalinin adresidir.
    /// </summary>
    public class DeviceInfo
    {
        public string Brand { get; set; } = "";
        public string Model { get; set; } = "";
        public string SerialNum { get; set; } = "";
        public string TerminalNo { get; set; } = "";
        public string Version { get; set; } = "";
        public IPAddress IP { get; set; } = IPAddress.Loopback;
        public IPProtocol IPProtocol { get; set; } = IPProtocol.ipv4;
        public string DevIp { get; set; } = "";
        public int Port { get; set; }
    }

    public enum LogLevel
    {
        /// <summary>
        /// Lower numbers are more severe. Log drops any message numerically above Level, so INFO
        /// keeps ERROR, WARNING and INFO and drops DEBUG.
        /// </summary>
        ERROR = 0,
        WARNING = 1,
        INFO = 2,
        DEBUG = 3
    }

    /// <summary>
    /// Günlük log dosyası: Directory verilmişse her gün için ayrı dosya, Level üstü satırlar yazılmaz.
    /// </summary>
    public static class Logger
    {
        private static readonly object _lock = new object();
        public static string Directory { get; set; }
        public static LogLevel Level { get; set; } = LogLevel.INFO;

        public static void Log(LogLevel level, string text)
        {
            if (level > Level || string.IsNullOrEmpty(Directory)) return;
            try
            {
                // The lock serialises appends from this process's threads. Any exception, such as
                // a missing folder, is swallowed, so logging never fails the caller.
                lock (_lock)
                {
                    string path = Path.Combine(Directory, "CompactPrinter_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                    File.AppendAllText(path, string.Format("[{0:HH:mm:ss.fff}] [{1}] {2}\n", DateTime.Now, level, text));
                }
            }
            catch { /* log hatası sessizce geç */ }
        }

        public static void LogMethodInfo(MethodBase method, List<string> methodParams)
        {
            ParameterInfo[] parameters = method.GetParameters();
            string metodParamList = "";

            for (int i = 0; i < methodParams.Count(); i++)
            {
                int index = i;
                // If there are more values than the method has parameters, every value is labelled
                // with the first parameter's name. Otherwise values pair with parameters by
                // position.
                if (parameters.Count() < methodParams.Count())
                    index = 0;

                metodParamList += string.Format("{0} = {1}", parameters[index].Name, methodParams[i]);

                if (i != methodParams.Count() - 1)
                    metodParamList += ", ";
            }

            Logger.Log(LogLevel.DEBUG, string.Format("METHOD : {0} [ {1} ]", method.Name, metodParamList));
        }
    }

    public static class Utils
    {
        private static readonly CultureInfo Turkish = new CultureInfo("tr-TR");

        /// <summary>
        /// Türkçe büyük harf: i -> İ, ı -> I.
        /// </summary>
        public static string FixTurkishUpperCase(string text)
        {
            // Example: "istanbul" becomes "İSTANBUL", where invariant casing would give
            // "ISTANBUL".
            return text == null ? null : text.ToUpper(Turkish);
        }
    }
}
