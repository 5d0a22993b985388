using System.Security.Cryptography;
using System.Text;
using SoltaTo.Interfaces;
using Microsoft.Extensions.Logging;

namespace SoltaTo.Services;

/// <summary>
/// Windows DPAPI (Data Protection API) kullanarak hassas verileri güvenli şekilde saklar.
/// Veriler yalnızca aynı makine + aynı kullanıcı hesabı kombinasyonuyla çözülür.
/// Dosyalar %AppData%\SoltaTo\ klasöründe saklanır.
/// </summary>
public sealed class SecureStorageService : ISecureStorage
{
    private readonly ILogger<SecureStorageService> _logger;
    private readonly string _storagePath;

    public SecureStorageService(ILogger<SecureStorageService> logger)
    {
        _logger = logger;

        // %AppData%\SoltaTo\ — kullanıcıya özel, makineye bağlı
        _storagePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SoltaTo");

        if (!Directory.Exists(_storagePath))
        {
            Directory.CreateDirectory(_storagePath);
            _logger.LogDebug("Depolama klasörü oluşturuldu: {Path}", _storagePath);
        }
    }

    /// <inheritdoc />
    public void Save(string key, string value)
    {
        try
        {
            // Windows DPAPI ile şifrele — LocalMachine değil CurrentUser: yalnızca bu kullanıcı çözebilir
            var bytes = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(value),
                optionalEntropy: null,
                DataProtectionScope.CurrentUser);

            File.WriteAllBytes(GetFilePath(key), bytes);
            _logger.LogDebug("Anahtar başarıyla kaydedildi: {Key}", key);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Anahtar kaydedilirken hata oluştu: {Key}", key);
            // Save rethrows, while Load and Remove swallow errors. A null from Load can mean
            // missing or unreadable.
            throw;
        }
    }

    /// <inheritdoc />
    public string? Load(string key)
    {
        try
        {
            var path = GetFilePath(key);
            if (!File.Exists(path))
            {
                _logger.LogDebug("Anahtar bulunamadı: {Key}", key);
                return null;
            }

            var encryptedData = File.ReadAllBytes(path);
            // This throws for data protected by another user or corrupted data. The catch below
            // turns that into null.
            var decrypted = ProtectedData.Unprotect(
                encryptedData,
                optionalEntropy: null,
                DataProtectionScope.CurrentUser);

            // The UTF-8 decoding mirrors the encoding in Save, so any string survives a round
            // trip.
            return Encoding.UTF8.GetString(decrypted);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Anahtar okunurken hata oluştu: {Key}", key);
            return null;
        }
    }

    /// <inheritdoc />
    public void Remove(string key)
    {
        try
        {
            var path = GetFilePath(key);
            if (File.Exists(path))
            {
                File.Delete(path);
                _logger.LogDebug("Anahtar silindi: {Key}", key);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Anahtar silinirken hata oluştu: {Key}", key);
        }
    }

    /// <inheritdoc />
    public bool Exists(string key) => File.Exists(GetFilePath(key));

    /// <summary>
    /// Anahtarı dosya adına uyumlu biçime çevirir.
    /// Geçersiz karakterleri SHA256 hash ile temizler.
    /// </summary>
    private string GetFilePath(string key)
    {
        // Anahtar adındaki geçersiz dosya karakterlerini önlemek için SHA256 hash kullanıyoruz
        var keyHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).Substring(0, 16);
        return Path.Combine(_storagePath, keyHash + ".dat");
    }
}
