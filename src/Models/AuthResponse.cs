namespace SoltaTo.Models;

/// <summary>
/// POST /api/printer-agent/verify yanıtı.
/// Başarılıysa Token, StoreId ve StoreName güvenli depolamaya kaydedilir.
/// </summary>
public sealed class AuthResponse
{
    public bool Success { get; set; }
    /// <summary>
    /// Backend's reason when Success is false; shown on the license form.
    /// </summary>
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// May be null; it is then stored as an empty string, which HasValidToken rejects.
    /// </summary>
    public string? Token { get; set; }
    public int StoreId { get; set; }
    public string StoreName { get; set; } = string.Empty;
}
