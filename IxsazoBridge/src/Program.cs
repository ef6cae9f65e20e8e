/*
 * Entry point. It allows only one instance, sets the working directory to the executable's folder,
 * reads an optional --port=N argument, starts BridgeServer, and then runs a windowless message
 * loop that keeps the process alive.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace IxsazoBridge
{
    internal static class Program
    {
        private static BridgeServer _server;
        private static Mutex _mutex;

        [STAThread]
        static void Main(string[] args)
        {
            // Prevent double-running
            bool created;
            // The mutex is kept in a static field, so ownership lasts for the life of the process.
            _mutex = new Mutex(true, "IxsazoBridge_SingleInstance", out created);
            if (!created) return; // already running

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            Environment.CurrentDirectory = dir;

            int port = 5960;
            // The last valid --port value wins; "--port=abc" is ignored and 5960 stays in effect.
            foreach (var arg in args)
                if (arg.StartsWith("--port=") && int.TryParse(arg.Substring(7), out int p))
                    port = p;

            _server = new BridgeServer(port);
            _server.Start();

            // HiddenContext has no form, so this loop keeps running until the process ends.
            Application.Run(new HiddenContext());
        }
    }

    internal class HiddenContext : ApplicationContext { }
}
