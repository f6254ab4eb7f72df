/*
 * The program's start: sets up Windows Forms and runs the main window until it closes.
 */
namespace PhraseLooper;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
