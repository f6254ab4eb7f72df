/// <summary>
/// Turns on visual styles and default GDI text rendering; call before any window is created. net48
/// has no SetHighDpiMode, so DPI scaling is left to the system.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
    }
}
