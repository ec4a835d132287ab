namespace FenraTix.Server;

/// <summary>
/// The application set-up that newer Windows Forms projects generate and .NET Framework does not:
/// visual styles on, and the GDI+ text rendering default.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
