using System.Drawing;
using System.Windows.Forms;

namespace SoltaTo.UI;

/// <summary>
/// Modal licence entry dialog. Verification is delegated to whoever subscribes to VerifyRequested;
/// DialogResult.OK is set only after a successful check.
/// </summary>
public sealed class LicenseForm : Form
{
    private readonly TextBox _txtLicenseKey;
    private readonly Button _btnVerify;
    private readonly Button _btnCancel;
    private readonly Label _lblStatus;
    private readonly Label _lblTitle;
    private readonly ProgressBar _progressBar;

    /// <summary>
    /// Trimmed, so stray spaces pasted around a key are not sent to verification.
    /// </summary>
    public string LicenseKey => _txtLicenseKey.Text.Trim();

    /// <summary>VerifyLicense callback - form içinden handler üzerinden</summary>
    public event Func<string, Task<bool>>? VerifyRequested;

    public LicenseForm(string? existingKey = null)
    {
        Text = "Telmeren QR Printer Agent - Lisans Aktivasyonu";
        Size = new Size(500, 280);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 10);

        _lblTitle = new Label
        {
            Text = "Telmeren QR Printer Agent",
            Font = new Font("Segoe UI", 16, FontStyle.Bold),
            ForeColor = Color.FromArgb(33, 37, 41),
            AutoSize = true,
            Location = new Point(30, 20)
        };

        var lblDesc = new Label
        {
            Text = "Lütfen lisans anahtarınızı girin:",
            ForeColor = Color.FromArgb(108, 117, 125),
            AutoSize = true,
            Location = new Point(30, 55)
        };

        _txtLicenseKey = new TextBox
        {
            Location = new Point(30, 85),
            Size = new Size(420, 30),
            Font = new Font("Consolas", 12),
#if NET
            PlaceholderText = "XXXX-XXXX-XXXX-XXXX",
#endif
            Text = existingKey ?? string.Empty
        };

        _lblStatus = new Label
        {
            Location = new Point(30, 125),
            Size = new Size(420, 25),
            ForeColor = Color.FromArgb(108, 117, 125),
            Text = string.Empty
        };

        _progressBar = new ProgressBar
        {
            Location = new Point(30, 155),
            Size = new Size(420, 5),
            Style = ProgressBarStyle.Marquee,
            Visible = false
        };

        _btnVerify = new Button
        {
            Text = "Doğrula ve Bağlan",
            Location = new Point(230, 175),
            Size = new Size(140, 40),
            BackColor = Color.FromArgb(13, 110, 253),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand
        };
        _btnVerify.FlatAppearance.BorderSize = 0;
        _btnVerify.Click += BtnVerify_Click;

        _btnCancel = new Button
        {
            Text = "İptal",
            Location = new Point(380, 175),
            Size = new Size(70, 40),
            BackColor = Color.FromArgb(108, 117, 125),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand
        };
        _btnCancel.FlatAppearance.BorderSize = 0;
        // Closing from here leaves DialogResult as Cancel, so callers can tell it apart from a
        // successful verification.
        _btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

        Controls.AddRange(new Control[] 
        { 
            _lblTitle, lblDesc, _txtLicenseKey, _lblStatus, _progressBar, _btnVerify, _btnCancel 
        });

        // Enter triggers verification and Esc triggers cancel.
        AcceptButton = _btnVerify;
        CancelButton = _btnCancel;
    }

    /// <summary>
    /// async void is required for an event handler; exceptions are caught inside so none escape
    /// onto the UI thread.
    /// </summary>
    private async void BtnVerify_Click(object? sender, EventArgs e)
    {
        // Whitespace-only input is rejected before loading starts, so no handler is invoked for
        // it.
        if (string.IsNullOrWhiteSpace(_txtLicenseKey.Text))
        {
            SetStatus("Lütfen lisans anahtarınızı girin.", Color.OrangeRed);
            return;
        }

        SetLoading(true);
        SetStatus("Lisans doğrulanıyor...", Color.FromArgb(108, 117, 125));

        try
        {
            // With no subscriber the key counts as not verified. With several subscribers only the
            // last handler's task is awaited.
            var result = VerifyRequested is not null 
                ? await VerifyRequested(LicenseKey) 
                : false;

            if (result)
            {
                SetStatus("Lisans doğrulandı!", Color.Green);
                // Brief pause so the success message is visible before the dialog closes.
                await Task.Delay(500);
                DialogResult = DialogResult.OK;
                Close();
            }
            else if (_lblStatus.Text == "Lisans doğrulanıyor...")
            {
                // The handler's reason (set through SetStatus) stays; the generic text is shown
                // only where no handler gave one.
                SetStatus("Lisans doğrulanamadı. Lütfen kontrol edin.", Color.OrangeRed);
            }
        }
        catch (Exception ex)
        {
            SetStatus($"Hata: {ex.Message}", Color.Red);
        }
        finally
        {
            // Also runs after Close(); re-enabling controls on a closing form is harmless.
            SetLoading(false);
        }
    }

    /// <summary>
    /// Public and marshalled to the UI thread, so handlers running off-thread can report progress.
    /// </summary>
    public void SetStatus(string message, Color color)
    {
        if (InvokeRequired)
        {
            Invoke(new Action(() => SetStatus(message, color)));
            return;
        }
        _lblStatus.Text = message;
        _lblStatus.ForeColor = color;
    }

    private void SetLoading(bool isLoading)
    {
        _progressBar.Visible = isLoading;
        _btnVerify.Enabled = !isLoading;
        _txtLicenseKey.Enabled = !isLoading;
    }
}
