/*
 * Extends the common response code and description with an e-document number and sale ID.
 */
namespace Ixsazo.POS.HttpCompactPrinter.data
{
    public class SendDocumentResponse : ExternalResponse
    {
        public string EDocumentNumber { get; set; }

        public string SaleID { get; set; }
    }
}
