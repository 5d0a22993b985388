/*
 * Runs the tray application the way the agent runs it, on the shared UI thread and with stored
 * credentials, and checks its menu, status dialog, printer rescans, periodic printer sync, licence
 * update and exit. RunningTray starts the host and Application.Run. It gives the test thread
 * blocking reads through the UI SynchronizationContext and non-blocking posts for clicks that may
 * open modal dialogs. Private members such as _trayIcon, NotifyIcon.OnDoubleClick and msgbox_text
 * are reached by reflection. Tests that change CUPS queues with lpadmin restore them in finally.
 */
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using SoltaTo.Interfaces;
using SoltaTo.Models;
using SoltaTo.UI;

namespace SoltaTo.Tests;

public sealed class TrayTests
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>
    /// The tray as Program runs it, with credentials stored: created by the host on the tests' UI
    /// thread, which runs the WinForms message loop until the application exits, then disposes the
    /// host. The test reaches the controls through that thread.
    /// </summary>
    private sealed class RunningTray : IDisposable
    {
        /// <summary>
        /// Set only after Application.Run has returned and the host has been disposed, so Dispose
        /// and Ended wait for a full shutdown.
        /// </summary>
        private readonly ManualResetEventSlim _ended = new();
        private SynchronizationContext _ui = null!;
        private NotifyIcon _icon = null!;

        public IHost Host { get; private set; } = null!;
        public List<bool> States { get; } = [];

        /// <summary>
        /// A given interval overwrites the bound AppSettings value before the tray context is
        /// resolved from the host.
        /// </summary>
        public RunningTray(int? printerScanIntervalMinutes = null)
        {
            var ready = new ManualResetEventSlim();
            Agent.OnUiThread(() =>
            {
                Host = Agent.CreateHost(withCredentials: true);
                if (printerScanIntervalMinutes is int minutes)
                    Host.Services.GetRequiredService<IOptions<AppSettings>>().Value.PrinterScanIntervalMinutes = minutes;
                // The handler is attached before the tray is resolved, so States records
                // connection changes from the start, including the first connect.
                Host.Services.GetRequiredService<ISignalRService>().ConnectionStateChanged +=
                    (_, connected) => { lock (States) States.Add(connected); };
                var tray = Host.Services.GetRequiredService<TrayApplicationContext>();
                _icon = (NotifyIcon)typeof(TrayApplicationContext).GetField("_trayIcon", Private)!.GetValue(tray)!;
                _ui = SynchronizationContext.Current!;
                // ready is set before Application.Run because Run blocks this thread until the
                // application exits.
                ready.Set();
                Application.Run(tray);
                Host.Dispose();
                _ended.Set();
            });
            Assert.True(ready.Wait(TimeSpan.FromSeconds(30)), "Tepsi başlamadı");
        }

        /// <summary>
        /// Send blocks until read has run on the UI thread, so controls are touched only there and
        /// the value is set once Send returns.
        /// </summary>
        public T Ui<T>(Func<T> read)
        {
            T value = default!;
            _ui.Send(_ => value = read(), null);
            return value;
        }

        /// <summary>
        /// Without waiting, since the action may open a modal dialog.
        /// </summary>
        public void Post(Action action) => _ui.Post(_ => action(), null);

        public ToolStripMenuItem Item(string textStart) => Ui(() =>
            _icon.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(item => item.Text.StartsWith(textStart)));

        /// <summary>
        /// The item is looked up with a blocking read but clicked through Post, because some clicks
        /// open a modal form that would keep Send from returning.
        /// </summary>
        public void Click(string textStart)
        {
            var item = Item(textStart);
            Post(item.PerformClick);
        }

        /// <summary>
        /// NotifyIcon offers no public way to raise a double-click, so its non-public OnDoubleClick
        /// is invoked by reflection.
        /// </summary>
        public void DoubleClickIcon() =>
            Post(() => typeof(NotifyIcon).GetMethod("OnDoubleClick", Private)!.Invoke(_icon, [EventArgs.Empty]));

        public Task<string> WaitForText(string textStart, string expected) =>
            Agent.Until(() => Task.FromResult(Ui(() => Item(textStart).Text)), text => text == expected);

        public Task<T?> WaitForForm<T>(Func<T, bool>? match = null) where T : Form =>
            Agent.Until(() => Task.FromResult(Ui(() => Application.OpenForms.OfType<T>().FirstOrDefault(match ?? (_ => true)))),
                form => form is not null);

        public bool Ended(TimeSpan timeout) => _ended.Wait(timeout);

        /// <summary>
        /// If the test has not exited the app itself, clicking Çıkış ends the message loop. The
        /// wait lets the host finish disposing before the next test creates a new one.
        /// </summary>
        public void Dispose()
        {
            if (!_ended.IsSet) Click("Çıkış");
            _ended.Wait(TimeSpan.FromSeconds(30));
        }
    }

    [Fact]
    public async Task Menu_ShowsConnectionStoreAndPrinters()
    {
        using var tray = new RunningTray();

        // The connection line is polled because connecting finishes some time after the tray
        // starts. Once it reads Bağlı, the store line shows the stored name and id.
        Assert.Equal("Bağlantı: Bağlı", await tray.WaitForText("Bağlantı:", "Bağlantı: Bağlı"));
        Assert.Equal("Mağaza: Test Mağaza (ID: 7)", tray.Item("Mağaza:").Text);
        var printers = tray.Item("Yazıcılar (");
        Assert.True(tray.Ui(() => printers.Enabled));
        Assert.Subset(new HashSet<string>(tray.Ui(() => printers.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text).ToList())),
            new HashSet<string> { "Mutfak", "Bar", "PDF" });
    }

    [Fact]
    public async Task DoubleClick_ShowsStatus()
    {
        using var tray = new RunningTray();
        await tray.WaitForText("Bağlantı:", "Bağlantı: Bağlı");

        tray.DoubleClickIcon();
        var dialog = (await tray.WaitForForm<Form>(form => form.Text.EndsWith("Detaylı Durum")))!;
        // The text is read from the dialog's private msgbox_text field. The dialog is closed
        // before the asserts, so a failing check does not leave a modal form open on the shared UI
        // thread.
        var text = tray.Ui(() => (string)dialog.GetType().GetField("msgbox_text", Private)!.GetValue(dialog)!);
        tray.Ui(() => { dialog.Close(); return 0; });

        Assert.Contains("Durum: Bağlı\nHub: http://localhost:5001/hubs/dinein", text);
        Assert.Contains("Mağaza: Test Mağaza (ID: 7)\nJWT Token: Var", text);
        Assert.Contains(". Mutfak", text);
    }

    [Fact]
    public async Task Rescan_SendsPrintersAndDisablesEmptySubmenu()
    {
        var queues = new Dictionary<string, string>
        {
            ["Mutfak"] = "socket://127.0.0.1:9100",
            ["Bar"] = "socket://127.0.0.1:9101",
            ["PDF"] = "file:///dev/null",
        };
        using var tray = new RunningTray();
        await tray.WaitForText("Bağlantı:", "Bağlantı: Bağlı");
        try
        {
            // All three queues are deleted, so the rescan must send an empty list to the backend
            // and disable the printer submenu. The finally block recreates the queues with the
            // same device URIs even when an assertion fails.
            foreach (var name in queues.Keys) Agent.Run("lpadmin", $"-x {name}");
            tray.Click("Yazıcıları Yeniden Tara");

            Assert.Empty(await Agent.Until(Agent.RegisteredPrinters, printers => printers.Count == 0));
            Assert.Equal("Yazıcılar (bulunamadı)", tray.Item("Yazıcılar (").Text);
            Assert.False(tray.Ui(() => tray.Item("Yazıcılar (").Enabled));
        }
        finally
        {
            foreach (var queue in queues) Agent.Run("lpadmin", $"-p {queue.Key} -E -v {queue.Value}");
        }

        // With the queues back, a second rescan must register at least the three printers again
        // and enable the submenu.
        tray.Click("Yazıcıları Yeniden Tara");

        Assert.Subset(new HashSet<string>(await Agent.Until(Agent.RegisteredPrinters, printers => printers.Count >= 3)),
            new HashSet<string>(queues.Keys));
        Assert.True(tray.Ui(() => tray.Item("Yazıcılar (").Enabled));
    }

    [Fact]
    public async Task PrinterListIsSyncedOnTheScanInterval()
    {
        using var tray = new RunningTray(printerScanIntervalMinutes: 1);
        await tray.WaitForText("Bağlantı:", "Bağlantı: Bağlı");
        // The pause ensures Kasa is added after startup, so only the timer can report it. The
        // 90-second limit leaves room for one one-minute tick plus the polling delay.
        await Task.Delay(3000);
        try
        {
            Agent.Run("lpadmin", "-p Kasa -E -v socket://127.0.0.1:9102");

            Assert.Contains("Kasa", await Agent.Until(Agent.RegisteredPrinters, printers => printers.Contains("Kasa"), TimeSpan.FromSeconds(90)));
            Assert.Contains("Kasa", tray.Ui(() => tray.Item("Yazıcılar (").DropDownItems.Cast<ToolStripItem>().Select(i => i.Text).ToList()));
        }
        finally
        {
            Agent.Run("lpadmin", "-x Kasa");
        }
    }

    [Fact]
    public async Task UpdateLicense_ClearsCredentialsShowsRefusalAndStaysDisconnectedWhenCancelled()
    {
        using var tray = new RunningTray();
        await tray.WaitForText("Bağlantı:", "Bağlantı: Bağlı");
        var auth = tray.Host.Services.GetRequiredService<IAuthService>();

        // Clicking Lisans Güncelle must already have cleared the stored token and key by the time
        // the form appears.
        tray.Click("Lisans Güncelle");
        var form = (await tray.WaitForForm<LicenseForm>())!;

        Assert.False(auth.HasValidToken());
        Assert.Null(auth.GetStoredLicenseKey());
        // The text is typed and submitted through Post because the form is modal and verifying
        // waits on the backend. The labels are then polled until they show the stub's refusal
        // message.
        tray.Post(() =>
        {
            form.Controls.OfType<TextBox>().Single().Text = "ABCD-EFGH-IJKL-MNOP";
            ((Button)form.AcceptButton).PerformClick();
        });
        var status = await Agent.Until(
            () => Task.FromResult(tray.Ui(() => form.Controls.OfType<Label>().Select(l => l.Text).ToList())),
            texts => texts.Contains("Lisans anahtarı geçersiz: bu sunucu lisans doğrulamaz."));
        Assert.Contains("Lisans anahtarı geçersiz: bu sunucu lisans doğrulamaz.", status);

        // Cancelling after the refusal must leave the agent disconnected and without a token. The
        // three-second wait gives any reconnect time to show up in IsConnected and in the menu
        // text.
        tray.Ui(() => { form.CancelButton.PerformClick(); return 0; });
        await Task.Delay(3000);

        Assert.False(tray.Host.Services.GetRequiredService<ISignalRService>().IsConnected);
        Assert.Equal("Bağlantı: Bağlantı Kesildi", tray.Item("Bağlantı:").Text);
        Assert.False(auth.HasValidToken());
    }

    [Fact]
    public async Task Exit_DisconnectsWithoutReconnectingAndEnds()
    {
        var tray = new RunningTray();
        await tray.WaitForText("Bağlantı:", "Bağlantı: Bağlı");
        int statesBefore;
        // The count before the exit marks where to start looking, so only state changes raised
        // during and after the exit are checked.
        lock (tray.States) statesBefore = tray.States.Count;

        tray.Click("Çıkış");

        Assert.True(tray.Ended(TimeSpan.FromSeconds(20)), "Uygulama kapanmadı");
        await Task.Delay(2000);
        // After the tray has ended, no true may appear in States: a requested disconnect must not
        // be followed by a reconnect.
        lock (tray.States) Assert.DoesNotContain(true, tray.States.Skip(statesBefore));
    }
}
