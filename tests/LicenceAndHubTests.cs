/*
 * Exercises licence verification and the SignalR connection against the backend stub at
 * localhost:5001, each test with its own host from Agent.CreateHost. The stub refuses every key,
 * so only the refusal path and the form's empty-key check can be reached. The hub tests connect
 * with stored credentials, push jobs through POST /api/print-jobs, and read back the agent's
 * acknowledgements and registered printers. The tests that connect disconnect in finally, so the
 * next test starts with no joined agent.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Extensions.DependencyInjection;
using SoltaTo.Interfaces;
using SoltaTo.UI;

namespace SoltaTo.Tests;

public sealed class LicenceAndHubTests
{
    [Fact]
    public async Task VerifyLicense_RefusedByBackend_StoresNothing()
    {
        using var host = Agent.CreateHost();
        var auth = host.Services.GetRequiredService<IAuthService>();

        // The stub answers with success false and a fixed message; the refusal must leave neither
        // a key nor a token in storage.
        var result = await auth.VerifyLicenseAsync("ABCD-EFGH-IJKL-MNOP");

        Assert.False(result.Success);
        Assert.Equal("Lisans anahtarı geçersiz: bu sunucu lisans doğrulamaz.", result.Message);
        Assert.Null(auth.GetStoredLicenseKey());
        Assert.False(auth.HasValidToken());
    }

    [Fact]
    public async Task LicenseForm_RejectsEmptyKeyWithoutCallingHandler()
    {
        var called = false;
        var status = new TaskCompletionSource<List<string>>();
        // The form is created and clicked on the shared UI thread. Results come back through the
        // TaskCompletionSource, because an assertion thrown on that thread would not fail the
        // test.
        Agent.OnUiThread(() =>
        {
            // A key made only of spaces counts as empty. The click must show the prompt on a label
            // and must not raise VerifyRequested.
            using var form = new LicenseForm("   ");
            form.VerifyRequested += _ => { called = true; return Task.FromResult(true); };
            form.Show();
            ((Button)form.AcceptButton).PerformClick();
            status.SetResult(form.Controls.OfType<Label>().Select(label => label.Text).ToList());
        });

        Assert.Contains("Lütfen lisans anahtarınızı girin.", await status.Task);
        Assert.False(called);
    }

    [Fact]
    public async Task Connect_WithStoredCredentials_RegistersPrintsAndAcknowledges()
    {
        using var host = Agent.CreateHost(withCredentials: true);
        var signalR = host.Services.GetRequiredService<ISignalRService>();
        var formatter = host.Services.GetRequiredService<IEscPosFormatter>();
        var queued = Agent.Job(201, "Mutfak");
        var live = Agent.Job(202, "Mutfak");
        live.TableName = "Teras 1";
        try
        {
            // Posted while no agent is joined, so the backend queues it until the agent asks.
            var received = await Agent.ReceiveOnMutfak(async () =>
            {
                await Agent.PostJob(queued);
                await signalR.ConnectAsync();
            });

            Assert.True(signalR.IsConnected);
            Assert.Equal(formatter.Format(queued), received);
            Assert.True((await Agent.Ack(201)).GetProperty("success").GetBoolean());
            // Subset rather than Equal, because the machine may have queues other than the three
            // the tests rely on.
            Assert.Subset(new HashSet<string>(await Agent.RegisteredPrinters()), new HashSet<string> { "Mutfak", "Bar", "PDF" });

            Assert.Equal(formatter.Format(live), await Agent.ReceiveOnMutfak(() => Agent.PostJob(live)));
            Assert.True((await Agent.Ack(202)).GetProperty("success").GetBoolean());

            // "Yok" is not an installed printer. The agent must still acknowledge the job, with
            // success false and an error message that names the printer.
            await Agent.PostJob(Agent.Job(203, "Yok"));
            var failed = await Agent.Ack(203);
            Assert.False(failed.GetProperty("success").GetBoolean());
            Assert.StartsWith("Yazıcı bulunamadı: 'Yok'.", failed.GetProperty("errorMessage").GetString());
        }
        finally
        {
            await signalR.DisconnectAsync();
        }

        // A disconnect asked for is not taken for a dropped connection.
        await Task.Delay(3000);
        Assert.False(signalR.IsConnected);
    }

    [Fact]
    public async Task Connect_CalledTwiceAtOnce_EndsWithOneJoinedConnection()
    {
        using var host = Agent.CreateHost(withCredentials: true);
        var signalR = host.Services.GetRequiredService<ISignalRService>();
        try
        {
            // As when a dropped connection reconnects while "Lisans Güncelle" connects again.
            var both = Task.WhenAll(Task.Run(() => signalR.ConnectAsync()), Task.Run(() => signalR.ConnectAsync()));
            // The 30-second bound turns a deadlock between the two calls into a test failure
            // instead of a hang.
            Assert.True(await Task.WhenAny(both, Task.Delay(30000)) == both, "ConnectAsync bitmedi");
            Assert.True(signalR.IsConnected);

            await Agent.ReceiveOnMutfak(() => Agent.PostJob(Agent.Job(211, "Mutfak")));
            await Agent.Ack(211);
            // The two extra seconds give a second joined connection time to print and acknowledge
            // the same job. Exactly one ack for 211 shows that only one connection received it.
            await Task.Delay(2000);
            var acks = await Agent.Backend.GetFromJsonAsync<JsonElement[]>("/api/print-jobs/acks");
            Assert.Single(acks!, a => a.GetProperty("printJobId").GetInt32() == 211);
        }
        finally
        {
            await signalR.DisconnectAsync();
        }
    }

    [Fact]
    public async Task Connect_WithoutToken_DoesNotConnect()
    {
        using var host = Agent.CreateHost();
        var signalR = host.Services.GetRequiredService<ISignalRService>();

        // With no token stored, ConnectAsync must return without connecting; if it threw, the test
        // would fail.
        await signalR.ConnectAsync();

        Assert.False(signalR.IsConnected);
    }
}
