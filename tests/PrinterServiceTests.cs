using Microsoft.Extensions.DependencyInjection;
using SoltaTo.Interfaces;
using SoltaTo.UI;

namespace SoltaTo.Tests;

public sealed class PrinterServiceTests
{
    [Fact]
    public async Task JobForThermalPrinter_ArrivesRawAtItsSocket()
    {
        using var host = Agent.CreateHost();
        var job = Agent.Job(101, "Mutfak");
        var expected = host.Services.GetRequiredService<IEscPosFormatter>().Format(job);

        // PrintJob runs inside the send callback, so the listener is already accepting when the
        // printer service connects. The bytes received must equal the formatter's output exactly.
        var received = await Agent.ReceiveOnMutfak(() =>
        {
            var result = host.Services.GetRequiredService<IPrinterService>().PrintJob(job);
            Assert.True(result.Success, result.ErrorMessage);
            return Task.CompletedTask;
        });

        Assert.Equal(expected, received);
    }

    [Fact]
    public void JobForVirtualPrinter_IsSavedAsPrnInDocuments()
    {
        using var host = Agent.CreateHost();
        var job = Agent.Job(102, "PDF");
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "TelmerenQR_Prints");
        // Older .prn files for job 102 are deleted first, so Assert.Single sees only the file from
        // this run.
        foreach (var old in Directory.Exists(folder) ? Directory.GetFiles(folder, "PrintJob_102_*.prn") : []) File.Delete(old);

        var result = host.Services.GetRequiredService<IPrinterService>().PrintJob(job);

        Assert.True(result.Success, result.ErrorMessage);
        var saved = Assert.Single(Directory.GetFiles(folder, "PrintJob_102_*.prn"));
        Assert.Equal(host.Services.GetRequiredService<IEscPosFormatter>().Format(job), File.ReadAllBytes(saved));
        File.Delete(saved);
    }

    [Fact]
    public async Task JobsForUnknownPrinter_FailNamingTheInstalledOnes_EvenAtOnce()
    {
        using var host = Agent.CreateHost();
        var printerService = host.Services.GetRequiredService<IPrinterService>();

        // Jobs arrive on threads of their own, so several can look up the printers at once.
        var results = await Task.WhenAll(Enumerable.Range(0, 8).Select(_ => Task.Run(() => printerService.PrintJob(Agent.Job(103, "Yok")))));

        // Every one of the eight concurrent lookups must give the same full message naming Mutfak
        // and PDF; an empty or partly built printer list would fail the Contains checks.
        Assert.All(results, result =>
        {
            Assert.False(result.Success);
            Assert.StartsWith("Yazıcı bulunamadı: 'Yok'. Mevcut yazıcılar: ", result.ErrorMessage);
            Assert.Contains("Mutfak", result.ErrorMessage);
            Assert.Contains("PDF", result.ErrorMessage);
        });
    }

    /// <summary>
    /// With null, no appsettings.json is written at all; the other case writes JSON that is cut
    /// off.
    /// </summary>
    [Theory]
    [InlineData(null, "appsettings.json bulunamadı!")]
    [InlineData("{ \"AppSettings\": ", "appsettings.json dosyası geçersiz JSON formatında!")]
    public void Start_WithoutValidSettings_EndsWithMessage(string? settings, string message)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        var built = AppContext.BaseDirectory;
        // Only the assemblies and the PrinterAgent.exe files are copied, so the temporary folder
        // never holds the build's own appsettings.json.
        foreach (var file in Directory.GetFiles(built, "*.dll").Concat(Directory.GetFiles(built, "PrinterAgent.exe*")))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        if (settings is not null) File.WriteAllText(Path.Combine(folder, "appsettings.json"), settings);

        var start = new System.Diagnostics.ProcessStartInfo("mono", Path.Combine(folder, "PrinterAgent.exe"))
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
        };
        using var process = System.Diagnostics.Process.Start(start)!;
        // Standard output is drained asynchronously while standard error is read to the end, so
        // neither pipe can fill up and stall the process.
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEnd();
        Assert.True(process.WaitForExit(60000));
        _ = output.Result;

        // The process must exit with code 0 and write its banner and then the message to standard
        // error, with no unhandled exception.
        Assert.Equal(0, process.ExitCode);
        Assert.Contains("[Telmeren QR Printer Agent]\n" + message, errors);
        Assert.DoesNotContain("Unhandled", errors);
        Directory.Delete(folder, true);
    }
}
