// ApplicationConfiguration.Initialize() - WinForms uygulama yapılandırması
// SoltaTo namespace'inden AYRI global namespace'te olmalı ki
// Program.cs'deki Initialize() çağrısı namespace sorunu yaşamasın.
// .NET 8 Windows Forms projelerinde bu sınıf manuel eklenebilir.

using System.Windows.Forms;

/// <summary>
/// Declared in the global namespace so the unqualified Initialize() call in Program resolves.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        // Must precede creation of any window handle.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
#if NET
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
    }
}
