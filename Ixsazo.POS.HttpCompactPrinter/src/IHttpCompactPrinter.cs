/*
 * Declares an HTTP-side printer whose document and connect calls take the POS DeviceInfo and
 * return a success flag with text. It also raises events for report lines and file-sending
 * progress.
 */
using Ixsazo.Common;

namespace Ixsazo.POS.HttpCompactPrinter
{
    /// <summary>
    /// HttpCompactPrinter's public members.
    /// </summary>
    public interface IHttpCompactPrinter
    {
        string FiscalRegisterNo { get; set; }
        bool IsVx675 { get; }

        event OnReportLineHandler OnReportLine;
        event OnFileSendingProgressHandler OnFileSendingProgress;

        (bool, string) PrintJSONDocumentDeptOnly(DeviceInfo sInfo, string jsonStr);
        data.SaleTransaction ConvertToSaleTransaction(JSONDocument jsonDocument, string saleId);
        (bool, string) Connect(DeviceInfo sInfo, string api = "", string requestData = "");
    }
}
