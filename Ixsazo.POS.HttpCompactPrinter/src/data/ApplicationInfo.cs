/*
 * Holds an id and name pair, as listed in TerminalInfoResponse.applicationInfos.
 */
namespace Ixsazo.POS.HttpCompactPrinter.data
{
    public class ApplicationInfo
    {
        public string id { get; set; }

        public string name { get; set; }
    }
}
