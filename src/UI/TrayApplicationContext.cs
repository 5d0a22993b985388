/*
 * Runs the agent as a system tray icon. Its context menu shows connection state, store details and
 * installed printers, with actions to rescan printers, replace the license and exit. The
 * constructor builds the menu, the icon and a periodic printer-sync timer, subscribes to the
 * connection service's state event, and starts InitializeAsync. InitializeAsync asks for a license
 * through a modal dialog only when the auth service reports no usable token, then connects. Timer
 * ticks, rescans, license changes and state events all update the same menu items in place, and
 * the icon and timer are disposed both on exit and in Dispose.
 */
using System.Drawing;
using System.Windows.Forms;
using SoltaTo.Interfaces;
using SoltaTo.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SoltaTo.UI;

/// <summary>
/// Sistem tepsisi (system tray) ana uygulama bağlamı.
/// Arka planda çalışır, sağ tık menüsü sunar.
/// Lisans doğrulama durumu ve Online/Offline durumu gösterir.
/// </summary>
public sealed class TrayApplicationContext : ApplicationContext
{
    private readonly NotifyIcon _trayIcon;
    private readonly IAuthService _authService;
    private readonly ISignalRService _signalRService;
    private readonly IPrinterService _printerService;
    private readonly ILogger<TrayApplicationContext> _logger;
    private readonly AppSettings _settings;

    // Tray Menu
    private readonly ContextMenuStrip _contextMenu;
    /// <summary>
    /// Kept as fields so RefreshMenuInfo and UpdateConnectionStatus can rewrite their text and
    /// image in place.
    /// </summary>
    private readonly ToolStripMenuItem _connectionStatusItem;
    private readonly ToolStripMenuItem _companyInfoItem;
    private readonly ToolStripMenuItem _printersSubmenu;
    private readonly ToolStripMenuItem _rescanPrintersItem;
    private readonly ToolStripMenuItem _updateLicenseItem;
    private readonly ToolStripMenuItem _exitItem;

    // Yazıcı listesini PrinterScanIntervalMinutes aralığıyla sunucuyla senkronize eder (UI thread'de tetiklenir)
    private readonly System.Windows.Forms.Timer _printerScanTimer;

    /// <summary>
    /// Last state reported by the connection service; only the double-click info dialog reads it.
    /// </summary>
    private bool _isConnected;

    public TrayApplicationContext(
        IAuthService authService,
        ISignalRService signalRService,
        IPrinterService printerService,
        ILogger<TrayApplicationContext> logger,
        IOptions<AppSettings> settings)
    {
        _authService = authService;
        _signalRService = signalRService;
        _printerService = printerService;
        _logger = logger;
        _settings = settings.Value;

        // ── Tray Menu Oluştur ──
        _connectionStatusItem = new ToolStripMenuItem("Bağlantı: Bağlanıyor...")
        {
            Enabled = false,
            Image = CreateStatusIcon(Color.Orange)
        };

        _companyInfoItem = new ToolStripMenuItem("Mağaza: -")
        {
            Enabled = false
        };

        _printersSubmenu = new ToolStripMenuItem("Yazıcılar (yükleniyor...)")
        {
            Enabled = false
        };

        _rescanPrintersItem = new ToolStripMenuItem("Yazıcıları Yeniden Tara", null, OnRescanPrinters);
        _updateLicenseItem = new ToolStripMenuItem("Lisans Güncelle", null, OnUpdateLicense);
        _exitItem = new ToolStripMenuItem("Çıkış", null, OnExit);

        _contextMenu = new ContextMenuStrip();
        _contextMenu.Items.Add(_connectionStatusItem);
        _contextMenu.Items.Add(_companyInfoItem);
        _contextMenu.Items.Add(_printersSubmenu);
        _contextMenu.Items.Add(new ToolStripSeparator());
        _contextMenu.Items.Add(_rescanPrintersItem);
        _contextMenu.Items.Add(_updateLicenseItem);
        _contextMenu.Items.Add(new ToolStripSeparator());
        _contextMenu.Items.Add(_exitItem);

        // Menü açılınca bilgileri yenile
        _contextMenu.Opening += (_, _) => RefreshMenuInfo();

        // ── Tray Icon Oluştur ──
        _trayIcon = new NotifyIcon
        {
            Icon = CreateAppIcon(),
            Text = "Telmeren QR Printer Agent",
            ContextMenuStrip = _contextMenu,
            Visible = true
        };

        _trayIcon.DoubleClick += (_, _) => ShowConnectionInfo();

        // Converts minutes to milliseconds, so 5 gives 300000. A setting of 0 gives an interval
        // the Windows Forms timer's setter rejects with an exception. The first sync happens one
        // interval after startup, not immediately.
        _printerScanTimer = new System.Windows.Forms.Timer { Interval = _settings.PrinterScanIntervalMinutes * 60_000 };
        _printerScanTimer.Tick += OnPrinterScanTimerTick;
        _printerScanTimer.Start();

        // SignalR durum değişikliği
        _signalRService.ConnectionStateChanged += OnConnectionStateChanged;

        // Uygulama başlangıcı
        ShowBalloonTip("Telmeren QR Printer Agent", "Uygulama başlatıldı. Lisans doğrulanıyor...", ToolTipIcon.Info);

        // Arka planda token kontrolü + bağlantı
        _ = InitializeAsync().ContinueWith(t =>
        {
            // Runs on the synchronization context captured in the constructor, so the MessageBox
            // appears on the UI thread. InitializeAsync's own catch covers only ConnectAsync, so
            // failures from the license step surface here.
            if (t.Exception is not null)
            {
                // Task failures arrive wrapped in an AggregateException; the inner exception
                // carries the real message.
                var ex = t.Exception.InnerException ?? t.Exception;
                _logger.LogError(ex, "Başlatma sırasında yakalanmamış hata.");
                MessageBox.Show(
                    $"Başlatma hatası:\n\n{ex.Message}",
                    "Telmeren QR Printer Agent - Hata",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Başlangıç akışı:
    /// 1) Token geçerli mi? → Evet: direkt bağlan
    /// 2) Hayır → Lisans formu aç → Kullanıcı anahtarı girsin
    /// 3) Doğrulama başarılı → Token al + bağlan
    /// </summary>
    private async Task InitializeAsync()
    {
        // ADIM 1: Token kontrol
        if (!_authService.HasValidToken())
        {
            _logger.LogInformation("Geçerli token bulunamadı. Lisans formu gösterilecek.");

            var existingKey = _authService.GetStoredLicenseKey();
            // InitializeAsync reaches this point synchronously from the constructor, so the modal
            // dialog blocks construction until it closes. Any stored key is passed to the form.
            var success = ShowLicenseForm(existingKey);

            if (!success)
            {
                _logger.LogWarning("Lisans doğrulaması iptal edildi. Uygulama kapatılıyor.");
                // Cancelling the dialog ends the process rather than running without credentials.
                ExitApplication();
                return;
            }
        }

        // ADIM 2: Bağlan
        RefreshMenuInfo();
        // Reached with either an existing token or one just saved through the dialog; the menu
        // refresh just before this shows the store that token belongs to.
        _logger.LogInformation("DineInHub bağlantısı kuruluyor...");
        UpdateConnectionStatus("Bağlanıyor...", Color.Orange);

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, so the catch block touches the tray
            // icon from that thread. A failed connect is reported but not rethrown, and the tray
            // keeps running.
            await _signalRService.ConnectAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SignalR bağlantı hatası.");
            ShowBalloonTip("Bağlantı Hatası", $"Sunucuya bağlanılamadı: {ex.Message}\nYeniden denenecek...", ToolTipIcon.Warning);
        }
    }

    /// <summary>
    /// Tray menüsündeki bilgileri güncelle (firma adı, yazıcılar).
    /// </summary>
    private void RefreshMenuInfo()
    {
        try
        {
            // Mağaza bilgisi
            var storeId = _authService.GetStoredStoreId();
            var storeName = _authService.GetStoredStoreName();
            // ID 7 with name Cafe gives "Mağaza: Cafe (ID: 7)"; an ID of 0 or less shows the
            // undefined text whatever the name is.
            _companyInfoItem.Text = storeId > 0
                ? $"Mağaza: {storeName} (ID: {storeId})"
                : "Mağaza: Tanımlanmadı";

            // Yazıcılar
            var printers = _printerService.GetInstalledPrinters();
            // Items are cleared before re-adding because this runs on every menu open, timer tick
            // and rescan; without the clear, the list would grow each time.
            _printersSubmenu.DropDownItems.Clear();

            // The submenu is disabled whenever a scan finds no printers.
            if (printers.Count == 0)
            {
                _printersSubmenu.Text = "Yazıcılar (bulunamadı)";
                _printersSubmenu.Enabled = false;
            }
            else
            {
                _printersSubmenu.Text = $"Yazıcılar ({printers.Count} adet)";
                _printersSubmenu.Enabled = true;

                foreach (var printer in printers)
                {
                    // Each printer is a disabled, display-only entry, while the submenu itself
                    // stays enabled so the list can be opened.
                    _printersSubmenu.DropDownItems.Add(new ToolStripMenuItem(printer)
                    {
                        Enabled = false
                    });
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so a failing printer query neither stops the menu
            // from opening nor stops the timer handler before registration.
            _logger.LogWarning(ex, "Menü bilgileri güncellenirken hata.");
        }
    }

    /// <summary>
    /// Lisans doğrulama formunu göster.
    /// </summary>
    private bool ShowLicenseForm(string? existingKey = null)
    {
        // The form is disposed when this method returns, after the dialog has closed.
        using var form = new LicenseForm(existingKey);

        // Doğrulama event'ini bağla
        form.VerifyRequested += async (licenseKey) =>
        {
            // The auth service turns every failure into a result, so this handler only sees
            // Success and Message. A true result means VerifyLicenseAsync has already saved the
            // new credentials.
            var result = await _authService.VerifyLicenseAsync(licenseKey);

            if (!result.Success)
            {
                form.SetStatus(result.Message, Color.OrangeRed);
            }

            return result.Success;
        };

        // Only DialogResult.OK counts as success; closing the dialog any other way returns false.
        return form.ShowDialog() == DialogResult.OK;
    }

    /// <summary>
    /// SignalR bağlantı durumu değiştiğinde tray icon ve menüyü güncelle.
    /// </summary>
    private void OnConnectionStateChanged(object? sender, bool connected)
    {
        // Stored before the UI update, so the info dialog reflects the new state even if that
        // update fails.
        _isConnected = connected;

        try
        {
            // UI thread'de güncelle
            var parentStrip = _connectionStatusItem.GetCurrentParent();
            // The event can arrive off the UI thread, and the strip's Invoke marshals the update
            // back to it. When the item has no parent strip, the update runs directly on the
            // calling thread.
            if (parentStrip is not null && parentStrip.InvokeRequired)
            {
                parentStrip.Invoke(() =>
                    UpdateConnectionStatus(
                        connected ? "Bağlı" : "Bağlantı Kesildi",
                        connected ? Color.Green : Color.Red));
            }
            else
            {
                UpdateConnectionStatus(
                    connected ? "Bağlı" : "Bağlantı Kesildi",
                    connected ? Color.Green : Color.Red);
            }
        }
        catch
        {
            // Dispose sırasında InvokeRequired hata verebilir, sessizce devam et
        }

        var message = connected
            ? "DineInHub'a bağlı - Yazıcı grubu aktif"
            : "Bağlantı kesildi - yeniden bağlanılıyor...";

        // Shown on every change and outside the try, so it still appears when the menu update was
        // skipped.
        ShowBalloonTip("Bağlantı Durumu", message, connected ? ToolTipIcon.Info : ToolTipIcon.Warning);
    }

    /// <summary>
    /// Tray menüsündeki bağlantı durumunu güncelle (icon rengi + yazı).
    /// </summary>
    private void UpdateConnectionStatus(string statusText, Color color)
    {
        _connectionStatusItem.Text = $"Bağlantı: {statusText}";
        // A new bitmap is created on each status change; the previous one is disposed after it.
        var previous = _connectionStatusItem.Image;
        _connectionStatusItem.Image = CreateStatusIcon(color);
        previous?.Dispose();
    }

    /// <summary>
    /// An async void handler has no caller to receive its exceptions, so everything is caught here
    /// and shown as an error balloon.
    /// </summary>
    private async void OnRescanPrinters(object? sender, EventArgs e)
    {
        try
        {
            _logger.LogInformation("Yazıcılar yeniden taranıyor...");
            RefreshMenuInfo();

            var printers = _printerService.GetInstalledPrinters();

            // Printers are sent to the server only while connected; otherwise the scan result is
            // only shown locally, with a warning icon.
            if (_signalRService.IsConnected)
            {
                await _signalRService.RegisterPrintersAsync().ConfigureAwait(true);
                ShowBalloonTip(
                    "Yazıcı Tarama",
                    $"{printers.Count} yazıcı bulundu ve sunucuya gönderildi:\n{string.Join("\n", printers)}",
                    ToolTipIcon.Info);
            }
            else
            {
                ShowBalloonTip(
                    "Yazıcı Tarama",
                    $"{printers.Count} yazıcı bulundu (sunucu bağlantısı yok):\n{string.Join("\n", printers)}",
                    ToolTipIcon.Warning);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Yazıcı tarama hatası.");
            ShowBalloonTip("Hata", $"Yazıcı tarama hatası: {ex.Message}", ToolTipIcon.Error);
        }
    }

    /// <summary>
    /// Windows Forms timer ticks arrive on the UI thread, so RefreshMenuInfo can update the menu
    /// directly.
    /// </summary>
    private async void OnPrinterScanTimerTick(object? sender, EventArgs e)
    {
        // Periyodik senkronizasyon: balon gösterilmez, hata loglanır ve sonraki tetiklemede tekrar denenir.
        try
        {
            RefreshMenuInfo();
            if (_signalRService.IsConnected)
                await _signalRService.RegisterPrintersAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Periyodik yazıcı senkronizasyonu hatası.");
        }
    }

    private async void OnUpdateLicense(object? sender, EventArgs e)
    {
        try
        {
            // The order is disconnect, clear, then ask for a key. If the dialog is cancelled, the
            // agent stays disconnected with no credentials, and HasValidToken returns false until
            // a license is entered.
            await _signalRService.DisconnectAsync().ConfigureAwait(true);
            _authService.ClearCredentials();

            // No key is passed, because ClearCredentials has just removed the stored one.
            var success = ShowLicenseForm();
            if (success)
            {
                RefreshMenuInfo();
                await _signalRService.ConnectAsync().ConfigureAwait(true);
            }
            else
            {
                ShowBalloonTip("Lisans", "Lisans güncelleme iptal edildi.", ToolTipIcon.Warning);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Lisans güncelleme hatası.");
            ShowBalloonTip("Hata", $"Lisans güncelleme hatası: {ex.Message}", ToolTipIcon.Error);
        }
    }

    private async void OnExit(object? sender, EventArgs e)
    {
        _logger.LogInformation("Uygulama kapatılıyor...");
        try
        {
            // A failed disconnect is only logged; the application exits either way.
            await _signalRService.DisconnectAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Kapatma sırasında SignalR bağlantı kesme hatası.");
        }
        ExitApplication();
    }

    private void ExitApplication()
    {
        // Also reached from InitializeAsync when the startup license dialog is cancelled. Hiding
        // the icon before disposing it removes it from the notification area.
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        _printerScanTimer.Dispose();
        Application.Exit();
    }

    private void ShowConnectionInfo()
    {
        // Uses the last state reported through _isConnected rather than asking the connection
        // service.
        var statusText = _isConnected ? "Bağlı" : "Bağlı Değil";
        var storeId = _authService.GetStoredStoreId();
        var storeName = _authService.GetStoredStoreName();
        var printers = _printerService.GetInstalledPrinters();

        // The token line shows Var for any non-null token, including an empty one. Printers are
        // numbered from 1, as in "  1. name".
        MessageBox.Show(
            $"═══ BAĞLANTI ═══\n" +
            $"Durum: {statusText}\n" +
            $"Hub: {_settings.HubUrl}\n\n" +
            $"═══ LİSANS ═══\n" +
            $"Mağaza: {(storeId > 0 ? $"{storeName} (ID: {storeId})" : "Tanımlanmadı")}\n" +
            $"JWT Token: {(_authService.GetCurrentToken() is not null ? "Var" : "Yok")}\n\n" +
            $"═══ YAZICILAR ({printers.Count}) ═══\n" +
            (printers.Count > 0
                ? string.Join("\n", printers.Select((p, i) => $"  {i + 1}. {p}"))
                : "  Yazıcı bulunamadı"),
            "Telmeren QR Printer Agent - Detaylı Durum",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    private void ShowBalloonTip(string title, string text, ToolTipIcon icon)
    {
        try
        {
            // 3000 is the balloon timeout in milliseconds.
            _trayIcon.ShowBalloonTip(3000, title, text, icon);
        }
        catch
        {
            // Tray icon dispose edilmiş olabilir. Sessizce devam et.
        }
    }

    /// <summary>
    /// Uses favicon.ico from the application directory at 32x32 when it exists; otherwise it draws
    /// a 32x32 blue square with a white letter.
    /// </summary>
    private static Icon CreateAppIcon()
    {
        var icoPath = System.IO.Path.Combine(AppContext.BaseDirectory, "favicon.ico");
        if (System.IO.File.Exists(icoPath))
            return new Icon(icoPath, 32, 32);

        var bmp = new Bitmap(32, 32);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.FromArgb(13, 110, 253));

        using var brush = new SolidBrush(Color.White);
        using var font = new Font("Segoe UI", 14, FontStyle.Bold);
        g.DrawString("E", font, brush, 6, 3);

        return Icon.FromHandle(bmp.GetHicon());
    }

    /// <summary>
    /// Draws a 12x12 circle at offset 2, leaving a 2-pixel margin in the 16x16 bitmap. The caller
    /// owns the returned bitmap, and UpdateConnectionStatus disposes each one it replaces.
    /// </summary>
    private static Image CreateStatusIcon(Color color)
    {
        var bmp = new Bitmap(16, 16);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var brush = new SolidBrush(color);
        g.FillEllipse(brush, 2, 2, 12, 12);
        return bmp;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Unsubscribing stops the connection service from calling into this context after
            // disposal.
            _signalRService.ConnectionStateChanged -= OnConnectionStateChanged;
            _trayIcon.Dispose();
            _printerScanTimer.Dispose();
        }
        base.Dispose(disposing);
    }
}
