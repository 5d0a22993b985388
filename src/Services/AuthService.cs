/*
 * Verifies a license key against a remote endpoint and keeps the resulting token, store ID and
 * store name both in secure storage and in in-memory fields. The constructor fills the fields from
 * storage, so a previous successful verification survives a restart without a network call.
 * VerifyLicenseAsync is the only method that writes credentials, and it writes them only after a
 * successful response; ClearCredentials removes them. ReloadCredentialsAsync runs verification
 * again with the stored key. The getters and HasValidToken read the in-memory fields rather than
 * storage, except the license key getter.
 */
using System.Net.Http.Json;
using System.Text.Json;
using SoltaTo.Interfaces;
using SoltaTo.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SoltaTo.Services;

/// <summary>
/// TelmerenQR API ile HTTP tabanlı kimlik doğrulama servisi.
/// POST /api/printer-agent/verify ile lisans doğrulaması yapar.
/// JWT token'ı DPAPI ile şifreli olarak yerel diske kaydeder.
/// Firma ID ve Adı dinamik olarak bu yanıttan (response) çekilir.
/// </summary>
public sealed class AuthService : IAuthService
{
    /// <summary>
    /// Storage keys shared by the save, load and remove calls below; renaming one leaves values
    /// already written under the old name unreachable.
    /// </summary>
    private const string LicenseKeyStorageKey = "telmeren_license_key";
    private const string TokenStorageKey = "telmeren_jwt_token";
    private const string TokenExpiryStorageKey = "telmeren_token_expiry";
    private const string StoreIdStorageKey = "telmeren_store_id";
    private const string StoreNameStorageKey = "telmeren_store_name";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ISecureStorage _secureStorage;
    private readonly ILogger<AuthService> _logger;
    private readonly AppSettings _settings;

    /// <summary>
    /// In-memory copies returned by the getters; they change only in the constructor, after a
    /// successful verification and in ClearCredentials.
    /// </summary>
    private string? _cachedToken;
    private int _cachedStoreId;
    private string? _cachedStoreName;

    public AuthService(
        IHttpClientFactory httpClientFactory,
        ISecureStorage secureStorage,
        ILogger<AuthService> logger,
        IOptions<AppSettings> settings)
    {
        _httpClientFactory = httpClientFactory;
        _secureStorage = secureStorage;
        _logger = logger;
        _settings = settings.Value;

        // Cache token, StoreId ve StoreName from secure storage on startup
        _cachedToken = _secureStorage.Load(TokenStorageKey);
        _cachedStoreName = _secureStorage.Load(StoreNameStorageKey);
        // The store ID is stored as text. A missing or non-numeric value leaves the field at 0:
        // "42" gives 42, while "abc" gives 0, which makes HasValidToken return false.
        var storeIdStr = _secureStorage.Load(StoreIdStorageKey);
        if (storeIdStr is not null && int.TryParse(storeIdStr, out var storeId))
        {
            _cachedStoreId = storeId;
        }
    }

    /// <summary>
    /// Network, HTTP, parse and cancellation failures are all caught and turned into an
    /// AuthResponse with Success false and a message, so callers only need to check Success.
    /// </summary>
    public async Task<AuthResponse> VerifyLicenseAsync(string licenseKey, CancellationToken ct = default)
    {
        try
        {
            _logger.LogInformation("Lisans doğrulama isteği gönderiliyor: {Url}", _settings.ApiBaseUrl);

            var client = _httpClientFactory.CreateClient("TelmerenApi");
            
            var request = new { LicenseKey = licenseKey };
            var response = await client.PostAsJsonAsync(
                "/api/printer-agent/verify",
                request,
                ct);

            // The body is read before the status check so that an error response's text can go
            // into the failure message.
            var rawBody = await response.Content.ReadAsStringAsync(ct);
            _logger.LogInformation("API Ham Yanıt [{StatusCode}]: {BodyLength} byte", (int)response.StatusCode, rawBody.Length);

            if (!response.IsSuccessStatusCode)
            {
                return new AuthResponse
                {
                    Success = false,
                    Message = $"Sunucu hatası: {(int)response.StatusCode} - {rawBody}"
                };
            }

            AuthResponse? result;
            try
            {
                // Case-insensitive matching lets camelCase JSON names such as storeId bind to the
                // PascalCase properties.
                result = JsonSerializer.Deserialize<AuthResponse>(rawBody, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
            }
            catch (JsonException jex)
            {
                _logger.LogError(jex, "API yanıtı JSON parse hatası. Uzunluk: {BodyLength} byte", rawBody.Length);
                return new AuthResponse
                {
                    Success = false,
                    Message = $"Yanıt parse hatası: {jex.Message}"
                };
            }

            // A server rejection is returned as sent, keeping its message, and a literal null body
            // gets a generic failure instead. Nothing is saved on this path, so earlier
            // credentials stay in place.
            if (result is null || !result.Success)
            {
                _logger.LogWarning("Lisans reddedildi: {Message}", result?.Message);
                return result ?? new AuthResponse { Success = false, Message = "Geçersiz yanıt." };
            }

            _logger.LogInformation(
                "Parse -> Success: {Success}, StoreId: {StoreId}, StoreName: '{StoreName}', Token: {TokenLen} byte",
                result.Success, result.StoreId, result.StoreName, result.Token?.Length ?? 0);

            // Storage is written before the cache fields, so if a Save throws, the general catch
            // returns a failure and the cached values stay unchanged. A null token is saved as an
            // empty string, which HasValidToken treats the same as null after a restart.
            _secureStorage.Save(LicenseKeyStorageKey, licenseKey);
            _secureStorage.Save(TokenStorageKey, result.Token ?? string.Empty);
            _secureStorage.Save(StoreIdStorageKey, result.StoreId.ToString());
            _secureStorage.Save(StoreNameStorageKey, result.StoreName);

            _cachedToken = result.Token;
            _cachedStoreId = result.StoreId;
            _cachedStoreName = result.StoreName;

            _logger.LogInformation(
                "Lisans doğrulandı! StoreId: {StoreId}, Mağaza: '{StoreName}'",
                result.StoreId, result.StoreName);

            return result;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Sunucuya bağlanılamadı.");
            return new AuthResponse
            {
                Success = false,
                Message = $"Sunucuya bağlanılamadı: {ex.Message}"
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Lisans doğrulama sırasında beklenmeyen hata.");
            return new AuthResponse
            {
                Success = false,
                Message = $"Beklenmeyen hata: {ex.Message}"
            };
        }
    }

    public string? GetCurrentToken() => _cachedToken;
    /// <summary>
    /// Unlike the other getters, this reads storage on every call, because no license key field is
    /// kept in memory.
    /// </summary>
    public string? GetStoredLicenseKey() => _secureStorage.Load(LicenseKeyStorageKey);

    public int GetStoredStoreId() => _cachedStoreId;
    public string? GetStoredStoreName() => _cachedStoreName;

    /// <summary>
    /// Leaves the object in the same state as a fresh start with empty storage: no token and store
    /// ID 0.
    /// </summary>
    public void ClearCredentials()
    {
        _secureStorage.Remove(LicenseKeyStorageKey);
        _secureStorage.Remove(TokenStorageKey);
        _secureStorage.Remove(TokenExpiryStorageKey);
        _secureStorage.Remove(StoreIdStorageKey);
        _secureStorage.Remove(StoreNameStorageKey);

        _cachedToken = null;
        _cachedStoreId = 0;
        _cachedStoreName = null;

        _logger.LogInformation("Tüm kimlik bilgileri temizlendi.");
    }

    /// <summary>
    /// Checks presence only: the token must be non-blank and the store ID positive, and the token's
    /// content is not examined. After ClearCredentials both checks fail.
    /// </summary>
    public bool HasValidToken()
    {
        if (string.IsNullOrWhiteSpace(_cachedToken))
            return false;

        if (_cachedStoreId <= 0)
            return false;

        return true;
    }

    /// <summary>
    /// Returns false without sending any request when no key is stored. Otherwise the result
    /// follows VerifyLicenseAsync, which on success has already refreshed the cached fields logged
    /// below; on failure the previous credentials are kept.
    /// </summary>
    public async Task<bool> ReloadCredentialsAsync(CancellationToken ct = default)
    {
        var licenseKey = _secureStorage.Load(LicenseKeyStorageKey);
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            _logger.LogWarning("ReloadCredentials: Secure storage'da kayıtlı lisans anahtarı bulunamadı.");
            return false;
        }

        _logger.LogInformation("ReloadCredentials: Kayıtlı lisans anahtarı ile yeniden doğrulama yapılıyor...");
        var result = await VerifyLicenseAsync(licenseKey, ct);
        
        if (result.Success)
        {
            _logger.LogInformation("ReloadCredentials: Kimlik bilgileri başarıyla yeniden yüklendi. StoreId: {StoreId}, Mağaza: '{StoreName}'", _cachedStoreId, _cachedStoreName);
        }
        else
        {
            _logger.LogWarning("ReloadCredentials: Yeniden doğrulama başarısız. Mesaj: {Message}", result.Message);
        }

        return result.Success;
    }
}
