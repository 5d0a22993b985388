/*
 * Checks that ISecureStorage instances from two separate hosts share stored values, including
 * Turkish characters, through the storage folder Agent sets, and that both a removed key and a
 * missing key read back as null.
 */
using Microsoft.Extensions.DependencyInjection;
using SoltaTo.Interfaces;

namespace SoltaTo.Tests;

public sealed class SecureStorageTests
{
    [Fact]
    public void SavedValue_IsReadByAnotherInstance_UntilRemoved()
    {
        using var first = Agent.CreateHost();
        using var second = Agent.CreateHost();
        var writer = first.Services.GetRequiredService<ISecureStorage>();
        var reader = second.Services.GetRequiredService<ISecureStorage>();

        writer.Save("test_key", "Değer-ğüşiöç");

        Assert.Equal("Değer-ğüşiöç", reader.Load("test_key"));
        reader.Remove("test_key");
        Assert.Null(writer.Load("test_key"));
        Assert.Null(reader.Load("missing_key"));
    }
}
