// Stand-in for the restaurant's QR ordering backend, only the part the printer agent talks to:
// - POST /api/printer-agent/verify stands in for the licence server and refuses every key;
// - /hubs/dinein is the printers' SignalR hub (JoinPrinterGroup, RegisterPrinters,
//   GetPendingPrintJobs, AcknowledgePrintJob; it pushes ReceivePrintJob);
// - POST /api/print-jobs hands one print job to the joined agents, or queues it while none is joined;
//   GET /api/print-jobs/acks and GET /api/printers show what the agents reported.
// Start: dotnet run --project stubs/Backend --urls http://localhost:5001
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();
builder.Services.AddSingleton<BackendState>();
var app = builder.Build();

app.MapPost("/api/printer-agent/verify", () =>
{
    Console.WriteLine("verify: lisans reddedildi");
    return Results.Json(new { success = false, message = "Lisans anahtarı geçersiz: bu sunucu lisans doğrulamaz." });
});

app.MapPost("/api/print-jobs", async (JsonElement job, BackendState state, IHubContext<DineInHub> hub) =>
{
    if (state.HasAgents)
    {
        await hub.Clients.Group(DineInHub.PrintersGroup).SendAsync("ReceivePrintJob", job);
        Console.WriteLine($"ReceivePrintJob gönderildi: {job}");
        return Results.Ok(new { sent = true });
    }
    lock (state) state.Pending.Add(job);
    Console.WriteLine($"Ajan yok, iş kuyruğa alındı: {job}");
    return Results.Ok(new { sent = false });
});

app.MapGet("/api/print-jobs/acks", (BackendState state) => { lock (state) return state.Acks.ToList(); });
app.MapGet("/api/printers", (BackendState state) => { lock (state) return state.Printers.ToList(); });

app.MapHub<DineInHub>("/hubs/dinein");
app.Run();

sealed record Ack(int PrintJobId, bool Success, string? ErrorMessage);

sealed class BackendState
{
    public HashSet<string> Agents { get; } = [];
    public List<JsonElement> Pending { get; } = [];
    public List<Ack> Acks { get; } = [];
    public List<string> Printers { get; set; } = [];

    public bool HasAgents { get { lock (this) return Agents.Count > 0; } }
}

sealed class DineInHub(BackendState state) : Hub
{
    public const string PrintersGroup = "printers";

    public async Task JoinPrinterGroup(string licenseKey)
    {
        Console.WriteLine($"JoinPrinterGroup: {Context.ConnectionId}");
        await Groups.AddToGroupAsync(Context.ConnectionId, PrintersGroup);
        lock (state) state.Agents.Add(Context.ConnectionId);
    }

    public void RegisterPrinters(int storeId, List<string> printers)
    {
        Console.WriteLine($"RegisterPrinters: StoreId {storeId}, [{string.Join(", ", printers)}]");
        lock (state) state.Printers = printers;
    }

    public List<JsonElement> GetPendingPrintJobs(int storeId)
    {
        lock (state)
        {
            var jobs = state.Pending.ToList();
            state.Pending.Clear();
            Console.WriteLine($"GetPendingPrintJobs: StoreId {storeId}, {jobs.Count} iş");
            return jobs;
        }
    }

    public void AcknowledgePrintJob(int printJobId, bool success, string errorMessage)
    {
        Console.WriteLine($"AcknowledgePrintJob: {printJobId}, başarılı: {success} {errorMessage}");
        lock (state) state.Acks.Add(new Ack(printJobId, success, errorMessage));
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        lock (state) state.Agents.Remove(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }
}
