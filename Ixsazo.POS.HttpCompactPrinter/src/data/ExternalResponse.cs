/*
 * Holds the response code and description shared by the response types; InitDocumentResponse adds
 * saleID.
 */
namespace Ixsazo.POS.HttpCompactPrinter.data
{
    public class ExternalResponse
    {
        public string responseCode { get; set; }

        public string responseDescription { get; set; }
    }

    public class InitDocumentResponse : ExternalResponse
    {
        public string saleID { get; set; }
    }
}
