/*
 * Adds support507, merchant lines and an array of application entries to the common response
 * fields.
 */
namespace Ixsazo.POS.HttpCompactPrinter.data
{
    public class TerminalInfoResponse : ExternalResponse
    {
        public int support507 { get; set; }

        public MerchantInfo merchantInfo { get; set; }

        public ApplicationInfo[] applicationInfos { get; set; }
    }
}
