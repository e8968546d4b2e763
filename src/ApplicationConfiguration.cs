namespace ScamCheckPro;

/// <summary>What the WinForms project template generates: the application's start-up settings.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
