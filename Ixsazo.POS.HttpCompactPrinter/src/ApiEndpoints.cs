/*
 * Holds the API path names for terminal info, document init and document send.
 */
namespace Ixsazo.POS.HttpCompactPrinter
{
    static class ApiEndpoints
    {
        public const string GetTerminalInfo = "getTerminalInfo";
        public const string InitDocument = "initDocument";
        public const string SendDocument = "sendDocument";
    }
}
