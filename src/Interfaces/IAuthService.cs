using SoltaTo.Models;

namespace SoltaTo.Interfaces;

/// <summary>
/// Lisans doğrulama ve kimlik bilgisi yönetimi.
/// </summary>
public interface IAuthService
{
    /// <summary>
    /// LicenseKey ile backend'e bağlanır, StoreId ve Token alır.
    /// </summary>
    Task<AuthResponse> VerifyLicenseAsync(string licenseKey, CancellationToken ct = default);

    /// <summary>Kayıtlı Token'ı döndürür</summary>
    string? GetCurrentToken();

    /// <summary>Kayıtlı LicenseKey'i döndürür</summary>
    string? GetStoredLicenseKey();

    /// <summary>Kayıtlı StoreId'yi döndürür</summary>
    int GetStoredStoreId();

    /// <summary>Kayıtlı StoreName'i döndürür</summary>
    string? GetStoredStoreName();

    /// <summary>Kimlik bilgilerini siler (logout)</summary>
    void ClearCredentials();

    /// <summary>Kimlik bilgilerini yeniden yükler</summary>
    Task<bool> ReloadCredentialsAsync(CancellationToken ct = default);

    /// <summary>Kayıtlı Token var mı?</summary>
    bool HasValidToken();
}
