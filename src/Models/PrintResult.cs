namespace SoltaTo.Models;

/// <summary>
/// Yazdırma işleminin sonucu.
/// ACK (başarı) veya NACK (hata + açıklama) olarak backend'e gönderilir.
/// </summary>
public sealed class PrintResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Each call returns a new instance, so callers may change one result without affecting others.
    /// </summary>
    public static PrintResult Ok() => new() { Success = true };
    public static PrintResult Fail(string error) => new() { Success = false, ErrorMessage = error };
}
