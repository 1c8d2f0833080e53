namespace Calletor
{
    // The application-wide WinForms settings that Program.Main applies before any window opens.
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
