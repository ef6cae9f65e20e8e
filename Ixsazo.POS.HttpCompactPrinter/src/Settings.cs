/*
 * Lists the terminal setting names and declares the handler signatures for report-line and
 * file-sending-progress events.
 */
namespace Ixsazo.POS.HttpCompactPrinter
{

    public enum Settings
    {
        CUTTER,
        PAY_WITH_EFT,
        RECEIPT_LIMIT,
        GRAPHIC_LOGO,
        RECEIPT_BARCODE
    }

    public delegate void OnReportLineHandler(object sender, OnReportLineEventArgs e);
    public delegate void OnFileSendingProgressHandler(object sender, OnFileSendingProgressEventArgs e);
}
