internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        // Enable modern visual styles for native controls (buttons, text boxes, etc.)
        Application.EnableVisualStyles();

        // Use GDI+ text rendering defaults off so labels draw with GDI like native controls.
        Application.SetCompatibleTextRenderingDefault(false);

#if NETCOREAPP
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
    }
}
