namespace SoltaTo.Models;

/// <summary>
/// Ayarlar dosyasından (appsettings.json → AppSettings bölümü) yüklenen uygulama konfigürasyonu.
/// Tüm backend URL'leri ve yazıcı parametrelerini içerir.
/// Backend URL değiştiğinde sadece appsettings.json güncellenir; kod değiştirilmez.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Must match the JSON section name the settings are bound from; renaming it silently leaves
    /// every property at its default.
    /// </summary>
    public const string SectionName = "AppSettings";

    /// <summary>Backend API ana URL'i. Örn: https://192.168.1.100:5001</summary>
    public string ApiBaseUrl { get; set; } = "https://localhost:5001";

    /// <summary>SignalR Hub URL'i. Örn: https://192.168.1.100:5001/hubs/dinein</summary>
    public string HubUrl { get; set; } = "https://localhost:5001/hubs/dinein";

    /// <summary>Yazıcı listesini sunucuyla senkronize etme aralığı (dakika)</summary>
    public int PrinterScanIntervalMinutes { get; set; } = 5;

    /// <summary>Termal yazıcı satır genişliği (80mm=42, 58mm=32)</summary>
    public int PrinterCharWidth { get; set; } = 42;

    /// <summary>ESC/POS Türkçe karakter tablosu (12 = CP857)</summary>
    public int EscPosCodePage { get; set; } = 12;

    /// <summary>.NET Encoding code page (857 = OEM Turkish)</summary>
    public int EscPosEncodingCodePage { get; set; } = 857;
}
