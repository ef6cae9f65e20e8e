/*
 * Console entry point that reads an optional port argument, builds one BridgeServer and runs it on
 * the main thread. Start blocks inside its accept loop, so shutdown comes from the Ctrl+C and
 * process-exit handlers calling Stop, after which Start returns and Main ends. Startup failures
 * that Start rethrows are shown on the console, and the window is held open until a key is
 * pressed.
 */
using System;

namespace InposBridge
{
    class Program
    {
        /// <summary>
        /// Static so the shutdown handlers registered in Main can reach the same server instance.
        /// </summary>
        static BridgeServer _server;

        static void Main(string[] args)
        {
            int port = 5959;

            // Komut satırı argümanlarını işle
            if (args.Length > 0)
            {
                // Only the first argument is read; any further arguments are ignored.
                if (args[0] == "--help" || args[0] == "-h" || args[0] == "/?")
                {
                    ShowHelp();
                    return;
                }

                // The port must parse as an integer from 1 to 65535. Input such as '0', '70000' or
                // 'abc' prints usage and returns without starting the server.
                if (!int.TryParse(args[0], out port) || port <= 0 || port > 65535)
                {
                    Console.WriteLine("Hatalı port numarası: " + args[0]);
                    Console.WriteLine("Kullanım: InposBridge.exe [port]");
                    return;
                }
            }

            _server = new BridgeServer(port);

            // Ctrl+C ile düzgün kapat
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling the default Ctrl+C action keeps the process alive, so Stop can end
                // the accept loop and Main can return normally.
                e.Cancel = true;
                Console.WriteLine();
                Console.WriteLine("Kapatılıyor...");
                _server.Stop();
            };

            // İşlem kapanırken de durdur
            AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
            {
                // This runs as Main ends, so after Ctrl+C Stop is called a second time; its
                // IsListening guard makes that call only log the stop message.
                _server.Stop();
            };

            try
            {
                _server.Start();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Kritik hata: " + ex.Message);
                Console.WriteLine("Çıkmak için bir tuşa basın...");
                // Waiting for a key keeps the console open so the error can still be read.
                Console.ReadKey();
            }
        }

        /// <summary>
        /// Prints usage, the endpoint list and sample sale bodies, including split payments. The
        /// sample URLs always show port 5959.
        /// </summary>
        static void ShowHelp()
        {
            Console.WriteLine("════════════════════════════════════════════");
            Console.WriteLine("  InposBridge v3 - inPOS Yazarkasa HTTP Köprüsü");
            Console.WriteLine("════════════════════════════════════════════");
            Console.WriteLine();
            Console.WriteLine("Kullanım:");
            Console.WriteLine("  InposBridge.exe              Varsayılan port (5959)");
            Console.WriteLine("  InposBridge.exe 8080         Özel port");
            Console.WriteLine("  InposBridge.exe --help       Bu yardım");
            Console.WriteLine();
            Console.WriteLine("Endpoint'ler:");
            Console.WriteLine("  GET  /health       Köprü çalışıyor mu?");
            Console.WriteLine("  POST /connect      Cihaza bağlan");
            Console.WriteLine("  POST /disconnect   Bağlantıyı kes");
            Console.WriteLine("  GET  /status       Cihaz durumu (hızlı)");
            Console.WriteLine("  GET  /status-full  Cihaz durumu (detaylı: kağıt, limit, KDV)");
            Console.WriteLine("  POST /sale         Satış yap (fiş veya fatura)");
            Console.WriteLine("  POST /cancel       Satış iptal");
            Console.WriteLine("  GET  /receipt      Fiş bilgisi");
            Console.WriteLine("  GET  /paper        Kağıt kontrolü");
            Console.WriteLine("  POST /x-report     X raporu");
            Console.WriteLine("  POST /z-report     Z raporu");
            Console.WriteLine();
            Console.WriteLine("Örnek - Fişli satış:");
            Console.WriteLine("  POST http://localhost:5959/sale");
            Console.WriteLine("  {");
            Console.WriteLine("    \"orderNo\": \"SP-0001\",");
            Console.WriteLine("    \"items\": [{");
            Console.WriteLine("      \"name\": \"Çay\", \"unitPrice\": 25.00,");
            Console.WriteLine("      \"quantity\": 2, \"section\": 1, \"unit\": \"adet\"");
            Console.WriteLine("    }],");
            Console.WriteLine("    \"payments\": [{");
            Console.WriteLine("      \"type\": \"nakit\", \"amount\": 50.00");
            Console.WriteLine("    }]");
            Console.WriteLine("  }");
            Console.WriteLine();
            Console.WriteLine("Örnek - Faturalı satış (E-Arşiv):");
            Console.WriteLine("  POST http://localhost:5959/sale");
            Console.WriteLine("  {");
            Console.WriteLine("    \"orderNo\": \"FT-0001\",");
            Console.WriteLine("    \"items\": [{");
            Console.WriteLine("      \"name\": \"Laptop\", \"unitPrice\": 35000.00,");
            Console.WriteLine("      \"quantity\": 1, \"section\": 4, \"unit\": \"adet\"");
            Console.WriteLine("    }],");
            Console.WriteLine("    \"payments\": [{");
            Console.WriteLine("      \"type\": \"kredi_karti\", \"amount\": 35000.00");
            Console.WriteLine("    }],");
            Console.WriteLine("    \"document\": {");
            Console.WriteLine("      \"type\": \"EArsiv\",");
            Console.WriteLine("      \"taxNo\": \"12345678901\",");
            Console.WriteLine("      \"no\": \"ABC2024000001\",");
            Console.WriteLine("      \"slipCount\": 2");
            Console.WriteLine("    }");
            Console.WriteLine("  }");
            Console.WriteLine();
            Console.WriteLine("Örnek - Parçalı ödeme:");
            Console.WriteLine("  \"payments\": [");
            Console.WriteLine("    { \"type\": \"nakit\", \"amount\": 50.00 },");
            Console.WriteLine("    { \"type\": \"kredi_karti\", \"amount\": 100.00 },");
            Console.WriteLine("    { \"type\": \"yemek_karti\", \"amount\": 20.00, \"acquirer\": \"Sodexo\" }");
            Console.WriteLine("  ]");
            Console.WriteLine();
            Console.WriteLine("Ödeme tipleri: nakit, kredi_karti, yemek_karti, veresiye, acik_hesap, havale");
            Console.WriteLine("Birimler:      adet, kg, gr, ton, lt, ml, mt, km, porsiyon");
            Console.WriteLine("Fatura tipleri: EFatura, EArsiv, Fatura");
            Console.WriteLine("Yemek kartları: Sodexo, Multinet, Setcard, MetropolCard, Edenred, TokenFlex, Paycell, iWallet");
        }
    }
}
