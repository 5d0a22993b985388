using System.Drawing.Printing;
using System.Runtime.InteropServices;
using SoltaTo.Interfaces;
using SoltaTo.Models;
using Microsoft.Extensions.Logging;

namespace SoltaTo.Services;

/// <summary>
/// Windows Spooler API aracılığıyla RAW yazdırma servisi.
/// 
/// Sanal yazıcı (PDF, OneNote, Microsoft Print to PDF) tespiti:
/// Sanal yazıcıların port adı "FILE:" olur; bu yazıcılara RAW gönderim yapılmaz.
/// Bu tür yazıcılar tespit edildiğinde ham ESC/POS verisi
/// C:\Users\{User}\Documents\TelmerenQR_Prints\ klasörüne kaydedilir.
/// </summary>
public sealed class PrinterService : IPrinterService
{
    private readonly ILogger<PrinterService> _logger;
    private readonly IEscPosFormatter _formatter;

    /// <summary>
    /// Mono refills one static table on every read of PrinterSettings.InstalledPrinters, so jobs
    /// handled at once must not read it at the same time.
    /// </summary>
    private static readonly object InstalledPrintersLock = new();

    public PrinterService(ILogger<PrinterService> logger, IEscPosFormatter formatter)
    {
        _logger = logger;
        _formatter = formatter;
    }

    // ============================================================
    // Spooler İşlemleri
    // ============================================================

    /// <inheritdoc />
    public List<string> GetInstalledPrinters()
    {
        var printers = new List<string>();
        try
        {
            printers.AddRange(GetInstalledPrintersRaw());

            _logger.LogInformation(
                "{Count} adet yazıcı bulundu: {Printers}",
                printers.Count, string.Join(", ", printers));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Yazıcı listesi alınırken hata oluştu.");
        }
        return printers;
    }

    /// <inheritdoc />
    public PrintResult PrintJob(PrintJobDto printJob)
    {
        _logger.LogInformation(
            "Yazdırma emri işleniyor. PrintJobId: {Id}, Sipariş: {OrderNo}, Masa: {Table}, Yazıcı: '{Printer}', Kalem: {ItemCount}",
            printJob.PrintJobId,
            printJob.OrderNumber,
            printJob.TableName,
            printJob.PrinterName,
            printJob.Items?.Count ?? 0);

        try
        {
            var rawData = _formatter.Format(printJob);
            // Formatter exceptions are caught below as well, so PrintJob never throws and every
            // failure comes back as PrintResult.Fail.
            return SendRawData(printJob.PrinterName, rawData, printJob.PrintJobId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "PrintJob işlenirken hata. PrintJobId: {Id}", printJob.PrintJobId);
            return PrintResult.Fail($"PrintJob işleme hatası: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public PrintResult SendRawData(string printerName, byte[] rawData, int? printJobId = null)
    {
        _logger.LogInformation(
            "Yazıcıya ham veri gönderiliyor: '{PrinterName}' ({ByteCount} byte)",
            printerName, rawData.Length);

        try
        {
            // The name is matched case-insensitively against the installed list. An unknown name
            // fails before any spooler handle is opened, and the message lists the printers that
            // do exist.
            var installedPrinters = GetInstalledPrintersRaw();
            if (!installedPrinters.Contains(printerName, StringComparer.OrdinalIgnoreCase))
            {
                var mesaj = $"Yazıcı bulunamadı: '{printerName}'. " +
                            $"Mevcut yazıcılar: {string.Join(", ", installedPrinters)}";
                _logger.LogError(mesaj);
                return PrintResult.Fail(mesaj);
            }

            // Yazıcı portunu kontrol et — FILE: portu = sanal yazıcı
            string? portName = PrinterPortHelper.GetPrinterPort(printerName);
            _logger.LogInformation("Yazıcı port bilgisi: '{PrinterName}' → Port: '{Port}'",
                printerName, portName ?? "bilinmiyor");

            // File, prompt and NUL ports are not sent raw. The ESC/POS bytes are written to a .prn
            // file instead.
            if (IsFileBasedPort(portName))
            {
                // Sanal yazıcı: FILE:, PORTPROMPT:, NUL: portları
                // Veri doğrudan dosyaya yazılır — spooler API çağırmıyoruz
                return SaveToFile(printerName, rawData, printJobId);
            }

            // Fiziksel yazıcı: Spooler API üzerinden RAW gönder
            return SendToPhysicalPrinter(printerName, rawData);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Yazdırma hatası: '{PrinterName}'", printerName);
            return PrintResult.Fail($"Yazdırma hatası: {ex.Message}");
        }
    }

    // ============================================================
    // Port / Sanal Yazıcı Tespiti
    // ============================================================

    /// <summary>
    /// Portun dosya tabanlı (sanal) olup olmadığını belirler.
    /// FILE: = PDF, OneNote, Fax çıktısı üreten sanal yazıcılar.
    /// PORTPROMPT: = Kullanıcıdan port isteyen yazıcılar.
    /// NUL: = Çıktı atan yazıcılar.
    /// </summary>
    private static bool IsFileBasedPort(string? portName)
    {
        if (string.IsNullOrWhiteSpace(portName)) return false;

        // Trimming and upper-casing make "file:" and " FILE: " match. Any other port name counts
        // as physical.
        var upper = portName.ToUpperInvariant().Trim();
        return upper.StartsWith("FILE:") || upper == "FILE"
            || upper.StartsWith("PORTPROMPT:") || upper == "PORTPROMPT"
            || upper == "NUL:" || upper == "NUL";
    }

    /// <summary>
    /// Sanal yazıcı için ham veriyi dosyaya kaydeder.
    /// Dosya C:\Users\{User}\Documents\TelmerenQR_Prints\ klasörüne yazılır.
    /// </summary>
    private PrintResult SaveToFile(string printerName, byte[] rawData, int? printJobId)
    {
        try
        {
            // Documents\TelmerenQR_Prints klasörü — kullanıcı erişebilir
            var docsPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "TelmerenQR_Prints");

            Directory.CreateDirectory(docsPath);

            // Names have second resolution, so a random suffix keeps two saves within one second
            // (with the same job id, or none) from writing to the same file.
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var prefix = printJobId.HasValue ? $"PrintJob_{printJobId.Value}" : "Print";
            var fileName = $"{prefix}_{timestamp}_{Guid.NewGuid():N}.prn";
            var filePath = Path.Combine(docsPath, fileName);

            File.WriteAllBytes(filePath, rawData);

            _logger.LogInformation(
                "Sanal yazıcı tespit edildi (FILE: port). Dosya kaydedildi: '{FilePath}' ({ByteCount} byte). Yazıcı: '{PrinterName}'",
                filePath, rawData.Length, printerName);

            return PrintResult.Ok();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Dosyaya kaydetme hatası. Yazıcı: '{PrinterName}'", printerName);
            return PrintResult.Fail($"Dosyaya kaydetme hatası: {ex.Message}");
        }
    }

    /// <summary>
    /// Fiziksel yazıcıya Windows Spooler API üzerinden RAW veri gönderir.
    /// </summary>
    private PrintResult SendToPhysicalPrinter(string printerName, byte[] rawData)
    {
        // The Win32 code read below comes from the most recent winspool call made with
        // SetLastError; the end and close calls are declared without it, so it is the failing
        // call's code.
        if (!RawPrinterHelper.SendBytesToPrinter(printerName, rawData))
        {
            var winErr = Marshal.GetLastWin32Error();
            var mesaj = $"Yazıcıya veri gönderilemedi: '{printerName}' (Win32 hata kodu: {winErr})";
            _logger.LogError(mesaj);
            return PrintResult.Fail(mesaj);
        }

        _logger.LogInformation("Yazdırma başarılı: '{PrinterName}'", printerName);
        return PrintResult.Ok();
    }

    // ============================================================
    // Yardımcı Metodlar
    // ============================================================

    private static List<string> GetInstalledPrintersRaw()
    {
        var list = new List<string>();
        lock (InstalledPrintersLock)
            foreach (string printer in PrinterSettings.InstalledPrinters)
                list.Add(printer);
        return list;
    }

    // ============================================================
    // Win32 Spooler API — RAW Yazdırma + Port Tespiti
    // ============================================================

    /// <summary>
    /// Windows Spooler API üzerinden doğrudan byte dizisi gönderir.
    /// </summary>
    private static class RawPrinterHelper
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DOCINFOW
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string pDocName;
            [MarshalAs(UnmanagedType.LPWStr)] public string? pOutputFile;
            [MarshalAs(UnmanagedType.LPWStr)] public string pDataType;
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string szPrinter, out nint hPrinter, nint pd);

        [DllImport("winspool.drv")]
        private static extern bool ClosePrinter(nint hPrinter);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool StartDocPrinter(nint hPrinter, int level, ref DOCINFOW di);

        [DllImport("winspool.drv")]
        private static extern bool EndDocPrinter(nint hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(nint hPrinter);

        [DllImport("winspool.drv")]
        private static extern bool EndPagePrinter(nint hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(nint hPrinter, nint pBytes, int dwCount, out int dwWritten);

        /// <summary>
        /// Byte dizisini belirtilen fiziksel yazıcıya RAW olarak gönderir.
        /// </summary>
        public static bool SendBytesToPrinter(string printerName, byte[] data)
        {
            // Both start at zero so the finally block releases only what was actually acquired.
            nint hPrinter = IntPtr.Zero;
            nint pBytes = IntPtr.Zero;

            try
            {
                if (!OpenPrinter(printerName, out hPrinter, IntPtr.Zero))
                    return false;

                var di = new DOCINFOW
                {
                    pDocName = "TelmerenQR Print Job",
                    pOutputFile = null,
                    pDataType = "RAW"
                };

                // Level 1 matches DOCINFOW's layout of three string pointers. The "RAW" data type
                // passes bytes to the printer without driver rendering.
                if (!StartDocPrinter(hPrinter, 1, ref di))
                {
                    return false;
                }

                if (!StartPagePrinter(hPrinter))
                {
                    // The document is ended when the page cannot start, so no open job is left
                    // behind.
                    EndDocPrinter(hPrinter);
                    return false;
                }

                // WritePrinter takes a pointer, so the bytes are copied to unmanaged memory. That
                // memory is freed in finally even when a call fails.
                pBytes = Marshal.AllocCoTaskMem(data.Length);
                Marshal.Copy(data, 0, pBytes, data.Length);

                // The written byte count is ignored; success rests only on the return value.
                bool success = WritePrinter(hPrinter, pBytes, data.Length, out _);

                // The page and document are ended whether or not the write succeeded, so the
                // spooler job is always closed.
                EndPagePrinter(hPrinter);
                EndDocPrinter(hPrinter);

                return success;
            }
            finally
            {
                if (pBytes != IntPtr.Zero) Marshal.FreeCoTaskMem(pBytes);
                if (hPrinter != IntPtr.Zero) ClosePrinter(hPrinter);
            }
        }
    }

    /// <summary>
    /// Yazıcının tam port adını Windows Spooler API üzerinden okur.
    /// FILE: = sanal yazıcı (PDF/OneNote)
    /// LPT1: = fiziksel paralel port
    /// USB0XXX = fiziksel USB
    /// </summary>
    private static class PrinterPortHelper
    {
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string pPrinterName, out nint hPrinter, nint pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(nint hPrinter);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetPrinter(nint hPrinter, int level, nint pPrinter, int cbBuf, out int pcbNeeded);

        /// <summary>
        /// Yazıcının tam port adını döndürür (ör: "FILE:", "USB001", "LPT1:").
        /// Okunamıyorsa null döndürür.
        /// </summary>
        public static string? GetPrinterPort(string printerName)
        {
            if (!OpenPrinter(printerName, out nint hPrinter, IntPtr.Zero))
                return null;

            try
            {
                // This first call passes no buffer and only asks for the size needed. Its false
                // result is expected and ignored.
                GetPrinter(hPrinter, 2, IntPtr.Zero, 0, out int needed);
                if (needed <= 0) return null;

                nint buffer = Marshal.AllocHGlobal(needed);
                try
                {
                    if (!GetPrinter(hPrinter, 2, buffer, needed, out int _))
                        return null;

                    int ptrSize = IntPtr.Size;
                    // PRINTER_INFO_2 starts with the pServerName, pPrinterName, pShareName and
                    // pPortName pointers. That puts pPortName at offset 24 in a 64-bit process and
                    // 12 in a 32-bit one.
                    int pPortNameOffset = 3 * ptrSize; // PRINTER_INFO_2.pPortName
                    nint pPortName = Marshal.ReadIntPtr(buffer + pPortNameOffset);

                    if (pPortName == IntPtr.Zero) return null;
                    // The string points inside buffer, so it must be copied out before the buffer
                    // is freed below.
                    return Marshal.PtrToStringUni(pPortName);
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            finally
            {
                ClosePrinter(hPrinter);
            }
        }
    }
}
