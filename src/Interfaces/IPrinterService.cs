using SoltaTo.Models;

namespace SoltaTo.Interfaces;

/// <summary>
/// Windows yazıcı operasyonları.
/// </summary>
public interface IPrinterService
{
    /// <summary>Makineye yüklü yazıcıların adlarını döndürür</summary>
    List<string> GetInstalledPrinters();

    /// <summary>
    /// Ham bayt dizisini belirtilen yazıcıya gönderir.
    /// </summary>
    PrintResult SendRawData(string printerName, byte[] rawData, int? printJobId = null);

    /// <summary>PrintJobDto'yu ESC/POS'a çevirip doğru yazıcıya gönderir</summary>
    PrintResult PrintJob(PrintJobDto printJob);
}
