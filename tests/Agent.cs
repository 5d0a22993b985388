using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SoltaTo.Interfaces;
using SoltaTo.Models;
using SoltaTo.UI;

// The tests share the CUPS queues, the backend stand-in and port 9100.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoltaTo.Tests;

/// <summary>
/// The agent's host as Program builds it, with its secure storage in a folder of the tests' own,
/// and the backend stand-in (http://localhost:5001, started by stubs/run.sh).
/// </summary>
static class Agent
{
    public static readonly HttpClient Backend = new() { BaseAddress = new Uri("http://localhost:5001") };

    /// <summary>
    /// Mono's WinForms marshals every WindowsFormsSynchronizationContext to the thread that first
    /// created a control, so all the tests' forms live on this one thread.
    /// </summary>
    private static readonly BlockingCollection<Action> UiWork = [];

    static Agent()
    {
        var ui = new Thread(() => { foreach (var work in UiWork.GetConsumingEnumerable()) work(); }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();

        // Mono reads ApplicationData, where SecureStorageService keeps its files, from XDG_CONFIG_HOME.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
            Path.Combine(Path.GetTempPath(), "printer-agent-tests-" + Guid.NewGuid().ToString("N")));
    }

    public static void OnUiThread(Action work) => UiWork.Add(work);

    /// <summary>
    /// With credentials stored as an earlier activation leaves them, or with none.
    /// </summary>
    public static IHost CreateHost(bool withCredentials = false)
    {
        var builder = (IHostBuilder)typeof(TrayApplicationContext).Assembly.GetType("SoltaTo.Program")!
            .GetMethod("CreateHostBuilder", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;
        var host = builder.Build();
        var storage = host.Services.GetRequiredService<ISecureStorage>();
        var credentials = new Dictionary<string, string>
        {
            ["telmeren_license_key"] = "TEST-0000-0000-0001",
            ["telmeren_jwt_token"] = "token",
            ["telmeren_store_id"] = "7",
            ["telmeren_store_name"] = "Test Mağaza",
        };
        foreach (var pair in credentials)
        {
            if (withCredentials) storage.Save(pair.Key, pair.Value);
            else storage.Remove(pair.Key);
        }
        return host;
    }

    public static PrintJobDto Job(int id, string printerName) => new()
    {
        PrintJobId = id,
        PrinterName = printerName,
        ProductionPointName = "Mutfak",
        OrderNumber = $"A-{id}",
        TableName = "Bahçe 3",
        CreatedAt = new DateTime(2026, 12, 13, 19, 5, 0),
        Items = [new PrintJobItemDto { ProductName = "Izgara Köfte", Quantity = 2 }],
    };

    public static Task PostJob(PrintJobDto job) => Backend.PostAsJsonAsync("/api/print-jobs", job);

    public static async Task<JsonElement> Ack(int printJobId)
    {
        var acks = await Until(async () =>
        {
            var all = await Backend.GetFromJsonAsync<JsonElement[]>("/api/print-jobs/acks");
            return all!.Where(a => a.GetProperty("printJobId").GetInt32() == printJobId).ToArray();
        }, found => found.Length > 0);
        return acks.Last();
    }

    public static async Task<List<string>> RegisteredPrinters() =>
        (await Backend.GetFromJsonAsync<List<string>>("/api/printers"))!;

    /// <summary>
    /// Asks again until the answer passes, for 30 seconds (or the given limit) at most; returns the last answer.
    /// </summary>
    public static async Task<T> Until<T>(Func<Task<T>> probe, Func<T, bool> done, TimeSpan? limit = null)
    {
        var watch = Stopwatch.StartNew();
        var value = await probe();
        while (!done(value) && watch.Elapsed < (limit ?? TimeSpan.FromSeconds(30)))
        {
            await Task.Delay(200);
            value = await probe();
        }
        return value;
    }

    /// <summary>
    /// Stands in for the thermal printer behind the CUPS queue Mutfak: what one connection to
    /// 127.0.0.1:9100 brings while send runs and after.
    /// </summary>
    public static async Task<byte[]> ReceiveOnMutfak(Func<Task> send)
    {
        var listener = new TcpListener(IPAddress.Loopback, 9100);
        listener.Start();
        try
        {
            var accept = listener.AcceptTcpClientAsync();
            await send();
            Assert.True(await Task.WhenAny(accept, Task.Delay(30000)) == accept, "Mutfak'a bağlantı gelmedi");
            using var client = accept.Result;
            using var received = new MemoryStream();
            await client.GetStream().CopyToAsync(received);
            return received.ToArray();
        }
        finally
        {
            listener.Stop();
        }
    }

    public static void Run(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false })!;
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }
}
