/*
 * Startup for a Windows tray agent. Main first writes a small diagnostic file under the user's
 * roaming AppData folder. It then calls StartApplication, which sets up Serilog, checks that
 * appsettings.json beside the executable exists and parses, initialises WinForms, builds a generic
 * host whose container holds every service as a singleton, and runs the message loop on the
 * resolved TrayApplicationContext. Errors are reported through the native MessageBoxW, so they can
 * be shown whether or not WinForms has been initialised. The host lives until
 * Application.ApplicationExit, which disposes it.
 */
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using SoltaTo.Interfaces;
using SoltaTo.Models;
using SoltaTo.Services;
using SoltaTo.UI;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace SoltaTo;

static class Program
{
    /// <summary>
    /// Calling user32 directly lets a dialog appear even when startup fails before any WinForms
    /// setup has run.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    private const uint MB_OK = 0x00000000;
    private const uint MB_ICONERROR = 0x00000010;
    private const uint MB_ICONINFORMATION = 0x00000040;
    [STAThread]
    static void Main()
    {
        // En erken log dosyasına yaz (Serilog başlatılamazsa bile çalışır)
        string? earlyLogPath = null;
        // Every failure here is swallowed. If the path computation itself throws, earlyLogPath
        // stays null and StartApplication falls back to the executable folder.
        try
        {
            // With daily rolling, Serilog inserts the date between "agent-" and ".log", so each
            // day gets its own file.
            earlyLogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SoltaTo", "logs", "agent-.log");
            var logDir = Path.GetDirectoryName(earlyLogPath);
            // Creating the logs folder also creates its SoltaTo parent, which the startup.log
            // write below relies on.
            if (logDir != null && !Directory.Exists(logDir)) Directory.CreateDirectory(logDir);
            
            // WriteAllText replaces the file, so it only ever describes the latest launch.
            File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SoltaTo", "startup.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Uygulama başlatılıyor...\n" +
                $"EXE: {Environment.ProcessPath}\n" +
                $"BaseDir: {AppContext.BaseDirectory}\n" +
                $"OS: {Environment.OSVersion}\n" +
                $"64bit OS: {Environment.Is64BitOperatingSystem}\n" +
                $"64bit Process: {Environment.Is64BitProcess}\n");
        }
        catch { }
        
        // Reached by anything thrown outside StartApplication's own try, such as a failure while
        // building the logger.
        try
        {
            StartApplication(earlyLogPath);
        }
        catch (Exception ex)
        {
            // TAM OLARAK neden başlayamadı?
            // MessageBoxW - WinForms'a ihtiyaç duymaz, inline string interpolation sorun yaratmaz
            string msg = $"Uygulama başlatılamadı!\n\n" +
                         $"Hata: {ex.GetType().Name}\n{ex.Message}\n\n" +
                         $"Inner: {ex.InnerException?.Message ?? "yok"}\n\n" +
                         $"Log: {earlyLogPath ?? "oluşturulamadı"}";
            
            MessageBoxW(IntPtr.Zero, msg, "Telmeren QR Printer Agent - Kritik Hata", MB_ICONERROR);
            
            // Crash log'a da yaz
            try
            {
                // Like startup.log, this is overwritten on each crash. A failure to write is
                // ignored because no other channel is left to report it.
                File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SoltaTo", "crash.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}]\n{ex}\n");
            }
            catch { }
        }
    }

    static void StartApplication(string? logPath)
    {
        // Used only when Main could not compute the AppData path.
        logPath ??= Path.Combine(AppContext.BaseDirectory, "agent-.log");
        
        // Serilog ilk kurulum - Console + File (rolling 30 gün)
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(logPath, 
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 30,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext} | {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1024 * 1024 * 1024)
            .CreateLogger();

        try
        {
            Log.Information("═══════════════════════════════════════════");
            Log.Information("Telmeren QR Printer Agent v1.0 başlatılıyor...");
            Log.Information("EXE: {Path}", Environment.ProcessPath);
            Log.Information("BaseDir: {Dir}", AppContext.BaseDirectory);
            Log.Information("OS: {OS}, 64bit: {Is64}", Environment.OSVersion, Environment.Is64BitProcess);
            
            // appsettings.json kontrolü
            var settingsPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            Log.Information("appsettings.json aranıyor: {Path}", settingsPath);
            
            // Each early return here still passes through the finally, so whatever was logged is
            // flushed before the process ends.
            if (!File.Exists(settingsPath))
            {
                Log.Fatal("appsettings.json bulunamadı: {Path}", settingsPath);
                MessageBoxW(IntPtr.Zero, 
                    "appsettings.json bulunamadı!\n\n" +
                    "Beklenen konum:\n" + settingsPath + "\n\n" +
                    "Lütfen appsettings.json dosyasını EXE ile aynı klasöre kopyalayın.",
                    "Telmeren QR Printer Agent", MB_ICONERROR);
                return;
            }
            
            var settingsContent = File.ReadAllText(settingsPath);
            Log.Information("appsettings.json bulundu ({Length} byte)", settingsContent.Length);
            
            // JSON validasyonu
            try
            {
                // The parsed document is discarded; the call only validates. This matters because
                // the host later loads the file as optional and would otherwise quietly start with
                // default settings.
                JsonDocument.Parse(settingsContent);
                Log.Information("appsettings.json JSON formatı geçerli.");
            }
            catch (JsonException jex)
            {
                Log.Fatal(jex, "appsettings.json geçersiz JSON!");
                MessageBoxW(IntPtr.Zero, 
                    "appsettings.json dosyası geçersiz JSON formatında!\n\n" +
                    "Hata: " + jex.Message + "\n\n" +
                    "Lütfen dosyayı bir JSON validator ile kontrol edin.",
                    "Telmeren QR Printer Agent", MB_ICONERROR);
                return;
            }
            
            // ApplicationConfiguration.Initialize() - WinForms init
            Log.Information("Windows Forms başlatılıyor...");
            // Visual styles must be enabled before the first window handle exists, so this comes
            // before the host resolves any UI type.
            ApplicationConfiguration.Initialize();
            
            // DI Container
            Log.Information("DI Container oluşturuluyor...");
            var host = CreateHostBuilder().Build();
            
            // Tray uygulamasını oluştur (ApplicationContext olarak)
            Log.Information("Tray uygulaması oluşturuluyor...");
            // Resolving the tray context constructs it together with whatever singleton
            // dependencies it takes, so configuration errors in those services surface here.
            var trayApp = host.Services.GetRequiredService<TrayApplicationContext>();
            
            // WinForms uygulama döngüsüne entegre et
            Application.ApplicationExit += (_, _) =>
            {
                Log.Information("Uygulama kapatılıyor...");
                // Disposing the host disposes the singleton services it created.
                host.Dispose();
            };
            
            Log.Information("Uygulama hazır. Sistem tepsisine bakın.");
            
            // WinForms'u ApplicationContext (TrayApplicationContext) ile çalıştır.
            // Bu sayede kapatılan formlar uygulamayı kapatmaz (ExitThread çağrılmaz).
            Application.Run(trayApp);
        }
        catch (Exception ex)
        {
            // Also catches exceptions thrown out of the running message loop, not only startup
            // failures.
            Log.Fatal(ex, "Uygulama kritik hata nedeniyle sonlandırıldı.");
            MessageBoxW(IntPtr.Zero, 
                $"Uygulama başlatılamadı:\n\n{ex.Message}\n\n" +
                $"Log dosyası:\n{logPath}",
                "Telmeren QR Printer Agent - Kritik Hata", MB_ICONERROR);
        }
        finally
        {
            // Runs on every path, including the validation early returns.
            Log.CloseAndFlush();
        }
    }

    private static IHostBuilder CreateHostBuilder()
    {
        // The default builder loads appsettings.json from the content root, which is the current
        // directory. That may differ from the executable folder when the app is launched from
        // elsewhere.
        return Host.CreateDefaultBuilder()
            .UseSerilog()
            .ConfigureAppConfiguration((_, config) =>
            {
                // Re-pointing the base path makes the file beside the executable the one that is
                // read.
                config.SetBasePath(AppContext.BaseDirectory);
                // Marked optional because its existence was already checked. With reloadOnChange,
                // edits to the file reach the configuration while the app runs.
                config.AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);
            })
            .ConfigureServices((context, services) =>
            {
                // Settings
                services.Configure<AppSettings>(context.Configuration.GetSection(AppSettings.SectionName));

                // HttpClient
                services.AddHttpClient("TelmerenApi", (sp, client) =>
                {
                    // Binds the section again each time a handler-backed client is configured, so
                    // it falls back to default settings if the section is missing. The infinite
                    // handler lifetime set below keeps the underlying handler, and its
                    // connections, for the whole process.
                    var api = context.Configuration.GetSection(AppSettings.SectionName).Get<AppSettings>() 
                              ?? new AppSettings();
                    // An ApiBaseUrl that is not an absolute URI makes this constructor throw when
                    // the client is first created.
                    client.BaseAddress = new Uri(api.ApiBaseUrl);
                    client.DefaultRequestHeaders.Add("User-Agent", "SoltaTo/1.0");
                    // Applies to each request as a whole; a request still running after 30 seconds
                    // is cancelled with an exception.
                    client.Timeout = TimeSpan.FromSeconds(30);
                })
                .SetHandlerLifetime(Timeout.InfiniteTimeSpan);

                // Services
                services.AddSingleton<ISecureStorage, SecureStorageService>();
                // Each singleton is created once per host and shared by every consumer, including
                // the tray context.
                services.AddSingleton<IAuthService, AuthService>();
                services.AddSingleton<IEscPosFormatter, EscPosFormatter>();
                services.AddSingleton<IPrinterService, PrinterService>();
                services.AddSingleton<ISignalRService, SignalRService>();

                // UI
                services.AddSingleton<TrayApplicationContext>();
            });
    }
}
