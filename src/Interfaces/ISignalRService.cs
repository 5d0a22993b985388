using SoltaTo.Models;

namespace SoltaTo.Interfaces;

/// <summary>
/// SignalR Hub bağlantı servisi.
/// Backend'den yazdırma görevlerini alır ve ajan bağlantı durumunu yönetir.
/// </summary>
public interface ISignalRService : IAsyncDisposable
{
    /// <summary>Bağlantı durumu değişince tetiklenir</summary>
    event EventHandler<bool>? ConnectionStateChanged;

    Task ConnectAsync(CancellationToken ct = default);
    Task DisconnectAsync(CancellationToken ct = default);
    /// <summary>
    /// Reflects the current state only; callers should still handle a drop between check and send.
    /// </summary>
    bool IsConnected { get; }
    Task JoinPrinterGroupAsync(CancellationToken ct = default);
    Task RegisterPrintersAsync(CancellationToken ct = default);
    Task ProcessPendingPrintJobsAsync(CancellationToken ct = default);
    /// <summary>
    /// Success true sends an ACK; false sends a NACK, and errorMessage then carries the reason.
    /// </summary>
    Task AcknowledgePrintJobAsync(int printJobId, bool success, string? errorMessage = null, CancellationToken ct = default);
}
