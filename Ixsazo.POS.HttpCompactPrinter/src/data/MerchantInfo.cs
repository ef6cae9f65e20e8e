/*
 * Holds merchant text as an array of strings, one per line.
 */
namespace Ixsazo.POS.HttpCompactPrinter.data
{
    public class MerchantInfo
    {
        public string[] lines { get; set; }
    }
}
