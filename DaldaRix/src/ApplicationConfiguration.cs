namespace DaldaRix;

/// <summary>
/// What the .NET 6+ Windows Forms generator emits, which net48 does not have.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
