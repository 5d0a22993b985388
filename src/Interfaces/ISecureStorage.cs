namespace SoltaTo.Interfaces;

/// <summary>
/// Şifreli anahtar-değer depolama.
/// Token ve lisans anahtarı gibi hassas verileri saklar.
/// </summary>
public interface ISecureStorage
{
    void Save(string key, string value);
    /// <summary>
    /// Returns null when the key is absent, so callers can tell missing values apart.
    /// </summary>
    string? Load(string key);
    void Remove(string key);
    bool Exists(string key);
}
