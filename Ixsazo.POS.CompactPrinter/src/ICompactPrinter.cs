/*
 * Lists the calls a host uses to drive the register: log and register-number settings, pairing,
 * cashier sign-in, receipt header, items, adjustments, voids, subtotal, payments, closing, and X,
 * Z and summary reports. Connect reports pairing as a bool, and GetDailySummary returns JSON on
 * success.
 */
using Ixsazo.Common;

namespace Ixsazo.POS.CompactPrinter.FP300
{
    /// <summary>
    /// CompactPrinter'ın dışarıya açılan çağrıları. Cevaplar "hata|durum|parametre..." metnidir.
    /// </summary>
    public interface ICompactPrinter
    {
        string FiscalRegisterNo { get; set; }
        string LogDirectory { get; set; }
        int LogerLevel { get; set; }
        int PrinterBufferSize { get; }

        void SetCommObject(object comm);
        /// <summary>
        /// Connect must succeed first. Until a comm object is set every request throws, and the
        /// buffer size stays at 2048 until the pairing reply.
        /// </summary>
        bool Connect(object comm, DeviceInfo info);
        string SendTimeOutInformation(string timeout);
        string SignInCashier(int cashierNo, string password);
        string CheckPrinterStatus();
        string PrintDocumentHeader();
        string PrintDocumentHeader(string tcknVkn, decimal amount, int docType);
        string PrintJSONDocumentDeptOnly(string jsonStr);
        string CloseReceipt(bool slipCopy);
        string VoidReceipt();
        string PrintXReport(int reportType);
        string PrintZReport();
        string GetLastDocumentInfo(bool isZ);
        string GetDailySummary();

        string PrintDepartment(int deptId, decimal quantity, decimal amount, string name, int weighable);
        string PrintAdjustment(int adjustmentType, decimal amount, int percentage, string description);
        string Correct();
        string Void(int PLUNo, decimal quantity);
        string VoidDepartment(int deptId, string deptName, decimal quantity);
        string VoidByLineNr(int lineNr);
        string PrintSubtotal(bool isQuery);
        string PrintSubtotal(decimal stoppageAmount);
    }
}
