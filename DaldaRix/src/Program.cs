/*
 * Starts the desktop application with BridgeForm as its main window.
 */
namespace DaldaRix;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new BridgeForm());
    }
}
