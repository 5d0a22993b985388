/*
 * Keeps one SignalR hub connection open to the configured hub URL, authenticated with the auth
 * service's token, and turns print jobs from the hub into local printing with an acknowledgement
 * sent back. ConnectAsync builds a connection, registers handlers and runs a retry loop; after a
 * successful start, JoinPrinterGroupAsync joins with the stored license key, then reports
 * installed printers and drains pending jobs. Jobs pushed through ReceivePrintJob and jobs pulled
 * as pending both go through ProcessSinglePrintJobAsync, which prints and acknowledges. When the
 * current connection closes, the Closed handler discards it and calls ConnectAsync again, whose
 * semaphore keeps connects one at a time.
 */
using SoltaTo.Interfaces;
using SoltaTo.Models;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SoltaTo.Services;

public sealed class SignalRService : ISignalRService, IAsyncDisposable
{
    private readonly IAuthService _authService;
    private readonly IPrinterService _printerService;
    private readonly ILogger<SignalRService> _logger;
    private readonly AppSettings _settings;

    /// <summary>
    /// The current connection, or null before a connect, after a stop or after a close.
    /// ConnectAsync replaces it, and DisconnectAsync and the Closed handler clear it.
    /// </summary>
    private HubConnection? _hubConnection;
    /// <summary>
    /// Cancels the running retry loop and its delays. It is linked to the caller's token, so either
    /// one can stop the loop; DisconnectAsync and DisposeAsync cancel it.
    /// </summary>
    private CancellationTokenSource? _reconnectCts;
    /// <summary>
    /// Held by ConnectAsync for its whole run. DisconnectAsync does not take it, which lets
    /// ConnectAsync call it while holding the lock.
    /// </summary>
    private readonly SemaphoreSlim _connectLock = new(1, 1);
    /// <summary>
    /// Set by DisposeAsync; ReconnectWithBackoffAsync checks it so a close after disposal does not
    /// start a new connection.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Waits between failed start attempts, chosen by attempt count; the last entry repeats once
    /// the list runs out.
    /// </summary>
    private static readonly TimeSpan[] RetryDelays =
    [
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(60),
        TimeSpan.FromSeconds(120)
    ];

    /// <summary>
    /// False when there is no connection as well as when the connection is in any state other than
    /// Connected.
    /// </summary>
    public bool IsConnected => _hubConnection?.State == HubConnectionState.Connected;

    /// <summary>
    /// Raised with true after each successful start and with false after each stop or close;
    /// OnConnectionStateChanged catches and logs exceptions from subscribers.
    /// </summary>
    public event EventHandler<bool>? ConnectionStateChanged;

    public SignalRService(
        IAuthService authService,
        IPrinterService printerService,
        ILogger<SignalRService> logger,
        IOptions<AppSettings> settings)
    {
        _authService = authService;
        _printerService = printerService;
        _logger = logger;
        _settings = settings.Value;
    }

    /// <summary>
    /// Returns without building a connection when no token is stored. Otherwise it replaces any
    /// existing connection and does not return until the retry loop ends by a successful start and
    /// join or by cancellation, holding the lock throughout.
    /// </summary>
    public async Task ConnectAsync(CancellationToken ct = default)
    {
        // Connects run one at a time, so a second call first stops the connection the first one
        // built and no connection or retry loop is left behind.
        await _connectLock.WaitAsync(ct);
        try
        {
            // Eski bağlantı varsa tamamen kapat
            if (_hubConnection is not null)
            {
                await DisconnectAsync(ct);
            }

            // The token is only checked here; the provider below reads it again whenever the
            // client asks for one, so a token stored later is used by later starts.
            var token = _authService.GetCurrentToken();
            if (string.IsNullOrWhiteSpace(token))
            {
                _logger.LogWarning("JWT token bulunamadı. Bağlantı kurulamıyor.");
                return;
            }

            _hubConnection = new HubConnectionBuilder()
                .WithUrl(_settings.HubUrl, options =>
                {
                    options.AccessTokenProvider = () => Task.FromResult(_authService.GetCurrentToken());
                })
                .ConfigureLogging(logging => logging.SetMinimumLevel(LogLevel.Information))
                .Build();

            // Heartbeat ve idle timeout ayarları
            _hubConnection.KeepAliveInterval = TimeSpan.FromSeconds(15);
            // The client pings every 15 seconds and treats the connection as lost if the server
            // sends nothing for 30 seconds, which raises Closed and so the reconnect path.
            _hubConnection.ServerTimeout = TimeSpan.FromSeconds(30);

            // Event handler'ları yapılandır
            RegisterEventHandlers();

            // Bağlantıyı başlat (retry loop ile)
            await StartConnectionWithRetryAsync(ct);
        }
        finally
        {
            _connectLock.Release();
        }
    }

    /// <summary>
    /// Cancels the retry loop first, then stops and disposes the connection. With no connection it
    /// only clears the retry source and raises no event.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        _reconnectCts?.Cancel();
        _reconnectCts?.Dispose();
        _reconnectCts = null;

        if (_hubConnection is not null)
        {
            // The field is cleared before stopping, so the Closed handler sees a connection that
            // was stopped on purpose and does not reconnect.
            var connection = _hubConnection;
            _hubConnection = null;
            try
            {
                // If stopping throws, including when ct is cancelled, DisposeAsync is skipped and
                // the error is only logged.
                await connection.StopAsync(ct);
                await connection.DisposeAsync();
                _logger.LogInformation("SignalR bağlantısı kapatıldı.");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "SignalR bağlantısı kapatılırken hata.");
            }
            finally
            {
                // Listeners are notified even when stop or dispose throws.
                OnConnectionStateChanged(false);
            }
        }
    }

    /// <summary>
    /// Gives the hub one 2-second grace period to be connected, makes sure a license key exists
    /// (reloading credentials once if it is empty), then invokes JoinPrinterGroup; on acceptance it
    /// registers printers and pulls pending jobs. It returns quietly when the hub is still
    /// disconnected or credentials cannot be recovered.
    /// </summary>
    public async Task JoinPrinterGroupAsync(CancellationToken ct = default)
    {
        // Only whether the key and token are present is logged, never their values.
        _logger.LogInformation(
            "JoinPrinterGroupAsync başlatılıyor. HubState: {State}, LicenseKey: {HasKey}, Token: {HasToken}, StoreId: {StoreId}",
            _hubConnection?.State.ToString() ?? "null",
            string.IsNullOrWhiteSpace(_authService.GetStoredLicenseKey()) ? "BOŞ" : "VAR",
            string.IsNullOrWhiteSpace(_authService.GetCurrentToken()) ? "BOŞ" : "VAR",
            _authService.GetStoredStoreId());

        // Bağlantı henüz kurulmamışsa bekle
        if (_hubConnection is null || _hubConnection.State != HubConnectionState.Connected)
        {
            _logger.LogWarning("JoinPrinterGroup: Hub henüz bağlı değil, 2 saniye bekleniyor...");
            // A cancelled delay ends the join without a log entry.
            try { await Task.Delay(2000, ct); } catch { return; }

            if (_hubConnection is null || _hubConnection.State != HubConnectionState.Connected)
            {
                _logger.LogError("JoinPrinterGroup İPTAL: Hub hala bağlı değil.");
                return;
            }
        }

        var licenseKey = _authService.GetStoredLicenseKey();
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            _logger.LogWarning("JoinPrinterGroup: Lisans anahtarı boş! Reload tetikleniyor...");
            var recovered = await _authService.ReloadCredentialsAsync(ct);
            if (!recovered)
            {
                _logger.LogError("JoinPrinterGroup ABORT: Lisans verileri kurtarılamadı.");
                return;
            }
            licenseKey = _authService.GetStoredLicenseKey();
        }

        try
        {
            // Only the first 8 characters of the key are logged; a shorter key, say of 5
            // characters, is logged whole.
            _logger.LogInformation("JoinPrinterGroup Sunucuya Gönderiliyor... (Key: {KeyPrefix}...)", licenseKey[..Math.Min(8, licenseKey.Length)]);

            // InvokeAsync waits for the server's completion, so a rejection by the hub throws here
            // and reaches the catch below.
            await _hubConnection.InvokeAsync("JoinPrinterGroup", licenseKey, ct);

            _logger.LogInformation("★★★ BAŞARILI: Yazıcı grubuna girildi! Mağaza: '{StoreName}' (ID: {StoreId}) ★★★",
                _authService.GetStoredStoreName(), _authService.GetStoredStoreId());

            // Printers are registered before pending jobs are pulled. Both methods catch their own
            // errors, so a failure in them does not schedule the retry below.
            await RegisterPrintersAsync(ct);

            _logger.LogInformation("Kayıp emirler taranıyor...");
            await ProcessPendingPrintJobsAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "JoinPrinterGroup HUB HATASI: Sunucu isteği reddetti veya zaman aşımı oluştu.");

            if (_hubConnection?.State == HubConnectionState.Connected)
            {
                _logger.LogWarning("Hub bağlı ama grup katılımı başarısız. 5 sn sonra otomatik tekrar denenecek...");
                // Fire-and-forget retry of the whole join after 5 seconds, scheduled only while
                // the hub is still connected. Each failed attempt schedules another, so retries
                // continue every 5 seconds until one succeeds, the hub drops or ct is cancelled.
                _ = Task.Delay(5000, ct).ContinueWith(_ => JoinPrinterGroupAsync(ct), TaskContinuationOptions.OnlyOnRanToCompletion);
            }
        }
    }

    /// <summary>
    /// Sends the store id and installed printer names, skipping when the hub is disconnected or the
    /// store id is zero or negative. SendAsync does not wait for the server to handle the message,
    /// so only send failures reach the catch.
    /// </summary>
    public async Task RegisterPrintersAsync(CancellationToken ct = default)
    {
        if (_hubConnection is null || _hubConnection.State != HubConnectionState.Connected)
        {
            _logger.LogWarning("RegisterPrinters: Hub bağlı değil.");
            return;
        }

        var storeId = _authService.GetStoredStoreId();
        if (storeId <= 0)
        {
            _logger.LogWarning("RegisterPrinters başarısız: StoreId={StoreId}", storeId);
            return;
        }

        try
        {
            var printers = _printerService.GetInstalledPrinters();

            await _hubConnection.SendAsync("RegisterPrinters", storeId, printers, ct);
            _logger.LogInformation(
                "Yazıcı listesi sunucuya gönderildi. StoreId: {StoreId}, Yazıcılar ({Count}): [{Printers}]",
                storeId, printers.Count, string.Join(", ", printers));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "RegisterPrinters sırasında hata.");
        }
    }

    /// <summary>
    /// Asks the hub for the store's pending jobs and prints them in list order, awaiting each
    /// before the next. A null or empty reply ends it. ProcessSinglePrintJobAsync handles its own
    /// exceptions, so one failed job does not stop later ones; a cancelled ct makes Task.Run throw,
    /// which the catch logs and which ends the loop.
    /// </summary>
    public async Task ProcessPendingPrintJobsAsync(CancellationToken ct = default)
    {
        if (_hubConnection is null || _hubConnection.State != HubConnectionState.Connected)
        {
            _logger.LogWarning("GetPendingPrintJobs: Hub bağlı değil.");
            return;
        }

        var storeId = _authService.GetStoredStoreId();
        if (storeId <= 0)
        {
            _logger.LogWarning("GetPendingPrintJobs başarısız: StoreId={StoreId}", storeId);
            return;
        }

        try
        {
            _logger.LogInformation("Bekleyen yazdırma emirleri çekiliyor. StoreId: {StoreId}", storeId);

            var printJobs = await _hubConnection.InvokeAsync<List<PrintJobDto>>(
                "GetPendingPrintJobs", storeId, ct);

            if (printJobs is null || printJobs.Count == 0)
            {
                _logger.LogInformation("Bekleyen yazdırma emri yok.");
                return;
            }

            _logger.LogInformation("{Count} adet bekleyen yazdırma emri bulundu.", printJobs.Count);

            foreach (var printJob in printJobs)
            {
                // Task.Run starts the synchronous print on a thread-pool thread.
                await Task.Run(() => ProcessSinglePrintJobAsync(printJob), ct);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetPendingPrintJobs sırasında hata.");
        }
    }

    /// <summary>
    /// Reports a job's outcome to the hub, sending a null error message as an empty string. When
    /// the hub is disconnected the acknowledgement is dropped with a warning, and nothing here
    /// sends it later.
    /// </summary>
    public async Task AcknowledgePrintJobAsync(
        int printJobId,
        bool success,
        string? errorMessage = null,
        CancellationToken ct = default)
    {
        if (_hubConnection is null || _hubConnection.State != HubConnectionState.Connected)
        {
            _logger.LogWarning("AcknowledgePrintJob: Hub bağlı değil. PrintJobId: {Id}", printJobId);
            return;
        }

        try
        {
            await _hubConnection.SendAsync(
                "AcknowledgePrintJob",
                printJobId,
                success,
                errorMessage ?? string.Empty,
                ct);

            // The error part is added only for a non-empty message, so a success logs nothing
            // after the Success value.
            _logger.LogInformation(
                "Yazdırma onayı gönderildi. PrintJobId: {PrintJobId}, Başarılı: {Success}{Error}",
                printJobId,
                success,
                string.IsNullOrEmpty(errorMessage) ? "" : $", Hata: {errorMessage}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "AcknowledgePrintJob hatası. PrintJobId: {PrintJobId}", printJobId);
        }
    }

    // Tek bir yazdırma emrini yazıcıya gönderir ve sonucu sunucuya bildirir
    private async Task ProcessSinglePrintJobAsync(PrintJobDto printJob)
    {
        _logger.LogInformation(
            "Yazdırma emri işleniyor → PrintJobId: {Id}, Sipariş: {OrderNo}, Masa: {Table}, Yazıcı: '{Printer}', Kalem: {ItemCount}",
            printJob.PrintJobId,
            printJob.OrderNumber,
            printJob.TableName,
            printJob.PrinterName,
            printJob.Items?.Count ?? 0);

        try
        {
            // PrintJob runs synchronously; the acknowledgement is sent before the outcome is
            // logged and uses no cancellation token.
            var result = _printerService.PrintJob(printJob);

            // Sonucu sunucuya bildir
            await AcknowledgePrintJobAsync(
                printJob.PrintJobId,
                result.Success,
                result.ErrorMessage);

            if (result.Success)
            {
                _logger.LogInformation(
                    "Yazdırma BAŞARILI. PrintJobId: {Id}, Yazıcı: '{Printer}'",
                    printJob.PrintJobId, printJob.PrinterName);
            }
            else
            {
                _logger.LogError(
                    "Yazdırma BAŞARISIZ. PrintJobId: {Id}, Yazıcı: '{Printer}', Hata: {Error}",
                    printJob.PrintJobId, printJob.PrinterName, result.ErrorMessage);
            }
        }
        catch (Exception ex)
        {
            // A print that throws is acknowledged as failed with the exception message after a
            // fixed prefix.
            _logger.LogError(ex, "PrintJob işlenirken beklenmeyen hata. PrintJobId: {Id}", printJob.PrintJobId);

            try
            {
                await AcknowledgePrintJobAsync(
                    printJob.PrintJobId,
                    false,
                    $"İşleme hatası: {ex.Message}");
            }
            catch
            {
                // Acknowledge hatası ana akışı bozmasın
            }
        }
    }

    // SignalR event handler'larını kaydeder
    // Hub'dan gelen event isimleri:
    //   - ReceivePrintJob(PrintJobDto printJob)
    private void RegisterEventHandlers()
    {
        // The connection is captured in a local so the Closed handler can tell whether it is still
        // the current one.
        if (_hubConnection is null) return;
        var connection = _hubConnection;

        // The callback returns as soon as the work is queued, so the hub's receive loop is not
        // held while printing; jobs arriving close together can print at the same time, in no
        // fixed order.
        _hubConnection.On<PrintJobDto>("ReceivePrintJob", printJob =>
        {
            _logger.LogInformation(
                "══ ReceivePrintJob alındı! PrintJobId: {Id}, Sipariş: {OrderNo}, Yazıcı: '{Printer}' ══",
                printJob.PrintJobId, printJob.OrderNumber, printJob.PrinterName);

            _ = Task.Run(async () =>
            {
                try
                {
                    await ProcessSinglePrintJobAsync(printJob);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "ReceivePrintJob işleme hatası (background). PrintJobId: {Id}", printJob.PrintJobId);
                }
            });
        });

        // Bağlantı kapandığında otomatik reconnect — eski objeyi dispose edip sıfırdan bağla
        _hubConnection.Closed += async (error) =>
        {
            // Only the current connection reconnects; one stopped by DisconnectAsync or replaced
            // by ConnectAsync is no longer current. It is cleared in the same step, so a
            // connection built meanwhile by another ConnectAsync is never disposed or cleared here.
            if (Interlocked.CompareExchange(ref _hubConnection, null, connection) != connection) return;

            _logger.LogWarning(error, "SignalR bağlantısı kapandı. Eski nesne dispose edilip sıfırdan bağlanılacak.");
            OnConnectionStateChanged(false);

            try
            {
                // Closed is raised after the connection has stopped, so only disposal is left; a
                // disposal error is logged and does not prevent the reconnect.
                await connection.DisposeAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Eski HubConnection dispose edilirken hata.");
            }

            // ConnectAsync starts from the beginning with no token: it waits for the lock, reads
            // the current token and retries until a start succeeds or the retry source is
            // cancelled. If no token is stored at that point, it returns and no further reconnect
            // happens.
            await ReconnectWithBackoffAsync();
        };
    }

    // Retry loop ile bağlantı dener — başarılı olana ya da iptal edilene kadar devam
    private async Task StartConnectionWithRetryAsync(CancellationToken ct)
    {
        // The linked source is kept in a field so DisconnectAsync and DisposeAsync can stop this
        // loop, including its delays, from outside.
        _reconnectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var linkedCt = _reconnectCts.Token;
        var retryIndex = 0;

        while (!linkedCt.IsCancellationRequested)
        {
            try
            {
                _logger.LogInformation("DineInHub'a bağlanılıyor: {HubUrl}", _settings.HubUrl);
                await _hubConnection!.StartAsync(linkedCt);
                _logger.LogInformation("SignalR bağlantısı başarılı! 1 saniye bekleniyor...");
                OnConnectionStateChanged(true);

                // Gruba katılmadan önce 1 saniye bekle
                await Task.Delay(1000, linkedCt);
                // The loop ends once the join returns, whether or not the group join succeeded,
                // because JoinPrinterGroupAsync handles its own failures.
                await JoinPrinterGroupAsync(linkedCt);
                break; // Başarılı, loop'tan çık
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Bağlantı denemesi iptal edildi.");
                break;
            }
            catch (Exception ex)
            {
                // The index is clamped to the last entry: retryIndex 0 waits 1 s, 3 waits 10 s,
                // and 9 clamps to index 6 and waits 120 s. The logged attempt number is retryIndex
                // + 1.
                var delay = RetryDelays[Math.Min(retryIndex, RetryDelays.Length - 1)];
                _logger.LogWarning(ex, "SignalR bağlantısı başarısız. {Delay}s sonra tekrar denenecek (#{Attempt}).",
                    delay.TotalSeconds, retryIndex + 1);

                try
                {
                    await Task.Delay(delay, linkedCt);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                retryIndex++;
            }
        }
    }

    // Closed event'ten gelen otomatik reconnect için basit wrapper
    private async Task ReconnectWithBackoffAsync()
    {
        // ConnectAsync itself does not check for disposal; this check is the only place it is
        // tested before reconnecting.
        if (_disposed) return;
        await ConnectAsync();
    }

    /// <summary>
    /// Subscriber exceptions are logged and not rethrown, so a throwing handler cannot break the
    /// stop, close or start paths that raise this event.
    /// </summary>
    private void OnConnectionStateChanged(bool connected)
    {
        try
        {
            ConnectionStateChanged?.Invoke(this, connected);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ConnectionStateChanged event handler hatası.");
        }
    }

    /// <summary>
    /// Marks the instance disposed before stopping, so when the stop raises Closed, the handler
    /// still disposes this connection but returns at ReconnectWithBackoffAsync without
    /// reconnecting. A second call does nothing, and no ConnectionStateChanged is raised from here.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;

        _reconnectCts?.Cancel();
        _reconnectCts?.Dispose();

        if (_hubConnection is not null)
        {
            try
            {
                // Stop and dispose errors are swallowed without logging.
                await _hubConnection.StopAsync();
                await _hubConnection.DisposeAsync();
            }
            catch
            {
                // Dispose sırasında hataları yut
            }
        }
    }
}
